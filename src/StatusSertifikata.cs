/*
 * Describes one certificate status: its enumStatusSertifikata code, display text, error text, font
 * colour and message number, as filled by Statusi.PopuniStatuseSertifikata and held once more in
 * the shared Statusi.StatusSertifikata.
 */
namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class StatusSertifikata
    {
        private Statusi.enumStatusSertifikata brojStatusa;

        public Statusi.enumStatusSertifikata BrojStatusa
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
        /// <summary>
        /// Set by PopuniStatuseSertifikata to the same TXTPoruke index that supplied OpisStatusa,
        /// for example 678 for BadCA; 0 until set.
        /// </summary>
        private int idPoruke;

        public int IdPoruke
        {
            get { return idPoruke; }
            set { idPoruke = value; }
        }
    }
}
