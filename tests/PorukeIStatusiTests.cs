/*
 * Checks that message texts load from a numbered text file into PocetniParametri.TXTPoruke, that
 * an unknown language code keeps the English texts, and that Statusi fills its status lists with
 * descriptions taken from those loaded texts.
 */
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;

public class PorukeIStatusiTests
{
    [Fact]
    public void ProcitajNizPoruka_LoadsEnglishAndFallsBackToIt()
    {
        Assert.True(PocetniParametri.ProcitajNizPoruka("E"));
        // The English array is cloned so the later load for "X" can be compared against a copy
        // that the reload cannot change in place.
        string[] engleski = (string[])PocetniParametri.TXTPoruke.Clone();
        // The first line of NordaLioSignatureE.txt has the form index|text; the number before the
        // bar picks the array slot that must hold the text after it.
        string red = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "NordaLioSignatureE.txt")).First();
        int indeks = int.Parse(red.Substring(0, red.IndexOf('|')));
        Assert.Equal(red.Substring(red.IndexOf('|') + 1), engleski[indeks]);

        Assert.True(PocetniParametri.ProcitajNizPoruka("X"));

        Assert.Equal(engleski, PocetniParametri.TXTPoruke);
    }

    [Fact]
    public void PopuniSveStatuseIGreske_FillsListsWithMessageTexts()
    {
        PocetniParametri.ProcitajNizPoruka("E");

        Assert.True(Statusi.PopuniSveStatuseIGreske());

        Assert.Equal(PocetniParametri.TXTPoruke[656], Statusi.collStatusiPolisa[0].OpisStatusa);
        Assert.Equal(PocetniParametri.TXTPoruke[661], Statusi.collStatusiSertifikata.Single(s => s.BrojStatusa == Statusi.enumStatusSertifikata.Revocked).OpisStatusa);
        Assert.All(Statusi.collStatusiPotpisa.Concat<object>(Statusi.collKonacniStatusiPotpisa).Concat(Statusi.collStatusiGrupePotpisa),
            s => Assert.False(string.IsNullOrEmpty((string)s.GetType().GetProperty("OpisStatusa").GetValue(s))));
    }
}
