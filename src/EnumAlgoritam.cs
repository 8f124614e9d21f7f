namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Digest algorithm of a signature.
    /// </summary>
    public enum EnumAlgoritam
    {
        NIJEDAN,
        SHA1,
        SHA224,
        SHA256,
        SHA384,
        SHA512,
        SHA3256,
        SHA3384,
        SHA3512
    }

    /// <summary>
    /// Operation asked for: "E" signs, "V" verifies, "D" deletes.
    /// </summary>
    public enum enumOperacija
    {
        Potpisivanje,
        Verifikacija,
        Brisanje
    }

    /// <summary>
    /// Type of a commitment of a signature policy.
    /// </summary>
    public enum enumTipCommitmenta
    {
    }
}
