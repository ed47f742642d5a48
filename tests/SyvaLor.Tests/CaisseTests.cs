/*
 * Tests the cash register: only one session can be open, a ticket is paid and counted in the
 * session, and closing compares the expected cash with the counted cash.
 */
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Tests;

public class CaisseTests : Base
{
    [Fact]
    public void Session_OuvertureUniqueEtClotureAvecTicketEnEspeces()
    {
        var admin = ConnecterAdmin();
        Assert.True(Repository.OuvrirCaisse(admin.Id, 200m).ok);
        // A second opening is refused while a session is open.
        Assert.False(Repository.OuvrirCaisse(admin.Id, 50m).ok);
        var session = Repository.GetSessionActive()!;
        Assert.Equal(200m, session.FondOuverture);
        Assert.True(DateTime.TryParse(session.DateOuverture, out _));

        var p = NouveauProduit("Thé", 10m);
        var ticket = NouvelleVente("ticket", "validé", Ligne(p, 3));
        // 3 × 10 = 30 before tax, and 36 after tax, paid in cash.
        Repository.EncaisserTicket(ticket, new Paiement { Mode = "espèces", Montant = 36m }, session.Id);
        Assert.Equal(36m, Repository.GetEncaissementsSession(session.Id));

        // Expected cash is 200 + 36 = 236. Counting 230 leaves a difference of −6.
        Assert.Equal((236m, -6m), Repository.FermerCaisse(session.Id, 230m));
        Assert.Null(Repository.GetSessionActive());
    }

    [Fact]
    public void Encaissement_CreeLeTicketPayeEtSortDuStock()
    {
        ConnecterAdmin();
        var p = NouveauProduit("Savon", 5m);
        var ticket = NouvelleVente("ticket", "validé", Ligne(p, 4));
        // A ticket can be paid without a cash session.
        Repository.EncaisserTicket(ticket, new Paiement { Mode = "chèque", Montant = 24m, NumeroPiece = "123" }, null);

        var lu = Repository.GetVente(ticket.Id)!;
        Assert.StartsWith($"TK-{DateTime.Now.Year}-", lu.Numero);
        Assert.Equal((24m, 24m), (lu.TotalTtc, lu.MontantPaye));
        // Stock starts at 0 and goes negative: 4 units sold gives −4.
        Assert.Equal(-4m, Stock(p.Id));
        var paiement = Assert.Single(Repository.ListReglements(ticket.Id));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), paiement.DatePaiement);
        Assert.Equal("Chèque", ModesPaiement.Libelle(paiement.Mode));
    }
}
