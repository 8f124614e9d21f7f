using System.Security.Cryptography;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;

public class HashTests
{
    [Fact]
    public void ProveraHasha_PrintsSha256OfTheSampleFile()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        string stari = Environment.CurrentDirectory;
        TextWriter stariIzlaz = Console.Out;
        var izlaz = new StringWriter();
        try
        {
            byte[] sadrzaj = RandomNumberGenerator.GetBytes(1000);
            File.WriteAllBytes(Path.Combine(folder, "C:\\Users\\korisnik\\\\Desktop\\vw__128_11_128-11.doc"), sadrzaj);
            Environment.CurrentDirectory = folder;
            Console.SetOut(izlaz);

            new Hash().proveraHasha();

            Assert.Equal(string.Concat(SHA256.HashData(sadrzaj).Select(b => (int)b)), izlaz.ToString().Trim());

            // Without the file the error is printed, not thrown.
            File.Delete(Path.Combine(folder, "C:\\Users\\korisnik\\\\Desktop\\vw__128_11_128-11.doc"));
            new Hash().proveraHasha();
            Assert.Contains("I/O Exception: ", izlaz.ToString());
        }
        finally
        {
            Console.SetOut(stariIzlaz);
            Environment.CurrentDirectory = stari;
            Directory.Delete(folder, true);
        }
    }
}
