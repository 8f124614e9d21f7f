/*
 * Signs PDF files through DevExpress PdfDocumentSigner with an X509Certificate2 in the PAdES-BES
 * profile, optionally adding a TSA timestamp, OCSP and CRL clients, and a visible signature field
 * with an image. It also reads signer names and signing times, loads and saves file bytes, clears
 * signatures and adds DSS data to an already signed file. Signing methods normalise both paths
 * with Razno.FixPath, sign into a MemoryStream, and only after the signer is disposed create the
 * output file and copy the buffer into it. Signing failures are appended to the static
 * SigningFunctions.opResponse and reported as false; most other methods rethrow.
 */
using DevExpress.Office.DigitalSignatures;
using DevExpress.Office.Tsp;
using DevExpress.Pdf;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Instalirane DLL's:
    /// DevExpress.Pdf.Core
    /// </summary>
    public class PdfDevExpressSigning
    {
        /// <summary>
        /// Signs without timestamp or visible field. Location and Name are taken from the
        /// certificate subject rather than from parameters; contact info comes from
        /// contactInfoParam or falls back to the certificate's common name.
        /// </summary>
        public bool signPdf(X509Certificate2 selectedCertificate, string locationParam, string contactInfoParam, string reasonParam, string sourcePath, string destPath)
        {
            try
            {
                // Both are filled by reference from SubjectNameFromCert below.
                string commonName = "";
                string greska = "";

                string inputPdfPath = Razno.FixPath(sourcePath);
                string outputPdfPath = Razno.FixPath(destPath);

                // Signing into memory means the output file is not created when signing throws,
                // and the input is released before the output is written.
                Stream documentStream = new MemoryStream();

                using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
                {

                    HashAlgorithmType algorithmType = HashAlgorithmType.SHA256;
                    // The hash follows the certificate's signature algorithm friendly name,
                    // compared after upper-casing: "sha384RSA" becomes "SHA384RSA" and selects
                    // SHA384; any other name, such as an ECDSA one, falls back to SHA256. A null
                    // friendly name throws and ends in the catch block.
                    switch (selectedCertificate.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA": algorithmType = HashAlgorithmType.SHA1; break;
                        case "SHA256RSA": algorithmType = HashAlgorithmType.SHA256; break;
                        case "SHA384RSA": algorithmType = HashAlgorithmType.SHA384; break;
                        case "SHA512RSA": algorithmType = HashAlgorithmType.SHA512; break;
                        default: algorithmType = HashAlgorithmType.SHA256; break;
                    }
                    // The three nulls leave out the timestamp client and the OCSP and CRL clients.
                    PdfSignatureBuilder builder = new PdfSignatureBuilder(new Pkcs7Signer(selectedCertificate, algorithmType, null, null, null, PdfSignatureProfile.PAdES_BES));

                    Sertifikati sertifikat = new Sertifikati();

                    builder.Location = sertifikat.GetLocationFromSubject(selectedCertificate.Subject);
                    builder.Name = sertifikat.GetContactInfoFromSubject(selectedCertificate.Subject);
                    builder.Reason = reasonParam;

                    Sertifikati.SubjectNameFromCert(selectedCertificate, ref commonName, ref greska);

                    // An empty or null contactInfoParam makes the common name the contact info; ""
                    // with a common name of "Ana" gives "Ana".
                    string kontaktInformacije = contactInfoParam;
                    if (string.IsNullOrEmpty(kontaktInformacije))
                    {
                        kontaktInformacije = commonName;
                    }
                    builder.ContactInfo = kontaktInformacije;

                    signer.SaveDocument(documentStream, builder);

                }

                using (FileStream fileStream = System.IO.File.Create(outputPdfPath))
                {
                    // SaveDocument leaves the position at the end of the written data; without
                    // rewinding, CopyTo would copy nothing.
                    documentStream.Seek(0, SeekOrigin.Begin);
                    documentStream.CopyTo(fileStream);
                }

                return true;
            }
            catch (Exception ex)
            {
                // The same message goes to both AdditionalInfo and ErrorDescription of the shared
                // response, and the caller only sees false.
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdfWithoutTimestamp " + ex.Message;
                SigningFunctions.opResponse.ErrorDescription += " *** Greska u metodi signPdfWithoutTimestamp " + ex.Message;
                return false;
            }
        }
        //Pokusaj da se stavi mogucnost potpisivanja kad smo kroz aplikaciju da se ostvari potpisivanje da se potpis isprinta
        public bool signPdfContainsField(X509Certificate2 selectedCertificate, string locationParam, string contactInfoParam, string reasonParam, string sourcePath, string destPath, byte[] imageData, int? page, int? xCoordinate, int? yCoordinate)
        {
            // Signs with a visible field placed by CreateSignFieldInfo and an image, no timestamp.
            // Unlike signPdf, Location and Name come straight from the parameters. A progress
            // marker is appended to AdditionalInfo after each step, so the last marker shows where
            // a failure happened.
            try
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u signPdfContainsField.";

                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar selectedCertificate: " + selectedCertificate.Thumbprint;
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar locationParam: " + locationParam;
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar contactInfoParam: " + contactInfoParam;
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar reasonParam: " + reasonParam;
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar sourcePath: " + sourcePath;
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar destPath: " + destPath;
                // For an array this appends the type name, not the bytes; a null array appends
                // nothing.
                SigningFunctions.opResponse.AdditionalInfo += " *** Parametar imageData: " + imageData?.ToString();

                string inputPdfPath = Razno.FixPath(sourcePath);

                SigningFunctions.opResponse.AdditionalInfo += " *** Prosao Razno.FixPath(sourcePath) " + inputPdfPath;

                string outputPdfPath = Razno.FixPath(destPath);

                SigningFunctions.opResponse.AdditionalInfo += " *** Prosao Razno.FixPath(destPath) ";

                Stream documentStream = new MemoryStream();

                SigningFunctions.opResponse.AdditionalInfo += " *** MemoryStream()";

                using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Usao u using";

                    HashAlgorithmType algorithmType = HashAlgorithmType.SHA256;
                    switch (selectedCertificate.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA": algorithmType = HashAlgorithmType.SHA1; break;
                        case "SHA256RSA": algorithmType = HashAlgorithmType.SHA256; break;
                        case "SHA384RSA": algorithmType = HashAlgorithmType.SHA384; break;
                        case "SHA512RSA": algorithmType = HashAlgorithmType.SHA512; break;
                        default: algorithmType = HashAlgorithmType.SHA256; break;
                    }

                    Pkcs7Signer pkcs7Signature = new Pkcs7Signer(selectedCertificate, algorithmType, null, null, null, PdfSignatureProfile.PAdES_BES);

                    SigningFunctions.opResponse.AdditionalInfo += " *** pkcs7Signature";

                    // CreateSignFieldInfo opens the input file a second time, separately, only to
                    // count its pages.
                    PdfSignatureFieldInfo signatureField = CreateSignFieldInfo(inputPdfPath, page, xCoordinate, yCoordinate);

                    PdfSignatureBuilder builder = new PdfSignatureBuilder(pkcs7Signature, signatureField);
                    builder.Location = locationParam;
                    // Name receives contactInfoParam; ContactInfo is not set in this method.
                    builder.Name = contactInfoParam;
                    builder.Reason = reasonParam;

                    SigningFunctions.opResponse.AdditionalInfo += " ***Izvrsava se SetImageData ";
                    builder.SetImageData(imageData);
                    SigningFunctions.opResponse.AdditionalInfo += " ***Izvrsio se SetImageData ";

                    SigningFunctions.opResponse.AdditionalInfo += " ***Izvrsava se SaveDocument";
                    signer.SaveDocument(documentStream, builder);
                    SigningFunctions.opResponse.AdditionalInfo += " ***Izvrsio se SaveDocument ";

                }

                using (FileStream fileStream = System.IO.File.Create(outputPdfPath))
                {

                    SigningFunctions.opResponse.AdditionalInfo += " ***Usao u using za Create ";
                    documentStream.Seek(0, SeekOrigin.Begin);
                    documentStream.CopyTo(fileStream);
                    SigningFunctions.opResponse.AdditionalInfo += " ***Izvrsen CopyTo";
                }

                return true;
            }
            catch (Exception ex)
            {
                // Unlike signPdf, only AdditionalInfo receives the message; ErrorDescription is
                // left unchanged.
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdfWithTimestampContainsField " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Like signPdf but with a timestamp from the TSA URL plus OCSP and CRL clients; Location
        /// and Name still come from the certificate subject. A malformed TSA string makes the Uri
        /// constructor throw, which the catch turns into false.
        /// </summary>
        public bool signPdfWithTimestamp(X509Certificate2 selectedCertificate, string locationParam, string contactInfoParam, string reasonParam, string sourcePath, string destPath, string TSA)
        {
            try
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u signPdfWithTimestamp ";

                string inputPdfPath = Razno.FixPath(sourcePath);

                string outputPdfPath = Razno.FixPath(destPath);

                Stream documentStream = new MemoryStream();

                using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
                {
                    //ovde odredjujemo tip hasha
                    HashAlgorithmType algorithmType = HashAlgorithmType.SHA256;
                    switch (selectedCertificate.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA": algorithmType = HashAlgorithmType.SHA1; break;
                        case "SHA256RSA": algorithmType = HashAlgorithmType.SHA256; break;
                        case "SHA384RSA": algorithmType = HashAlgorithmType.SHA384; break;
                        case "SHA512RSA": algorithmType = HashAlgorithmType.SHA512; break;
                        default: algorithmType = HashAlgorithmType.SHA256; break;
                    }


                    // The timestamp request uses the same hash algorithm chosen for the signature.
                    ITsaClient timestampServer = new TsaClient(new Uri(TSA), algorithmType);

                    PdfSignatureBuilder builder = new PdfSignatureBuilder(new Pkcs7Signer(selectedCertificate, algorithmType, timestampServer, new OcspClient(), new CrlClient(), PdfSignatureProfile.PAdES_BES));

                    Sertifikati sertifikat = new Sertifikati();

                    builder.Location = sertifikat.GetLocationFromSubject(selectedCertificate.Subject);
                    builder.Name = sertifikat.GetContactInfoFromSubject(selectedCertificate.Subject);
                    builder.Reason = reasonParam;

                    signer.SaveDocument(documentStream, builder);
                }

                using (FileStream fileStream = System.IO.File.Create(outputPdfPath))
                {
                    documentStream.Seek(0, SeekOrigin.Begin);
                    documentStream.CopyTo(fileStream);
                }
                return true;
            }
            catch (Exception ex)
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdfWithTimestamp " + ex.Message;
                return false;
            }
        }

        //Pokusaj da se stavi mogucnost potpisivanja kad smo kroz aplikaciju da se ostvari potpisivanje da se potpis isprinta
        public bool signPdfWithTimestampContainsField(X509Certificate2 selectedCertificate, string locationParam, string contactInfoParam, string reasonParam, string sourcePath, string destPath, string TSA, byte[] imageData, int? page, int? xCoordinate, int? yCoordinate)
        {
            // Combines the timestamp, OCSP and CRL setup of signPdfWithTimestamp with the visible
            // field and image of signPdfContainsField; here Location and Name are taken from the
            // certificate subject.
            try
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u signPdfWithTimestampContainsField ";

                string inputPdfPath = Razno.FixPath(sourcePath);

                string outputPdfPath = Razno.FixPath(destPath);

                Stream documentStream = new MemoryStream();

                using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
                {
                    //ovde odredjujemo tip hasha
                    HashAlgorithmType algorithmType = HashAlgorithmType.SHA256;
                    switch (selectedCertificate.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA": algorithmType = HashAlgorithmType.SHA1; break;
                        case "SHA256RSA": algorithmType = HashAlgorithmType.SHA256; break;
                        case "SHA384RSA": algorithmType = HashAlgorithmType.SHA384; break;
                        case "SHA512RSA": algorithmType = HashAlgorithmType.SHA512; break;
                        default: algorithmType = HashAlgorithmType.SHA256; break;
                    }

                    ITsaClient timestampServer = new TsaClient(new Uri(TSA), algorithmType);

                    Pkcs7Signer pkcs7Signature = new Pkcs7Signer(selectedCertificate, algorithmType, timestampServer, new OcspClient(), new CrlClient(), PdfSignatureProfile.PAdES_BES);

                    PdfSignatureFieldInfo signatureField = CreateSignFieldInfo(inputPdfPath, page, xCoordinate, yCoordinate);
                    PdfSignatureBuilder builder = new PdfSignatureBuilder(pkcs7Signature, signatureField);

                    Sertifikati sertifikat = new Sertifikati();

                    builder.Location = sertifikat.GetLocationFromSubject(selectedCertificate.Subject);
                    builder.Name = sertifikat.GetContactInfoFromSubject(selectedCertificate.Subject);
                    builder.Reason = reasonParam;

                    builder.SetImageData(imageData);

                    signer.SaveDocument(documentStream, builder);
                }

                using (FileStream fileStream = System.IO.File.Create(outputPdfPath))
                {
                    documentStream.Seek(0, SeekOrigin.Begin);
                    documentStream.CopyTo(fileStream);
                }

                return true;
            }
            catch (Exception ex)
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdfWithTimestampContainsField " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds the field description for a visible signature. The input file is loaded only to
        /// read its page count, which is used as the page when none is given; that is the last page
        /// when page numbers start at one.
        /// </summary>
        public PdfSignatureFieldInfo CreateSignFieldInfo(string putanja, int? page, int? xCoordinate, int? yCoordinate)
        {
            int ukupanBrojStrana = 0;
            PdfSignatureFieldInfo signatureField = null;

            using (PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
            {
                pdfProcessor.LoadDocument(putanja);
                ukupanBrojStrana = pdfProcessor.Document.Pages.Count;
            }

            signatureField = new PdfSignatureFieldInfo(page.HasValue ? page.Value : ukupanBrojStrana);

            // Both coordinates are needed; if only one is given the default position is used. With
            // x=200, y=300 the box spans from (200,300) to (300,350), 100 wide and 50 high.
            if (xCoordinate.HasValue && yCoordinate.HasValue)
            {
                float signFieldSizeWidth = 100;
                float signFieldSizeHeight = 50;
                signatureField.SignatureBounds = new PdfRectangle(xCoordinate.Value, yCoordinate.Value, xCoordinate.Value + signFieldSizeWidth, yCoordinate.Value + signFieldSizeHeight);
            }
            else
            {
                // The default position is computed from Letter paper size, not from the size of
                // the document's actual page.
                float pageWidth = (float)PdfPaperSize.Letter.Width;
                float pageHeight = (float)PdfPaperSize.Letter.Height;

                float rightMargin = 30;
                float bottomMargin = 50;
                float signFieldSizeWidth = 100;
                float signFieldSizeHeight = 50;

                float defaultXCoordinate = pageWidth - signFieldSizeWidth - rightMargin;
                // rightMargin is also added into y, so the default box starts at y = 30 + 50 = 80
                // and ends at 130, with x = page width − 100 − 30.
                float defaultYCoordinate = rightMargin + bottomMargin;

                signatureField.SignatureBounds = new PdfRectangle(defaultXCoordinate, defaultYCoordinate, defaultXCoordinate + signFieldSizeWidth, defaultYCoordinate + signFieldSizeHeight);
            }

            return signatureField;
        }
        /// <summary>
        /// Adds an AcroForm signature field named "signature" with the text "Potpis"; RectangleF
        /// takes x, y, width, height, so the field is 250 wide and 130 high at (10, 20).
        /// </summary>
        public void DrawSignatureField(PdfGraphics graphics)
        {
            PdfGraphicsAcroFormSignatureField signatureField = new PdfGraphicsAcroFormSignatureField("signature", new RectangleF(10, 20, 250, 130));

            signatureField.Text = "Potpis";

            graphics.AddFormField(signatureField);
        }
        /// <summary>
        /// Loads the source, draws the empty signature field into a graphics object, renders it as
        /// a new Letter page and saves the result to destPath. These paths are used as given,
        /// without Razno.FixPath.
        /// </summary>
        public void createSignatureField(string sourcePath, string destPath)
        {

            using (PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
            {
                pdfProcessor.LoadDocument(sourcePath);
                using (PdfGraphics graphics = pdfProcessor.CreateGraphics())                
                {
                    DrawSignatureField(graphics);
                    pdfProcessor.RenderNewPage(DevExpress.Pdf.PdfPaperSize.Letter, graphics);
                }
                pdfProcessor.SaveDocument(destPath);
            }

        }


        /// <summary>
        /// Returns one name per non-null signature entry: SignerName, else ContactInfo, else an
        /// empty string, so each non-null entry keeps its own position in the list.
        /// </summary>
        public List<string> getSignerName(string sourcePath)
        {
            var signers = new List<string>();
            using (PdfDocumentSigner signer = new PdfDocumentSigner(sourcePath))
            {
                var lista = signer.GetSignatureInfo();
                for (int i = 0; i < lista.Count; i++)
                {
                    if (lista[i] != null)
                    {
                        string signerName = "";
                        if (lista[i].SignerName != null)
                        {
                            signerName = lista[i].SignerName;
                        }
                        else if (lista[i].ContactInfo != null)
                        {
                            signerName = lista[i].ContactInfo;
                        }
                        signers.Add(signerName);
                    }
                }
            }
            return signers;
        }
        /// <summary>
        /// Vraca datume kada je pdf dokument potpisan
        /// Provera da li nije null se vrsi inace pukne
        /// </summary>
        public List<DateTime> getSigningTime(string sourcePath)
        {
            var dates = new List<DateTime>();
            using (PdfDocumentSigner signer = new PdfDocumentSigner(sourcePath))
            {
                var lista = signer.GetSignatureInfo();
                for (int i = 0; i < lista.Count; i++)
                {
                    if (lista[i] != null)
                    {
                        if (lista[i].SigningTime != null)
                        {
                            dates.Add(lista[i].SigningTime.Value.DateTime);
                        }
                    }
                }
            }
            return dates;
        }

        //vraca pdf dokument formatiran kao niz bitova
        public byte[] getFileAsByteArray(string sourcePath)
        {
            try
            {
                string putanja = Razno.FixPath(sourcePath);

                MemoryStream ms = new MemoryStream();

                using (FileStream fs = System.IO.File.OpenRead(putanja))
                    fs.CopyTo(ms);
                ms.Seek(0, SeekOrigin.Begin);

                byte[] arraySource = new byte[ms.Length];
                ms.Read(arraySource, 0, arraySource.Length);

                return arraySource;


            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The returned stream is left positioned at its end after Write; a reader must seek to 0
        /// first, as saveSignedPdf does.
        /// </summary>
        public MemoryStream getMemoryStream(string sourcePath)
        {
            try
            {
                string putanja = Razno.FixPath(sourcePath);

                MemoryStream ms = new MemoryStream();

                using (FileStream fs = System.IO.File.OpenRead(putanja))
                {
                    byte[] content = new byte[fs.Length];
                    fs.Read(content, 0, (int)fs.Length);
                    ms.Write(content, 0, (int)fs.Length);
                }

                return ms;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Rewinds the given stream, so its current position does not matter, and writes all of it
        /// to a newly created or overwritten file. Returns true or throws.
        /// </summary>
        public bool saveSignedPdf(MemoryStream signedStream, string destPath)
        {
            try
            {
                using (FileStream fileStream = System.IO.File.Create(Razno.FixPath(destPath)))
                {
                    signedStream.Seek(0, SeekOrigin.Begin);
                    signedStream.CopyTo(fileStream);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loads the document and saves it back over the same path with PdfDocumentProcessor,
        /// overwriting the file in place; exceptions are logged only by the progress markers and
        /// then rethrown.
        /// </summary>
        public bool deleteSignatureWithoutField(string signedFilePath)
        {
            SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u deleteSignatureWithoutField. ";

            string sourcePath = Razno.FixPath(signedFilePath);

            try
            {

                using (PdfDocumentProcessor pdfProcessor = new PdfDocumentProcessor())
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Ucitavamo dokument sa putanje: " + sourcePath;

                    pdfProcessor.LoadDocument(sourcePath);

                    SigningFunctions.opResponse.AdditionalInfo += " *** Ucitali smo dokument, sada pokusavamo snimanje dokumenta: " + sourcePath;

                    pdfProcessor.SaveDocument(sourcePath);

                    SigningFunctions.opResponse.AdditionalInfo += " *** Uspesno smo snimili dokument bez potpisa. ";

                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds validation data for the first signature field and then a document timestamp. There
        /// is no catch here: an unreachable TSA or a file with no signature fields throws to the
        /// caller. Because the result is buffered in memory and written after the signer is
        /// disposed, sourcePath and destPath may be the same, as in signPdfContainsFieldWithLTV.
        /// </summary>
        public bool addToDssForAlreadySignedPdf(string sourcePath, string destPath, string TSA)
        {
            string inputPdfPath = Razno.FixPath(sourcePath);

            string outputPdfPath = Razno.FixPath(destPath);

            Stream documentStream = new MemoryStream();

            using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
            {
                // This timestamp always uses SHA256, independent of the certificate's algorithm.
                ITsaClient timestampServer = new TsaClient(new Uri(TSA), HashAlgorithmType.SHA256);
                // Only the first signature field name is used; an empty list throws.
                string fieldName = signer.GetSignatureFieldNames(false)[0];

                // Certificates from the current user's store are offered for building the chain
                // stored in the DSS.
                using (CertificateStoreProvider certificateStoreProvider = new CertificateStoreProvider(new X509Store(StoreLocation.CurrentUser), true))
                {
                    signer.AddToDss(fieldName, new CrlClient(), new OcspClient(), certificateStoreProvider);
                }

                // A builder wrapping only a PdfTimeStamp adds a document timestamp instead of a
                // new signature.
                signer.SaveDocument(documentStream, new PdfSignatureBuilder(new PdfTimeStamp(timestampServer)));
            }

            using (FileStream fileStream = System.IO.File.Create(outputPdfPath))
            {
                documentStream.Seek(0, SeekOrigin.Begin);
                documentStream.CopyTo(fileStream);
            }
            return true;
        }

        public bool deleteSignatureAndField(string signedFilePath)
        {


            return true;
        }

        /// <summary>
        /// Clears the first signature field, saves into memory, and overwrites the same file once
        /// the signer is disposed. A file without signature fields throws, and the exception is
        /// rethrown.
        /// </summary>
        public bool deleteSignatureWithField(string signedFilePath)
        {
            SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u deleteSignatureWithField. ";

            string inputPdfPath = Razno.FixPath(signedFilePath);

            Stream documentStream = new MemoryStream();

            try
            {
                using (PdfDocumentSigner signer = new PdfDocumentSigner(inputPdfPath))
                {
                    IList<string> fieldNames = signer.GetSignatureFieldNames(false);

                    signer.ClearSignatureField(fieldNames[0]);

                    signer.SaveDocument(documentStream);
                }

                using (FileStream fileStream = System.IO.File.Create(inputPdfPath))
                {
                    documentStream.Seek(0, SeekOrigin.Begin);
                    documentStream.CopyTo(fileStream);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        //Pokusaj da se stavi mogucnost potpisivanja kad smo kroz aplikaciju da se ostvari potpisivanje da se potpis isprinta
        public bool signPdfContainsFieldWithLTV(X509Certificate2 selectedCertificate, string locationParam, string contactInfoParam, string reasonParam, string sourcePath, string destPath, byte[] imageData, string TSA, int? page, int? xCoordinate, int? yCoordinate)
        {
            // Two steps on the same output file: a visible signature without timestamp, then DSS
            // data and a document timestamp added in place on destPath. If the second step throws,
            // destPath still holds the signed file without DSS data and the method returns false.
            try
            {
                // Prvi korak vrši potpis za normalan pdf sa poljem za potpis
                if (!signPdfContainsField(selectedCertificate, locationParam, contactInfoParam, reasonParam, sourcePath, destPath, imageData, page, xCoordinate, yCoordinate))
                    return false;

                //ovde se trazi putanja TSA servera
                addToDssForAlreadySignedPdf(destPath, destPath, TSA);

                return true;
            }
            catch (Exception ex)
            {
                // Errors from either step land here, and only AdditionalInfo receives the message.
                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi signPdfWithTimestampContainsField " + ex.Message;
                return false;
            }
        }
    }
}
