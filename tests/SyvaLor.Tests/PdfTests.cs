/*
 * Tests PDF export: the data prepared for a sale or a purchase, and the written file.
 */
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Tests;

public class PdfTests : Base
{
    /// <summary>
    /// Checks only that the file has more than 1000 bytes and starts with the %PDF header, not what
    /// it contains.
    /// </summary>
    private static void AssertPdf(string chemin)
    {
        byte[] octets = File.ReadAllBytes(chemin);
        Assert.True(octets.Length > 1000);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(octets, 0, 4));
    }

    [Fact]
    public void Vente_ExporteeEnPdf()
    {
        Repository.SaveSociete(new Societe { Nom = "Dar Bois" });
        Repository.SaveClient(new Client { Nom = "Riad Yasmine", Adresse = "Derb 5", Ville = "Fès" });
        var p = NouveauProduit("Porte", 1000m);
        var v = NouvelleVente("facture", "validé", Ligne(p, 1));
        // The client is the only one in the database, so Single finds it.
        v.ClientId = Repository.ListClients().Single().Id;
        var vente = Repository.GetVente(Repository.CreerVente(v).Id)!;

        var data = PdfGenerator.PreparerVente(vente);
        // The address is joined as "street, city". 1000 before tax plus 20% gives 1200.
        Assert.Equal(("FACTURE", "Riad Yasmine", "Derb 5, Fès", 1200m), (data.TitreDocument, data.TiersNom!, data.TiersAdresse!, data.TotalTtc));
        Assert.Equal("mille deux cents dirhams", MontantEnLettres.Convertir(data.TotalTtc));

        // The file is named after the document number in the temp folder.
        string chemin = Path.Combine(Path.GetTempPath(), vente.Numero + ".pdf");
        PdfGenerator.GenererDocumentVente(vente, chemin);
        AssertPdf(chemin);
    }

    [Fact]
    public void Achat_ExporteEnPdf()
    {
        var p = NouveauProduit("Clous", 2m, 0.5m);
        var a = Repository.CreerAchat(new Achat
        {
            Type = "bc", Statut = "validé", DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
            Lignes = { new VenteLigne { ProduitId = p.Id, Description = "Clous", Quantite = 1000, PrixHt = 0.5m } },
        });
        var achat = Repository.GetAchat(a.Id)!;

        var data = PdfGenerator.PreparerAchat(achat);
        // 1000 × 0.5 = 500 before tax, and 600 after tax. With no supplier set, the name shows as
        // "—".
        Assert.Equal(("BON DE COMMANDE", "—", 600m, "le présent bon de commande"),
            (data.TitreDocument, data.TiersNom!, data.TotalTtc, data.DesignationArrete));

        string chemin = Path.Combine(Path.GetTempPath(), achat.Numero + ".pdf");
        PdfGenerator.GenererDocumentAchat(achat, chemin);
        AssertPdf(chemin);
    }
}
