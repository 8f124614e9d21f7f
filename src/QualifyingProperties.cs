/*
 * Parses a XAdES QualifyingProperties element into nested value-type structs, with one Protumaci
 * method per element level and ProtumaciQualifyingProperties as the entry point. A level's method
 * first scans its element's children, comparing names case-insensitively and namespaces exactly
 * and rejecting duplicates and unknown names. It then hands each captured child to the next
 * level's method, passing the target struct field by ref so results are written in place. The
 * parsers report success as true, and failure as false with a message in the shared Greska field;
 * exceptions inside a parser are caught and turned into such a message.
 */
using ElektronskiPotpis = Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlTypes;
using System.Xml;
using System.Xml.Schema;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul {
    /// <summary>
    /// The parse result is held in the public SignedProperties and UnsignedProperties fields, and
    /// the last error text in Greska, so one instance carries the state of one parse; Greska is
    /// reset only when ProtumaciQualifyingProperties starts.
    /// </summary>
    public class QualifyingProperties {
        /// <summary>
        /// Filled by ProtumaciCommitmentTypeIndication, whose one success path requires an
        /// AllSignedDataObjects child, so after a successful parse of that element
        /// AllSignedDataObjects is true; if the element is absent the field keeps its default of
        /// false.
        /// </summary>
        public struct structCommitmentTypeIndication {

            public bool AllSignedDataObjects;

            public structObjectIdentifierType CommitmentTypeID;
        }

        /// <summary>
        /// Shared shape for identifier elements, used both for CommitmentTypeID and for SigPolicyID
        /// inside the policy identifier struct.
        /// </summary>
        public struct structObjectIdentifierType {
            public string Identifier;
            public string Description;
            /// <summary>
            /// As a struct member this list starts as null and stays null until something assigns
            /// it.
            /// </summary>
            public List<AllCollections> DocumentationReferences;
        }

        public struct structSigPolicyQualifier {
            public string SPURI;
        }

        public struct structSignaturePolicyIdentifier {
            public bool Implied;
            public structObjectIdentifierType SigPolicyID;
            public Collection<object> Transforms;
            public string HashDigestMetod;
            public string HashDigestValue;
            public List<AllCollections> SigPolicyQualifiers;
        }

        /// <summary>
        /// Holds the Algorithm attribute of CanonicalizationMethod and the raw text of
        /// EncapsulatedTimeStamp exactly as found in the XML, with no decoding.
        /// </summary>
        public struct structSignatureTimeStamp {
            public string CanonicalizationMethod;
            public string EncapsulatedTimeStamp;
        }

        public struct structSignedDataObjectProperties {
            public structCommitmentTypeIndication CommitmentTypeIndication;
        }

        /// <summary>
        /// Root of the signed branch of the result; because it is a struct field, nested parsers
        /// receive its members by ref and write into the field itself rather than into a copy.
        /// </summary>
        public structSignedProperties SignedProperties;
        /// <summary>
        /// Root of the unsigned branch of the result, filled the same way through ref arguments by
        /// ProtumaciUnsignedProperties and the methods below it.
        /// </summary>
        public structUnsignedProperties UnsignedProperties;
        /// <summary>
        /// Error text of the last failure: a TXTPoruke entry, a colon and an English detail, or for
        /// a caught exception two TXTPoruke entries, a line break and the exception message; a
        /// Razno conversion error is copied as is.
        /// </summary>
        public string Greska;

        public struct structSignedProperties {
            public structSignedSignatureProperties SignedSignatureProperties;
            public structSignedDataObjectProperties SignedDataObjectProperties;
        }

        public struct structSignedSignatureProperties {
            public DateTime SigningTime;
            /// <summary>
            /// Starts as null; ProtumaciSigningCertificate creates it when first needed and appends
            /// one entry per Cert element, never clearing what is already there.
            /// </summary>
            public List<AllCollections> SigningCertificate;
            public structSignaturePolicyIdentifier SignaturePolicyIdentifier;
        }

        /// <summary>
        /// Built for each Cert element inside SigningCertificateV2 and appended to
        /// SigningCertificate through the Item of a new AllCollections entry.
        /// </summary>
        public struct structSigningCertificate {
            public string DigestMetod;
            public string DigestValue;
            public string X509issuerName;
            public string X509SerialNumber;
        }

        public struct structUnsignedProperties {
            public structUnsignedSignatureProperties UnsignedSignatureProperties;
        }

        public struct structUnsignedSignatureProperties {
            public structSignatureTimeStamp SignatureTimeStamp;
        }

        public bool ProtumaciObjectIdentifierType(XmlNode SourceXML
                                                  , ref structObjectIdentifierType DestStructura
                                                  , string NsForXades) {
            return false;
        }


        /// <summary>
        /// Entry point of the parse. The scan only captures SignedProperties and
        /// UnsignedProperties; their contents are parsed after the whole loop. For example,
        /// whitespace, then SignedProperties, then UnsignedProperties, both in the XAdES namespace,
        /// are captured and parsed; adding a sibling named Foo fails during the scan before either
        /// child is parsed.
        /// </summary>
        public bool ProtumaciQualifyingProperties(XmlElement QualifyingPropertiesXML) {
            bool funkcija = false;
            try {
                // Reset at the start so a message from an earlier call on the same instance cannot
                // survive a successful parse through this method.
                Greska = "";
                XmlNode chSignedProperties = null;
                XmlNode chUnsignedProperties = null;
                // Only element children are checked; whitespace and comments between them are
                // skipped. Names are compared by uppercasing LocalName, so "signedproperties" is
                // accepted too. Only the namespace is compared exactly.
                foreach (XmlNode node in QualifyingPropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    if (stringUpper == "SignedProperties".ToUpper()) {
                        // The first occurrence is kept; a second element of the same name fails at
                        // once, even when the first one was valid.
                        if (chSignedProperties == null) {
                            // NamespaceURI is compared as an exact string with the XAdES 1.3.2
                            // namespace; an element with no prefix and no default namespace has an
                            // empty URI and fails here.
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[522] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chSignedProperties = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[547] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "UnsignedProperties".ToUpper()) {
                        if (chUnsignedProperties == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[522] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chUnsignedProperties = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[547] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else {
                        // Any element name other than the two above ends the parse, so extension
                        // elements are not tolerated at this level.
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[565] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // The signed part is parsed before the unsigned part whatever their document
                // order. Both are optional here, so an empty QualifyingProperties returns true
                // with both result fields left as they were. The casts always succeed because only
                // element nodes are captured.
                if ((chSignedProperties != null) && !ProtumaciSignedProperties((XmlElement)chSignedProperties
                                                                               , ref SignedProperties)) {
                    return funkcija;
                }
                if ((chUnsignedProperties != null) && !ProtumaciUnsignedProperties((XmlElement)chUnsignedProperties
                                                                                   , ref UnsignedProperties)) {
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[608] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }

        /// <summary>
        /// Accepts at most one SignedSignatureProperties, which is required, and at most one
        /// SignedDataObjectProperties, which is optional, in any order, then parses them in that
        /// fixed order. Parsed values are written through the members of the instance's
        /// SignedProperties field.
        /// </summary>
        public bool ProtumaciSignedProperties(XmlElement SignedPropertiesXML
                                              , ref structSignedProperties SignedSignatureProperties) {
            bool funkcija = false;
            try {
                XmlNode chSignedSignatureProperties = null;
                XmlNode chSignedDataObjectProperties = null;
                foreach (XmlNode node in SignedPropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    // Both names are checked against the XAdES namespace and for repetition
                    // exactly as in the level above, each with its own message entry.
                    if (stringUpper == "SignedSignatureProperties".ToUpper()) {
                        if (chSignedSignatureProperties == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[523] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chSignedSignatureProperties = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[562] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "SignedDataObjectProperties".ToUpper()) {
                        if (chSignedDataObjectProperties == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[524] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chSignedDataObjectProperties = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[548] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[566] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // A missing SignedSignatureProperties is an error, even though every child that
                // was present passed the scan; for example, a SignedProperties holding only
                // SignedDataObjectProperties fails here.
                if (chSignedSignatureProperties != null) {
                    if (!ProtumaciSignedSignatureProperties(chSignedSignatureProperties
                                                            , ref SignedProperties.SignedSignatureProperties)) {
                        return funkcija;
                    }
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[594] + ": "
                             + "Element <SignedSignatureProperties> must exist.";
                    return funkcija;
                }
                // SignedDataObjectProperties is parsed only after the signature properties
                // succeeded, so a failure there returns before this optional part is read.
                if ((chSignedDataObjectProperties != null) && !ProtumaciSignedDataObjectProperties(
                        chSignedDataObjectProperties, ref SignedProperties.SignedDataObjectProperties)) {
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[609] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Unlike the signed branch, the child name is matched without a namespace test. Exactly
        /// one UnsignedSignatureProperties is required, so an UnsignedProperties element with no
        /// element children fails after the scan, and any other child name fails during it.
        /// </summary>
        public bool ProtumaciUnsignedProperties(XmlElement UnsignedPropertiesXML
                                                , ref structUnsignedProperties UnsignedSignatureProperties) {
            bool funkcija = false;
            try {
                XmlNode chUnsignedSignatureProperties = null;
                foreach (XmlNode node in UnsignedPropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    if (node.LocalName.ToUpper()
                        == "UnsignedSignatureProperties".ToUpper()) {
                        if (chUnsignedSignatureProperties == null) {
                            chUnsignedSignatureProperties = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[562] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[566] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // The parsed values go through the UnsignedSignatureProperties member of the
                // instance's UnsignedProperties field.
                if (chUnsignedSignatureProperties != null) {
                    if (!ProtumaciUnsignedSignatureProperties(chUnsignedSignatureProperties
                                                              , ref UnsignedProperties
                                                                   .UnsignedSignatureProperties)) {
                        return funkcija;
                    }
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[594] + ": "
                             + "Element <SignedSignatureProperties> must exist.";
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[609] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Recognises SigningTime, which is namespace-checked, and SigningCertificateV2, which is
        /// matched by name alone. SignaturePolicyIdentifier and SignatureProductionPlaceV2 are
        /// allowed, SignerRole is refused as not implemented, and any other name fails. After the
        /// scan, a captured SigningTime and a captured SigningCertificateV2 are each parsed; both
        /// are optional.
        /// </summary>
        public bool ProtumaciSignedSignatureProperties(XmlNode SignedSignaturePropertiesXML
                                                       , ref structSignedSignatureProperties
                                                             SignedSignatureProperties) {
            bool funkcija = false;
            try {
                XmlNode chSigningTime = null;
                XmlNode chSigningCertificate = null;
                XmlNode chSignaturePolicyIdentifier = null;
                foreach (XmlNode node in SignedSignaturePropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    if (stringUpper == "SigningTime".ToUpper()) {
                        if (chSigningTime == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[525] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chSigningTime = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[549] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "SigningCertificateV2".ToUpper()) {
                        // There is no namespace test for SigningCertificateV2; only repetition is
                        // checked before it is kept for ProtumaciSigningCertificate.
                        if (chSigningCertificate == null) {
                            chSigningCertificate = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[790] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if ((stringUpper == "SignaturePolicyIdentifier".ToUpper())
                               || (stringUpper == "SignatureProductionPlaceV2".ToUpper())) {
                    } else if (stringUpper == "SignerRole".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[579] + ": " + "Element <"
                                 + node.LocalName + "> is not implemented.";
                        return funkcija;
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[567] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // SigningTime is converted before the certificate is read; if the conversion fails
                // the method returns at once and SigningCertificate is not touched.
                if ((chSigningTime != null)
                    && !ProtumaciSigningTime(chSigningTime, ref SignedSignatureProperties.SigningTime)) {
                    return funkcija;
                }
                if ((chSigningCertificate != null) && !ProtumaciSigningCertificate(chSigningCertificate
                                                                                   , ref SignedSignatureProperties
                                                                                        .SigningCertificate)) {
                    return funkcija;
                }
                if ((chSignaturePolicyIdentifier != null) && !ProtumaciSignaturePolicyIdentifier(
                        chSignaturePolicyIdentifier, ref SignedSignatureProperties.SignaturePolicyIdentifier)) {
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[610] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Allows only SignatureTimestamp children, matched case-insensitively so
        /// SignatureTimeStamp also fits, with no namespace check. A second one fails; none at all
        /// is accepted, and the caller's struct is then left unchanged.
        /// </summary>
        public bool ProtumaciUnsignedSignatureProperties(XmlNode UnsignedSignaturePropertiesXML
                                                         , ref structUnsignedSignatureProperties
                                                               UnsignedSignatureProperties) {
            bool funkcija = false;
            try {
                XmlNode chSignatureTimeStamp = null;
                foreach (XmlNode node in UnsignedSignaturePropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    if (node.LocalName.ToUpper() == "SignatureTimestamp".ToUpper()) {
                        if (chSignatureTimeStamp == null) {
                            chSignatureTimeStamp = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[790] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[567] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // The time stamp is parsed only after the scan, so an unknown sibling placed after
                // it still fails before its content is read.
                if ((chSignatureTimeStamp != null) && !ProtumaciSignatureTimeStamp(chSignatureTimeStamp
                        , ref UnsignedSignatureProperties.SignatureTimeStamp)) {
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[610] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Reads the text of the element's first child and hands conversion to
        /// Razno.KonvertujStringUDate, which reports problems through its string parameter; a
        /// non-empty value becomes Greska unchanged, without a TXTPoruke prefix, and the method
        /// returns false.
        /// </summary>
        public bool ProtumaciSigningTime(XmlNode SigningTimeXML, ref DateTime SigningTime) {
            bool funkcija = false;
            try {
                string stringGreska = null;
                // Only the first child is inspected: a leading comment makes this branch fail, and
                // an empty SigningTime element has no FirstChild, which throws and is reported by
                // the catch block instead of the "not text" message.
                if (SigningTimeXML.FirstChild.NodeType == XmlNodeType.Text) {
                    Razno.KonvertujStringUDate(SigningTimeXML.FirstChild.InnerText, ref SigningTime
                                               , ref stringGreska);
                    if (!string.IsNullOrEmpty(stringGreska)) {
                        Greska = stringGreska;
                        return funkcija;
                    }
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[590] + ": "
                             + "Content of <SigningTime> is not text.";
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[611] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Walks the Cert children of SigningCertificateV2. Each Cert must be in the XAdES
        /// namespace and may hold one CertDigest and one IssuerSerialV2; CertDigest must contain
        /// DigestMethod and DigestValue from the XML-DSig namespace. After each Cert is scanned its
        /// digest algorithm and value are read and one entry is appended, so two Cert elements
        /// yield two entries.
        /// </summary>
        public bool ProtumaciSigningCertificate(XmlNode SigningCertificateXML
                                                , ref List<AllCollections> SigningCertificate) {
            bool funkcija = false;
            try {
                XmlNode chCert = null;
                XmlNode chCertDigest = null;
                XmlNode chIssuerSerial = null;
                XmlNode chDigestMethod = null;
                XmlNode chDigestValue = null;
                XmlNode chX509IssuerName = null;
                XmlNode chX509SerialNumber = null;
                // One struct is reused for every Cert; both digest members are overwritten before
                // each append, and a Cert missing either one returns before anything is appended
                // for it.
                structSigningCertificate SigningCertificateRef = new structSigningCertificate();
                foreach (XmlNode node in SigningCertificateXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    // The name is compared with an uppercase literal directly; any child of
                    // SigningCertificateV2 not named Cert fails in the final else branch.
                    if (node.LocalName.ToUpper() == "CERT") {
                        if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                            != "http://uri.etsi.org/01903/v1.3.2#") {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[790] + ": "
                                     + "Wrong namespace for element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                        chCert = node;
                        // Reset for each Cert, so the repeat checks apply within one Cert only;
                        // two Cert elements, each with its own CertDigest, are both accepted.
                        chCertDigest = null;
                        chIssuerSerial = null;
                        foreach (XmlNode certNode in chCert.ChildNodes) {
                            if (certNode.NodeType != XmlNodeType.Element) continue;
                            string stringUpper = certNode.LocalName.ToUpper();
                            if (stringUpper == "CertDigest".ToUpper()) {
                                if (chCertDigest == null) {
                                    if ((certNode.NamespaceURI != null ? certNode.NamespaceURI : "")
                                        != "http://uri.etsi.org/01903/v1.3.2#") {
                                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[791] + ": "
                                                 + "Wrong namespace for element <" + certNode.LocalName + ">.";
                                        return funkcija;
                                    }
                                    chCertDigest = certNode;
                                    // Reset for each CertDigest; these two children belong to the
                                    // XML-DSig namespace rather than the XAdES one, as the checks
                                    // below require.
                                    chDigestMethod = null;
                                    chDigestValue = null;
                                    foreach (XmlNode digestNode in chCertDigest.ChildNodes) {
                                        if (digestNode.NodeType != XmlNodeType.Element) continue;
                                        string digestUpper = digestNode.LocalName.ToUpper();
                                        if (digestUpper == "DigestMethod".ToUpper()) {
                                            if (chDigestMethod == null) {
                                                if ((digestNode.NamespaceURI != null ? digestNode.NamespaceURI : "")
                                                    != "http://www.w3.org/2000/09/xmldsig#") {
                                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[792]
                                                             + ": " + "Wrong namespace for element <"
                                                             + digestNode.LocalName + ">.";
                                                    return funkcija;
                                                }
                                                chDigestMethod = digestNode;
                                            } else {
                                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[793]
                                                         + ": " + "Repeated element <" + digestNode.LocalName + ">.";
                                                return funkcija;
                                            }
                                        } else if (digestUpper == "DigestValue".ToUpper()) {
                                            if (chDigestValue == null) {
                                                if ((digestNode.NamespaceURI != null ? digestNode.NamespaceURI : "")
                                                    != "http://www.w3.org/2000/09/xmldsig#") {
                                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[794]
                                                             + ": " + "Wrong namespace for element <"
                                                             + digestNode.LocalName + ">.";
                                                    return funkcija;
                                                }
                                                chDigestValue = digestNode;
                                            } else {
                                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[795]
                                                         + ": " + "Repeated element <" + digestNode.LocalName + ">.";
                                                return funkcija;
                                            }
                                        } else {
                                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[796] + ": "
                                                     + "Unknown element <" + digestNode.LocalName + ">.";
                                            return funkcija;
                                        }
                                    }
                                } else {
                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[797] + ": "
                                             + "Repeated element <" + certNode.LocalName + ">.";
                                    return funkcija;
                                }
                            } else if (stringUpper == "IssuerSerialV2".ToUpper()) {
                                if (chIssuerSerial == null) {
                                    if ((certNode.NamespaceURI != null ? certNode.NamespaceURI : "")
                                        != "http://uri.etsi.org/01903/v1.3.2#") {
                                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[798] + ": "
                                                 + "Wrong namespace for element <" + certNode.LocalName + ">.";
                                        return funkcija;
                                    }
                                    chIssuerSerial = certNode;
                                    chX509IssuerName = null;
                                    chX509SerialNumber = null;
                                    // Children named X509IssuerName and X509SerialNumber are
                                    // checked for namespace and repetition; a child with any other
                                    // name falls through both branches without an error.
                                    foreach (XmlNode serialNode in chIssuerSerial.ChildNodes) {
                                        if (serialNode.NodeType != XmlNodeType.Element) continue;
                                        string serialUpper = serialNode.LocalName.ToUpper();
                                        if (serialUpper == "X509IssuerName".ToUpper()) {
                                            if (chX509IssuerName == null) {
                                                if ((serialNode.NamespaceURI != null ? serialNode.NamespaceURI : "")
                                                    != "http://www.w3.org/2000/09/xmldsig#") {
                                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[799]
                                                             + ": " + "Wrong namespace for element <"
                                                             + serialNode.LocalName + ">.";
                                                    return funkcija;
                                                }
                                                chX509IssuerName = serialNode;
                                            } else {
                                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[800]
                                                         + ": " + "Repeated element <" + serialNode.LocalName + ">.";
                                                return funkcija;
                                            }
                                        } else if (serialUpper == "X509SerialNumber".ToUpper()) {
                                            if (chX509SerialNumber == null) {
                                                if ((serialNode.NamespaceURI != null ? serialNode.NamespaceURI : "")
                                                    != "http://www.w3.org/2000/09/xmldsig#") {
                                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[801]
                                                             + ": " + "Wrong namespace for element <"
                                                             + serialNode.LocalName + ">.";
                                                    return funkcija;
                                                }
                                                chX509SerialNumber = serialNode;
                                            } else {
                                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[802]
                                                         + ": " + "Repeated element <" + serialNode.LocalName + ">.";
                                                return funkcija;
                                            }
                                        }
                                    }
                                } else {
                                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[804] + ": "
                                             + "Repeated element <" + certNode.LocalName + ">.";
                                    return funkcija;
                                }
                            } else {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[805] + ": "
                                         + "Unknown element <" + certNode.LocalName + ">.";
                                return funkcija;
                            }
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[806] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                    // This block is inside the outer loop, so it runs once per Cert, right after
                    // that Cert's children have been scanned.
                    XmlElement xmlElement;
                    if (chCert != null) {
                        xmlElement = (XmlElement)chCert;
                        // A Cert carrying a URI attribute is refused, so only certificates
                        // described inline by digest and issuer data are accepted.
                        if (xmlElement.HasAttribute("URI")) {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[807] + ": "
                                     + "Attribute URI in SigningCertificate is not supported.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[808] + ": " + "Element <Algorithm>"
                                 + " must exist.";
                        return funkcija;
                    }
                    // DigestMethod must carry an Algorithm attribute; its URI text is stored as
                    // found and not compared against any list of known algorithms.
                    if (chDigestMethod != null) {
                        xmlElement = (XmlElement)chDigestMethod;
                        if (xmlElement.HasAttribute("Algorithm")) {
                            SigningCertificateRef.DigestMetod = xmlElement.GetAttribute("Algorithm");
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[809] + ": " + "Attribute <Algorithm>"
                                     + " must exist.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[810] + ": " + "Element <DigestMetod>"
                                 + " must exist.";
                        return funkcija;
                    }
                    if (chDigestValue != null) {
                        // DigestValue's first child must be a text node, and its text is stored
                        // without base64 decoding. An empty DigestValue element has no first
                        // child, so it throws and is reported by the catch block.
                        if (chDigestValue.FirstChild.NodeType == XmlNodeType.Text) {
                            SigningCertificateRef.DigestValue = chDigestValue.FirstChild.InnerText;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[811] + ": "
                                     + "Content of <DigestValue> is not text.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[812] + ": " + "Element <DigestValue>"
                                 + " must exist.";
                        return funkcija;
                    }
                    // Created lazily; entries from earlier calls stay in the list and new ones are
                    // appended after them.
                    if (SigningCertificate == null) {
                        SigningCertificate = new List<AllCollections>();
                    }

                    var entry = new AllCollections();
                    entry.Item = SigningCertificateRef;
                    SigningCertificate.Add(entry);
                }
                // A SigningCertificateV2 with no element children skips the loop body and returns
                // true without creating or changing the list.
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[817] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }



        /// <summary>
        /// Needs exactly one CanonicalizationMethod with an Algorithm attribute and one
        /// EncapsulatedTimeStamp whose first child is text. Names are matched case-insensitively
        /// with no namespace checks, and both values are kept as strings; the timestamp token is
        /// neither decoded nor verified here.
        /// </summary>
        public bool ProtumaciSignatureTimeStamp(XmlNode SignatureTimeStampXML
                                                , ref structSignatureTimeStamp SignatureTimeStamp) {
            bool funkcija = false;
            try {
                XmlNode chCanonicalizationMethod = null;
                XmlNode chEncapsulatedTimeStamp = null;
                foreach (XmlNode node in SignatureTimeStampXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    if (stringUpper == "CanonicalizationMethod".ToUpper()) {
                        if (chCanonicalizationMethod == null) {
                            chCanonicalizationMethod = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[793] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "EncapsulatedTimeStamp".ToUpper()) {
                        if (chEncapsulatedTimeStamp == null) {
                            chEncapsulatedTimeStamp = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[795] + ": "
                                     + "Repeated element <" + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[806] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // Values are written only after the scan passes; if the EncapsulatedTimeStamp
                // check then fails, CanonicalizationMethod has already been written into the
                // caller's struct.
                XmlElement xmlElement = null;
                if (chCanonicalizationMethod != null) {
                    xmlElement = (XmlElement)chCanonicalizationMethod;
                    if (xmlElement.HasAttribute("Algorithm")) {
                        SignatureTimeStamp.CanonicalizationMethod = xmlElement.GetAttribute("Algorithm");
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[809] + ": " + "Attribute <Algorithm>"
                                 + " must exist.";
                        return funkcija;
                    }
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[810] + ": "
                             + "Element <CanonicalizationMethod> must exist.";
                    return funkcija;
                }
                if (chEncapsulatedTimeStamp != null) {
                    // Like the other text checks, an empty EncapsulatedTimeStamp element has no
                    // FirstChild, throws, and is reported by the catch block.
                    if (chEncapsulatedTimeStamp.FirstChild.NodeType == XmlNodeType.Text) {
                        SignatureTimeStamp.EncapsulatedTimeStamp = chEncapsulatedTimeStamp.FirstChild.InnerText;
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[811] + ": "
                                 + "Content of <EncapsulatedTimestamp> is not text.";
                        return funkcija;
                    }
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[812] + ": "
                             + "Element <EncapsulatedTimestamp>" + " must exist.";
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[817] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        public bool ProtumaciSignaturePolicyIdentifier(XmlNode SignaturePolicyIdentifierXML
                                                       , ref structSignaturePolicyIdentifier
                                                             SignaturePolicyIdentifier) {
            return false;
        }


        /// <summary>
        /// Any number of DataObjectFormat elements are accepted, and at most one
        /// CommitmentTypeIndication, which must be in the XAdES namespace. AllDataObjectsTimeStamp,
        /// IndividualDataObjectStamp and SignerRole are refused as not implemented, and any other
        /// name is unknown.
        /// </summary>
        public bool ProtumaciSignedDataObjectProperties(XmlNode SignedDataObjectPropertiesXML
                                                        , ref structSignedDataObjectProperties
                                                              SignedDataObjectProperties) {
            bool funkcija = false;
            try {
                XmlNode chCommitmentTypeIndication = null;
                foreach (XmlNode node in SignedDataObjectPropertiesXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    // DataObjectFormat is skipped without being captured, so it may repeat and its
                    // content is not checked.
                    if (stringUpper == "DataObjectFormat".ToUpper()) {
                    } else if (stringUpper == "CommitmentTypeIndication".ToUpper()) {
                        if (chCommitmentTypeIndication == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[538] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chCommitmentTypeIndication = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[606] + ": " + "More than one "
                                     + "element <CommitmentTypeIndication> is not supported.";
                            return funkcija;
                        }
                    } else if (stringUpper == "AllDataObjectsTimeStamp".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[582] + ": " + "Element <" + node.LocalName
                                 + "> is not implemented.";
                        return funkcija;
                    } else if (stringUpper == "IndividualDataObjectStamp".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[583] + ": " + "Element <" + node.LocalName
                                 + "> is not implemented.";
                        return funkcija;
                    } else if (stringUpper == "SignerRole".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[584] + ": " + "Element <" + node.LocalName
                                 + "> is not implemented.";
                        return funkcija;
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[574] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // Optional: without a CommitmentTypeIndication the caller's struct keeps its
                // earlier value, which for a new instance means AllSignedDataObjects is false.
                if ((chCommitmentTypeIndication != null) && !ProtumaciCommitmentTypeIndication(
                        chCommitmentTypeIndication, ref SignedDataObjectProperties.CommitmentTypeIndication)) {
                    return funkcija;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[613] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }


        /// <summary>
        /// Requires AllSignedDataObjects; ObjectReference and CommitmentTypeQualifiers are refused
        /// as not implemented, so every successful parse sets AllSignedDataObjects to true. The
        /// content of AllSignedDataObjects is not read; only its presence counts.
        /// </summary>
        public bool ProtumaciCommitmentTypeIndication(XmlNode CommitmentTypeIndicationXML
                                                      , ref structCommitmentTypeIndication
                                                            CommitmentTypeIndication) {
            bool funkcija = false;
            try {
                XmlNode chCommitmentTypeID = null;
                XmlNode chAllSignedDataObjects = null;
                // The identifier is collected in this local struct and copied into the caller's
                // struct only after the scan and the AllSignedDataObjects check both pass.
                structObjectIdentifierType ObjectIdentifierType = new structObjectIdentifierType();
                foreach (XmlNode node in CommitmentTypeIndicationXML.ChildNodes) {
                    if (node.NodeType != XmlNodeType.Element) continue;
                    string stringUpper = node.LocalName.ToUpper();
                    if (stringUpper == "CommitmentTypeID".ToUpper()) {
                        if (chCommitmentTypeID == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[539] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chCommitmentTypeID = node;
                            if (ProtumaciObjectIdentifierType(chCommitmentTypeID, ref ObjectIdentifierType
                                                              , "http://uri.etsi.org/01903/v1.3.2#")) {
                            }
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[560] + ": " + "Repeated element <"
                                     + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "ObjectReference".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[585] + ": " + "Element <" + node.LocalName
                                 + "> is not implemented.";
                        return funkcija;
                    } else if (stringUpper == "AllSignedDataObjects".ToUpper()) {
                        if (chAllSignedDataObjects == null) {
                            if ((node.NamespaceURI != null ? node.NamespaceURI : "")
                                != "http://uri.etsi.org/01903/v1.3.2#") {
                                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[540] + ": "
                                         + "Wrong namespace for element <" + node.LocalName + ">.";
                                return funkcija;
                            }
                            chAllSignedDataObjects = node;
                        } else {
                            Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[561] + ": " + "Repeated element <"
                                     + node.LocalName + ">.";
                            return funkcija;
                        }
                    } else if (stringUpper == "CommitmentTypeQualifiers".ToUpper()) {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[586] + ": " + "Element <" + node.LocalName
                                 + "> is not implemented.";
                        return funkcija;
                    } else {
                        Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[575] + ": " + "Unknown element <"
                                 + node.LocalName + ">.";
                        return funkcija;
                    }
                }
                // Checked after the scan: for example, a CommitmentTypeIndication holding only
                // CommitmentTypeID fails here, with a message that names both alternatives.
                if (chAllSignedDataObjects != null) {
                    CommitmentTypeIndication.AllSignedDataObjects = true;
                } else {
                    Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[599] + ": "
                             + "Element <AllSignedDataObjects> or element <ObjectReference> must exist.";
                    return funkcija;
                }
                // Assigned only when a CommitmentTypeID element was present; otherwise
                // CommitmentTypeID keeps whatever the caller's struct already held.
                if (chCommitmentTypeID != null) {
                    CommitmentTypeIndication.CommitmentTypeID = ObjectIdentifierType;
                }
                funkcija = true;
            } catch (Exception ex) {
                Greska = ElektronskiPotpis.PocetniParametri.TXTPoruke[614] + "! \r\n"
                         + ElektronskiPotpis.PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
            }
            return funkcija;
        }
    }
}
