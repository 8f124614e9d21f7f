namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    /// <summary>The digest a timestamp token vouches for.</summary>
    public class MessageImprint
    {
        public MessageImprint(byte[] hashedMessage)
        {
            HashedMessage = hashedMessage;
        }

        public byte[] HashedMessage { get; }
    }
}
