/*
 * Decides whether an X.509 certificate was revoked at a given moment by asking online sources over
 * HTTP. Both public methods run Proveri. Proveri parses the certificate with BouncyCastle and
 * searches the certificate stores for its issuer; with no issuer found, nothing is asked. It then
 * tries the OCSP responders from the AIA extension (when OCSP is wanted), followed by every
 * http(s) full-name CRL distribution point, in order. The first source that gives an
 * issuer-signed, current answer decides the result through Postavi. Failures at any step are
 * swallowed and count as no answer, and all downloads go synchronously through one shared
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcSertifikat = Org.BouncyCastle.X509.X509Certificate;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Revocation status of a certificate at a given time, from the OCSP responder in the
    /// certificate's authority information access and from the CRLs at its CRL distribution
    /// points. An answer counts only when it is signed by the certificate's issuer, found in the
    /// user's certificate stores (CurrentUser Root, CA, My, then LocalMachine Root, CA).
    /// </summary>
    public class CRLCheck
    {
        public enum RevocationOverallStatus
        {
            NotRevoked,
            Revoked,
            // No source gave an answer signed by the issuer (or the issuer was not found).
            Undetermined
        }

        /// <summary>
        /// A new instance starts Undetermined, and Postavi is the only code that changes it. Each
        /// call of Proveri fills a fresh one, so the reason code stays 0 unless a revocation is
        /// recorded.
        /// </summary>
        public class DetailsOfRevokedCertificate
        {
            public RevocationOverallStatus OverallStatus = RevocationOverallStatus.Undetermined;
            // UTC; set when OverallStatus is Revoked.
            public DateTime revocationDateTime;
            // RFC 5280 CRLReason (0 unspecified, 1 keyCompromise, ...); 0 when the answer gives none.
            public int revocationReasonCode;
        }

        // Short timeout, so an unreachable authority gives Undetermined fast.
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Asks OCSP first; when there is no responder or no valid answer (also "unknown"), reads
        /// the CRLs. Revoked means revoked at or before time (local, or UTC when its Kind says so).
        /// </summary>
        public DetailsOfRevokedCertificate CertificateRevocationStatusOcspThenCrl(X509Certificate2 cert, DateTime time)
        {
            return Proveri(cert, time, true);
        }

        public DetailsOfRevokedCertificate CertificateRevocationStatusCrlOnly(X509Certificate2 cert, DateTime time)
        {
            return Proveri(cert, time, false);
        }

        /// <summary>
        /// saOcsp only decides whether OCSP responders are asked before the CRLs are read. Both
        /// entry points share the rest of the path.
        /// </summary>
        private static DetailsOfRevokedCertificate Proveri(X509Certificate2 cert, DateTime time, bool saOcsp)
        {
            DetailsOfRevokedCertificate rezultat = new DetailsOfRevokedCertificate();
            // ToUniversalTime treats Unspecified like Local. For example, 12:00 Unspecified on a
            // machine at UTC+2 becomes 10:00 UTC, and all comparisons below use that value.
            DateTime vremeUtc = time.Kind == DateTimeKind.Utc ? time : time.ToUniversalTime();
            try
            {
                // The certificate is read into BouncyCastle form so its extensions and signature
                // can be checked with that library.
                BcSertifikat sertifikat = new X509CertificateParser().ReadCertificate(cert.RawData);
                BcSertifikat izdavalac = NadjiIzdavaoca(sertifikat);
                // No answer can be verified without the issuer's key, so no request is made and
                // the result stays Undetermined.
                if (izdavalac == null)
                    return rezultat;
                if (saOcsp)
                {
                    AuthorityInformationAccess aia = AuthorityInformationAccess.GetInstance(
                        X509ExtensionUtilities.FromExtensionValue(sertifikat, X509Extensions.AuthorityInfoAccess));
                    // The null check covers a certificate that has no AIA extension; OCSP is then
                    // skipped and the CRLs are tried.
                    if (aia != null)
                    {
                        foreach (AccessDescription opis in aia.GetAccessDescriptions())
                        {
                            // Only id-ad-ocsp entries are used, so caIssuers entries are passed
                            // over. A non-http(s) location turns into a null URL, which PitajOcsp
                            // rejects. A false from one responder moves on to the next responder,
                            // then to the CRLs.
                            if (opis.AccessMethod.Equals(AccessDescription.IdADOcsp) && PitajOcsp(Adresa(opis.AccessLocation), sertifikat, izdavalac, vremeUtc, rezultat))
                                return rezultat;
                        }
                    }
                }
                CrlDistPoint tacke = CrlDistPoint.GetInstance(
                    X509ExtensionUtilities.FromExtensionValue(sertifikat, X509Extensions.CrlDistributionPoints));
                if (tacke != null)
                {
                    foreach (DistributionPoint tacka in tacke.GetDistributionPoints())
                    {
                        // Only fullName points are read; a point given relative to the CRL issuer,
                        // or without a name, is skipped.
                        if (tacka.DistributionPointName == null || tacka.DistributionPointName.Type != DistributionPointName.FullName)
                            continue;
                        foreach (GeneralName ime in GeneralNames.GetInstance(tacka.DistributionPointName.Name).GetNames())
                        {
                            // Every URI of every point is tried in order until one CRL decides.
                            // For example, a point listing an ldap URI and then an http URI
                            // downloads only the http one.
                            if (ProcitajCrl(Adresa(ime), sertifikat, izdavalac, vremeUtc, rezultat))
                                return rezultat;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A certificate or extension that cannot be read leaves the result Undetermined.
            }
            // Reached only when no source decided or something threw; the result is still
            // Undetermined here.
            return rezultat;
        }

        private static bool PitajOcsp(string url, BcSertifikat sertifikat, BcSertifikat izdavalac, DateTime vremeUtc, DetailsOfRevokedCertificate rezultat)
        {
            if (url == null)
                return false;
            try
            {
                OcspReqGenerator generator = new OcspReqGenerator();
                // The request names the certificate by SHA-1 hashes of the issuer's name and key,
                // together with the serial number.
                generator.AddRequest(new CertificateID(CertificateID.DigestSha1, izdavalac, sertifikat.SerialNumber));
                HttpRequestMessage zahtev = new HttpRequestMessage(HttpMethod.Post, url);
                zahtev.Content = new ByteArrayContent(generator.Generate().GetEncoded());
                zahtev.Content.Headers.ContentType = new MediaTypeHeaderValue("application/ocsp-request");
                // Preuzmi throws on a non-2xx status or a timeout, and the catch below turns that
                // into no answer.
                OcspResp odgovor = new OcspResp(Preuzmi(zahtev));
                // A status other than Successful, or a response that is not a basic OCSP response,
                // leaves osnovni null.
                BasicOcspResp osnovni = odgovor.Status == OcspRespStatus.Successful ? odgovor.GetResponseObject() as BasicOcspResp : null;
                // The answer must verify with the issuer's own public key. An answer signed by a
                // separate responder certificate fails here and counts as no answer.
                if (osnovni == null || !osnovni.Verify(izdavalac.GetPublicKey()))
                    return false;
                foreach (SingleResp jedan in osnovni.Responses)
                {
                    CertificateID id = jedan.GetCertID();
                    // Entries about other certificates are skipped. Every branch after this
                    // returns, so only the first matching entry is looked at.
                    if (!id.SerialNumber.Equals(sertifikat.SerialNumber) || !id.MatchesIssuer(izdavalac))
                        continue;
                    // The nextUpdate is compared with the current clock, so an answer that is
                    // already stale is dropped and the next source is tried.
                    if (jedan.NextUpdate.HasValue && jedan.NextUpdate.Value < DateTime.UtcNow)
                        return false;
                    object status = jedan.GetCertStatus();
                    if (status == CertificateStatus.Good)
                    {
                        Postavi(rezultat, null, 0, vremeUtc);
                        return true;
                    }
                    RevokedStatus opozvan = status as RevokedStatus;
                    if (opozvan != null)
                    {
                        // A missing reason becomes 0. Postavi compares the revocation time with
                        // the asked time: asked for 10:00 UTC, a revocation at 11:00 gives
                        // NotRevoked, and one at 09:00 gives Revoked with 09:00.
                        Postavi(rezultat, opozvan.RevocationTime, opozvan.HasRevocationReason ? opozvan.RevocationReason : 0, vremeUtc);
                        return true;
                    }
                    // Unknown: no answer from this responder.
                    return false;
                }
            }
            catch (Exception)
            {
                // Unreachable, timed out or not an OCSP answer.
            }
            // Also reached when no entry in the answer matches the certificate.
            return false;
        }

        private static bool ProcitajCrl(string url, BcSertifikat sertifikat, BcSertifikat izdavalac, DateTime vremeUtc, DetailsOfRevokedCertificate rezultat)
        {
            if (url == null)
                return false;
            try
            {
                // A response body that holds no CRL yields null and is rejected together with the
                // checks below.
                X509Crl crl = new X509CrlParser().ReadCrl(Preuzmi(new HttpRequestMessage(HttpMethod.Get, url)));
                // The CRL must name the issuer and be signed by the issuer's key. A CRL from
                // another issuer name, or signed with another key, is ignored.
                if (crl == null || !crl.IssuerDN.Equivalent(izdavalac.SubjectDN) || !crl.IsSignatureValid(izdavalac.GetPublicKey()))
                    return false;
                // A CRL past its nextUpdate is dropped; one without a nextUpdate is accepted.
                if (crl.NextUpdate.HasValue && crl.NextUpdate.Value < DateTime.UtcNow)
                    return false;
                X509CrlEntry stavka = crl.GetRevokedCertificate(sertifikat.SerialNumber);
                // A serial number absent from a valid, current CRL means the certificate was not
                // revoked.
                if (stavka == null)
                {
                    Postavi(rezultat, null, 0, vremeUtc);
                    return true;
                }
                // The entry's reasonCode extension gives the reason, and its absence gives 0. A
                // value too large for an int throws, and the CRL then counts as no answer.
                Asn1Object razlog = X509ExtensionUtilities.FromExtensionValue(stavka, X509Extensions.ReasonCode);
                Postavi(rezultat, stavka.RevocationDate, razlog == null ? 0 : DerEnumerated.GetInstance(razlog).IntValueExact, vremeUtc);
                return true;
            }
            catch (Exception)
            {
                // Unreachable, timed out or not a CRL.
            }
            return false;
        }

        private static void Postavi(DetailsOfRevokedCertificate rezultat, DateTime? opozvanUtc, int razlog, DateTime vremeUtc)
        {
            // The comparison is done in UTC and includes the boundary: a revocation at exactly the
            // asked time counts as revoked. A revocation later than the asked time gives
            // NotRevoked.
            if (opozvanUtc.HasValue && opozvanUtc.Value.ToUniversalTime() <= vremeUtc)
            {
                rezultat.OverallStatus = RevocationOverallStatus.Revoked;
                // SpecifyKind marks the stored time as UTC for callers.
                rezultat.revocationDateTime = DateTime.SpecifyKind(opozvanUtc.Value.ToUniversalTime(), DateTimeKind.Utc);
                rezultat.revocationReasonCode = razlog;
            }
            else
            {
                rezultat.OverallStatus = RevocationOverallStatus.NotRevoked;
            }
        }

        private static byte[] Preuzmi(HttpRequestMessage zahtev)
        {
            // The send is synchronous, and EnsureSuccessStatusCode throws for any non-2xx status.
            // Both callers catch that and treat it as no answer.
            using (HttpResponseMessage odgovor = http.Send(zahtev))
            {
                odgovor.EnsureSuccessStatusCode();
                MemoryStream ms = new MemoryStream();
                odgovor.Content.ReadAsStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Adresa(GeneralName ime)
        {
            // Only URI names can be fetched; DNS, directory and other name kinds give null.
            if (ime.TagNo != GeneralName.UniformResourceIdentifier)
                return null;
            string url = DerIA5String.GetInstance(ime.Name).GetString();
            // ldap, file and other schemes give null, so no request is made for them.
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
        }

        // The issuer is a certificate in the user's stores whose subject is the certificate's
        // issuer name and whose key verifies the certificate's signature.
        private static BcSertifikat NadjiIzdavaoca(BcSertifikat sertifikat)
        {
            // The two arrays are paired by index, giving the search order CurrentUser Root, CA,
            // My, then LocalMachine Root, CA. The first match ends the search.
            StoreLocation[] lokacije = { StoreLocation.CurrentUser, StoreLocation.CurrentUser, StoreLocation.CurrentUser, StoreLocation.LocalMachine, StoreLocation.LocalMachine };
            StoreName[] imena = { StoreName.Root, StoreName.CertificateAuthority, StoreName.My, StoreName.Root, StoreName.CertificateAuthority };
            for (int i = 0; i < imena.Length; i++)
            {
                try
                {
                    using (X509Store store = new X509Store(imena[i], lokacije[i]))
                    {
                        // OpenExistingOnly makes a missing store throw instead of being created.
                        // The catch skips that store.
                        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                        foreach (X509Certificate2 kandidat in store.Certificates)
                        {
                            // A candidate whose subject matches the issuer name but whose key does
                            // not verify the signature is passed over, so the search continues.
                            BcSertifikat izdavalac = IzdavalacIli(kandidat, sertifikat);
                            if (izdavalac != null)
                                return izdavalac;
                        }
                    }
                }
                catch (Exception)
                {
                    // A store that does not exist or cannot be opened here is skipped.
                }
            }
            return null;
        }

        private static BcSertifikat IzdavalacIli(X509Certificate2 kandidat, BcSertifikat sertifikat)
        {
            try
            {
                BcSertifikat izdavalac = new X509CertificateParser().ReadCertificate(kandidat.RawData);
                // Both the name and the signature must match, so the returned certificate's key is
                // the one later used to verify OCSP answers and CRLs.
                if (izdavalac.SubjectDN.Equivalent(sertifikat.IssuerDN) && sertifikat.IsSignatureValid(izdavalac.GetPublicKey()))
                    return izdavalac;
            }
            catch (Exception)
            {
                // A key of another kind or an unreadable certificate is not the issuer.
            }
            return null;
        }
    }
}
