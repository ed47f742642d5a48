/*
 * Models for sale and purchase documents and their lines. Only the line class reacts to edits:
 * changing quantity, price, discount or VAT rate raises change notifications for that property and
 * for the three computed totals. Document totals on Vente and Achat are plain stored values and
 * are not recomputed from Lignes here.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SyvaLor.Models
{
    // ─── Ligne de document (vente, achat, devis, etc.) ───────────────
    public class VenteLigne : INotifyPropertyChanged
    {
        public int Id { get; set; }
        public int? ProduitId { get; set; }
        public string? ProduitReference { get; set; }

        /// <summary>
        /// Description does not feed any total, so it notifies only itself.
        /// </summary>
        private string _description = "";
        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        /// <summary>
        /// A new line starts at quantity 1 and a 20 percent VAT rate.
        /// </summary>
        private decimal _quantite = 1;
        public decimal Quantite
        {
            get => _quantite;
            set { _quantite = value; OnPropertyChanged(nameof(Quantite)); OnTotalsChanged(); }
        }

        private decimal _prixHt;
        public decimal PrixHt
        {
            get => _prixHt;
            set { _prixHt = value; OnPropertyChanged(nameof(PrixHt)); OnTotalsChanged(); }
        }

        private decimal _remise;
        public decimal Remise
        {
            get => _remise;
            set { _remise = value; OnPropertyChanged(nameof(Remise)); OnTotalsChanged(); }
        }

        private decimal _tauxTva = 20;
        public decimal TauxTva
        {
            get => _tauxTva;
            set { _tauxTva = value; OnPropertyChanged(nameof(TauxTva)); OnTotalsChanged(); }
        }

        /// <summary>
        /// Remise and TauxTva are percentages. For example, 3 × 10.00 with a 10 percent discount
        /// gives 27.00 HT; at 20 percent VAT that is 5.40, for 32.40 TTC. Each total is rounded to
        /// 2 decimals with Math.Round's default banker's rounding, so TTC is the sum of already
        /// rounded parts.
        /// </summary>
        public decimal TotalHt => System.Math.Round(Quantite * PrixHt * (1 - Remise / 100m), 2);
        public decimal TotalTva => System.Math.Round(TotalHt * (TauxTva / 100m), 2);
        public decimal TotalTtc => TotalHt + TotalTva;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Callers pass the property name explicitly, so the CallerMemberName default is not relied
        /// on.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // Quand quantité / prix / remise / TVA changent : notifier aussi les totaux
        // dérivés, sinon la grille ne se rafraîchit pas.
        private void OnTotalsChanged()
        {
            OnPropertyChanged(nameof(TotalHt));
            OnPropertyChanged(nameof(TotalTva));
            OnPropertyChanged(nameof(TotalTtc));
        }
    }

    // ─── Document de vente ───────────────────────────────────────────
    public class Vente
    {
        public int Id { get; set; }
        public string Numero { get; set; } = "";
        public string Type { get; set; } = "facture";
        public string DateDocument { get; set; } = "";
        public int? ClientId { get; set; }
        public string? ClientNom { get; set; }
        public string? DateEcheance { get; set; }
        public string Statut { get; set; } = "brouillon";
        public decimal TotalHt { get; set; }
        public decimal TotalTva { get; set; }
        public decimal TotalTtc { get; set; }
        public decimal RemiseGlobale { get; set; }
        public decimal MontantPaye { get; set; }
        public string? Notes { get; set; }
        public int? DocumentOrigineId { get; set; }

        /// <summary>
        /// A new document starts with an empty list of lines, not null.
        /// </summary>
        public List<VenteLigne> Lignes { get; set; } = new();
    }

    // Sœur de Vente pour le périmètre fournisseur.
    public class Achat
    {
        public int Id { get; set; }
        public string Numero { get; set; } = "";
        /// <summary>
        /// Defaults to "bc", the only type listed in the existing comment.
        /// </summary>
        public string Type { get; set; } = "bc"; // "bc"
        public string DateDocument { get; set; } = "";
        public int? FournisseurId { get; set; }
        public string? FournisseurNom { get; set; }
        public string? DateEcheance { get; set; }
        public string Statut { get; set; } = "brouillon";
        public decimal TotalHt { get; set; }
        public decimal TotalTva { get; set; }
        public decimal TotalTtc { get; set; }
        public decimal MontantPaye { get; set; }
        public string? Notes { get; set; }
        public int? DocumentOrigineId { get; set; }

        /// <summary>
        /// Purchases reuse VenteLigne, so line totals and change notifications behave exactly as on
        /// sales.
        /// </summary>
        public List<VenteLigne> Lignes { get; set; } = new();
    }
}
