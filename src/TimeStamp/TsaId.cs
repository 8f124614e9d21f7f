using Org.BouncyCastle.Asn1.X509;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    /// <summary>The TSA name a token carries (the tsa field of TSTInfo).</summary>
    public class TsaId
    {
        public TsaId(GeneralName tsa)
        {
            Name = tsa.TagNo == GeneralName.DirectoryName
                ? X509Name.GetInstance(tsa.Name).ToString()
                : tsa.Name.ToString();
        }

        /// <summary>For a directory name its DN, e.g. "CN=Test TSA"; otherwise the name as text.</summary>
        public string Name { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
