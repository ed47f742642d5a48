/*
 * Tests purchase documents against a fresh database. A validated receipt adds stock, and editing
 * it replaces the earlier quantity. An order becomes a draft purchase invoice with its own number
 * prefix, distinct from a sale invoice's prefix.
 */
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class AchatsTests : Base
{
    /// <summary>
    /// Builds a one-line purchase dated today, priced at the product's purchase price.
    /// </summary>
    private static Achat NouvelAchat(string type, string statut, Produit p, decimal quantite) => new()
    {
        Type = type, Statut = statut, DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
        Lignes = { new VenteLigne { ProduitId = p.Id, Description = p.Nom, Quantite = quantite, PrixHt = p.PrixAchatHt } },
    };

    [Fact]
    public void Reception_EntreEnStockEtModificationLaCorrige()
    {
        var p = NouveauProduit("Planche", 30m, 10m);
        var br = Repository.CreerAchat(NouvelAchat("br", "validé", p, 12));
        Assert.Equal(12m, Stock(p.Id));
        // 12 × 10 = 120 before tax, and 144 after 20% tax.
        Assert.Equal(144m, Repository.GetAchat(br.Id)!.TotalTtc);

        var lu = Repository.GetAchat(br.Id)!;
        lu.Lignes[0].Quantite = 7;
        Repository.ModifierAchat(lu);
        // The stock is 7, not 19, so the edit replaces the first movement rather than adding to
        // it.
        Assert.Equal(7m, Stock(p.Id));
    }

    [Fact]
    public void Transformation_CommandeEnFactureAvecSonPropreNumero()
    {
        var p = NouveauProduit("Vis", 2m, 1m);
        var bc = Repository.CreerAchat(NouvelAchat("bc", "validé", p, 100));
        Assert.StartsWith("BC-", bc.Numero);

        var fa = Repository.GetAchat(Repository.TransformerAchat(bc.Id, "facture_achat").Id)!;
        Assert.Equal(("facture_achat", "brouillon", bc.Id), (fa.Type, fa.Statut, fa.DocumentOrigineId!.Value));
        Assert.StartsWith("FA-", fa.Numero);
        // 100 × 1 = 100 before tax, and 120 after tax.
        Assert.Equal(120m, fa.TotalTtc);
        // Une commande ne touche pas au stock, ni la facture brouillon qui en découle.
        Assert.Equal(0m, Stock(p.Id));

        Assert.Equal(new[] { fa.Numero }, Repository.ListAchats(type: "facture_achat").Select(a => a.Numero));
        // The order is still counted after the transformation, alongside the new invoice.
        Assert.Equal((1, 1), (Repository.CompterAchatsParType()["bc"], Repository.CompterAchatsParType()["facture_achat"]));

        // Facture de vente et facture d'achat ont chacune leur préfixe.
        var fv = Repository.CreerVente(NouvelleVente("facture", "validé", Ligne(p, 1)));
        Assert.StartsWith("FAC-", fv.Numero);
    }
}
