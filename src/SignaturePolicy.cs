/*
 * Holds a signature policy as plain data: public fields for its location, source XML, identifier,
 * issuer, dates and grace period, plus nested structs for the rules. structCommonRules gathers
 * signer and verifier rules, signing-certificate trust, time-stamp trust and algorithm
 * constraints, and each structCommitment carries its own copy of it. The class declares no methods
 * or constructors, so apart from StatusPolise every field starts at its type's default.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class SignaturePolicy
    {
        #region Internal structs

        /// <summary>
        /// MinKeyLength defaults to 0 when unset, so a zero here does not by itself show that a
        /// limit was given.
        /// </summary>
        public struct structAlgAndLengthType
        {
            public string AlgID;
            public int MinKeyLength;
        }

        public struct structAlgorithmConstraintSet
        {
            /// <summary>
            /// As a reference field inside a struct, the list is null until assigned, so readers
            /// must check it before iterating.
            /// </summary>
            public List<AllCollections> SignerAlgConstraints;
        }

        public struct structCertificateTrustPoint
        {
            public X509Certificate2 TrustPoint;
        }

        public struct structCommitment
        {
            public string Id;
            public string Opis;
            public string Znacenje;
            /// <summary>
            /// Pravila is a struct, so copying a structCommitment copies the nested rule structs by
            /// value, while any lists inside them stay shared references.
            /// </summary>
            public structCommonRules Pravila;
            public enumTipCommitmenta Tip;
            public bool ZahtevaPrethodnePotpise;
            public int ExitCode;
        }

        public struct structCommitmentRule
        {
            /// <summary>
            /// Entries are typed as object, so each element must be cast by whoever reads it.
            /// </summary>
            public System.Collections.ObjectModel.Collection<object> SelCommitmentTypes;
            public structCommonRules Rules;
        }

        public struct structCommonRules
        {
            public structSignerAndVerifierRules SignerAndVerifierRules;
            public structSigningCertTrustCondition SigningCertTrustCondition;
            public structTimeStampTrustCondition TimeStampTrustCondition;
            public structAlgorithmConstraintSet AlgorithmConstraintSet;
        }

        /// <summary>
        /// The four parts are independent ints with no range check, so nothing here keeps
        /// DeltaMinutes below 60 or rejects negative values.
        /// </summary>
        public struct structDeltaTimeType
        {
            public int DeltaSeconds;
            public int DeltaMinutes;
            public int DeltaHours;
            public int DeltaDays;
        }

        /// <summary>
        /// Unlike structDeltaTimeType, these parts are strings, so they must be parsed before any
        /// arithmetic, and a null string marks a part that was never set.
        /// </summary>
        public struct structGrejsP
        {
            public string Days;
            public string Hours;
            public string Minutes;
            public string Seconds;
        }

        public struct structRecognizedCommitmentType
        {
            public QualifyingProperties.structObjectIdentifierType CommitmentIdentifier;
            public string Semantics;
        }

        public struct structRevocationReqType
        {
            public string EnuRevReq;
        }

        public struct structSelCommitmentType
        {
            /// <summary>
            /// A struct value cannot be null, so this flag is the only field here that can mark the
            /// entry as empty.
            /// </summary>
            public bool Empty;
            public structRecognizedCommitmentType RecognizedCommitmentType;
        }

        public struct structSignerAndVerifierRules
        {
            public structSignerRules SignerRules;
            public structVerifierRules VerifierRules;
        }

        public struct structSignerRevReq
        {
            public structRevocationReqType EndRevReq;
            public structRevocationReqType CACerts;
        }

        public struct structSignerRules
        {
            public System.Collections.ObjectModel.Collection<object> MandatedSignedQProperties;
            public System.Collections.ObjectModel.Collection<object> MandatedUnsignedQProperties;
            public string MandatedCertificateRef;
            public string MandatedCertificateInfo;
        }

        public struct structSigningCertTrustCondition
        {
            public List<AllCollections> SignerTrustTrees;
            public structSignerRevReq SignerRevReq;
        }

        public struct structTimeStampTrustCondition
        {
            public List<AllCollections> TtsCertificateTrustTrees;
            /// <summary>
            /// Being a struct, CautionPeriod always exists and its parts read zero when never
            /// filled.
            /// </summary>
            public structDeltaTimeType CautionPeriod;
            public bool JesteDefinisan;
        }

        public struct structVerifierRules
        {
            public System.Collections.ObjectModel.Collection<object> MandatedQUnsignedProperties;
        }
        #endregion

        #region Public fields

        public string PolicyLocation;
        public XmlDocument OriginalXML;
        public string PolicyID;
        public string Documentation;
        /// <summary>
        /// DateTime fields read DateTime.MinValue until assigned, which readers can test to detect
        /// an unset date.
        /// </summary>
        public DateTime DatumIzdavanja;
        public string IzdavacPolise;
        public string FieldOfApplication;
        public DateTime DatumOD;
        public DateTime DatumDO;
        public List<AllCollections> Commitments;
        public structGrejsP GrejsPeriod;

        #endregion Public fields

        #region ResolvedFields

        private QualifyingProperties.structObjectIdentifierType SignPolicyIdentifier;
        /// <summary>
        /// CommonRules is a struct field, so it is never null, though the lists and collections
        /// nested in it start null.
        /// </summary>
        public structCommonRules CommonRules;
        private List<AllCollections> CommitmentRules;
        public string DigestAlgoritam;
        public System.Collections.ObjectModel.Collection<object> Transforms;
        public string HashValue;
        public XmlNode SignPolicyInfoXML;
        /// <summary>
        /// This is the only field initialised at construction, so StatusPolise is non-null on every
        /// new instance, unlike the other reference fields.
        /// </summary>
        public StatusPolise StatusPolise = new StatusPolise();
        #endregion ResolvedFields

    }
}
