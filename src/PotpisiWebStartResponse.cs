/*
 * Plain settable properties that group signing state into one object: the XML document being
 * worked on, the bytes to be signed, a success flag with error text, a file path and signed XML
 * content as a string.
 */
using System.Data.SqlTypes;
using System.Xml;
using System.Xml.Schema;
namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul {
    public class PotpisiWebStartResponse {
        public XmlDocument XMLinProgress {
            get; set;
        }

        public byte[] BytesToBeSigned {
            get; set;
        }
        public bool Success {
            get; set;
        }
        public string ErrorDescription {
            get; set;
        }

        public string XMLPotpisFajlPath {
            get; set;
        }

        public string XmlSignedContent {
            get; set;
        }
    }
}
