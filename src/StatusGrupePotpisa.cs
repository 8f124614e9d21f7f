/*
 * Holds one status of a signature group: a value of Statusi.enumStatusGrupePotpisa, its text
 * description and a System.Drawing colour for the text, as plain properties with no checks.
 */
using System.Drawing; 

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class StatusGrupePotpisa
    {
        private Statusi.enumStatusGrupePotpisa brojStatusa;
        private string opisStatusa;
        /// <summary>
        /// Color is a struct; left unset it is Color.Empty, not black.
        /// </summary>
        private Color bojaSlova;

        public Statusi.enumStatusGrupePotpisa BrojStatusa
        {
            get
            {
                return this.brojStatusa;
            }

            set
            { 
                this.brojStatusa = value; 
            }
        }

        public string OpisStatusa
        {
            get
            {
                return this.opisStatusa;
            }

            set
            { 
                this.opisStatusa = value; 
            }
        }

        public Color BojaSlova
        {
            get
            {
                return this.bojaSlova;
            }

            set
            { 
                this.bojaSlova = value; 
            }
        }
    }
}
