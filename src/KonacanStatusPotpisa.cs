/*
 * Holds a final signature status as three plain get/set properties: a
 * Statusi.enumKonacniStatusPotpisa code, a description text and a System.Drawing.Color value, with
 * no validation or derived logic.
 */
namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class KonacanStatusPotpisa
    {
        private Statusi.enumKonacniStatusPotpisa brojStatusa;
        public Statusi.enumKonacniStatusPotpisa BrojStatusa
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

        private System.Drawing.Color bojaSlova;
        public System.Drawing.Color BojaSlova
        {
            get { return bojaSlova; }
            set { bojaSlova = value; }
        }
    }
}
