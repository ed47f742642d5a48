/*
 * Tests settings: company details and their defaults, the ticket preview at a fixed width, the
 * stock-management switch and the touch keyboard setting.
 */
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Tests;

public class ParametresTests : Base
{
    [Fact]
    public void Societe_EnregistreeEtRelue()
    {
        // A fresh database has no company yet.
        Assert.Null(Repository.GetSociete());
        Repository.SaveSociete(new Societe { Nom = "Dar Bois", Ice = "0015", Capital = 10000m, LogoPath = "logo.png" });
        var s = Repository.GetSociete()!;
        Assert.Equal(("Dar Bois", "0015", 10000m, "logo.png"), (s.Nom, s.Ice!, s.Capital!.Value, s.LogoPath!));
        // The fields left unset read back as MAD, tax enabled and a 20% rate.
        Assert.Equal(("MAD", true, 20m), (s.Devise, s.TvaActive, s.TauxTvaDefaut));
    }

    [Fact]
    public void ApercuTicket_LargeurSocieteEtReglement()
    {
        Repository.SaveSociete(new Societe { Nom = "Dar Bois", Telephone = "0528" });
        var reglages = new TicketEscPos.Reglages { Largeur = 32, PiedDePage = "À bientôt", Accents = false };
        // The ticket prints in French even when the screens are in Arabic.
        var langue = typeof(Langue).GetProperty(nameof(Langue.Actuelle))!;
        // The language is set through reflection and restored in the finally block, so later tests
        // get the default language even if Apercu throws.
        langue.SetValue(null, "ar");
        string[] lignes;
        try { lignes = TicketEscPos.Apercu(reglages).Split('\n'); }
        finally { langue.SetValue(null, Langue.ParDefaut); }

        Assert.Contains("TICKET DE CAISSE", lignes);
        Assert.Contains("Dar Bois", lignes);
        // With Accents off, "À bientôt" is printed as "A bientot".
        Assert.Contains("A bientot", lignes);
        Assert.Contains(lignes, l => l.StartsWith("Especes") && l.EndsWith("72.00"));
        // No line exceeds the 32-character width, and the separator fills it exactly.
        Assert.All(lignes, l => Assert.True(l.Length <= 32, l));
        Assert.Contains(new string('=', 32), lignes);
    }

    [Fact]
    public void GestionStockDesactivee_AucunMouvement()
    {
        var p = NouveauProduit("Pot");
        GestionStock.Definir(false);
        Assert.False(GestionStock.Active);
        Repository.CreerVente(NouvelleVente("bl", "validé", Ligne(p, 2)));
        // While stock management is off, a validated delivery note moves nothing.
        Assert.Equal(0m, Stock(p.Id));

        GestionStock.Definir(true);
        Repository.CreerVente(NouvelleVente("bl", "validé", Ligne(p, 2)));
        // Only the second note counts, so the stock is −2.
        Assert.Equal(-2m, Stock(p.Id));
    }

    [Fact]
    public void ClavierTactile_DesactiveParDefautPuisMemorise()
    {
        Assert.False(ClavierTactile.Actif);
        ClavierTactile.Definir(true);
        Assert.True(ClavierTactile.Actif);
    }
}
