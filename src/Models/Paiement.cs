/*
 * Data-only models for a payment and a cash-register session.
 */
namespace SyvaLor.Models
{
    public class Paiement
    {
        public int Id { get; set; }
        /// <summary>
        /// Both links are nullable, so a payment can be recorded without a sale or a client.
        /// </summary>
        public int? VenteId { get; set; }
        public int? ClientId { get; set; }
        public decimal Montant { get; set; }
        public string Mode { get; set; } = "espèces";
        /// <summary>
        /// Dates are kept as strings, so their format is whatever the storing code writes.
        /// </summary>
        public string DatePaiement { get; set; } = "";
        public string? NumeroPiece { get; set; }
        public string? Banque { get; set; }
        public string? DateEcheance { get; set; }
        public string? UtilisateurNom { get; set; }
    }

    public class CaisseSession
    {
        public int Id { get; set; }
        public string DateOuverture { get; set; } = "";
        public decimal FondOuverture { get; set; }
        public string Statut { get; set; } = "ouverte"; // "ouverte" | "fermée"
    }
}
