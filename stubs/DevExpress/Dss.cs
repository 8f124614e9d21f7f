// Stand-in for DevExpress (DevExpress.Pdf): the Document Security Store (PDF 2.0, ETSI EN 319 142-1)
// that PdfDocumentSigner writes, built with iTextSharp.LGPLv2.Core objects.

using DevExpress.Office.DigitalSignatures;
using iTextSharp.text.pdf;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace DevExpress.Pdf
{
    internal static class Dss
    {
        private static readonly PdfName DssKey = new PdfName("DSS");
        private static readonly PdfName VriKey = new PdfName("VRI");
        private static readonly PdfName CertsKey = new PdfName("Certs");
        private static readonly PdfName OcspsKey = new PdfName("OCSPs");
        private static readonly PdfName CrlsKey = new PdfName("CRLs");
        private static readonly PdfName VriCert = new PdfName("Cert");
        private static readonly PdfName VriOcsp = new PdfName("OCSP");
        private static readonly PdfName VriCrl = new PdfName("CRL");

        /// <summary>Validation data for one signature (or, without a VRI key, for the document).</summary>
        internal sealed class Entry
        {
            /// <summary>Upper-case hex SHA-1 of the signature's Contents, or null for no VRI entry.</summary>
            public string VriKey;
            public readonly List<byte[]> Certs = new List<byte[]>();
            public readonly List<byte[]> Ocsps = new List<byte[]>();
            public readonly List<byte[]> Crls = new List<byte[]>();
        }

        /// <summary>The chain's certificates, and OCSP answers and CRLs for each certificate a CA issued.</summary>
        internal static Entry Collect(IList<BcCertificate> chain, OcspClient ocspClient, CrlClient crlClient)
        {
            var entry = new Entry();
            for (int i = 0; i < chain.Count; i++)
            {
                entry.Certs.Add(chain[i].GetEncoded());
                if (Chains.IsSelfIssued(chain[i]))
                    continue;
                BcCertificate issuer = i + 1 < chain.Count ? chain[i + 1] : null;
                byte[] ocsp = ocspClient?.GetResponse(chain[i], issuer);
                if (ocsp != null)
                    entry.Ocsps.Add(ocsp);
                if (crlClient != null)
                    entry.Crls.AddRange(crlClient.GetCrls(chain[i]));
            }
            return entry;
        }

        /// <summary>
        /// Writes a DSS holding what the document's DSS held plus <paramref name="entries"/> into the
        /// update <paramref name="stamper"/> makes, and puts it into the catalog. The catalog is
        /// written here when <paramref name="writeCatalog"/>; a signing stamper writes it itself,
        /// since a signature changes the catalog's AcroForm.
        /// </summary>
        internal static void Write(PdfStamper stamper, IEnumerable<Entry> entries, bool writeCatalog)
        {
            PdfWriter writer = stamper.Writer;
            PdfDictionary catalog = stamper.Reader.Catalog;
            PdfDictionary old = catalog.GetAsDict(DssKey);

            var stores = new Dictionary<PdfName, Store>
            {
                [CertsKey] = new Store(writer, old?.GetAsArray(CertsKey)),
                [OcspsKey] = new Store(writer, old?.GetAsArray(OcspsKey)),
                [CrlsKey] = new Store(writer, old?.GetAsArray(CrlsKey)),
            };
            var vri = new PdfDictionary();
            PdfDictionary oldVri = old?.GetAsDict(VriKey);
            if (oldVri != null)
            {
                foreach (PdfName key in oldVri.Keys)
                    vri.Put(key, oldVri.Get(key));
            }

            foreach (Entry entry in entries)
            {
                PdfArray certs = stores[CertsKey].AddAll(entry.Certs);
                PdfArray ocsps = stores[OcspsKey].AddAll(entry.Ocsps);
                PdfArray crls = stores[CrlsKey].AddAll(entry.Crls);
                if (entry.VriKey == null)
                    continue;
                var item = new PdfDictionary();
                if (certs.Size > 0)
                    item.Put(VriCert, certs);
                if (ocsps.Size > 0)
                    item.Put(VriOcsp, ocsps);
                if (crls.Size > 0)
                    item.Put(VriCrl, crls);
                vri.Put(new PdfName(entry.VriKey), writer.AddToBody(item).IndirectReference);
            }

            var dss = new PdfDictionary();
            foreach (KeyValuePair<PdfName, Store> store in stores)
            {
                if (store.Value.All.Size > 0)
                    dss.Put(store.Key, store.Value.All);
            }
            if (vri.Size > 0)
                dss.Put(VriKey, vri);
            catalog.Put(DssKey, writer.AddToBody(dss).IndirectReference);
            if (writeCatalog)
            {
                // The catalog needs a new version in this update. iTextSharp keeps the call that
                // marks an object changed internal, so a copy is written here under the catalog's
                // own number. A copy, because iTextSharp 3.8.1's PdfArray.ToPdf overwrites the
                // array's own type with its last element's, and iTextSharp reads the catalog's
                // direct arrays again before it closes.
                writer.AddToBody(DeepCopy(catalog), (PdfIndirectReference)stamper.Reader.Trailer.Get(PdfName.Root), false);
            }
        }

        /// <summary>A copy of the direct dictionaries and arrays; indirect references and simple objects are shared.</summary>
        private static PdfObject DeepCopy(PdfObject value)
        {
            switch (value)
            {
                case PdfStream:
                    return value;
                case PdfDictionary dictionary:
                    var copy = new PdfDictionary();
                    foreach (PdfName key in dictionary.Keys)
                        copy.Put(key, DeepCopy(dictionary.Get(key)));
                    return copy;
                case PdfArray array:
                    var items = new PdfArray();
                    foreach (PdfObject item in array.ArrayList)
                        items.Add(DeepCopy(item));
                    return items;
                default:
                    return value;
            }
        }

        /// <summary>One of the DSS arrays: each distinct blob once, as a stream.</summary>
        private sealed class Store
        {
            private readonly PdfWriter writer;
            private readonly Dictionary<string, PdfIndirectReference> known = new Dictionary<string, PdfIndirectReference>();

            public Store(PdfWriter writer, PdfArray existing)
            {
                this.writer = writer;
                if (existing == null)
                    return;
                for (int i = 0; i < existing.Size; i++)
                {
                    PdfObject item = existing[i];
                    if (item is PdfIndirectReference reference && PdfReader.GetPdfObject(reference) is PrStream stream)
                    {
                        known.TryAdd(Key(PdfReader.GetStreamBytes(stream)), reference);
                        All.Add(reference);
                    }
                }
            }

            public PdfArray All { get; } = new PdfArray();

            /// <summary>Adds the blobs not there yet; references to all of them, in order.</summary>
            public PdfArray AddAll(IEnumerable<byte[]> blobs)
            {
                var references = new PdfArray();
                foreach (byte[] blob in blobs)
                {
                    string key = Key(blob);
                    if (!known.TryGetValue(key, out PdfIndirectReference reference))
                    {
                        var stream = new PdfStream(blob);
                        stream.FlateCompress();
                        reference = writer.AddToBody(stream).IndirectReference;
                        known[key] = reference;
                        All.Add(reference);
                    }
                    if (!references.ArrayList.Contains(reference))
                        references.Add(reference);
                }
                return references;
            }

            private static string Key(byte[] blob) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(blob));
        }
    }
}
