/*
 * Tests sales documents: invoice numbering, totals and editing, list filters and counts by type,
 * how delivery notes move stock, turning a quote into an invoice, and payments that update the
 * amount paid and the status.
 */
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class VentesTests : Base
{
    [Fact]
    public void Facture_TotauxNumeroEtModification()
    {
        var p = NouveauProduit("Chaise", 100m);
        var v = Repository.CreerVente(NouvelleVente("facture", "validé", Ligne(p, 2)));
        var lue = Repository.GetVente(v.Id)!;
        // The first invoice of the year is numbered 0001.
        Assert.Equal($"FAC-{DateTime.Now.Year}-0001", lue.Numero);
        // 2 × 100 = 200 before tax, 40 in tax at 20%, and 240 in total.
        Assert.Equal((200m, 40m, 240m), (lue.TotalHt, lue.TotalTva, lue.TotalTtc));

        lue.Lignes[0].Quantite = 3;
        lue.RemiseGlobale = 10m;
        Repository.ModifierVente(lue);
        var modifiee = Repository.GetVente(v.Id)!;
        // Editing keeps the existing number.
        Assert.Equal(lue.Numero, modifiee.Numero);
        Assert.Equal(300m, modifiee.Lignes.Sum(l => l.TotalHt));
        // This only checks that the global discount brings the total below 300 × 1.2 = 360.
        Assert.True(modifiee.TotalTtc < 360m);
    }

    [Fact]
    public void Liste_FiltresEtComptesParType()
    {
        Repository.SaveClient(new Client { Nom = "Riad" });
        int riad = Repository.ListClients().Single().Id;
        var p = NouveauProduit("Bol", 10m);
        var facture = NouvelleVente("facture", "validé", Ligne(p, 1));
        facture.ClientId = riad;
        Repository.CreerVente(facture);
        Repository.CreerVente(NouvelleVente("devis", "brouillon", Ligne(p, 1)));
        Repository.CreerVente(NouvelleVente("devis", "validé", Ligne(p, 2)));

        // Both quotes are listed, draft and validated alike.
        Assert.Equal(2, Repository.ListVentes(type: "devis").Count);
        // The search q matches the client's name regardless of case.
        Assert.Equal("Riad", Assert.Single(Repository.ListVentes(q: "riad")).ClientNom);
        Assert.Single(Repository.ListVentes(type: "devis", statut: "brouillon"));
        // An end date before every document returns nothing.
        Assert.Empty(Repository.ListVentes(dateFin: "2000-01-01"));
        var comptes = Repository.CompterVentesParType(statut: "validé");
        // Filtering on "validé" leaves out the draft quote.
        Assert.Equal((1, 1), (comptes["facture"], comptes["devis"]));
    }

    [Fact]
    public void BonDeLivraison_SortDuStockUneSeuleLigneParProduit()
    {
        var p = NouveauProduit("Lampe");
        var bl = Repository.CreerVente(NouvelleVente("bl", "validé", Ligne(p, 2)));
        Repository.CreerVente(NouvelleVente("bl", "validé", Ligne(p, 1)));
        // −2 then −1 gives −3.
        Assert.Equal(-3m, Stock(p.Id));
        // Le stock d'avant de chaque mouvement est lu sur l'unique ligne du produit.
        Assert.Equal(1L, Scalaire("SELECT COUNT(*) FROM stock WHERE produit_id=$p", p.Id));
        // The last movement started from −2, the stock left by the first note.
        Assert.Equal(-2L, Scalaire("SELECT stock_avant FROM stock_mouvements WHERE produit_id=$p ORDER BY id DESC LIMIT 1", p.Id));

        // Modifier le BL remet l'ancienne quantité puis sort la nouvelle.
        var lu = Repository.GetVente(bl.Id)!;
        lu.Lignes[0].Quantite = 5;
        Repository.ModifierVente(lu);
        // The edit gives back 2 and takes out 5: −3 + 2 − 5 = −6.
        Assert.Equal(-6m, Stock(p.Id));

        // Un brouillon ne touche pas au stock.
        Repository.CreerVente(NouvelleVente("bl", "brouillon", Ligne(p, 4)));
        Assert.Equal(-6m, Stock(p.Id));
    }

    [Fact]
    public void Transformation_DevisEnFactureBrouillon()
    {
        var p = NouveauProduit("Bureau", 500m);
        var devis = Repository.CreerVente(NouvelleVente("devis", "validé", Ligne(p, 1)));
        // A quote can become an invoice or a delivery note, in that order.
        Assert.Equal(new[] { "facture", "bl" }, Repository.TransformationsAutorisees["devis"]);

        var facture = Repository.TransformerVente(devis.Id, "facture");
        var lue = Repository.GetVente(facture.Id)!;
        Assert.Equal(("facture", "brouillon", devis.Id), (lue.Type, lue.Statut, lue.DocumentOrigineId!.Value));
        // 1 × 500 before tax is 600 after tax.
        Assert.Equal(600m, lue.TotalTtc);
        Assert.StartsWith("FAC-", lue.Numero);
    }

    [Fact]
    public void Reglements_PartielPuisPayePuisSuppression()
    {
        var admin = ConnecterAdmin();
        // Opens a session with no starting cash, so that payments are recorded in it.
        Repository.OuvrirCaisse(admin.Id, 0m);
        int session = Repository.GetSessionActive()!.Id;
        var p = NouveauProduit("Armoire", 1000m);
        var f = Repository.CreerVente(NouvelleVente("facture", "validé", Ligne(p, 1)));

        // Each payment of 400 adds to the paid amount, and the status is "partiel" until the 1200
        // total is reached.
        Assert.Equal((400m, "partiel"), Repository.EnregistrerReglement(f.Id,
            new Paiement { Mode = "chèque", Montant = 400m, DatePaiement = "2026-01-05", NumeroPiece = "C-1" }));
        Assert.Equal((800m, "partiel"), Repository.EnregistrerReglement(f.Id,
            new Paiement { Mode = "espèces", Montant = 400m, DatePaiement = "2026-01-06" }));
        Assert.Equal((1200m, "payé"), Repository.EnregistrerReglement(f.Id,
            new Paiement { Mode = "espèces", Montant = 400m, DatePaiement = "2026-01-07" }));

        var reglements = Repository.ListReglements(f.Id);
        Assert.Equal(3, reglements.Count);
        // Chaque suppression ne retire que le mouvement de caisse de son propre règlement.
        Assert.Equal((800m, "partiel"), Repository.SupprimerReglement(reglements.Single(r => r.Mode == "chèque").Id));
        // The two cash payments remain: 400 + 400 = 800.
        Assert.Equal(800m, Repository.GetEncaissementsSession(session));
        Assert.Equal((400m, "partiel"), Repository.SupprimerReglement(reglements.First(r => r.Mode == "espèces").Id));
        Assert.Equal(400m, Repository.GetEncaissementsSession(session));
        // With nothing paid, the invoice goes back to "validé".
        Assert.Equal((0m, "validé"), Repository.SupprimerReglement(reglements.Last().Id));
    }
}
