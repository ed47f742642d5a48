/*
 * Builds a report screen from a single Repository.GetRapport read, filtered by an optional date
 * range and client. When the control loads, it fills the client filter, raises _initialise, then
 * loads. Filtre_Change reloads only once that flag is set, so filter values assigned in code
 * beforehand cause no read. Charger first blanks every figure and list, then formats the report's
 * counts and amounts as two-decimal MAD text and turns its ranked lists into anonymous display
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views
{
    /// <summary>
    /// Rapports et reporting : CA, ventes impayées, meilleurs produits et clients,
    /// répartition par mode de paiement.
    /// S'appuie sur <see cref="Repository.GetRapport"/>.
    /// </summary>
    public partial class RapportsView : UserControl
    {
        /// <summary>
        /// False until the client filter is filled, and lowered while Reinitialiser_Click resets
        /// the filters, so Filtre_Change skips reloading during those steps.
        /// </summary>
        private bool _initialise;

        /// <summary>
        /// Entry of the client combo: a null Valeur stands for every client, otherwise it holds the
        /// client Id, and the combo shows the label through ToString.
        /// </summary>
        private sealed record OptionFiltre(object? Valeur, string Libelle)
        {
            public override string ToString() => Libelle;
        }

        public RapportsView()
        {
            InitializeComponent();
            // Loaded can fire again if the view is re-added to the visual tree, and each time the
            // client list is re-read and the report reloaded.
            Loaded += (_, _) =>
            {
                ChargerFiltres();
                _initialise = true;
                Charger();
            };
        }

        private void ChargerFiltres()
        {
            // The null entry goes first so that index 0, selected below, means no client filter.
            var options = new List<OptionFiltre> { new(null, Langue.T("M_TousLesClients")) };
            options.AddRange(Repository.ListClients().Select(c => new OptionFiltre(c.Id, c.Nom)));
            ClientCombo.ItemsSource = options;
            ClientCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Null for the all-clients entry or an empty selection, otherwise the chosen client's Id.
        /// </summary>
        private int? ClientSelectionne =>
            (ClientCombo.SelectedItem as OptionFiltre)?.Valeur as int?;

        /// <summary>
        /// Turns a picker date into year-month-day text for the query, and an empty picker passes
        /// null.
        /// </summary>
        private static string? Iso(DateTime? d) => d?.ToString("yyyy-MM-dd");

        private void Filtre_Change(object sender, RoutedEventArgs e)
        {
            if (_initialise) Charger();
        }

        private void Reinitialiser_Click(object sender, RoutedEventArgs e)
        {
            // With the flag down, the three filter changes below don't each reload, and a single
            // Charger call follows once they are all set.
            _initialise = false;
            ClientCombo.SelectedIndex = 0;
            DebutPicker.SelectedDate = null;
            FinPicker.SelectedDate = null;
            _initialise = true;
            Charger();
        }

        private void Charger()
        {
            // On repart d'un état vide : si une lecture plante, aucun bloc n'apparaît à moitié rempli.
            VentesNombreBlock.Text = "—"; VentesCaHtBlock.Text = "—"; VentesCaTtcBlock.Text = "—"; VentesResteDuBlock.Text = "—";
            AchatsNombreBlock.Text = "—"; AchatsHtBlock.Text = "—"; AchatsTtcBlock.Text = "—";
            CaisseNombreBlock.Text = "—"; CaisseTotalBlock.Text = "—";
            CaisseModesListe.ItemsSource = null;
            TopProduitsCaisseListe.ItemsSource = null;
            TopProduitsListe.ItemsSource = null;
            MeilleursClientsCard.Visibility = Visibility.Collapsed;
            MeilleursClientsListe.ItemsSource = null;

            // Every block below comes from this one read, for the same period and client filter.
            var rapport = Repository.GetRapport(Iso(DebutPicker.SelectedDate), Iso(FinPicker.SelectedDate), ClientSelectionne);

            VentesNombreBlock.Text = rapport.NbVentes.ToString();
            VentesCaHtBlock.Text = $"{rapport.VentesCaHt:N2} MAD";
            VentesCaTtcBlock.Text = $"{rapport.VentesCaTtc:N2} MAD";
            VentesResteDuBlock.Text = $"{rapport.VentesResteDu:N2} MAD";

            AchatsNombreBlock.Text = rapport.NbAchats.ToString();
            AchatsHtBlock.Text = $"{rapport.AchatsHt:N2} MAD";
            AchatsTtcBlock.Text = $"{rapport.AchatsTtc:N2} MAD";

            CaisseNombreBlock.Text = rapport.NbTickets.ToString();
            CaisseTotalBlock.Text = $"{rapport.CaisseTotalTtc:N2} MAD";

            // Répartition des encaissements et meilleures ventes de caisse par produit.
            CaisseModesListe.ItemsSource = rapport.CaisseParMode
                .Select(m => new
                {
                    Mode = ModesPaiement.Libelle(m.Mode),
                    Montant = $"{m.Cumul:N2} MAD"
                });
            // Unit counts are shown without decimals (N0), while revenue keeps two.
            TopProduitsCaisseListe.ItemsSource = rapport.TopProduitsCaisse
                .Select(t => new
                {
                    t.Nom,
                    Detail = Langue.T("M_UnitesVendues", t.Valeur1.ToString("N0")),
                    Ca = $"{t.Ca:N2} MAD"
                });

            TopProduitsListe.ItemsSource = rapport.TopProduits
                .Select(t => new
                {
                    t.Nom,
                    Detail = Langue.T("M_UnitesVendues", t.Valeur1.ToString("N0")),
                    Ca = $"{t.Ca:N2} MAD"
                });

            // Le "meilleur client" n'a de sens qu'à l'échelle du portefeuille : masqué si un client précis est filtré.
            bool montrerMeilleursClients = !ClientSelectionne.HasValue;
            MeilleursClientsCard.Visibility = montrerMeilleursClients ? Visibility.Visible : Visibility.Collapsed;
            // When the card is hidden, the list is emptied rather than left bound to the previous
            // clients.
            MeilleursClientsListe.ItemsSource = montrerMeilleursClients
                ? rapport.MeilleursClients
                    .Select(t => new
                    {
                        t.Nom,
                        Detail = Langue.T("M_NombreDeVentes", (int)t.Valeur1),
                        Ca = $"{t.Ca:N2} MAD"
                    })
                : null;
        }
    }
}
