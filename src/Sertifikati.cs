/*
 * Checks X.509 certificates for an electronic signature module and reads selected extension data
 * into a PocetniParametri.SertifikatSaStatusom passed by ref. ProveriLanacSertifikata builds the
 * chain with revocation and the framework's time check turned off, then checks each element's
 * validity window against the caller's date and writes the verdict through
 * PostaviStatusSertifikata. UtvrdiStatusSertifikataIzPotpisa runs that step first, and only on an
 * OKToSign result goes on to a CRL check and a match of the chain root against the given trust
 * points. The key usage checks parse the formatted key usage text and fall back to bits read from
 * a hex part. Other helpers put the subject CN, template text, policy OID and CPS location, and
 * qualified certificate statements into SsaS fields, with all message text taken from
 * PocetniParametri.TXTPoruke by index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Org.BouncyCastle.Asn1;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Almost every member is static and works only on its arguments; the two subject parsers at
    /// the end are instance methods. Results mostly reach the caller through ref parameters and
    /// fields of SertifikatSaStatusom, not through return values.
    /// </summary>
    public class Sertifikati
    {

        #region "Status certifikata"

        // POSTAVLJANJE NEKOG STATUSA CERTIFIKATA
        public static bool PostaviStatusSertifikata(Statusi.enumStatusSertifikata BrojStatusa, string OpisGreske, ref PocetniParametri.SertifikatSaStatusom SaS)
        {
            // Every status attribute except OpisGreske comes from Statusi.collStatusiSertifikata
            // at index (int)BrojStatusa - 1, so enum values count from 1 in collection order. For
            // example, an enum value of 3 reads element 2. A value of 0 or one past the end
            // throws, and the exception reaches the caller.
            bool rezultat = false;
            try
            {
                // Each call builds a fresh StatusSertifikata and replaces SaS.StatusSertifikata.
                // Any earlier status and its OpisGreske are dropped, so the last call in a
                // sequence decides what the caller sees.
                StatusSertifikata StatusSert = new StatusSertifikata();
                StatusSert.BrojStatusa = Statusi.collStatusiSertifikata[(int)BrojStatusa - 1].BrojStatusa;
                StatusSert.OpisStatusa = Statusi.collStatusiSertifikata[(int)BrojStatusa - 1].OpisStatusa;
                StatusSert.OpisGreske = OpisGreske;
                StatusSert.BojaSlova = Statusi.collStatusiSertifikata[(int)BrojStatusa - 1].BojaSlova;
                StatusSert.IdPoruke = Statusi.collStatusiSertifikata[(int)BrojStatusa - 1].IdPoruke;
                SaS.StatusSertifikata = StatusSert;
                rezultat = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Only reached on success, so the method returns true or throws; it never returns
            // false.
            return rezultat;
        }
        #endregion




        /// <summary>
        /// The return value says whether the check ran to the end, not whether the certificate is
        /// valid. Callers read SsaS.StatusSertifikata for the verdict: true comes with OKToSign or
        /// NotValid, and false only after an exception, which also writes NotValid.
        /// </summary>
        public static bool ProveriLanacSertifikata(ref PocetniParametri.SertifikatSaStatusom SsaS, System.DateTime CheckDateLocal)
        {
            bool ReturnValue = false;
            try
            {
                bool IsValid = false;
                string txt = null;
                string SubjectName = null;
                string Greska = null;
                int GrIndex = 0;
                int GrLen = 0;
                if (SsaS.cert != null)
                {
                    X509Chain chain = new X509Chain();
                    // Revocation is not checked here. UtvrdiStatusSertifikataIzPotpisa runs a
                    // separate CRL check after this method reports OKToSign.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    // The framework's time check is off because the loop below compares every
                    // element with CheckDateLocal instead of the current clock. This allows a
                    // signature to be checked as of a past signing moment.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    // IsValid is only read after the date loop, so a date failure on any element
                    // wins over any chain error and ends the method first.
                    IsValid = chain.Build(SsaS.cert);
                    txt = "";
                    // Chain elements run from the end-entity certificate towards the top of the
                    // built chain, so the first element whose dates fail is the one reported.
                    X509ChainElementEnumerator enumerator = chain.ChainElements.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        X509ChainElement oChainElement = enumerator.Current;
                        // The test uses <=, so a CheckDateLocal exactly equal to NotBefore also
                        // fails. The method then returns true at once with status NotValid, and
                        // SsaS.Root keeps whatever value it had before this call.
                        if (CheckDateLocal <= oChainElement.Certificate.NotBefore)
                        {
                            SubjectNameFromCert(oChainElement.Certificate, ref SubjectName, ref Greska);
                            // The message holds the check date, the subject CN from
                            // SubjectNameFromCert, the serial number and the reason text, which is
                            // index 726 for "not yet valid" and 727 in the expired branch below.
                            txt = PocetniParametri.TXTPoruke[719] + ": " + CheckDateLocal + System.Environment.NewLine + PocetniParametri.TXTPoruke[722] + ": " + SubjectName + System.Environment.NewLine + PocetniParametri.TXTPoruke[723] + ": " + oChainElement.Certificate.SerialNumber + System.Environment.NewLine + PocetniParametri.TXTPoruke[726] + System.Environment.NewLine;
                            PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, txt, ref SsaS);
                            ReturnValue = true;
                            return ReturnValue;
                        }
                        // The test uses >=, so a date equal to NotAfter counts as expired. For
                        // example, NotAfter at noon with CheckDateLocal at noon gives NotValid.
                        if (CheckDateLocal >= oChainElement.Certificate.NotAfter)
                        {
                            SubjectNameFromCert(oChainElement.Certificate, ref SubjectName, ref Greska);
                            txt = PocetniParametri.TXTPoruke[719] + ": " + CheckDateLocal + System.Environment.NewLine + PocetniParametri.TXTPoruke[722] + ": " + SubjectName + System.Environment.NewLine + PocetniParametri.TXTPoruke[723] + ": " + oChainElement.Certificate.SerialNumber + System.Environment.NewLine + PocetniParametri.TXTPoruke[727] + System.Environment.NewLine;
                            PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, txt, ref SsaS);
                            ReturnValue = true;
                            return ReturnValue;
                        }
                    }
                    // Only reached when the window of every element contains CheckDateLocal.
                    if (IsValid)
                    {
                        // The last element is the top of the chain that was built. It is stored as
                        // SsaS.Root for the trust point match in UtvrdiStatusSertifikataIzPotpisa,
                        // and that match is the only reader of it shown here.
                        SsaS.Root = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                        PostaviStatusSertifikata(Statusi.enumStatusSertifikata.OKToSign, "", ref SsaS);
                    }
                    else
                    {
                        // Root is cleared on failure so no root from an earlier call stays on
                        // SsaS.
                        SsaS.Root = null;
                        txt = PocetniParametri.TXTPoruke[719] + ": " + CheckDateLocal + System.Environment.NewLine + System.Environment.NewLine;
                        // GrLen is the last index, so an empty ChainStatus gives -1 and the loop
                        // adds no lines. Each overall flag is turned into one line of text by
                        // PrevodStatusa.
                        GrLen = chain.ChainStatus.Length - 1;
                        for (GrIndex = 0; GrIndex <= GrLen; GrIndex++)
                        {
                            txt = txt + (PocetniParametri.TXTPoruke[724] + ": " + PrevodStatusa(chain.ChainStatus[GrIndex].Status) + System.Environment.NewLine);
                        }
                        txt = txt + System.Environment.NewLine;
                        // A new enumerator is taken because the first one ran to its end. This
                        // pass names only elements that carry their own status entries, giving the
                        // subject and serial number and then one translated line per entry.
                        enumerator = chain.ChainElements.GetEnumerator();
                        while (enumerator.MoveNext())
                        {
                            X509ChainElement oChainElement = enumerator.Current;
                            if (oChainElement.ChainElementStatus.Length > 0)
                            {
                                SubjectNameFromCert(oChainElement.Certificate, ref SubjectName, ref Greska);
                                txt = txt + PocetniParametri.TXTPoruke[722] + ": " + SubjectName + System.Environment.NewLine + PocetniParametri.TXTPoruke[723] + ": " + oChainElement.Certificate.SerialNumber + System.Environment.NewLine;
                                GrLen = oChainElement.ChainElementStatus.Length - 1;
                                for (GrIndex = 0; GrIndex <= GrLen; GrIndex++)
                                {
                                    txt = txt + PocetniParametri.TXTPoruke[725] + ": " + PrevodStatusa(oChainElement.ChainElementStatus[GrIndex].Status) + System.Environment.NewLine;
                                }
                                txt = txt + System.Environment.NewLine;
                            }
                        }
                        PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, txt + System.Environment.NewLine, ref SsaS);
                    }
                }
                else
                {
                    // A missing certificate becomes NotValid with text 651, and the method still
                    // returns true.
                    PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, PocetniParametri.TXTPoruke[651], ref SsaS);
                }
                ReturnValue = true;
            }
            catch (Exception ex)
            {
                // Any exception ends as NotValid with the exception message added, while
                // ReturnValue stays false. If PostaviStatusSertifikata itself throws here, that
                // exception reaches the caller.
                PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, PocetniParametri.TXTPoruke[652] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message, ref SsaS);
            }
            return ReturnValue;
        }

        /// <summary>
        /// Maps one chain status flag to a text from TXTPoruke[740] to TXTPoruke[754]. A flag with
        /// no case, or a value combining several flags, falls to default and returns the enum's own
        /// name.
        /// </summary>
        public static string PrevodStatusa(X509ChainStatusFlags StatusFlag)
        {
            string ReturnValue = null;
            switch (StatusFlag)
            {
                case X509ChainStatusFlags.Cyclic:
                    ReturnValue = PocetniParametri.TXTPoruke[740];
                    break;
                case X509ChainStatusFlags.HasExcludedNameConstraint:
                    ReturnValue = PocetniParametri.TXTPoruke[741];
                    break;
                case X509ChainStatusFlags.HasNotDefinedNameConstraint:
                    ReturnValue = PocetniParametri.TXTPoruke[742];
                    break;
                case X509ChainStatusFlags.HasNotPermittedNameConstraint:
                    ReturnValue = PocetniParametri.TXTPoruke[743];
                    break;
                case X509ChainStatusFlags.HasNotSupportedNameConstraint:
                    ReturnValue = PocetniParametri.TXTPoruke[744];
                    break;
                case X509ChainStatusFlags.InvalidBasicConstraints:
                    ReturnValue = PocetniParametri.TXTPoruke[745];
                    break;
                case X509ChainStatusFlags.InvalidExtension:
                    ReturnValue = PocetniParametri.TXTPoruke[746];
                    break;
                case X509ChainStatusFlags.InvalidNameConstraints:
                    ReturnValue = PocetniParametri.TXTPoruke[747];
                    break;
                case X509ChainStatusFlags.InvalidPolicyConstraints:
                    ReturnValue = PocetniParametri.TXTPoruke[748];
                    break;
                case X509ChainStatusFlags.NoIssuanceChainPolicy:
                    ReturnValue = PocetniParametri.TXTPoruke[749];
                    break;
                case X509ChainStatusFlags.NotSignatureValid:
                    ReturnValue = PocetniParametri.TXTPoruke[750];
                    break;
                case X509ChainStatusFlags.NotTimeNested:
                    ReturnValue = PocetniParametri.TXTPoruke[751];
                    break;
                case X509ChainStatusFlags.NotValidForUsage:
                    ReturnValue = PocetniParametri.TXTPoruke[752];
                    break;
                case X509ChainStatusFlags.PartialChain:
                    ReturnValue = PocetniParametri.TXTPoruke[753];
                    break;
                case X509ChainStatusFlags.UntrustedRoot:
                    ReturnValue = PocetniParametri.TXTPoruke[754];
                    break;
                default:
                    ReturnValue = StatusFlag.ToString();
                    break;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Checks the signer certificate as of CheckDateLocal in three steps: chain and dates, then
        /// CRL, then trust point membership. Revoked, LocalRevocationDate and RevocationReason are
        /// written only when the CRL step is reached and gives a matching result; otherwise they
        /// keep the caller's values.
        /// </summary>
        public static bool UtvrdiStatusSertifikataIzPotpisa(ref PocetniParametri.SertifikatSaStatusom SsaS, List<AllCollections> SignertTrustTrees, System.DateTime CheckDateLocal, bool ZanemariCache, ref bool Revoked, ref System.DateTime LocalRevocationDate, ref string RevocationReason)
        {
            bool ReturnValue = false;
            try
            {
                bool Nadjen = false;
                if (SsaS.cert != null)
                {
                    // A false result here means the chain step hit an exception, so the method
                    // returns false and keeps the NotValid status that step wrote.
                    if (!ProveriLanacSertifikata(ref SsaS, CheckDateLocal))
                    {
                        return ReturnValue;
                    }
                    // The CRL and trust steps run only after a clean chain result. A NotValid
                    // written by the date or chain checks is left as it is, and the method still
                    // returns true.
                    if (SsaS.StatusSertifikata.BrojStatusa == Statusi.enumStatusSertifikata.OKToSign)
                    {
                        CRLCheck objCRLCheck = new CRLCheck();
                        // The revocation check uses CheckDateLocal, the same moment used for the
                        // chain dates.
                        CRLCheck.DetailsOfRevokedCertificate DetailsOfRevokedCert = objCRLCheck.CertificateRevocationStatusCrlOnly(SsaS.cert, CheckDateLocal);
                        // In the Revoked case no status is written, so SsaS keeps the OKToSign
                        // from the chain step. The revocation is reported only through the three
                        // ref outputs.
                        if (DetailsOfRevokedCert.OverallStatus == CRLCheck.RevocationOverallStatus.Revoked)
                        {
                            Revoked = true;
                            // The revocation time is marked as UTC before ToLocalTime. For
                            // example, 10:00 taken as UTC becomes 11:00 in a UTC+1 zone.
                            LocalRevocationDate = System.DateTime.SpecifyKind(DetailsOfRevokedCert.revocationDateTime, DateTimeKind.Utc).ToLocalTime();
                            RevocationReason = DetailsOfRevokedCert.revocationReasonCode.ToString();
                        }
                        else if (DetailsOfRevokedCert.OverallStatus == CRLCheck.RevocationOverallStatus.Undetermined)
                        {
                            // An undetermined answer gets its own status, CRLCheckFailed, with the
                            // check date, and Revoked keeps whatever the caller passed in.
                            PostaviStatusSertifikata(Statusi.enumStatusSertifikata.CRLCheckFailed, PocetniParametri.TXTPoruke[719] + ": " + CheckDateLocal, ref SsaS);
                        }
                        else
                        {
                            Revoked = false;
                            PostaviStatusSertifikata(Statusi.enumStatusSertifikata.OK, "", ref SsaS);
                        }

                        // A null trust list skips the trust match altogether. An empty list leaves
                        // Nadjen false and so marks the certificate NotValid.
                        if (SignertTrustTrees != null)
                        {
                            foreach (AllCollections listItem in SignertTrustTrees)
                            {
                                // Each item's Item is cast to structCertificateTrustPoint. An item
                                // of another type throws, and the empty catch below turns that
                                // into a false return with the status partly updated.
                                SignaturePolicy.structCertificateTrustPoint tmpTrustPoint = (SignaturePolicy.structCertificateTrustPoint)listItem.Item;
                                // SsaS.Root was set by ProveriLanacSertifikata on its OKToSign
                                // path, which is the only path that reaches this loop.
                                if (SsaS.Root.Equals(tmpTrustPoint.TrustPoint))
                                {
                                    Nadjen = true;
                                    break;
                                }
                            }
                            if (!Nadjen)
                            {
                                // A root that is not in the list overrides the status left by the
                                // CRL step, whether OK, CRLCheckFailed or the OKToSign kept for a
                                // revoked certificate.
                                PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, PocetniParametri.TXTPoruke[654], ref SsaS);
                            }
                        }
                    }
                }
                else
                {
                    // A missing certificate is Unknown here, whereas the chain step alone would
                    // record it as NotValid.
                    PostaviStatusSertifikata(Statusi.enumStatusSertifikata.Unknown, PocetniParametri.TXTPoruke[655], ref SsaS);
                }
                ReturnValue = true;
            }
            catch (Exception)
            {
            }
            // The empty catch leaves ReturnValue false. Any status or ref outputs already written
            // stay as they are.
            return ReturnValue;
        }

        /// <summary>
        /// Returns the KeyUsages flags of the extension with the standard key usage OID as their
        /// enum text, with flag names separated by commas. The result is empty when the extension
        /// is missing, and the last match wins if the OID occurs more than once.
        /// </summary>
        public static string GetCertificateKeyUsageExtension(X509Certificate2 Cert)
        {
            string KeyUsageEx = "";
            X509ExtensionEnumerator enumerator = Cert.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Extension oExtension = enumerator.Current;
                if (oExtension.Oid.Value == "2.5.29.15")
                {
                    KeyUsageEx = ((X509KeyUsageExtension)oExtension).KeyUsages.ToString();
                }
            }
            return KeyUsageEx;
        }

        /// <summary>
        /// A certificate without a private key is rejected first, so only certificates usable for
        /// signing here can pass. The key usage text is split on commas and each part is compared
        /// by name. The hex bit check after the loop runs only when no name matched.
        /// </summary>
        public static bool SadrziDigitalSignatureInKeyUsage(X509Certificate2 Cert)
        {
            bool Rezultat = false;
            try
            {
                int i = 0;
                string[] sKeyUsage = null;
                string txt = null;
                if (!Cert.HasPrivateKey)
                {
                    return Rezultat;
                }
                // For the enum text from GetCertificateKeyUsageExtension the parts hold no
                // parentheses. The parenthesis handling below serves text shaped like "Digital
                // Signature, Non-Repudiation (c0)".
                sKeyUsage = GetCertificateKeyUsageExtension(Cert).Split(',');
                int loopTo = sKeyUsage.Length - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    // An error while splitting one part is ignored, so the remaining parts are
                    // still checked.
                    try
                    {
                        if (sKeyUsage[i].LastIndexOf("(") != -1)
                        {
                            // txt takes the text from the last '(' onward without brackets, for
                            // example "c0" from " Non-Repudiation (c0)", and the part is cut back
                            // to the name before it. Only the value from the last part that has
                            // brackets stays in txt.
                            txt = sKeyUsage[i].Substring(sKeyUsage[i].LastIndexOf("("), sKeyUsage[i].Length - sKeyUsage[i].LastIndexOf("("));
                            txt = txt.Replace("(", "");
                            txt = txt.Replace(")", "");
                            txt = txt.Trim();
                            sKeyUsage[i] = sKeyUsage[i].Substring(0, sKeyUsage[i].LastIndexOf("("));
                        }
                    }
                    catch (Exception)
                    {
                    }
                    // Trimming and upper-casing make the match ignore case and the space after
                    // each comma. For example, " DigitalSignature" becomes "DIGITALSIGNATURE".
                    sKeyUsage[i] = sKeyUsage[i].Trim().ToUpper();
                    switch (sKeyUsage[i] ?? "")
                    {
                        case "DIGITALSIGNATURE":
                            {
                                Rezultat = true;
                                return Rezultat;
                            }
                    }
                }
                {
                    string Bitovi = null;
                    // The fallback reads the first bit of the hex value, which is the highest bit
                    // of its first digit. For example, "c0" gives "11000000" and therefore true.
                    // When no part had brackets, txt stays null, BitFromHex returns an empty
                    // string and the result is false.
                    if (BitFromHex(txt, ref Bitovi))
                    {
                        if (!string.IsNullOrEmpty(Bitovi))
                        {
                            if (Bitovi[0].ToString() == "1")
                            {
                                Rezultat = true;
                                return Rezultat;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return Rezultat;
        }

        /// <summary>
        /// Same steps as SadrziDigitalSignatureInKeyUsage, except that it looks for the
        /// NONREPUDIATION name and tests the second bit.
        /// </summary>
        public static bool SadrziNonRepudiationInKeyUsage(X509Certificate2 Cert)
        {
            bool Rezultat = false;
            try
            {
                int i = 0;
                string[] sKeyUsage = null;
                string txt = null;
                if (!Cert.HasPrivateKey)
                {
                    return Rezultat;
                }
                sKeyUsage = GetCertificateKeyUsageExtension(Cert).Split(',');
                int loopTo = sKeyUsage.Length - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    try
                    {
                        if (sKeyUsage[i].LastIndexOf("(") != -1)
                        {
                            txt = sKeyUsage[i].Substring(sKeyUsage[i].LastIndexOf("("), sKeyUsage[i].Length - sKeyUsage[i].LastIndexOf("("));
                            txt = txt.Replace("(", "");
                            txt = txt.Replace(")", "");
                            txt = txt.Trim();
                            sKeyUsage[i] = sKeyUsage[i].Substring(0, sKeyUsage[i].LastIndexOf("("));
                        }
                    }
                    catch (Exception)
                    {
                    }
                    sKeyUsage[i] = sKeyUsage[i].Trim().ToUpper();
                    switch (sKeyUsage[i] ?? "")
                    {
                        case "NONREPUDIATION":
                            {
                                Rezultat = true;
                                return Rezultat;
                            }
                    }
                }
                {
                    string Bitovi = null;
                    if (BitFromHex(txt, ref Bitovi))
                    {
                        if (!string.IsNullOrEmpty(Bitovi))
                        {
                            // Bitovi always holds four characters per hex digit, so index 1 exists
                            // whenever it is not empty. For example, "40" gives "01000000" and
                            // therefore true.
                            if (Bitovi[1].ToString() == "1")
                            {
                                Rezultat = true;
                                return Rezultat;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return Rezultat;
        }

        /// <summary>
        /// A null list means no restriction and returns true. Otherwise the template text is
        /// searched for each entry as a substring, ignoring case. Any exception, including one from
        /// an empty list, ends in false.
        /// </summary>
        public static bool SadrziTemplate(X509Certificate2 Cert, string[] TemplateSpisak)
        {
            bool Rezultat = false;
            if (TemplateSpisak == null)
            {
                Rezultat = true;
                return Rezultat;
            }
            int i = 0;
            string TemplateName = null;
            string Greska = null;
            try
            {
                // A missing extension still returns true here with TemplateName empty, so only
                // entries that match an empty string can succeed for such a certificate.
                if (!TemplateNameFromCert(Cert, ref TemplateName, ref Greska))
                {
                    return Rezultat;
                }
                int loopTo = TemplateSpisak.Length;
                for (i = 0; i <= loopTo; i++)
                {
                    // The comparison is a substring match after ToUpper on both sides. For
                    // example, the entry "user" matches the template text "Template=UserSign".
                    if (TemplateName.ToUpper().IndexOf(TemplateSpisak[i].ToUpper()) != -1)
                    {
                        Rezultat = true;
                        return Rezultat;
                    }
                }
            }
            catch (Exception)
            {
            }

            return Rezultat;
        }

        /// <summary>
        /// Expands each hex digit into exactly four bits, highest bit first. For example, "a3"
        /// becomes "10100011". A null or empty input gives an empty Bitovi and true. A character
        /// that is not hex makes Convert throw, which returns false with the bits of the earlier
        /// digits left in Bitovi.
        /// </summary>
        public static bool BitFromHex(string hex, ref string Bitovi)
        {
            bool ReturnValue = false;
            short k = 0;
            int i = 0;
            ReturnValue = true;
            Bitovi = "";
            string txt = "";
            try
            {
                if (!string.IsNullOrEmpty(hex))
                {
                    int loopTo = hex.Length - 1;
                    for (i = 0; i <= loopTo; i++)
                    {
                        k = Convert.ToInt16(hex[i].ToString(), 16);
                        txt = "";
                        // Bits come from repeated halving: if k >> 1 shifted back equals k the low
                        // bit is 0, otherwise 1. For example, 10 gives 0, then 5 gives 1, 2 gives
                        // 0 and 1 gives 1, and inserting each bit at the front builds "1010". The
                        // do loop runs at least once, so digit 0 yields "0".
                        do
                        {
                            var j = k >> 1;
                            if ((j << 1) == k)
                            {
                                txt = txt.Insert(0, "0");
                            }
                            else
                            {
                                txt = txt.Insert(0, "1");
                            }
                            k = (short)j;
                        }
                        while (!(k == 0));
                        if (txt.Length > 4)
                        {
                            Bitovi = "";
                            ReturnValue = false;
                            return ReturnValue;
                        }
                        // Pads on the left to four characters. For example, "11" for the digit 3
                        // becomes "0011".
                        do
                        {
                            if (txt.Length != 4)
                            {
                                txt = txt.Insert(0, "0");
                            }
                        }
                        while (!(txt.Length == 4));
                        Bitovi = Bitovi + txt;
                    }
                }
            }
            catch (Exception)
            {
                ReturnValue = false;
            }
            return ReturnValue;
        }

        /// <summary>
        /// Name falls back to the whole trimmed Subject. The formatted subject is then split on ','
        /// and '+', and the first part containing "CN=" wins with that marker removed. For example,
        /// "CN=Test User, O=Org" gives "Test User". Greska is never written, and exceptions,
        /// including one from a null certificate, are passed on.
        /// </summary>
        public static bool SubjectNameFromCert(X509Certificate2 cert, ref string Name, ref string Greska)
        {
            bool Rezultat = false;
            Name = "";
            try
            {
                string[] attrs = null;
                int i = 0;
                Name = cert.Subject.Trim();
                attrs = cert.SubjectName.Format(false).Split(new char[] { ',', '+' });
                int loopTo = attrs.Length - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    if (attrs[i].LastIndexOf("CN=") != -1)
                    {
                        Name = attrs[i].Replace("CN=", "").Trim();
                        break;
                    }
                }
                Rezultat = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return Rezultat;
        }

        /// <summary>
        /// Returns true even when the extension is missing or cannot be formatted, with
        /// TemplateName set to empty. It returns false only if an exception escapes, and then
        /// Greska holds texts 728 and 204 with the exception message.
        /// </summary>
        public static bool TemplateNameFromCert(X509Certificate2 cert, ref string TemplateName, ref string Greska)
        {
            try
            {
                string formatted;
                bool ok = TryFormatExtension(cert, "1.3.6.1.4.1.311.20.2", out formatted);
                TemplateName = ok ? formatted : "";
                return true;
            }
            catch (Exception ex)
            {
                Greska = PocetniParametri.TXTPoruke[728] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same pattern for the key usage extension, but it returns the formatted text, such as
        /// names with a hex value in brackets, rather than enum names. On failure Greska holds only
        /// the bare exception message.
        /// </summary>
        public static bool KeyUsageFromCert(X509Certificate2 cert, ref string KeyUsage, ref string Greska)
        {
            try
            {
                string formatted;
                bool ok = TryFormatExtension(cert, "2.5.29.15", out formatted);
                KeyUsage = ok ? formatted : "";
                return true;
            }
            catch (Exception ex)
            {
                Greska = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Stops at the first extension whose OID matches, skipping extensions whose Oid is null.
        /// It returns true once a match is found, even when formatting fails and formatted stays
        /// empty. A null certificate or no match returns false without throwing.
        /// </summary>
        private static bool TryFormatExtension(X509Certificate2 cert, string oid, out string formatted)
        {
            formatted = "";
            if (cert == null)
                return false;

            var enumerator = cert.Extensions.GetEnumerator();
            while (enumerator.MoveNext())
            {
                var ext = enumerator.Current;
                if (ext.Oid != null && ext.Oid.Value == oid)
                {
                    try
                    {
                        // multiline = false keeps it compact
                        formatted = ext.Format(false);
                    }
                    catch
                    {
                        formatted = "";
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Fills the policy OID and CPS location by parsing the multi-line text of the first
        /// extension whose friendly name is "Certificate Policies". When no such extension exists,
        /// the fields keep the defaults set here: TXTPoruke[835] and empty.
        /// </summary>
        public static void PopuniCertificatePoliciesFromCert(ref PocetniParametri.SertifikatSaStatusom SsaS)
        {
            try
            {
                int i = 0;
                SsaS.CertificatePolicyOID = PocetniParametri.TXTPoruke[835];
                SsaS.CertificatePolicyLocation = "";
                string txt = null;
                int j = 0;
                int loopTo = SsaS.cert.Extensions.Count - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    if ((SsaS.cert.Extensions[i].Oid.FriendlyName ?? "") == "Certificate Policies")
                    {
                        // Format(true) gives multi-line text, and the parsing below expects CRLF
                        // line breaks. A missing label or line break makes Substring throw, which
                        // lands in the catch.
                        txt = new AsnEncodedData(SsaS.cert.Extensions[i].Oid, SsaS.cert.Extensions[i].RawData).Format(true);
                        j = txt.IndexOf("Policy Identifier=");
                        txt = txt.Substring(j);
                        // Only the first policy is read. The OID runs from just after the first
                        // '=' up to the first CRLF. For example, "Policy Identifier=1.2.3"
                        // followed by CRLF gives "OID = 1.2.3".
                        SsaS.CertificatePolicyOID = "OID = " + txt.Substring(txt.IndexOf("=") + 1, txt.IndexOf("\r\n") - txt.IndexOf("=") - 1).Trim();
                        txt = txt.Substring(txt.IndexOf("Policy Qualifier Id=CPS"));
                        txt = txt.Substring(txt.IndexOf("Qualifier:"));
                        // 10 is the length of "Qualifier:", so this drops the label that comes
                        // after the CPS qualifier id.
                        txt = txt.Substring(10);
                        j = txt.IndexOf("\r\n");
                        // When the value starts on the next line, the leading CRLF is skipped, so
                        // the location is the text up to the following line break in either
                        // layout.
                        if (j == 0)
                        {
                            txt = txt.Substring(2);
                        }
                        j = txt.IndexOf("\r\n");
                        SsaS.CertificatePolicyLocation = txt.Substring(0, j).Trim();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // The error goes into SsaS.QC, not into the policy fields. PopuniQCSFromCert
                // overwrites SsaS.QC at its start, so calling it after this method replaces this
                // text.
                SsaS.QC = PocetniParametri.TXTPoruke[870] + ": " + PocetniParametri.TXTPoruke[866] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
        }
        /// <summary>
        /// Sets QC to TXTPoruke[835] as the value when no extension matches. For the first
        /// extension with the qcStatements OID it collects up to four statement texts through
        /// ProcessAsn1Elements and joins them with line breaks. A statement that is not present
        /// leaves an empty line.
        /// </summary>
        public static void PopuniQCSFromCert(ref PocetniParametri.SertifikatSaStatusom SsaS)
        {
            try
            {
                int i = 0;
                string Statement1 = "";
                string Statement2 = "";
                string Statement3 = "";
                string Statement4 = "";
                string Greska = "";
                SsaS.QC = PocetniParametri.TXTPoruke[835];
                int loopTo = SsaS.cert.Extensions.Count - 1;
                for (i = 0; i <= loopTo; i++)
                {
                    if ((SsaS.cert.Extensions[i].Oid.Value ?? "") == "1.3.6.1.5.5.7.1.3")
                    {
                        // GetInstance parses the raw DER bytes into a sequence. Bytes that do not
                        // form one make it throw, which the outer catch reports with texts 833 and
                        // 834.
                        ProcessAsn1Elements(Asn1Sequence.GetInstance(SsaS.cert.Extensions[i].RawData),
                            ref Statement1,
                            ref Statement2,
                            ref Statement3,
                            ref Statement4,
                            ref Greska);
                        // ProcessAsn1Elements catches its own exceptions into Greska, so an error
                        // found while walking the tree replaces all four statements with the error
                        // text alone.
                        if (string.IsNullOrEmpty(Greska))
                        {
                            SsaS.QC = Statement1 + System.Environment.NewLine + Statement2 + System.Environment.NewLine + Statement3
                                + System.Environment.NewLine + Statement4;
                        }
                        else
                        {
                            SsaS.QC = Greska;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                SsaS.QC = PocetniParametri.TXTPoruke[833] + ": " + PocetniParametri.TXTPoruke[834] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Parses the qcStatements DER bytes by hand. The input is copied into a 1-based array, so
        /// bajtovi[1] is the first byte and bajtovi[i + 1] is the byte after bajtovi[i]. Every tag and length here
        /// is one byte, so only short-form DER lengths are handled.
        /// </summary>
        public static void ConvertQCfromASN1toString(byte[] b, ref string QCStatement, ref string SSCD, ref string TransactionLimit, ref string RetentionPeriod, ref string Greska)
        {
            try
            {
                int i = 0;
                int j = 0;
                int k = 0;
                int l = 0;
                byte[] TempByteArrayFull = null;
                byte[] TempByteArrayFull1 = null;
                byte[] TempByteArray1 = null;
                byte[] bajtovi = new byte[b.Length + 1];
                int loopTo = b.Length;
                for (i = 1; i <= loopTo; i++)
                {
                    bajtovi[i] = b[i - 1];
                }
                // 48 is the DER SEQUENCE tag, so the outer value must be a SEQUENCE. bajtovi.Length - 3
                // equals b.Length - 2, so a 20-byte input must carry 18 in its length byte.
                if (bajtovi[1] != 48)
                {
                    Greska = PocetniParametri.TXTPoruke[837] + ": " + PocetniParametri.TXTPoruke[834];
                    return;
                }
                else if (bajtovi[2] != bajtovi.Length - 3)
                {
                    Greska = PocetniParametri.TXTPoruke[838] + ": " + PocetniParametri.TXTPoruke[834];
                    return;
                }
                // Each pass expects a statement SEQUENCE at bajtovi[i]. Its length byte bajtovi[i
                // + 1] sizes TempByteArrayFull, which is also 1-based, so its Length is the
                // content length + 1.
                int loopTo1 = bajtovi.Length - 1;
                for (i = 3; i <= loopTo1; i++)
                {
                    if (bajtovi[i] != 48)
                    {
                        Greska = PocetniParametri.TXTPoruke[839] + ": " + PocetniParametri.TXTPoruke[834];
                        return;
                    }
                    else
                    {
                        TempByteArrayFull = new byte[bajtovi[i + 1] + 1];
                        Array.Clear(TempByteArrayFull, 0, TempByteArrayFull.Length);
                        byte loopTo2 = bajtovi[i + 1];
                        for (j = 1; j <= loopTo2; j++)
                        {
                            TempByteArrayFull[j] = bajtovi[i + j + 1];
                        }
                        // A statement of fewer than 8 content bytes is skipped without checks. j
                        // ends at length + 1, so i += j lands on the last content byte and the
                        // loop's i++ moves to the next tag. For example, a tag at 3 with length 5
                        // moves i to 9, then to 10.
                        if (TempByteArrayFull.Length < 9)
                        {
                            i += j;
                        }
                        else
                        {
                            // Content bytes 1 to 7 must each equal a fixed value, and each
                            // mismatch has its own message text. A break here leaves the statement
                            // loop with Greska set.
                            if (TempByteArrayFull[1] != 6)
                            {
                                Greska = PocetniParametri.TXTPoruke[840] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[2] != 6)
                            {
                                Greska = PocetniParametri.TXTPoruke[841] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[3] != 4)
                            {
                                Greska = PocetniParametri.TXTPoruke[842] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[4] != 0)
                            {
                                Greska = PocetniParametri.TXTPoruke[843] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[5] != 142)
                            {
                                Greska = PocetniParametri.TXTPoruke[844] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[6] != 70)
                            {
                                Greska = PocetniParametri.TXTPoruke[845] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            else if (TempByteArrayFull[7] != 1)
                            {
                                Greska = PocetniParametri.TXTPoruke[846] + ": " + PocetniParametri.TXTPoruke[834];
                                break;
                            }
                            // Byte 8 chooses which output is filled: 1 QCStatement, 2
                            // TransactionLimit, 3 RetentionPeriod and 4 SSCD, while any other
                            // value fills nothing. A break inside these cases leaves only the
                            // switch, so the loop goes on to the next statement with Greska
                            // already set.
                            switch (TempByteArrayFull[8])
                            {
                                case 1:
                                    {
                                        // Only the eight OID bytes are expected, which gives a
                                        // Length of 9. Any further content sets an error and
                                        // leaves QCStatement unchanged.
                                        if (TempByteArrayFull.Length != 9)
                                        {
                                            Greska = PocetniParametri.TXTPoruke[847] + ": " + PocetniParametri.TXTPoruke[834];
                                            break;
                                        }
                                        QCStatement = PocetniParametri.TXTPoruke[856];
                                        break;
                                    }
                                case 2:
                                    {
                                        // Content byte 9 must be a SEQUENCE whose length byte,
                                        // byte 10, covers the rest of the content. If byte 9 is
                                        // not 48, nothing is written and no error is set.
                                        if (TempByteArrayFull[9] != 48)
                                        {
                                        }
                                        else if (TempByteArrayFull[10] != TempByteArrayFull.Length - 11)
                                        {
                                            Greska = PocetniParametri.TXTPoruke[848] + ": " + PocetniParametri.TXTPoruke[834];
                                        }
                                        else
                                        {
                                            string Currency = null;
                                            Int32 Count = 0;
                                            Int32 Exponent = 0;
                                            var loopTo3 = TempByteArrayFull.Length;
                                            // The body runs once. Since the length byte equals
                                            // Length - 11, k ends at 10 + length + 1 = Length and
                                            // k++ ends the loop, leaving the inner content 1-based
                                            // in TempByteArray1.
                                            for (k = 10; k <= loopTo3; k++)
                                            {
                                                TempByteArray1 = new byte[TempByteArrayFull[10] + 1];
                                                Array.Clear(TempByteArray1, 0, TempByteArray1.Length);
                                                byte loopTo4 = TempByteArrayFull[10];
                                                for (l = 1; l <= loopTo4; l++)
                                                {
                                                    TempByteArray1[l] = TempByteArrayFull[k + l];
                                                }
                                                k += l;
                                            }
                                            // The first inner element is the currency. Tag 19 is
                                            // read as text through Razno.StringIzBajtova, and tag
                                            // 2, the INTEGER tag, is read as a number. Any other
                                            // tag is an error.
                                            if (TempByteArray1[1] == 19)
                                            {
                                                TempByteArrayFull1 = new byte[TempByteArray1[2]];
                                                Array.Clear(TempByteArrayFull1, 0, TempByteArrayFull1.Length);
                                                int loopTo5 = TempByteArray1[2] - 1;
                                                for (k = 0; k <= loopTo5; k++)
                                                {
                                                    TempByteArrayFull1[k] = TempByteArray1[k + 3];
                                                }
                                                if (!Razno.StringIzBajtova(TempByteArrayFull1, ref Currency))
                                                {
                                                    Greska = PocetniParametri.TXTPoruke[849] + ": " + PocetniParametri.TXTPoruke[834];
                                                    break;
                                                }
                                            }
                                            else if (TempByteArray1[1] == 2)
                                            {
                                                // Integer bytes are reversed into a 4-byte buffer
                                                // for BitConverter.ToInt32, which reads in the
                                                // machine's byte order, so this matches a
                                                // little-endian machine. For example, content 01 F4
                                                // becomes F4 01 00 00, which is 500.
                                                TempByteArrayFull1 = new byte[4];
                                                Array.Clear(TempByteArrayFull1, 0, TempByteArrayFull1.Length);
                                                int loopTo6 = TempByteArray1[2] - 1;
                                                for (k = 0; k <= loopTo6; k++)
                                                {
                                                    TempByteArrayFull1[loopTo6 - k] = TempByteArray1[k + 3];
                                                }
                                                Currency = Conversions.ToString(BitConverter.ToInt32(TempByteArrayFull1, 0));
                                            }
                                            else
                                            {
                                                Greska = PocetniParametri.TXTPoruke[850] + ": " + PocetniParametri.TXTPoruke[834];
                                                break;
                                            }
                                            // The currency content starts at index 3 and is
                                            // TempByteArray1[2] bytes long, so l lands on the tag
                                            // of the amount that follows.
                                            l = TempByteArray1[2] + 3;
                                            if (TempByteArray1[l] != 2)
                                            {
                                                Greska = PocetniParametri.TXTPoruke[851] + ": " + PocetniParametri.TXTPoruke[834];
                                            }
                                            else
                                            {
                                                TempByteArrayFull1 = new byte[4];
                                                Array.Clear(TempByteArrayFull1, 0, TempByteArrayFull1.Length);
                                                int loopTo7 = TempByteArray1[l + 1] - 1;
                                                for (k = 0; k <= loopTo7; k++)
                                                {
                                                    TempByteArrayFull1[loopTo7 - k] = TempByteArray1[k + l + 2];
                                                }
                                                Count = BitConverter.ToInt32(TempByteArrayFull1, 0);
                                                // l moves past the amount's tag, its length byte and
                                                // its content to the exponent's tag.
                                                l = TempByteArray1[2] + 3 + TempByteArray1[l + 1] + 2;
                                                if (TempByteArray1[l] != 2)
                                                {
                                                    Greska = PocetniParametri.TXTPoruke[852] + ": " + PocetniParametri.TXTPoruke[834];
                                                }
                                                else if (l + TempByteArray1[l + 1] + 1 != TempByteArray1.Length - 1)
                                                {
                                                    Greska = PocetniParametri.TXTPoruke[853] + ": " + PocetniParametri.TXTPoruke[834];
                                                }
                                                else
                                                {
                                                    TempByteArrayFull1 = new byte[4];
                                                    Array.Clear(TempByteArrayFull1, 0, TempByteArrayFull1.Length);
                                                    int loopTo8 = TempByteArray1[l + 1] - 1;
                                                    for (k = 0; k <= loopTo8; k++)
                                                    {
                                                        TempByteArrayFull1[loopTo8 - k] = TempByteArray1[k + l + 2];
                                                    }
                                                    Exponent = BitConverter.ToInt32(TempByteArrayFull1, 0);
                                                    // The limit is Count × 10^Exponent. For example,
                                                    // Count 5 and Exponent 3 give 5000, which N2 shows
                                                    // as 5,000.00 under an en-US culture.
                                                    double Limit = Count * Math.Pow(10, Exponent);
                                                    TransactionLimit = PocetniParametri.TXTPoruke[857] + ": " + Limit.ToString("N2") + " " + Currency
                                                        + " (" + PocetniParametri.TXTPoruke[858] + ": " + Count.ToString() + ", "
                                                        + PocetniParametri.TXTPoruke[859] + ": " + Exponent.ToString() + ", " + PocetniParametri.TXTPoruke[860] + ": " + Currency + ")";
                                                }
                                            }
                                        }
                                        break;
                                    }
                                case 3:
                                    {
                                        // An INTEGER is expected at content byte 9. Its length is
                                        // byte 10, and its value bytes start at 11 and are
                                        // reversed as in case 2.
                                        if (TempByteArrayFull[9] != 2)
                                        {
                                            Greska = PocetniParametri.TXTPoruke[854] + ": " + PocetniParametri.TXTPoruke[834];
                                        }
                                        else
                                        {
                                            TempByteArrayFull1 = new byte[4];
                                            Array.Clear(TempByteArrayFull1, 0, TempByteArrayFull1.Length);
                                            int loopTo9 = TempByteArrayFull[10] - 1;
                                            for (k = 0; k <= loopTo9; k++)
                                            {
                                                TempByteArrayFull1[loopTo9 - k] = TempByteArrayFull[10 + k + 1];
                                            }
                                            RetentionPeriod = PocetniParametri.TXTPoruke[861] + ": " + BitConverter.ToInt32(TempByteArrayFull1, 0).ToString() + " " + PocetniParametri.TXTPoruke[862];
                                        }
                                        break;
                                    }
                                case 4:
                                    {
                                        // Like case 1, this statement must carry nothing beyond
                                        // the eight OID bytes.
                                        if (TempByteArrayFull.Length != 9)
                                        {
                                            Greska = PocetniParametri.TXTPoruke[855] + ": " + PocetniParametri.TXTPoruke[834];
                                        }
                                        else
                                        {
                                            SSCD = PocetniParametri.TXTPoruke[863];
                                        }
                                        break;
                                    }
                            }

                            // Same advance as the short-statement branch, to the next statement's
                            // tag.
                            i += j;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Greska = PocetniParametri.TXTPoruke[836] + ": " + PocetniParametri.TXTPoruke[834] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Walks a BouncyCastle sequence and recurses into nested sequences with the same ref
        /// outputs, so a later statement of the same kind overwrites an earlier one. Only OID
        /// elements and sequences are looked at, and any other element type is passed over.
        /// </summary>
        public static void ProcessAsn1Elements(Asn1Sequence sequence, ref string QCStatement, ref string SSCD, ref string TransactionLimit, ref string RetentionPeriod, ref string Greska)
        {
            try
            {
                foreach (Asn1Encodable element in sequence)
                {
                    if (element is DerObjectIdentifier oid)
                    {
                        {
                            Asn1Encodable TransactionLimitAsn;
                            Asn1Encodable RetentionPeriodAsn;
                            // QCStatement is shared by three OIDs here, so whichever of them is
                            // visited last decides its text.
                            switch (oid.Id)
                            {
                                case "0.4.0.1862.1.1":
                                    {
                                        QCStatement = PocetniParametri.TXTPoruke[856];
                                        break;
                                    }
                                case "0.4.0.1862.1.2":
                                    {
                                        // The value is taken from element 1 of the sequence that
                                        // holds the OID, that is, the element after it in the same
                                        // statement.
                                        if (sequence.Count <= 1)
                                        {
                                            TransactionLimitAsn = null;
                                        }
                                        else
                                        {
                                            TransactionLimitAsn = sequence[1];
                                        }
                                        string CurrencyPrint = null;
                                        int Count = 0;
                                        int Exponent = 0;
                                        double Transaction = 0d;
                                        if (TransactionLimitAsn is object)
                                        {
                                            // The value's ToString is the bracketed,
                                            // comma-separated list form, split on brackets and
                                            // commas. For example, "[RSD, 5, 3]" gives "RSD", " 5"
                                            // and " 3", and int.Parse accepts the leading space. A
                                            // list of any other length writes nothing.
                                            string[] ss = TransactionLimitAsn.ToString().Split(new char[] { '[', ',', ']' }, StringSplitOptions.RemoveEmptyEntries);
                                            if (ss.Length == 3)
                                            {
                                                // Currency text is kept only for the two values
                                                // listed. Any other value leaves CurrencyPrint null,
                                                // which prints as nothing in the message.
                                                if (ss[0].Equals("RSD"))
                                                {
                                                    CurrencyPrint = "RSD";
                                                }
                                                else if (ss[0].Equals("983"))
                                                {
                                                    CurrencyPrint = Conversions.ToString(int.Parse(ss[0]));
                                                }
                                                Count = int.Parse(ss[1]);
                                                Exponent = int.Parse(ss[2]);
                                                Transaction = Count * Math.Pow(10, Exponent);
                                                TransactionLimit = PocetniParametri.TXTPoruke[857] + ": " + Transaction.ToString("N2") + " " + CurrencyPrint
                                                    + " (" + PocetniParametri.TXTPoruke[858] + ": " + Count.ToString() + ", " + PocetniParametri.TXTPoruke[859] + ": " + Exponent.ToString()
                                                    + ", " + PocetniParametri.TXTPoruke[860] + ": " + CurrencyPrint + ")";
                                            }
                                        }
                                        // return ends only this sequence. A parent call in the
                                        // recursion goes on with its next element, so later
                                        // statements are still read.
                                        return;
                                    }
                                case "0.4.0.1862.1.3":
                                    {
                                        if (sequence.Count > 1)
                                        {
                                            RetentionPeriodAsn = sequence[1];
                                        }
                                        else
                                        {
                                            RetentionPeriodAsn = null;
                                        }
                                        if (RetentionPeriodAsn is object)
                                        {
                                            // The retention value is printed through its own
                                            // ToString, with no check of its type.
                                            RetentionPeriod = PocetniParametri.TXTPoruke[861] + ": " + RetentionPeriodAsn.ToString() + " " + PocetniParametri.TXTPoruke[862];
                                        }
                                        return;
                                    }
                                case "0.4.0.1862.1.4":
                                    {
                                        SSCD = PocetniParametri.TXTPoruke[863];
                                        break;
                                    }
                                case "0.4.0.1862.1.6.1":
                                    {
                                        QCStatement = PocetniParametri.TXTPoruke[872];
                                        break;
                                    }
                                case "0.4.0.1862.1.6.2":
                                    {
                                        QCStatement = PocetniParametri.TXTPoruke[873];
                                        break;
                                    }
                            }
                        }
                    }
                    else if (element is Asn1Sequence seq)
                    {
                        ProcessAsn1Elements(seq, ref QCStatement, ref SSCD, ref TransactionLimit, ref RetentionPeriod, ref Greska);
                    }
                }
            }
            catch (Exception ex)
            {
                Greska = PocetniParametri.TXTPoruke[836] + ": " + PocetniParametri.TXTPoruke[834] + System.Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
        }


        /// <summary>
        /// Splits on commas only and keeps the text after the first '=' of the last part that
        /// contains "C=". For example, "CN=Test, O=Org, C=RS" gives "RS". Parts are not trimmed,
        /// and a null subject throws to the caller.
        /// </summary>
        public string GetLocationFromSubject(string subject)
        {
            string location = string.Empty;
            try
            {
                string[] splitedVal = subject.Split(',');
                foreach (string item in splitedVal)
                {
                    if (item.Contains("C="))
                    {
                        location = item.Substring(item.IndexOf("=") + 1, item.Length - (item.IndexOf("=") + 1));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return location;
        }

        /// <summary>
        /// Same scan for "CN=", where the last matching part wins. For example, "CN=Test User,
        /// O=Org" gives "Test User". A subject with no such part returns an empty string.
        /// </summary>
        public string GetContactInfoFromSubject(string subject)
        {
            string contactInfo = string.Empty;
            try
            {
                string[] splitedVal = subject.Split(',');
                foreach (string item in splitedVal)
                {
                    if (item.Contains("CN="))
                    {
                        contactInfo = item.Substring(item.IndexOf("=") + 1, item.Length - (item.IndexOf("=") + 1));
                    }

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return contactInfo;
        }
    }
}
