/*
 * Plain settable properties that group a status text, a success flag, an error description,
 * additional information and the signed XML content as a string into one result object.
 */
using System.Data.SqlTypes;
using System.Xml.Schema;
using Newtonsoft.Json;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul {
    public class PotpisiWebEndResponse {
        public string Status {
            get; set;
        }

        public bool Success {
            get; set;
        }
        public string ErrorDescription {
            get; set;
        }
        public string AdditionalInfo {
            get; set;
        }
        public string SignedXmlContent {
            get; set;
        }
    }
}
