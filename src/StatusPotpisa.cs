/*
 * Holds one signature status entry: its enumStatusPotpisa code, display text, error text and font
 * colour, filled by Statusi.PopuniStatusePotpisa into collStatusiPotpisa and also used as the
 * shared Statusi.StatusPotpisa.
 */
namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class StatusPotpisa
    {
        /// <summary>
        /// Zero by default, which matches no enumStatusPotpisa member.
        /// </summary>
        private Statusi.enumStatusPotpisa brojStatusa;

        public Statusi.enumStatusPotpisa BrojStatusa
        {
            get { return brojStatusa; }
            set { brojStatusa = value; }
        }
        private string opisStatusa;

        public string OpisStatusa
        {
            get { return opisStatusa; }
            set { opisStatusa = value; }
        }
        private string opisGreske;

        public string OpisGreske
        {
            get { return opisGreske; }
            set { opisGreske = value; }
        }
        private System.Drawing.Color bojaSlova;

        public System.Drawing.Color BojaSlova
        {
            get { return bojaSlova; }
            set { bojaSlova = value; }
        }
    }
}
