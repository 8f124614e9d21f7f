/*
 * Holds the two pieces of an XAdES signing step in progress, the XML document being signed and the
 * bytes to be signed, each kept by reference exactly as given to its setter.
 */
using System.Xml;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi objekat potpisa za xades potpisivanje
    /// </summary>
    public class WebApiXadesSignature
    {
        private XmlDocument xadesFileInProgress;

        public XmlDocument XadesFileInProgress
        {
            get { return xadesFileInProgress; }
            set { xadesFileInProgress = value; }
        }
        
        private byte[] bytesToBeSigned;

        public byte[] BytesToBeSigned
        {
            get { return bytesToBeSigned; }
            set { bytesToBeSigned = value; }
        }
    }
}
