namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Request data from a caller: paths, the operation, the raw commitment, policy and template
    /// lists, the choices made during signing, and PDF appearance settings. Properties store values
    /// as given, with no checks.
    /// </summary>
    public class SigningRequest
    {
        /// <summary>
        /// SetParameters rejects a source and signature path pair that is not in the same
        /// directory.
        /// </summary>
        private string signingFile; //JavaCS:VAR message: Putanja do fajla za potpisivanje.
        private string signatureFile; //JavaCS:VAR message: Putanja do fajla sa potpisima.
        private bool firstSignature; //JavaCS:VAR message: U slučaju praznog SIGNATURE_FILE parametra, da li dodati prvi potpis u fajl ili ne?
        /// <summary>
        /// SetParameters accepts only "E", "V" or "D" as the operation.
        /// </summary>
        private string operation; //JavaCS:VAR message: Da li se radi o potpisivanju ili verifikaciji.
        /// <summary>
        /// Layout expected by SetParameters: entries "exitCode,id,flag" separated by ';'. Null or a
        /// single space means none.
        /// </summary>
        private string commitments; //JavaCS:VAR message: Spisak dozvoljenih vrsta komitmenta, formatiran u zahtevanom formatu.
        private string language; //JavaCS:VAR message: Jezik poruka.
        /// <summary>
        /// Same layout as commitments, but the flag must be "0" or "1".
        /// </summary>
        private string policies; //JavaCS:VAR message: Spisak razumljivih polisa, formatiran u zahtevanom formatu.
        /// <summary>
        /// SetParameters splits templates on ';'.
        /// </summary>
        private string templates; //JavaCS:VAR message: Template naziv.
        private string timeservers; //JavaCS:VAR message: Da li da se koristi TimeServer?
        /// <summary>
        /// Arrays are held by reference, so later changes by the caller show through.
        /// </summary>
        private byte[] rawDataCertificateForWebSigning;
        private SignaturePolicy selectedPolicy; //JavaCS:VAR message: Izabrana polisa.
        private SignaturePolicy.structCommitment selectedCommitment; //JavaCS:VAR message: Izabran komitment.
        private PocetniParametri.SertifikatSaStatusom selectedCertificate; //JavaCS:VAR message: Izabran sertifikat.

        private bool isPdfSignatureVisual; //JavaCS:VAR message: Da li ce potpis biti vidljiv.
        private bool includeTimestamp; //JavaCS:VAR message: Da li da se ukljuci TimeStamp server?
        private string timeStampServers; //JavaCS:VAR message: Linkovi za validaciju time servera.

        private string[] messages; //JavaCS:VAR message: Ovde se setuju poruke.
        private string reason; //JavaCS:VAR message: Razlog potpisivanja.

        private byte[] signatureFieldImage; //JavaCS:VAR message: Slika potpisa koja ce biti postavljena na PDF da bi potpis bio vidljiv.

        /// <summary>
        /// Null means no value was given; 0 counts as a value.
        /// </summary>
        private int? page; //JavaCS:VAR message: Page na PDF dokumentu.
        private int? xCoordinate; //JavaCS:VAR message: X koordinata gde ce se postaviti potpis.
        private int? yCoordinate; //JavaCS:VAR message: Y koordinata gde ce se postaviti potpis.

        public string SigningFile
        {
            get
            {
                return this.signingFile;
            }

            set
            {
                this.signingFile = value; 
            }
        }

        public string SignatureFile
        {
            get
            {
                return this.signatureFile;
            }

            set
            {
                this.signatureFile = value; 
            }
        }

        public bool FirstSignature
        {
            get
            {
                return this.firstSignature;
            }

            set
            {
                this.firstSignature = value; 
            }
        }

        public string Operation
        {
            get
            {
                return this.operation;
            }

            set
            {
                this.operation = value; 
            }
        }

        public string Commitments
        {
            get
            {
                return this.commitments;
            }

            set
            {
                this.commitments = value; 
            }
        }

        public string Language
        {
            get
            {
                return this.language;
            }

            set
            {
                this.language = value; 
            }
        }

        public string Policies
        {
            get
            {
                return this.policies;
            }

            set
            {
                this.policies = value; 
            }
        }

        public string Templates
        {
            get
            {
                return this.templates;
            }

            set
            {
                this.templates = value; 
            }
        }

        public string TimeServers
        {
            get
            {
                return this.timeservers;
            }

            set
            {
                this.timeservers = value; 
            }
        }

        public byte[] RawDataCertificateForWebSigning
        {
            get
            {
                return this.rawDataCertificateForWebSigning;
            }

            set { 
                    this.rawDataCertificateForWebSigning = value; 
            }
        }

        public SignaturePolicy SelectedPolicy
        {
            get
            {
                return this.selectedPolicy;
            }

            set
            {
                this.selectedPolicy = value; 
            }
        }

        public SignaturePolicy.structCommitment SelectedCommitment
        {
            get
            {
                return this.selectedCommitment;
            }

            set
            {
                this.selectedCommitment = value; 
            }
        }

        public PocetniParametri.SertifikatSaStatusom SelectedCertificate
        {
            get
            {
                return this.selectedCertificate;
            }

            set
            {
                this.selectedCertificate = value; 
            }
        }

        public bool IsPdfSignatureVisual
        {
            get
            {
                return this.isPdfSignatureVisual;
            }

            set
            {
                this.isPdfSignatureVisual = value; 
            }
        }

        public bool IncludeTimestamp
        {
            get
            {
                return this.includeTimestamp;
            }

            set
            {
                this.includeTimestamp = value; 
            }
        }

        public string TimeStampServers
        {
            get
            {
                return this.timeStampServers;
            }

            set
            {
                this.timeStampServers = value; 
            }
        }

        public string[] Messages
        {
            get
            {
                return this.messages;
            }

            set
            {
                this.messages = value; 
            }
        }

        public string Reason
        {
            get
            {
                return this.reason;
            }

            set
            {
                this.reason = value; 
            }
        }

        public byte[] SignatureFieldImage
        {
            get
            {
                return this.signatureFieldImage;
            }

            set
            {
                this.signatureFieldImage = value; 
            }
        }

        public int? Page
        {
            get
            {
                return this.page;
            }

            set
            {
                this.page = value; 
            }
        }

        public int? XCoordinate
        {
            get
            {
                return this.xCoordinate;
            }

            set
            {
                this.xCoordinate = value; 
            }
        }

        public int? YCoordinate
        {
            get
            {
                return this.yCoordinate;
            }

            set
            {
                this.yCoordinate = value; 
            }
        }

        /// <summary>
        /// XML content as string for XML signing (not PDF signing).
        /// </summary>
        public string XmlContent { get; set; }
    }
}
