/*
 * Holds one policy status entry: its enumStatusPolise code, display text, error text and font
 * colour, as Statusi.PopuniStatusePolise fills it in before adding it to collStatusiPolisa.
 */
namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class StatusPolise
    {
        /// <summary>
        /// Defaults to 0, which is no named enumStatusPolise member, until the setter runs.
        /// </summary>
        private Statusi.enumStatusPolise brojStatusa;

        public Statusi.enumStatusPolise BrojStatusa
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
