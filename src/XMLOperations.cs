/*
 * Builds and edits XML digital signature structures. Helpers create child elements and attributes,
 * compose ds:Reference entries into a SignedInfo element (for a file, for document content, or for
 * an element canonicalized with inclusive or exclusive C14N), compute Base64 digests of elements,
 * look up elements by Id, save documents, and remove the last signature from a PDF or XML
 * signature file. The reference builders hash first and then chain DodajNode and
 * DodajAzurirajAtrribute to append Reference, optional Transforms, DigestMethod and DigestValue in
 * that order. UkloniPoslednjiPotpis reports through the static opResponse, while the reference
 * builders log to a response held by SigningFunctions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using DevExpress.Pdf;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    static class XMLOperations
    {
        /// <summary>
        /// Shared by every call to UkloniPoslednjiPotpis. That method overwrites its fields at the
        /// start of each call and returns this same instance, so a result kept from an earlier call
        /// changes on the next call.
        /// </summary>
        public static SigningResponse opResponse = new SigningResponse();
        /// <summary>
        /// Scans only the direct children of ParentNode and keeps the first whose LocalName equals
        /// NazivNoda, so a prefix is ignored: "ds:Object" matches "Object". Null names compare as
        /// empty strings. The result is true whether or not a child matched. On no match FoundNode
        /// keeps what the caller passed in, so callers should pass null and then test FoundNode.
        /// </summary>
        public static bool NadjiNode(string NazivNoda, XmlElement ParentNode, ref XmlNode FoundNode)
        {
            bool functionReturnValue = false;
            try
            {
                int I = 0;
                int lastIndex = ParentNode.ChildNodes.Count - 1;
                for (I = 0; I <= lastIndex; I++)
                {
                    if ((ParentNode.ChildNodes[I].LocalName ?? "") == (NazivNoda ?? ""))
                    {
                        // The break keeps the first match when several children share the same
                        // local name.
                        FoundNode = ParentNode.ChildNodes[I];
                        break;
                    }
                }
                functionReturnValue = true;
                return functionReturnValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Creates an element with the qualified name NazivNoda (for example "ds:Reference") in
        /// namespace NameSpaceString and appends it as the last child of ParentNode, so document
        /// order follows call order. It returns true or propagates the exception.
        /// </summary>
        public static bool DodajNode(string NazivNoda, ref XmlElement ParentNode, ref XmlElement AddedNode, XmlDocument XMLDocument, string NameSpaceString)
        {
            XmlNode NodeElement = null;
            bool FunctionReturnValue = false;

            try
            {
                // The part before the colon becomes the element's Prefix and the rest becomes its
                // LocalName, which is what NadjiNode compares.
                NodeElement = XMLDocument.CreateNode(XmlNodeType.Element, NazivNoda, NameSpaceString);
                ParentNode.AppendChild(NodeElement);
                AddedNode = (XmlElement)NodeElement;
                FunctionReturnValue = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return FunctionReturnValue;
        }

        /// <summary>
        /// Sets an attribute with no namespace on node. XmlAttributeCollection.Append removes an
        /// existing attribute of the same name before appending, so calling it again for "URI"
        /// replaces the value instead of adding a duplicate.
        /// </summary>
        public static bool DodajAzurirajAtrribute(string AttributeName, string AttributeValue, ref XmlElement node, XmlDocument XMLDocument)
        {
            XmlAttribute attr = null;
            bool FunctionReturnValue = false;

            try
            {
                attr = XMLDocument.CreateAttribute(AttributeName);
                attr.Value = AttributeValue;
                node.Attributes.Append(attr);
                FunctionReturnValue = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return FunctionReturnValue;
        }

        /// <summary>
        /// Appends a ds:Reference for an external file only after rehashing the file at path with
        /// ea and finding the result equal to HASHString. A hashing failure or a mismatch returns
        /// false before SignedInfoElement is touched. The URI attribute gets NazivFajla rather than
        /// path, so the signature names the file as the caller chooses.
        /// </summary>
        public static bool DodajFileReferencu(string path, string NazivFajla, ref XmlElement SignedInfoElement, XmlDocument XMLDocument, string HASHString, EnumAlgoritam ea)
        {
            bool FunctionReturnValue = false;

            try
            {
                string FileHashString = null;
                // Razno.HashStringFromFile fills FileHashString using ea, and a false result stops
                // before anything is appended.
                if (!Razno.HashStringFromFile(path, ref FileHashString, ea))
                {
                    return FunctionReturnValue;
                }
                if ((FileHashString ?? "") != (HASHString ?? ""))
                {
                    return FunctionReturnValue;
                }

                XmlElement reference = null;
                XmlElement digestMethod = null;
                XmlElement digestValue = null;
                // Reference, DigestMethod and DigestValue are appended in this order, which is the
                // child order XMLDSig requires. Each is created with the ds prefix in the
                // namespace of its parent.
                if (!DodajNode("ds:Reference", ref SignedInfoElement, ref reference, XMLDocument, SignedInfoElement.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("URI", NazivFajla, ref reference, XMLDocument))
                {
                    return FunctionReturnValue;
                }

                if (!DodajNode("ds:DigestMethod", ref reference, ref digestMethod, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                // The Algorithm URI comes from PocetniParametri.AlgoritamURL, not from ea. The
                // caller must keep the two describing the same digest, or a verifier will
                // recompute with a different algorithm.
                if (!DodajAzurirajAtrribute("Algorithm", PocetniParametri.AlgoritamURL, ref digestMethod, XMLDocument))
                {
                    return FunctionReturnValue;
                }

                if (!DodajNode("ds:DigestValue", ref reference, ref digestValue, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                // The value written is the freshly computed hash, which at this point equals
                // HASHString.
                digestValue.InnerText = FileHashString;

                FunctionReturnValue = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return FunctionReturnValue;
        }

        /// <summary>
        /// Appends a ds:Reference whose digest is HASHString exactly as the caller supplies it;
        /// nothing is recomputed here. A null or empty hash returns false before any element is
        /// added. An empty URI refers to the whole document and gets the transforms below. Any
        /// other URI, such as "#data", gets only DigestMethod and DigestValue.
        /// </summary>
        public static bool DodajContentReferencu(string URI, ref XmlElement SignedInfoElement, XmlDocument XMLDocument, string HASHString, EnumAlgoritam ea)
        {
            bool FunctionReturnValue = false;

            try
            {
                if (string.IsNullOrEmpty(HASHString))
                    return false;

                XmlElement reference = null;
                XmlElement digestMethod = null;
                XmlElement digestValue = null;
                if (!DodajNode("ds:Reference", ref SignedInfoElement, ref reference, XMLDocument, SignedInfoElement.NamespaceURI))
                {
                    return false;
                }
                if (!DodajAzurirajAtrribute("URI", URI, ref reference, XMLDocument))
                {
                    return false;
                }

                // For the whole-document reference, the enveloped-signature transform is listed
                // first, followed by an XPath filter that keeps only nodes that are neither inside
                // nor equal to a Signatures element. Transforms apply in the listed order, so
                // HASHString must have been computed over the document with the same exclusions.
                if (string.IsNullOrEmpty(URI))
                {
                    XmlElement transforms = null;
                    XmlElement transform = null;
                    XmlElement xpathTransform = null;
                    XmlElement xpath = null;
                    if (!DodajNode("ds:Transforms", ref reference, ref transforms, XMLDocument, reference.NamespaceURI))
                    {
                        return false;
                    }
                    if (!DodajNode("ds:Transform", ref transforms, ref transform, XMLDocument, transforms.NamespaceURI))
                    {
                        return false;
                    }
                    if (!DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature", ref transform, XMLDocument))
                    {
                        return false;
                    }
                    if (!DodajNode("ds:Transform", ref transforms, ref xpathTransform, XMLDocument, transforms.NamespaceURI))
                    {
                        return false;
                    }
                    if (!DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/TR/1999/REC-xpath-19991116", ref xpathTransform, XMLDocument))
                    {
                        return false;
                    }
                    if (!DodajNode("ds:XPath", ref xpathTransform, ref xpath, XMLDocument, xpathTransform.NamespaceURI))
                    {
                        return false;
                    }
                    // In XPath 1.0 an unprefixed name matches only elements in no namespace, so
                    // this excludes a Signatures element that has no namespace URI.
                    xpath.InnerText = "not(ancestor-or-self::Signatures)";
                }

                if (!DodajNode("ds:DigestMethod", ref reference, ref digestMethod, XMLDocument, reference.NamespaceURI))
                {
                    return false;
                }
                if (!DodajAzurirajAtrribute("Algorithm", PocetniParametri.AlgoritamURL, ref digestMethod, XMLDocument))
                {
                    return false;
                }

                if (!DodajNode("ds:DigestValue", ref reference, ref digestValue, XMLDocument, reference.NamespaceURI))
                {
                    return false;
                }
                digestValue.InnerText = HASHString;

                FunctionReturnValue = true;
            }
            catch (Exception)
            {
                throw;
            }

            return FunctionReturnValue;
        }

        /// <summary>
        /// Dodaje referencu za XML element koji se potpisuje.
        /// Za element u okviru elementa signature properties opciono se dodaje jos i Type atribut u reference.
        /// </summary>
        public static bool DodajXMLReferencu(XmlElement XMLElementToSign, string URI, ref XmlElement SignedInfoElement, XmlDocument XMLDocument, string Type, EnumAlgoritam ea)
        {
            // Progress notes are appended to AdditionalInfo of the response held by
            // SigningFunctions, so that text accumulates with every call.
            SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u metodu DodajXMLReferencu.";

            bool FunctionReturnValue = false;

            try
            {
                string HashString = null;
                // The digest is computed with inclusive C14N before any element is appended, so a
                // hashing failure returns false with SignedInfoElement unchanged. This variant
                // writes no Transforms element.
                if (!HASHFromXML(XMLElementToSign, XMLDocument, ref HashString, ea))
                {
                    return FunctionReturnValue;
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Prosli smo metodu HASHFromXML.";

                XmlElement reference = null;
                XmlElement digestMethod = null;
                XmlElement digestValue = null;
                if (!DodajNode("ds:Reference", ref SignedInfoElement, ref reference, XMLDocument, SignedInfoElement.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("URI", URI, ref reference, XMLDocument))
                {
                    return FunctionReturnValue;
                }
                // Null and "" both skip the Type attribute, leaving a Reference with only URI.
                if (!string.IsNullOrEmpty(Type))
                {
                    if (!DodajAzurirajAtrribute("Type", Type, ref reference, XMLDocument))
                    {
                        return FunctionReturnValue;
                    }
                }
                if (!DodajNode("ds:DigestMethod", ref reference, ref digestMethod, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("Algorithm", PocetniParametri.AlgoritamURL, ref digestMethod, XMLDocument))
                {
                    return FunctionReturnValue;
                }
                if (!DodajNode("ds:DigestValue", ref reference, ref digestValue, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                digestValue.InnerText = HashString;
                
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Uspeli smo da kreiramo DigestValueElement.";
                FunctionReturnValue = true;
                return FunctionReturnValue;
            }
            catch (Exception)
            {
            }
            // Reached only after an exception, which is discarded, so the caller receives false
            // with no message.
            return FunctionReturnValue;
        }

        /// <summary>
        /// Dodaje referencu za XML element koji se potpisuje sa C14NExcTransform.
        /// Za element u okviru elementa signature properties opciono se dodaje jos i Type atribut u reference.
        /// </summary>
        public static bool DodajXMLReferencu_Exc(XmlElement XMLElementToSign, string URI, ref XmlElement SignedInfoElement, XmlDocument XMLDocument, string Type, EnumAlgoritam ea)
        {
            // The log texts are identical to those in DodajXMLReferencu, so AdditionalInfo does
            // not show which variant ran.
            SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u metodu DodajXMLReferencu.";

            bool FunctionReturnValue = false;

            try
            {
                string HashString = null;
                // HASHFromXML_Exc produces the digest with the same exclusive canonicalization
                // that the Transform written below declares, so the declared transform and the
                // DigestValue agree.
                if (!HASHFromXML_Exc(XMLElementToSign, XMLDocument, ref HashString, ea))
                {
                    return FunctionReturnValue;
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Prosli smo metodu HASHFromXML.";

                XmlElement reference = null;
                XmlElement digestMethod = null;
                XmlElement digestValue = null;
                if (!DodajNode("ds:Reference", ref SignedInfoElement, ref reference, XMLDocument, SignedInfoElement.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("URI", URI, ref reference, XMLDocument))
                {
                    return FunctionReturnValue;
                }
                if (!string.IsNullOrEmpty(Type))
                {
                    if (!DodajAzurirajAtrribute("Type", Type, ref reference, XMLDocument))
                    {
                        return FunctionReturnValue;
                    }
                }

                // Unlike DodajXMLReferencu, this variant places a Transforms element with one
                // exclusive C14N Transform before DigestMethod, which is the order the XMLDSig
                // schema requires inside Reference.
                XmlElement transforms = null;
                XmlElement transform = null;
                if (!DodajNode("ds:Transforms", ref reference, ref transforms, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajNode("ds:Transform", ref transforms, ref transform, XMLDocument, transforms.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/2001/10/xml-exc-c14n#", ref transform, XMLDocument))
                {
                    return FunctionReturnValue;
                }

                if (!DodajNode("ds:DigestMethod", ref reference, ref digestMethod, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                if (!DodajAzurirajAtrribute("Algorithm", PocetniParametri.AlgoritamURL, ref digestMethod, XMLDocument))
                {
                    return FunctionReturnValue;
                }
                if (!DodajNode("ds:DigestValue", ref reference, ref digestValue, XMLDocument, reference.NamespaceURI))
                {
                    return FunctionReturnValue;
                }
                digestValue.InnerText = HashString;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Uspeli smo da kreiramo DigestValueElement.";
                FunctionReturnValue = true;
                return FunctionReturnValue;
            }
            catch (Exception)
            {
            }
            return FunctionReturnValue;
        }

        /// <summary>
        /// Racuna hash XML stabla koriscenjem C14N transformacije.
        /// XmlNameSpaceManager se ne prosledjuje direktno u C14N vec se umece kao atribut.
        /// </summary>
        public static bool HASHFromXML(XmlElement Element, XmlDocument Document, ref string HashString, EnumAlgoritam ea)
        {
            bool FunctionReturnValue = false;

            try
            {
                byte[] byteArray = null;           // C14N stream
                byte[] bHashValue = null;          // Hash value stream
                XmlDocument Doc = new XmlDocument();    // Privremeni dokument
                XmlAttribute dsAttribute = null;        // Atribut

                // Ako element nema atribut xmlns:ds, privremeno se dodaje
                // i uklanja se posle racunanja hash-a.
                dsAttribute = Element.OwnerDocument.CreateAttribute("xmlns:ds");
                // The attribute is created by Element's own document, because
                // XmlAttributeCollection accepts only attributes owned by the same document as the
                // element.
                dsAttribute.Value = "http://www.w3.org/2000/09/xmldsig#";

                bool AddedXmlnsDS = false;
                bool foundXmlnsDS = false;

                foreach (XmlAttribute ats in Element.Attributes)
                {
                    if (ats.Equals(dsAttribute))
                    {
                        foundXmlnsDS = true;
                        break;
                    }
                }

                if (!foundXmlnsDS)
                {
                    // Appending puts the xmlns:ds declaration on Element itself. The OuterXml copy
                    // below then declares the ds namespace at its root, and that declaration
                    // becomes part of the canonical bytes and of the digest.
                    Element.Attributes.Append(dsAttribute);
                    AddedXmlnsDS = true;
                }

                // Kopiraj element u novi dokument i transformisi po C14N
                Doc.LoadXml(Element.OuterXml);
                // Parsing the OuterXml text into Doc detaches the copy from Element's ancestors,
                // so the canonical form covers only Element's subtree as it serializes on its own.
                Razno.OSAC14NTransformBytes(Doc, ref byteArray);

                // Izracunaj hash
                if (!Razno.OSASHA1HashBytes(byteArray, ref bHashValue, ea))
                {
                    // The bytes were hashed with the algorithm chosen by ea. A false result
                    // returns here at once, before HashString is set.
                    return FunctionReturnValue;
                }

                // Vrati vrednost hash-a kao BASE64 string
                HashString = Convert.ToBase64String(bHashValue);

                // The declaration is removed only if this call appended it, which restores
                // Element's attributes in the caller's document. For example, a 32-byte digest
                // becomes a 44-character Base64 HashString, and a 20-byte digest becomes 28
                // characters.
                if (AddedXmlnsDS)
                {
                    Element.Attributes.Remove(dsAttribute);
                }

                FunctionReturnValue = true;
            }
            catch (Exception)
            {
                // Greske: ostavljaju se prazne
            }
            // Any exception is discarded, so false does not tell which step failed, and HashString
            // keeps the value it had on entry.
            return FunctionReturnValue;
        }


        /// <summary>
        /// Racuna hash XML stabla koriscenjem C14N transformacije.
        /// XmlNameSpaceManager se ne prosledjuje direktno u C14N vec se umece kao atribut.
        /// </summary>
        public static bool HASHFromXML_Exc(XmlElement Element, XmlDocument Document, ref string HashString, EnumAlgoritam ea)
        {
            bool FunctionReturnValue = false;

            try
            {
                byte[] byteArray = null;           // C14N stream
                byte[] bHashValue = null;          // Hash value stream
                XmlDocument Doc = new XmlDocument();    // Privremeni dokument
                XmlAttribute dsAttribute = null;        // Atribut

                // Ako element nema atribut xmlns:ds, privremeno se dodaje
                // i uklanja se posle racunanja hash-a.
                dsAttribute = Element.OwnerDocument.CreateAttribute("xmlns:ds");
                dsAttribute.Value = "http://www.w3.org/2000/09/xmldsig#";

                bool AddedXmlnsDS = false;
                bool foundXmlnsDS = false;

                foreach (XmlAttribute ats in Element.Attributes)
                {
                    if (ats.Equals(dsAttribute))
                    {
                        foundXmlnsDS = true;
                        break;
                    }
                }

                if (!foundXmlnsDS)
                {
                    Element.Attributes.Append(dsAttribute);
                    AddedXmlnsDS = true;
                }

                // Kopiraj element u novi dokument i transformisi po C14N-Exc
                Doc.LoadXml(Element.OuterXml);
                // The steps are the same as in HASHFromXML except the canonicalization, which here
                // is the exclusive form and drops namespace declarations the subtree does not use.
                // For example, the xmlns:ds added above disappears from the canonical bytes when
                // nothing in the subtree uses the ds prefix, so the two methods give different
                // digests.
                Razno.OSAC14NExcTransformBytes(Doc, ref byteArray);

                // Izracunaj hash
                if (!Razno.OSASHA1HashBytes(byteArray, ref bHashValue, ea))
                {
                    return FunctionReturnValue;
                }

                // Vrati vrednost hash-a kao BASE64 string
                HashString = Convert.ToBase64String(bHashValue);

                if (AddedXmlnsDS)
                {
                    Element.Attributes.Remove(dsAttribute);
                }

                FunctionReturnValue = true;
            }
            catch (Exception)
            {
                // Greske: ostavljaju se prazne
            }
            return FunctionReturnValue;
        }

        /// <summary>
        /// Racuni hash XML stabla koriscenjem C14N transformacije.
        /// XmlNameSpaceManager se ne prosledjuje direktno u C14N vec se umece kao atribut.
        /// </summary>
        public static bool HASHFromSignaturePolicy(XmlElement Element, XmlDocument Document, ref string HashString, ref string Greska, EnumAlgoritam hashAlgorthm)
        {
            bool FunctionReturnValue = false;

            try
            {
                byte[] byteArray = null;           // C14N stream
                byte[] bHashValue = null;          // Hash value stream
                XmlDocument Doc = new XmlDocument();    // Privremeni dokument
                XmlAttribute dsAttribute = null;        // Atribut
                XmlAttribute xadesAttribute = null;        // Atribut

                // Ako element nema atribute xmlns:ds i xmlns:XAdES, privremeno se dodaju
                // i uklanjaju se posle racunanja hash-a.
                dsAttribute = Element.OwnerDocument.CreateAttribute("xmlns:ds");
                dsAttribute.Value = "http://www.w3.org/2000/09/xmldsig#";
                xadesAttribute = Element.OwnerDocument.CreateAttribute("xmlns:XAdES");
                // Besides ds, a XAdES prefix bound to the ETSI v1.1.1 namespace is declared, so
                // the standalone copy of the policy element carries both bindings.
                xadesAttribute.Value = "http://uri.etsi.org/01903/v1.1.1#";

                bool AddedXmlnsDS = false;
                bool foundXmlnsDS = false;

                foreach (XmlAttribute ats in Element.Attributes)
                {
                    if (ats.Equals(dsAttribute))
                    {
                        foundXmlnsDS = true;
                        break;
                    }
                }

                if (!foundXmlnsDS)
                {
                    Element.Attributes.Append(dsAttribute);
                    AddedXmlnsDS = true;
                }

                bool AddedXMLNSXades = false;
                bool foundXMLNSXades = false;

                foreach (XmlAttribute ats in Element.Attributes)
                {
                    if (ats.Equals(xadesAttribute))
                    {
                        foundXMLNSXades = true;
                        break;
                    }
                }

                if (!foundXMLNSXades)
                {
                    Element.Attributes.Append(xadesAttribute);
                    AddedXMLNSXades = true;
                }


                // Kopiraj element u novi dokument i transformisi po C14N
                Doc.LoadXml(Element.OuterXml);
                Razno.OSAC14NTransformBytes(Doc, ref byteArray);

                // Izracunaj hash
                if (!Razno.OSASHA1HashBytes(byteArray, ref bHashValue, hashAlgorthm))
                {
                    // A hashing failure returns false without setting Greska; only exceptions fill
                    // it.
                    return FunctionReturnValue;
                }

                // Vrati vrednost hash-a kao BASE64 string
                HashString = Convert.ToBase64String(bHashValue);

                if (AddedXmlnsDS)
                {
                    Element.Attributes.Remove(dsAttribute);
                }
                // Each declaration is removed independently, and only when this call appended it.
                if (AddedXMLNSXades)
                {
                    Element.Attributes.Remove(xadesAttribute);
                }
                FunctionReturnValue = true;
            }
            catch (Exception ex)
            {
                // A failure is reported through Greska, built from two message texts from
                // PocetniParametri.TXTPoruke joined with CRLF. The element's Name is included when
                // Element is not null, and the exception message is added. A null Element makes
                // the OwnerDocument access throw, which leads to the form without a name.
                if (Element != null)
                {
                    Greska = PocetniParametri.TXTPoruke[684] + ": " + Element.Name + "\r\n" + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
                }
                else
                {
                    Greska = PocetniParametri.TXTPoruke[684] + "\r\n" + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
                }
            }
            return FunctionReturnValue;
        }

        /// <summary>
        /// Uklanja poslednji potpis u fajlu sa potpisom
        /// </summary>
        public static SigningResponse UkloniPoslednjiPotpis(FajlZaPotpisVerifikaciju f)
        {
            // The shared response is reset to a failure state first, with the exit code set to
            // ExitCodeGreska and the error texts cleared. Any path that does not explicitly set
            // success therefore returns these failure defaults.
            opResponse.AdditionalInfo = "Start. Usli smo u UkloniPoslednjiPotpis metodu. ";
            opResponse.DeletingStatus = "Not Successful";
            opResponse.ErrorCode = "";
            opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
            opResponse.IsDeletingSuccessful = false;
            opResponse.ErrorDescription = "";
            #region PADES
            // The branch is chosen by a case-sensitive substring test on the path. Any path
            // containing ".pdf" anywhere, such as "x.pdf.xml", takes the PAdES branch, while
            // "X.PDF" goes to XAdES.
            if (f.SadrzajFajlPath.Contains(".pdf"))
            {
                opResponse.AdditionalInfo += " *** Brisemo PADES potpis";

                // The edited document is saved to memory first and copied over the original only
                // after the signer, opened on the same path, has been disposed.
                Stream savedStream = new MemoryStream();
                try
                {
                    using (var pdfSigner = new PdfDocumentSigner(f.SadrzajFajlPath))
                    {
                        // The field cleared is the last name in the list returned by
                        // GetSignatureFieldNames; with an empty list, LastOrDefault passes null.
                        IList<string> fields = pdfSigner.GetSignatureFieldNames(false);
                        pdfSigner.ClearSignatureField(fields.LastOrDefault());
                        pdfSigner.SaveDocument(savedStream);
                    }
                    // File.Create truncates the original, and the memory stream is rewound first
                    // because SaveDocument leaves its position at the end.
                    using (FileStream fileStream = File.Create(f.SadrzajFajlPath))
                    {
                        savedStream.Seek(0, SeekOrigin.Begin);
                        savedStream.CopyTo(fileStream);
                    }
                    opResponse.ExitCode = PocetniParametri.ExitCodeObrisao;
                    opResponse.DeletingStatus = "Successful";
                    opResponse.IsDeletingSuccessful = true;
                }
                catch (Exception ex)
                {
                    // Exceptions in the PDF branch propagate to the caller, while the XAdES branch
                    // records them in opResponse.
                    throw ex;
                }
                return opResponse;
            }
            #endregion

            #region XADES
            else
            {
                opResponse.AdditionalInfo += " *** Brisemo XADES potpis";

                try
                {
                    string poslednjiPotpisStr = null;
                    string numStr = null;

                    XmlDocument XMLFajl = new XmlDocument();
                    int poslednjiPotpisInt = 0;
                    int zadnjiPotpisInt = 0;

                    // The text returned by IzvuciPrethodnePotpise is appended to the log. The list
                    // of earlier signatures read after this call drives the rest of the branch,
                    // and an empty list ends in the failure branch at the bottom.
                    opResponse.AdditionalInfo += f.IzvuciPrethodnePotpise(true, DateTime.Now);

                    if (f.SpisakPrethodnihPotpisa.Count != 0)
                    {
                        // The label for the next signature is refreshed, and an empty label stops
                        // the removal with a failure response.
                        f.AzurirajOznakuNovogPotpisa();
                        if (f.OznakaNovogPotpisa == String.Empty)
                        {
                            opResponse.AdditionalInfo += " *** Neuspesno azuriranje oznake novog potpisa";
                            opResponse.DeletingStatus = "Not Successful";
                            opResponse.IsDeletingSuccessful = false;
                            return opResponse;
                        }

                        opResponse.AdditionalInfo += " *** Vratili smo se u UkloniPoslednjiPotpis";
                        // The last signature is expected to carry the number one below the next
                        // label: with OznakaNovogPotpisa "3" the expected number is 2. A
                        // non-numeric label makes Convert.ToInt32 throw, and the outer catch
                        // reports a failed deletion.
                        poslednjiPotpisInt = Convert.ToInt32(f.OznakaNovogPotpisa) - 1;

                        // The last list entry must hold a XAdES_EPES item; any other type fails
                        // the cast and goes to the outer catch.
                        poslednjiPotpisStr = ((XAdES_EPES)f.SpisakPrethodnihPotpisa.ElementAt(f.SpisakPrethodnihPotpisa.Count - 1).Item).SignatureID.ToString();
                        opResponse.AdditionalInfo += " *** Uzeli smo poslednji potpis iz spiska: " + poslednjiPotpisStr;
                        if (poslednjiPotpisStr.StartsWith("Signature"))
                        {
                            // "Signature" is 9 characters long, so "Signature2" leaves "2". An ID
                            // of exactly "Signature" leaves "", and zadnjiPotpisInt then stays 0,
                            // which passes the check below only when the label is "1".
                            numStr = poslednjiPotpisStr.Substring(9, poslednjiPotpisStr.Length - 9);
                        }
                        else
                        {
                            opResponse.AdditionalInfo += " *** Greska: Poslednji potpis sa spiska nije ispravan" + poslednjiPotpisStr;
                            opResponse.DeletingStatus = "Not Successful";
                            opResponse.IsDeletingSuccessful = false;
                            return opResponse;
                        }
                        if (numStr != "") zadnjiPotpisInt = Convert.ToInt32(numStr);

                        // Removal proceeds only when the number in the ID and the label agree, for
                        // example "Signature2" with label "3". Otherwise the file is left
                        // untouched.
                        if (zadnjiPotpisInt != poslednjiPotpisInt)
                        {
                            opResponse.AdditionalInfo += " *** Greska: Poslednji potpis sa spiska nije ispravan" + poslednjiPotpisStr;
                            opResponse.DeletingStatus = "Not Successful";
                            opResponse.IsDeletingSuccessful = false;
                            return opResponse;
                        }

                        opResponse.AdditionalInfo += " *** Radimo LoadXML";
                        // The signature file is loaded from XMLPotpisFajlPath, a different path
                        // from the SadrzajFajlPath used for the PDF test above.
                        XMLFajl.Load(f.XMLPotpisFajlPath);
                        XmlElement xe = null;

                        XmlNode found = null;
                        // Signature elements are searched in the XMLDSig namespace anywhere in the
                        // document, and the first whose Id equals the last listed ID is taken.
                        foreach (XmlNode signatureNode in XMLFajl.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#"))
                        {
                            xe = (XmlElement)signatureNode;
                            if ((xe).HasAttribute("Id"))
                            {
                                if ((xe.Attributes["Id"].Value ?? "") == (poslednjiPotpisStr ?? ""))
                                {
                                    found = signatureNode;
                                    break;
                                }
                            }
                        }

                        // Kada je potpis pronadjen
                        if (found != null)
                        {
                            // Kada u spisku imamo samo jedan potpis
                            if (f.SpisakPrethodnihPotpisa.Count == 1)
                            {
                                // With only one listed signature, the whole signature file is
                                // deleted rather than left without a signature.
                                // ExitCodeObrisaoJediniPotpis marks this case, as distinct from
                                // the ExitCodeObrisao used when one of several signatures is
                                // removed.
                                opResponse.AdditionalInfo += " *** U spisku imamo samo jedan potpis. Brisemo ceo fajl sa potpisom";

                                try
                                {
                                    if (!File.Exists(f.XMLPotpisFajlPath))
                                    {
                                        opResponse.AdditionalInfo += " *** Ne mogu da pronadjem fajl na putanji: " + f.XMLPotpisFajlPath;
                                        opResponse.DeletingStatus = "Not Successful";
                                        opResponse.IsDeletingSuccessful = false;
                                        opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                                    }
                                    File.Delete(f.XMLPotpisFajlPath);
                                    opResponse.ExitCode = PocetniParametri.ExitCodeObrisaoJediniPotpis;
                                    opResponse.DeletingStatus = "Successful";
                                    opResponse.IsDeletingSuccessful = true;
                                    return opResponse;
                                }
                                catch (Exception)
                                {
                                    opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                                    opResponse.DeletingStatus = "Not Successful";
                                    opResponse.IsDeletingSuccessful = false;
                                    // After a failed delete, control falls out of the if blocks to
                                    // the final return, which reports failure with a TXTPoruke
                                    // message appended to ErrorDescription.
                                    opResponse.ErrorDescription += PocetniParametri.TXTPoruke[698] + Environment.NewLine;// Ne moze da se obrise fajl sa potpisom
                                }
                            }
                            // Kada u spisku ima vise od jednog potpisa
                            else
                            {
                                opResponse.AdditionalInfo += " *** U spisku imamo vise od jednog potpisa. Brisemo potpis i cuvamo dokument";
                                // RemoveChild on the root requires the Signature to be a direct
                                // child of the document element. A nested one makes it throw
                                // ArgumentException, which the outer catch reports. On success the
                                // document is saved over the same path.
                                XMLFajl.DocumentElement.RemoveChild(found);
                                if (!SnimiXMLFajl(f.XMLPotpisFajlPath, XMLFajl))
                                {
                                    opResponse.AdditionalInfo += " *** Greska kod cuvanja SnimiXMLFajl";
                                    opResponse.DeletingStatus = "Not Successful";
                                    opResponse.IsDeletingSuccessful = false;
                                    opResponse.ErrorDescription += " *** Greska kod cuvanja SnimiXMLFajl";
                                    return opResponse;
                                }
                                opResponse.ExitCode = PocetniParametri.ExitCodeObrisao;
                                opResponse.DeletingStatus = "Successful";
                                opResponse.IsDeletingSuccessful = true;
                            }
                        }
                        else
                        {
                            // No Signature element carried the expected Id, so the file is not
                            // changed.
                            opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                            opResponse.AdditionalInfo += " *** Greska kod cuvanja SnimiXMLFajl";
                            opResponse.DeletingStatus = "Not Successful";
                            opResponse.IsDeletingSuccessful = false;
                            opResponse.ErrorDescription += " *** Greska kod cuvanja SnimiXMLFajl" + Environment.NewLine;
                            return opResponse;
                        }

                    }

                    else
                    {
                        // Without earlier signatures there is nothing to remove.
                        opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                        opResponse.AdditionalInfo += " *** Greska: Fajl ne sadrzi prethodne potpise";
                        opResponse.DeletingStatus = "Not Successful";
                        opResponse.IsDeletingSuccessful = false;
                        opResponse.ErrorDescription += " *** Greska: Fajl ne sadrzi prethodne potpise" + Environment.NewLine;
                        return opResponse;
                    }

                }
                catch (Exception ex)
                {
                    // Exceptions in the XAdES branch become a failure response; ExitCode is not
                    // set here and keeps its current value.
                    opResponse.DeletingStatus = "Not Successful";
                    opResponse.IsDeletingSuccessful = false;
                    opResponse.AdditionalInfo += " *** Greska prilikom brisanja poslednjeg potpisa: " + ex.Message;
                    opResponse.ErrorDescription += " *** Greska prilikom brisanja poslednjeg potpisa: " + ex.Message + Environment.NewLine;
                    return opResponse;
                }

            }
            #endregion
            // Reached after a successful removal from a multi-signature file or a failed
            // single-file delete, and returns the response as those branches left it.
            return opResponse;
        }

        /// <summary>
        /// Snima XML dokument u fajl u UTF-8 kodiranju bez BOM-a.
        /// </summary>
        public static bool SnimiXMLFajl(string path, XmlDocument XMLDocument)
        {
            bool FunctionReturnValue = false;
            try
            {
                XmlTextWriter xtw;
                // UTF8Encoding(false) writes no byte order mark, and the writer creates or
                // overwrites the file at path.
                xtw = new XmlTextWriter(path, new System.Text.UTF8Encoding(false));
                // Prosledi fajl u snimanje
                XMLDocument.PreserveWhitespace = false;
                XMLDocument.WriteTo(xtw);
                xtw.Close();
                FunctionReturnValue = true;
            }
            catch (Exception)
            {
                // Greske: ostavljaju se prazne
            }
            // Any exception yields false with no detail.
            return FunctionReturnValue;
        }

        /// <summary>
        /// Pronalazi element kome je vrednost atributa Id jednaka vrednosti ID-a datoj argumentima.
        /// </summary>
        public static bool VratiElementPoIdiju(XmlDocument doc, string NazivElementa, string ns, string VrednostID, ref XmlElement x)
        {
            bool functionReturnValue = false;

            try
            {
                XmlNodeList nodeList = null;
                bool found = false;
                XmlElement xe = null;
                // x is cleared before anything can throw, so every false result leaves the caller
                // with null rather than a stale element.
                x = null;
                nodeList = doc.GetElementsByTagName(NazivElementa, ns);

                if (nodeList.Count != 0)
                {
                    foreach (XmlNode node in nodeList)
                    {
                        xe = (XmlElement)node;
                        if (xe.HasAttribute("Id"))
                        {
                            // Only elements that have an Id attribute are compared. A null
                            // VrednostID compares as "", so it matches Id="". The first match in
                            // document order wins.
                            if ((VrednostID ?? "") == (xe.GetAttribute("Id") ?? ""))
                            {
                                x = xe;
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        return functionReturnValue;
                    }
                }
                else
                {
                    return functionReturnValue;
                }

                functionReturnValue = true;
            }
            catch (Exception)
            {
                // Greska: ostavlja polje prazno
            }

            return functionReturnValue;
        }
    }
}
