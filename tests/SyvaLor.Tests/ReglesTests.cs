/*
 * Tests rules that need no database: amounts in French words, password hashing, reading typed
 * amounts, and text lookups. The class does not derive from Base, so nothing is reset.
 */
using SyvaLor.Services;

namespace SyvaLor.Tests;

public class ReglesTests
{
    /// <summary>
    /// The cases cover "et" in 21 and 71, the s of "quatre-vingts" and "cents" only at the end,
    /// "mille" never taking an s, "millions de", and singular or plural for dirham and centime.
    /// </summary>
    [Theory]
    [InlineData(0, "zéro dirham")]
    [InlineData(1, "un dirham")]
    [InlineData(21.5, "vingt et un dirhams et cinquante centimes")]
    [InlineData(71, "soixante et onze dirhams")]
    [InlineData(80, "quatre-vingts dirhams")]
    [InlineData(81.01, "quatre-vingt-un dirhams et un centime")]
    [InlineData(97, "quatre-vingt-dix-sept dirhams")]
    [InlineData(200, "deux cents dirhams")]
    [InlineData(280300, "deux cent quatre-vingt mille trois cents dirhams")]
    [InlineData(1001, "mille un dirhams")]
    [InlineData(2000000, "deux millions de dirhams")]
    [InlineData(1250000.75, "un million deux cent cinquante mille dirhams et soixante-quinze centimes")]
    public void MontantEnLettres_RèglesDuFrançais(double montant, string attendu)
        => Assert.Equal(attendu, MontantEnLettres.Convertir((decimal)montant));

    [Fact]
    public void MotDePasse_HacheSaleEtVerifie()
    {
        string h1 = MotDePasse.Hacher("1234"), h2 = MotDePasse.Hacher("1234");
        // Each hash is salted, so the same password gives two different strings.
        Assert.NotEqual(h1, h2);
        Assert.True(MotDePasse.EstHache(h1));
        Assert.True(MotDePasse.Verifier("1234", h2));
        Assert.False(MotDePasse.Verifier("4321", h1));

        // Un mot de passe initial en clair est reconnu mais n'est pas haché.
        Assert.False(MotDePasse.EstHache("admin"));
        Assert.True(MotDePasse.Verifier("admin", "admin"));
        // An empty password never matches, whether the stored value is null or empty.
        Assert.False(MotDePasse.Verifier("", null));
        Assert.False(MotDePasse.Verifier("", ""));
        // Having the layout of a hash is not enough to count as one.
        Assert.False(MotDePasse.EstHache("pbkdf2$x$y$z"));
    }

    /// <summary>
    /// Space or dot thousands with a comma decimal, and comma thousands with a dot decimal, all
    /// give 1234.50. A lone "1,234" reads the comma as the decimal mark. Text with no digits gives
    /// 0.
    /// </summary>
    [Theory]
    [InlineData("1 234,50", 1234.50)]
    [InlineData("1.234,50", 1234.50)]
    [InlineData("1,234.50", 1234.50)]
    [InlineData("1,234", 1.234)]
    [InlineData("12", 12)]
    [InlineData("abc", 0)]
    [InlineData("", 0)]
    public void Montants_LectureDesSaisies(string saisie, double attendu)
    {
        Assert.Equal((decimal)attendu, Montants.Parse(saisie));
        // For these inputs, an amount counts as entered exactly when the text contains a digit.
        Assert.Equal(saisie.Any(char.IsDigit), Montants.EstRenseigne(saisie));
    }

    [Fact]
    public void Langue_CleInconnueEtMiseEnForme()
    {
        // An unknown key comes back as it was given.
        Assert.Equal("M_CleQuiNExistePas", Langue.T("M_CleQuiNExistePas"));
        Assert.Contains("42", Langue.T("M_RenduMonnaie", "42"));
        Assert.Equal("Administrateur", Libelles.De("admin"));
        Assert.Equal("inconnu", Libelles.De("inconnu"));
        // Amounts are written for editing with a dot and two decimals.
        Assert.Equal("12.50", Montants.FormatSaisie(12.5m));
    }
}
