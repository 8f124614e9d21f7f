using System.Xml; 

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Outcome returned to the caller: exit code, error details, success flags, statuses and the
    /// signed XML. Properties store values as given.
    /// </summary>
    public class SigningResponse
    {
        /// <summary>
        /// Compare with the static exit codes in SigningParameters, where several outcomes share
        /// -1.
        /// </summary>
        private int exitCode;//JavaCS:VAR message: ExitCode sa kojim je aplikacija zavrsila.
        private string errorCode;//JavaCS:VAR message: Kod greske u slucaju da je do greske doslo.
        private bool isSigningSuccessful;//JavaCS:VAR message: Da li je potpisivanje uspesno sprovedeno.
        private bool isDeletingSuccessful;//JavaCS:VAR message: Da li je brisanje uspesno sprovedeno.
        private string signingStatus;//JavaCS:VAR message: Zadnji status potpisa ukoliko je vrsena verifikacija.
        private string deletingStatus;//JavaCS:VAR message: Zadnji status potpisa ukoliko je vrseno brisanje.
        /// <summary>
        /// Free text that can grow into a trace of the steps reached.
        /// </summary>
        private string additionalInfo;//JavaCS:VAR message: Dodatne informacije.
        private string errorDescription;//JavaCS:VAR message: Opis greske u slucaju da je do greske doslo.
        /// <summary>
        /// Held by reference; null unless set.
        /// </summary>
        private XmlDocument signatureFile;//JavaCS:VAR message: fajl sa potpisom ukoliiko je potpisivanje uspesno. Fajl od vise potpisa bice stampan samo za zadatu operaciju pri potpisivanju


        public int ExitCode
        {
            get
            {
                return this.exitCode;
            }

            set
            {
                this.exitCode = value; 
            }
        }

        public string ErrorCode
        {
            get
            {
                return this.errorCode;
            }

            set
            {
                this.errorCode = value; 
            }
        }

        public bool IsSigningSuccessful
        {
            get
            {
                return this.isSigningSuccessful;
            }

            set
            {
                this.isSigningSuccessful = value; 
            }
        }

        public string SigningStatus
        {
            get
            {
                return this.signingStatus;
            }

            set
            {
                this.signingStatus = value; 
            }
        }

        public string AdditionalInfo
        {
            get
            {
                return this.additionalInfo;
            }

            set
            {
                this.additionalInfo = value; 
            }
        }

        public string ErrorDescription
        {
            get
            {
                return this.errorDescription;
            }

            set
            {
                this.errorDescription = value; 
            }
        }

        public XmlDocument SignatureFile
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

        public bool IsDeletingSuccessful
        {
            get
            {
                return this.isDeletingSuccessful;
            }

            set
            {
                this.isDeletingSuccessful = value; 
            }
        }

        public string DeletingStatus
        {
            get
            {
                return this.deletingStatus;
            }

            set
            {
                this.deletingStatus = value; 
            }
        }
    }
}
