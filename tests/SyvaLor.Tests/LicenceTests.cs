/*
 * Tests the trial licence: the starting allowances, how products and documents use them up,
 * blocking at the product quota, and refused activation keys.
 */
using SyvaLor.Data;
using SyvaLor.Licensing;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class LicenceTests : Base
{
    [Fact]
    public void Essai_DecompteDocumentsEtProduits()
    {
        var s = LicenceManager.GetStatus();
        // A fresh trial is valid for 7 days, 20 documents and 5 products.
        Assert.Equal((true, true, 7, 20, 5), (s.Valide, s.EnEssai, s.JoursRestants, s.DocumentsRestants, s.ProduitsRestants));

        var p = NouveauProduit("Vase");
        Repository.CreerVente(NouvelleVente("devis", "validé", Ligne(p, 1)));
        s = LicenceManager.GetStatus();
        // One product and one quote each use one unit: 20 becomes 19 and 5 becomes 4.
        Assert.Equal((19, 4), (s.DocumentsRestants, s.ProduitsRestants));
        // Initialiser à nouveau ne relance pas l'essai.
        LicenceManager.Initialize();
        Assert.Equal(19, LicenceManager.GetStatus().DocumentsRestants);
    }

    [Fact]
    public void QuotaProduits_BloqueProduitsEtDocuments()
    {
        for (int i = 1; i <= 5; i++) NouveauProduit("Produit " + i);
        var s = LicenceManager.GetStatus();
        // Reaching exactly 5 products already makes the licence invalid.
        Assert.Equal((false, "quota_produits_atteint"), (s.Valide, s.Raison));

        var ex = Assert.Throws<LicenceBloqueeException>(() => NouveauProduit("Sixième"));
        Assert.Contains("5 produits", ex.Message);
        // Documents are blocked too, even one whose line has no product.
        Assert.Throws<LicenceBloqueeException>(() => Repository.CreerVente(
            NouvelleVente("facture", "validé", new VenteLigne { Description = "Service", Quantite = 1, PrixHt = 10m })));
        // The refused sixth product was not saved.
        Assert.Equal(5, Repository.ListProduits().Count);
    }

    [Fact]
    public void Activation_CleRefusee()
    {
        Assert.Equal((false, "Clé de licence invalide (format incorrect)."), LicenceManager.Activer("pas une clé !"));
        // A well-formed Base64 key gets past the format check but fails the machine check.
        Assert.Equal((false, "Clé de licence invalide pour cette machine."), LicenceManager.Activer(Convert.ToBase64String(new byte[64])));
        // Failed activations leave the trial in place.
        Assert.True(LicenceManager.GetStatus().EnEssai);
        Assert.Equal(LicenceManager.GetMachineId(), LicenceManager.GetMachineId());
    }
}
