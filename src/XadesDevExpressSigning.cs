/*
 * Signs a document through DevExpress DocumentSigner. signFile stores the chosen certificate in
 * selectedCert, then builds the options and signature details and signs sourcePath into destPath.
 * CreateSignatureOptions reads selectedCert, so it must run after that field is set; it wraps the
 * certificate in a new object and selects SHA-512 digests. CreateSignatureInfo adds the current
 * UTC time, a proof-of-approval commitment, and fixed role and comment texts. Failures are logged
 * to SigningFunctions.opResponse and reported as false.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using DevExpress.Office.DigitalSignatures;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class XadesDevExpressSigning
    {
        public X509Certificate2 selectedCert;
        public bool signFile(X509Certificate2 selectedCertificate, string sourcePath, string destPath)
        {
            try
            {
                selectedCert = selectedCertificate;
                SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u signPdf ";
                var signer = new DocumentSigner();

                signer.Sign(sourcePath, destPath, CreateSignatureOptions(), CreateSignatureInfo());
                return true;
            }
            catch (Exception ex)
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdf " + ex.Message;
                return false;
            }
        }

        public SignatureOptions CreateSignatureOptions()
        {
            return new SignatureOptions
            {
                Certificate = new X509Certificate2(selectedCert),
                DigestMethod = HashAlgorithmType.SHA512
            };
        }

        public SignatureInfo CreateSignatureInfo()
        {
            SignatureInfo signatureInfo = new SignatureInfo()
            {
                CommitmentType = CommitmentType.ProofOfApproval,
                Time = DateTime.UtcNow
            };
            // The default claimed roles are cleared, so the one fixed role added next is the only
            // one.
            signatureInfo.ClaimedRoles.Clear();
            signatureInfo.ClaimedRoles.Add("Sales Representative");
            signatureInfo.Comments = "Demo Digital Signature";
            return signatureInfo;
        }
    }
}
