/*
 * Builds the dashboard from a single Repository statistics snapshot each time the view loads. The
 * snapshot feeds KPI cards built in code, a daily revenue curve with its total and average, a
 * payment-mode ring with a matching legend, and grids of top products and clients. Card and legend
 * colors come from PaletteGraphique by index. The month revenue card also shows the change against
 * the previous month, but only when that month had positive revenue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;
using SyvaLor.Views.Controls;

namespace SyvaLor.Views
{
    public partial class DashboardView : UserControl
    {
        public DashboardView()
        {
            InitializeComponent();
            Loaded += (_, _) => Charger();
        }

        /// <summary>Ouvre le lien WhatsApp de l'application.</summary>
        private void WhatsApp_Click(object sender, RoutedEventArgs e)
            => InfosApplication.OuvrirLien(InfosApplication.LienWhatsApp);

        private void Charger()
        {
            var s = Repository.GetDashboardStats();

            // Signature et coordonnées de l'éditeur.
            SignatureBlock.Text = InfosApplication.Signature;
            ContactBlock.Text = InfosApplication.EmailAffichage + "  ·  " + InfosApplication.TelephoneAffichage;

            // Cleared first because Loaded can fire again when the view is shown again; otherwise
            // the cards would pile up.
            KpiGrid.Children.Clear();
            KpiGrid.Children.Add(Kpi(Langue.T("M_KpiCaJour"), $"{s.CaJour:N2}", "MAD", couleurIndex: 0));
            KpiGrid.Children.Add(Kpi(Langue.T("M_KpiCaMois"), $"{s.CaMois:N2}", "MAD", couleurIndex: 5, evolution: Evolution(s.CaMois, s.CaMoisPrecedent)));
            KpiGrid.Children.Add(Kpi(Langue.T("M_KpiValeurStock"), $"{s.ValeurStockAchat:N2}", "MAD", couleurIndex: 3));
            // The color index switches on a non-zero count: 0 alerts uses index 1, 3 alerts uses
            // index 2. The cheques card follows the same rule with index 4.
            KpiGrid.Children.Add(Kpi(Langue.T("M_KpiAlertes"), s.AlertesStock.ToString(), Langue.T("M_UniteProduits"), couleurIndex: s.AlertesStock > 0 ? 2 : 1));
            KpiGrid.Children.Add(Kpi(Langue.T("M_KpiCheques"), s.ChequesAujourdhui.ToString(), Langue.T("M_UniteAujourdhui"), couleurIndex: s.ChequesAujourdhui > 0 ? 4 : 1));

            // Courbe du CA + moyenne quotidienne.
            Courbe.Points = s.CaParJour;
            // Total of the plotted days. The average divides it by the number of points, and an
            // empty list shows no average instead of dividing by zero.
            decimal totalPeriode = s.CaParJour.Sum(p => p.Valeur);
            CourbeTotalBlock.Text = $"{totalPeriode:N2} MAD";
            CourbeMoyenneBlock.Text = s.CaParJour.Count > 0
                ? Langue.T("M_Moyenne", (totalPeriode / s.CaParJour.Count).ToString("N2"))
                : "";

            // Anneau + légende.
            Anneau.Points = s.RepartitionModes;
            // Each legend line takes its color from its position i in RepartitionModes, and the
            // stored mode code in Libelle is translated for display.
            AnneauLegende.ItemsSource = s.RepartitionModes.Select((p, i) => new LigneLegende
            {
                Libelle = ModesPaiement.Libelle(p.Libelle),
                Montant = $"{p.Valeur:N2}",
                Couleur = PaletteGraphique.Pinceau(i),
            }).ToList();

            GridTopProduits.ItemsSource = s.TopProduits;
            GridTopClients.ItemsSource = s.TopClients;
        }

        /// <summary>Évolution vs mois précédent : (libellé "▲ 12 %", en hausse ?). Null si pas de référence.</summary>
        private static (string, bool)? Evolution(decimal actuel, decimal precedent)
        {
            // Zero or negative previous revenue gives no reference, which avoids dividing by zero;
            // the card then has no evolution line.
            if (precedent <= 0) return null;
            // Example: 11200 against 10000 gives 12, shown as "▲ 12 %"; 9000 against 10000 gives
            // -10, shown as "▼ 10 %".
            decimal pct = (actuel - precedent) / precedent * 100;
            // Format "0.#" in the invariant culture keeps at most one decimal with a dot, e.g.
            // 12.34 shows as 12.3. The flag is true for a rise or no change, which selects the
            // success brush.
            return (Langue.T("M_VsMoisDernier", (pct >= 0 ? "▲" : "▼") + " " + Math.Abs(pct).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %"), pct >= 0);
        }

        /// <summary>
        /// Builds one card: a label row with a colored dot, a value row with its unit, and an
        /// optional evolution line, stacked inside a Border that uses the application's Card style.
        /// </summary>
        private static Border Kpi(string label, string valeur, string unite, int couleurIndex, (string, bool)? evolution = null)
        {
            var couleur = PaletteGraphique.Pinceau(couleurIndex);

            // Libellé (puce + intitulé) sur sa propre ligne, en tête de carte.
            var ligneLibelle = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            ligneLibelle.Children.Add(new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = couleur, VerticalAlignment = VerticalAlignment.Center });
            // The label is upper-cased with the invariant culture, so the result does not depend
            // on the machine's language settings.
            ligneLibelle.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, Margin = new Thickness(7, 0, 0, 0), Foreground = (Brush)Application.Current.Resources["BrushText3"], VerticalAlignment = VerticalAlignment.Center });

            // Valeur + unité : la valeur restant à part, elle ne doit jamais passer sous le
            // libellé (et inversement) quand un montant est long.
            var ligneValeur = new StackPanel { Orientation = Orientation.Horizontal };
            ligneValeur.Children.Add(new TextBlock { Text = valeur, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = couleur });
            ligneValeur.Children.Add(new TextBlock { Text = unite, FontSize = 10, Margin = new Thickness(5, 0, 0, 4), Foreground = (Brush)Application.Current.Resources["BrushText3"], VerticalAlignment = VerticalAlignment.Bottom });

            var pile = new StackPanel();
            pile.Children.Add(ligneLibelle);
            pile.Children.Add(ligneValeur);
            if (evolution != null)
                pile.Children.Add(new TextBlock { Text = evolution.Value.Item1, FontSize = 10, Margin = new Thickness(0, 4, 0, 0), Foreground = (Brush)Application.Current.Resources[evolution.Value.Item2 ? "BrushSuccess" : "BrushDanger"] });

            return new Border { Style = (System.Windows.Style)Application.Current.Resources["Card"], Margin = new Thickness(0, 0, 12, 0), Child = pile };
        }

        /// <summary>
        /// Row shape the legend binds to; every property must be supplied at creation and cannot
        /// change afterwards.
        /// </summary>
        public sealed class LigneLegende
        {
            public required string Libelle { get; init; }
            public required string Montant { get; init; }
            public required Brush Couleur { get; init; }
        }
    }
}
