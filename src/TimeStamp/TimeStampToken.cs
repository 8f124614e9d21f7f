using System;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using BcTimeStampToken = Org.BouncyCastle.Tsp.TimeStampToken;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    /// <summary>
    /// A granted RFC 3161 token: from the TSA's response, or read back from its DER encoding
    /// (as kept in EncapsulatedTimeStamp). Broken bytes throw.
    /// </summary>
    public class TimeStampToken
    {
        public TimeStampToken(byte[] encoded)
            : this(new BcTimeStampToken(new CmsSignedData(encoded)))
        {
        }

        internal TimeStampToken(BcTimeStampToken token)
        {
            timeStampToken = token;
            TimeStampTokenInfo info = token.TimeStampInfo;
            MessageImprint = new MessageImprint(info.GetMessageImprintDigest());
            Time = info.GenTime;
            TsaInformation = info.Tsa == null ? null : new TsaId(info.Tsa);
        }

        /// <summary>The parsed token; GetEncoded() gives the bytes to store.</summary>
        public BcTimeStampToken timeStampToken { get; }

        public MessageImprint MessageImprint { get; }

        /// <summary>genTime of the token, UTC.</summary>
        public DateTime? Time { get; }

        /// <summary>The TSA's name, or null when the token leaves it out.</summary>
        public TsaId TsaInformation { get; }
    }
}
