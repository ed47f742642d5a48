/*
 * Tests clients, suppliers and products: creating, searching without regard to case on part of a
 * field, editing, and categories.
 */
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class TiersTests : Base
{
    [Fact]
    public void Clients_CreationRechercheModification()
    {
        var c = new Client { Nom = "Hôtel Atlas", Ville = "Agadir" };
        Repository.SaveClient(c);
        // The search matches part of the name, regardless of case.
        var trouve = Assert.Single(Repository.ListClients("atlas"));
        // A client saved without a type becomes "particulier".
        Assert.Equal("particulier", trouve.Type);

        trouve.Nom = "Hôtel Atlas Sud";
        // Saving with the existing Id updates the client.
        Repository.SaveClient(trouve);
        Assert.Equal("Hôtel Atlas Sud", Repository.GetClient(trouve.Id)!.Nom);
        Assert.Empty(Repository.ListClients("zzz"));
    }

    [Fact]
    public void Fournisseurs_CreationRechercheModification()
    {
        Repository.SaveFournisseur(new Fournisseur { Nom = "Bois du Souss", Ice = "001" });
        var f = Assert.Single(Repository.ListFournisseurs("souss"));
        f.Telephone = "0522000000";
        Repository.SaveFournisseur(f);
        Assert.Equal("0522000000", Repository.GetFournisseur(f.Id)!.Telephone);
    }

    [Fact]
    public void Produits_RechercheEtCategorie()
    {
        int? meubles = Repository.GetOrCreateCategorie("Meubles");
        // Categories are matched regardless of case and return the same id.
        Assert.Equal(meubles, Repository.GetOrCreateCategorie("meubles"));
        Repository.SaveProduit(new Produit { Nom = "Table", Reference = "T-01", CategorieId = meubles });
        Repository.SaveProduit(new Produit { Nom = "Café", CodeBarre = "611000" });

        // Products are found by part of their reference regardless of case, and by the start of a
        // barcode.
        Assert.Equal("Table", Assert.Single(Repository.ListProduits("t-0")).Nom);
        Assert.Equal("Café", Assert.Single(Repository.ListProduits("611")).Nom);
        var table = Assert.Single(Repository.ListProduits(null, meubles));
        Assert.Equal("Meubles", table.CategorieNom);
        // A product that has never moved has a stock of 0.
        Assert.Equal(0m, table.StockTotal);
    }
}
