/*
 * Plain data holders for dashboard and report figures, filled elsewhere and read for display.
 * Their list properties start empty rather than null, so they can be enumerated without checks.
 */
using System.Collections.Generic;

namespace SyvaLor.Models
{
    /// <summary>
    /// One ranked row. Nom labels it, and Valeur1 and Ca are its two figures, whose meaning is set
    /// by whatever fills them.
    /// </summary>
    public class TopLigne
    {
        public string Nom { get; set; } = "";
        public decimal Valeur1 { get; set; }
        public decimal Ca { get; set; }
    }

    /// <summary>
    /// One point of a chart series: a display label and its value.
    /// </summary>
    public class PointSerie
    {
        public string Libelle { get; set; } = "";
        public decimal Valeur { get; set; }
    }

    public class DashboardStats
    {
        public decimal CaJour { get; set; }
        public decimal CaMois { get; set; }
        public decimal ValeurStockAchat { get; set; }
        public decimal ValeurStockVente { get; set; }
        public int AlertesStock { get; set; }
        public int ChequesAujourdhui { get; set; }
        public decimal CaMoisPrecedent { get; set; }
        public List<TopLigne> TopProduits { get; set; } = new();
        public List<TopLigne> TopClients { get; set; } = new();
        public List<PointSerie> CaParJour { get; set; } = new();
        public List<PointSerie> RepartitionModes { get; set; } = new();
    }

    public class RapportData
    {
        public int NbVentes { get; set; }
        public decimal VentesCaHt { get; set; }
        public decimal VentesCaTtc { get; set; }
        public decimal VentesResteDu { get; set; }
        public int NbAchats { get; set; }
        public decimal AchatsHt { get; set; }
        public decimal AchatsTtc { get; set; }
        public List<TopLigne> TopProduits { get; set; } = new();
        /// <summary>
        /// Kept separate from TopProduits because it is built from till receipts rather than
        /// documents.
        /// </summary>
        public List<TopLigne> TopProduitsCaisse { get; set; } = new(); // source : tickets de caisse
        public List<TopLigne> MeilleursClients { get; set; } = new();
        public int NbTickets { get; set; }
        public decimal CaisseTotalTtc { get; set; }
        /// <summary>
        /// Stored as a list of named tuples rather than a class, pairing each payment mode with its
        /// cumulative amount.
        /// </summary>
        public List<(string Mode, decimal Cumul)> CaisseParMode { get; set; } = new();
    }
}
