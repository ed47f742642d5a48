/*
 * Tests the period report and the dashboard on one day's activity: an unpaid invoice, a cash
 * ticket and a purchase invoice with no product.
 */
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Tests;

public class RapportsTests : Base
{
    [Fact]
    public void RapportEtTableauDeBord_ReprennentVentesAchatsEtCaisse()
    {
        ConnecterAdmin();
        string aujourdhui = DateTime.Now.ToString("yyyy-MM-dd");
        var client = new Client { Nom = "Riad" };
        Repository.SaveClient(client);
        int clientId = Repository.ListClients("Riad").Single().Id;
        var p = NouveauProduit("Tapis", 100m, 50m);

        // 2 × 100 = 200 before tax, and 240 after tax, left unpaid.
        var facture = NouvelleVente("facture", "validé", Ligne(p, 2));
        facture.ClientId = clientId;
        Repository.CreerVente(facture);
        // 1 × 100 = 100 before tax, and 120 after tax, paid in cash.
        Repository.EncaisserTicket(NouvelleVente("ticket", "validé", Ligne(p, 1)), new Paiement { Mode = "espèces", Montant = 120m }, null);
        // No product is set, so this purchase does not touch stock: 80 before tax, 96 after tax.
        Repository.CreerAchat(new Achat
        {
            Type = "facture_achat", Statut = "validé", DateDocument = aujourdhui,
            Lignes = { new VenteLigne { Description = "Laine", Quantite = 1, PrixHt = 80m } },
        });

        var r = Repository.GetRapport(aujourdhui, aujourdhui, null);
        // Invoice plus ticket gives 300 before tax and 360 after tax. The amount still owed is
        // only the invoice's 240.
        Assert.Equal((2, 300m, 360m, 240m), (r.NbVentes, r.VentesCaHt, r.VentesCaTtc, r.VentesResteDu));
        Assert.Equal((1, 80m, 96m), (r.NbAchats, r.AchatsHt, r.AchatsTtc));
        Assert.Equal((1, 120m), (r.NbTickets, r.CaisseTotalTtc));
        Assert.Equal(("espèces", 120m), Assert.Single(r.CaisseParMode));
        // Across all sales the product sold 2 + 1 = 3 units. At the register it sold 1.
        Assert.Equal(3m, Assert.Single(r.TopProduits).Valeur1);
        Assert.Equal(1m, Assert.Single(r.TopProduitsCaisse).Valeur1);
        Assert.Equal("Riad", Assert.Single(r.MeilleursClients).Nom);
        // Filtering on the client keeps only the invoice.
        Assert.Equal(1, Repository.GetRapport(aujourdhui, aujourdhui, clientId).NbVentes);

        var d = Repository.GetDashboardStats();
        Assert.Equal((360m, 360m), (d.CaJour, d.CaMois));
        // −1 × 50: only the ticket's unit has left stock.
        Assert.Equal(-50m, d.ValeurStockAchat);
        Assert.Equal(1, d.AlertesStock);
        Assert.Equal(14, d.CaParJour.Count);
        // The series covers 14 days and ends today, with 360.
        Assert.Equal(360m, d.CaParJour[^1].Valeur);
        Assert.Equal(120m, Assert.Single(d.RepartitionModes).Valeur);
    }

    [Fact]
    public void TableauDeBord_CompteLesChequesEnAttenteDuJour()
    {
        ConnecterAdmin();
        var p = NouveauProduit("Sac", 10m);
        // A bill of exchange due today counts among the day's pending cheques.
        Repository.EncaisserTicket(NouvelleVente("ticket", "validé", Ligne(p, 1)),
            new Paiement { Mode = "effet", Montant = 12m, DateEcheance = DateTime.Now.ToString("yyyy-MM-dd") }, null);
        Assert.Equal(1, Repository.GetDashboardStats().ChequesAujourdhui);
    }
}
