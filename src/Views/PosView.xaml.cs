/*
 * A point-of-sale screen. Products reach the cart by a tile click or by typing in the scan box and
 * pressing Enter, and the totals are recomputed after every change. Checkout builds a ticket Vente
 * from the cart and hands it to EncaissementWindow for payment. It then records the sale through
 * Repository against the open cash session, produces the chosen output and clears the cart. The
 * active session is re-read before each checkout, and the last settled ticket is kept for
 * reprinting.
 */
using System.Collections.ObjectModel;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static SyvaLor.Services.Langue;

namespace SyvaLor.Views;

/// <summary>
/// Caisse ultra-rapide (inspirée d'Odoo) : une seule zone centrale combinant
/// scan/recherche et sélection par catégories + tuiles produit, panier en grille,
/// encaissement en un clic. Réutilise <see cref="Repository"/>, <see cref="EncaissementWindow"/> et
/// <see cref="TicketEscPos"/>.
/// </summary>
public partial class PosView : UserControl
{
    /// <summary>
    /// A fresh "all categories" entry with Id 0 is built on each access. Categorie_Click maps any
    /// Id of 0 or less to "no filter".
    /// </summary>
    private static Categorie ToutesCategories =>
        new() { Id = 0, Nom = Libelles.ToutesCategories };

    /// <summary>
    /// Bound to PanierGrid in the constructor, so adding or removing lines updates the grid without
    /// resetting ItemsSource.
    /// </summary>
    private readonly ObservableCollection<VenteLigne> _panier = new();
    /// <summary>
    /// A null value means the register is closed, which hides the sales panel and makes
    /// Encaisser_Click return early.
    /// </summary>
    private CaisseSession? _session;
    /// <summary>
    /// A null value means no category filter is passed to Repository.ListProduits.
    /// </summary>
    private int? _categorieSelectionnee;
    /// <summary>
    /// Set only after Repository.EncaisserTicket succeeds and read by Reimprimer_Click. It stays
    /// null until the first successful checkout.
    /// </summary>
    private (Vente Ticket, Paiement Paiement, decimal Rendu)? _dernierTicket;

    public PosView()
    {
        InitializeComponent();
        PanierGrid.ItemsSource = _panier;
        // Runs on each Loaded event, so the session state, categories and catalogue are re-read
        // whenever the control is loaded again.
        Loaded += (_, _) =>
        {
            UtilisateurBlock.Text = Session.EstConnecte
                ? $"{Session.Utilisateur!.Nom} ({Libelles.De(Session.Utilisateur.Role)})" : "";
            RafraichirEtatCaisse();
            ChargerCategories();
            ChargerCatalogue();
            RecalculerTotaux();
            FocusScan();
        };
    }

    private void Reimprimer_Click(object sender, RoutedEventArgs e)
    {
        // Deconstructs the nullable tuple and exits silently when no ticket has been settled yet.
        if (_dernierTicket is not var (ticket, paiement, rendu)) return;
        var reglages = TicketEscPos.Reglages.Charger();
        if (!reglages.Configuree)
        {
            MessageBox.Show(T("M_AucuneImprimante"),
                T("M_TitreImpression"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // TicketEscPos.Imprimer reports failure through its returned text, with null meaning the
        // print succeeded.
        var erreur = TicketEscPos.Imprimer(ticket, paiement, rendu, reglages);
        if (erreur != null)
            MessageBox.Show(T("M_ImpressionImpossible", erreur), T("M_TitreImpression"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        FocusScan();
    }

    /// <summary>
    /// Retour à l'espace métier (onglets existants). Le panier est conservé pour permettre
    /// un retour immédiat à la caisse.
    /// </summary>
    private void RetourApplication_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is MainWindow main) main.NaviguerVers("dashboard");
    }

    private void Deconnexion_Click(object sender, RoutedEventArgs e)
    {
        // Confirmation is asked only when the cart holds lines; answering anything but Yes cancels
        // the logout.
        if (_panier.Count > 0
            && MessageBox.Show(T("M_PanierPerdu"), T("M_TitreDeconnexion"),
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (System.Windows.Window.GetWindow(this) is MainWindow m) m.Deconnecter();
    }

    // ---- Catégories ---------------------------------------------------------

    private void ChargerCategories()
    {
        var liste = new List<Categorie> { ToutesCategories };
        liste.AddRange(Repository.ListCategories());
        CategoriesBar.ItemsSource = liste;
        // The bar is hidden when the repository returned no categories, leaving only the synthetic
        // "all" entry.
        CategoriesBar.Visibility = liste.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        // Appliquer la surbrillance une fois les conteneurs matérialisés.
        Dispatcher.BeginInvoke(new System.Action(MettreAJourSurbrillanceCategories),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Categorie_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: int id }) return;
        _categorieSelectionnee = id <= 0 ? null : id;
        MettreAJourSurbrillanceCategories();
        // Passing the current scan text lets the text search and the category filter combine.
        ChargerCatalogue(ScanBox.Text);
        FocusScan();
    }

    /// <summary>Met en évidence le bouton de catégorie actif via les styles existants de l'app.</summary>
    private void MettreAJourSurbrillanceCategories()
    {
        foreach (var item in CategoriesBar.Items)
        {
            // Containers that are not generated yet are skipped, which is why ChargerCategories
            // defers this call to Loaded priority.
            if (CategoriesBar.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter presenter) continue;
            // Builds the template so that the button child exists before the visual tree is
            // searched.
            presenter.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(presenter) == 0) continue;
            if (VisualTreeHelper.GetChild(presenter, 0) is not System.Windows.Controls.Button btn) continue;
            var id = (item as Categorie)?.Id;
            // With no selection, `_categorieSelectionnee ?? 0` is 0, so only the Id 0 "all" button
            // is highlighted. With category 5 selected, only the button with Id 5 gets BtnPrimary.
            // `id != null` keeps items that are not a Categorie inactive.
            var actif = (id ?? -1) == (_categorieSelectionnee ?? 0) && id != null;
            btn.Style = (Style)Application.Current.Resources[actif ? "BtnPrimary" : "BtnSecondary"];
        }
    }

    // ---- Session de caisse ---------------------------------------------------

    private void RafraichirEtatCaisse()
    {
        // Re-queried each time, so a session opened or closed from another screen is reflected
        // here.
        _session = Repository.GetSessionActive();
        var ouverte = _session != null;
        PosPanel.Visibility = ouverte ? Visibility.Visible : Visibility.Collapsed;
        CaisseFermeePanel.Visibility = ouverte ? Visibility.Collapsed : Visibility.Visible;
        // Only the button is disabled; F12 still reaches Encaisser_Click, which repeats this
        // refresh and checks the session itself.
        EncaisserBtn.IsEnabled = ouverte;
    }

    /// <summary>Navigue vers l'écran de gestion de caisse pour ouvrir une session.</summary>
    private void AllerCaisse_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.Window.GetWindow(this) is MainWindow main) main.NaviguerVers("caisse");
    }

    /// <summary>
    /// Posted at Input priority so focus moves after the current click or dialog closing has been
    /// processed. SelectAll lets the next scan overwrite any leftover text.
    /// </summary>
    private void FocusScan() => Dispatcher.BeginInvoke(
        new System.Action(() =>
        {
            ScanBox.Focus();
            ScanBox.SelectAll();
        }),
        System.Windows.Threading.DispatcherPriority.Input);

    // ---- Raccourcis clavier (caisse uniquement) -----------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // The tunnelling preview event lets these shortcuts work while a child such as the grid or
        // the scan box has focus. Setting Handled stops the key from reaching that child.
        base.OnPreviewKeyDown(e);
        switch (e.Key)
        {
            case Key.F2:
                FocusScan();
                e.Handled = true;
                break;
            case Key.F12:
                Encaisser_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape empties the cart only after the confirmation inside Vider_Click.
                Vider_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
        }
    }

    // ---- Catalogue & scan ---------------------------------------------------

    private void ChargerCatalogue(string? q = null)
    {
        // Each product is wrapped in a ProduitTuile with its image loaded once, here, rather than
        // on each binding.
        var produits = Repository.ListProduits(q, _categorieSelectionnee);
        CatalogueTuiles.ItemsSource = produits
            .Select(p => new ProduitTuile { Produit = p, Image = ImagesProduits.Charger(p.ImagePath, 256) })
            .ToList();
        CatalogueVide.Visibility = produits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Modèle d'affichage d'une tuile produit (prix TTC, image ou pictogramme, stock).</summary>
    public sealed class ProduitTuile
    {
        public required Produit Produit { get; init; }
        public required System.Windows.Media.Imaging.BitmapImage? Image { get; init; }

        public string Nom => Produit.Nom;
        /// <summary>
        /// Invariant N2 formatting, for example 1234.5 shows as "1,234.50".
        /// </summary>
        public string PrixTtc => Produit.PrixVenteTtc.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        public string Icone => Produit.Type == "service" ? "🔧" : "📦";
        public Visibility ImageVisible => Image != null ? Visibility.Visible : Visibility.Collapsed;
        public Visibility IconeVisible => Image != null ? Visibility.Collapsed : Visibility.Visible;
        public Visibility StockVisible => Produit.GereStock ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The "0.##" format drops trailing zeros, for example 12.50 shows as "12.5" and 3 as "3".
        /// </summary>
        public string StockLibelle => $"{Produit.StockTotal:0.##} {Produit.Unite}";
        /// <summary>
        /// Stock at or below the minimum is flagged, for example stock 3 with minimum 3 uses
        /// BrushDanger.
        /// </summary>
        public System.Windows.Media.Brush StockCouleur => (System.Windows.Media.Brush)Application.Current.Resources[
            Produit.StockTotal <= Produit.StockMin ? "BrushDanger" : "BrushSuccess"];
    }

    private void Tuile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { Tag: Produit p }) return;
        AjouterAuPanier(p);
    }

    private void ScanBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        MasquerMessage();
        // Each keystroke reloads the catalogue, so the tiles act as a live filter of the typed
        // text.
        ChargerCatalogue(ScanBox.Text);
    }

    private void ScanBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var saisie = ScanBox.Text.Trim();
        // The text is trimmed first, so an Enter on blank or whitespace-only input does nothing.
        if (saisie.Length == 0) return;

        // This search omits the category filter, so a scanned product is found whatever category
        // is selected.
        var trouves = Repository.ListProduits(saisie);
        // No match shows a message, a single match is added directly, and several matches open the
        // picker dialog.
        if (trouves.Count == 0)
        {
            AfficherMessage(T("M_AucunProduitPour", saisie));
        }
        else if (trouves.Count == 1)
        {
            AjouterAuPanier(trouves[0]);
        }
        else
        {
            // Ambiguïté (référence partagée ou recherche nom/code large) : choix explicite
            // (Entrée = choisir, Échap = annuler), sans ajout involontaire.
            var win = new ProduitPickerWindow(saisie) { Owner = System.Windows.Window.GetWindow(this) };
            // A product is added only when the dialog is confirmed and a product was actually
            // chosen.
            if (win.ShowDialog() == true && win.Selectionne != null)
                AjouterAuPanier(win.Selectionne);
            FocusScan();
        }
    }

    private void AjouterAuPanier(Produit p)
    {
        // Adding the same product again increments the existing line instead of creating a
        // duplicate. The line keeps the price and VAT rate copied when it was first added.
        var existante = _panier.FirstOrDefault(l => l.ProduitId == p.Id);
        if (existante != null) existante.Quantite += 1;
        else _panier.Add(new VenteLigne
        {
            ProduitId = p.Id,
            Description = p.Nom,
            Quantite = 1,
            PrixHt = p.PrixVenteHt,
            TauxTva = p.TauxTva
        });
        // Clearing the box fires TextChanged, which reloads the catalogue unfiltered by text but
        // still filtered by category.
        ScanBox.Clear();
        MasquerMessage();
        RecalculerTotaux();
        FocusScan();
    }

    // ---- Panier -------------------------------------------------------------

    private void SupprimerLigne_Click(object sender, RoutedEventArgs e)
    {
        // Each row's delete button carries that row's VenteLigne as its DataContext.
        if (sender is System.Windows.Controls.Button { DataContext: VenteLigne l })
        {
            _panier.Remove(l);
            RecalculerTotaux();
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the line, so the recalculation is
    /// posted at Background priority to run after the commit.
    /// </summary>
    private void PanierGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new System.Action(RecalculerTotaux),
            System.Windows.Threading.DispatcherPriority.Background);

    private void AfficherMessage(string texte)
    {
        ScanMessage.Text = texte;
        ScanMessage.Visibility = Visibility.Visible;
    }

    private void MasquerMessage() => ScanMessage.Visibility = Visibility.Collapsed;

    // ---- Totaux -------------------------------------------------------------

    private decimal TotalTtc => Math.Round(_panier.Sum(l => l.TotalTtc), 2);

    private void RecalculerTotaux()
    {
        // Each sum is rounded to 2 decimals on its own, and TotalTtcBlock uses the TotalTtc
        // property, the same value the ticket receives.
        TotalHtBlock.Text = Math.Round(_panier.Sum(l => l.TotalHt), 2).ToString("N2", CultureInfo.InvariantCulture);
        TotalTvaBlock.Text = Math.Round(_panier.Sum(l => l.TotalTva), 2).ToString("N2", CultureInfo.InvariantCulture);
        TotalTtcBlock.Text = TotalTtc.ToString("N2", CultureInfo.InvariantCulture);
    }

    private void Vider_Click(object sender, RoutedEventArgs e)
    {
        // An empty cart needs no confirmation and leaves nothing to clear.
        if (_panier.Count == 0) return;
        if (MessageBox.Show(T("M_ViderPanier"), T("M_TitreCaisseRapide"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _panier.Clear();
        RecalculerTotaux();
        FocusScan();
    }

    // ---- Encaissement -------------------------------------------------------

    private void Encaisser_Click(object sender, RoutedEventArgs e)
    {
        // The session is re-read here because F12 bypasses the disabled button. A closed register
        // returns without any message.
        RafraichirEtatCaisse();
        if (_session == null) return;
        if (_panier.Count == 0)
        {
            AfficherMessage(T("M_PanierVide"));
            return;
        }

        // Lignes is a new list holding the same line objects as the cart. The totals are computed
        // exactly as the display computes them.
        var ticket = new Vente
        {
            Type = "ticket",
            Statut = "validé",
            DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
            Lignes = _panier.ToList(),
            TotalHt = Math.Round(_panier.Sum(l => l.TotalHt), 2),
            TotalTva = Math.Round(_panier.Sum(l => l.TotalTva), 2),
            TotalTtc = TotalTtc
        };

        var win = new EncaissementWindow(ticket) { Owner = System.Windows.Window.GetWindow(this) };
        // Cancelling payment leaves the cart untouched for another attempt.
        if (win.ShowDialog() != true || win.Paiement == null) { FocusScan(); return; }

        try
        {
            // On a licence exception the warning is shown and the method returns with the cart
            // kept and nothing printed. Other exceptions are not caught here.
            Repository.EncaisserTicket(ticket, win.Paiement, _session.Id);
        }
        catch (SyvaLor.Licensing.LicenceBloqueeException ex)
        {
            MessageBox.Show(ex.Message, T("M_TitreLicence"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Reprinting becomes possible only once the sale has been recorded.
        _dernierTicket = (ticket, win.Paiement, win.Rendu);
        ReimprimerBtn.IsEnabled = true;

        // Unlike the on-screen totals, these amounts use the current culture's N2 format.
        var message = T("M_TicketEncaisse", ticket.Numero, TotalTtc.ToString("N2"));
        if (win.Rendu > 0) message += "\n" + T("M_RenduMonnaie", win.Rendu.ToString("N2"));

        // An output failure is appended to the confirmation instead of aborting, since the sale is
        // already recorded.
        var sortie = ProduireSortie(win.Format, ticket, win.Paiement, win.Rendu);
        if (sortie != null) message += "\n\n" + sortie;

        MessageBox.Show(message, T("M_TitreCaisseRapide"),
            MessageBoxButton.OK, MessageBoxImage.Information);

        // The cart is cleared only after the message box is dismissed. The catalogue is reloaded
        // without filter text but keeps the selected category.
        _panier.Clear();
        RecalculerTotaux();
        ChargerCatalogue();
        ScanBox.Clear();
        // Rafraîchir l'indicateur de licence de la barre d'état.
        if (System.Windows.Window.GetWindow(this) is MainWindow main) main.RafraichirLicence();
        FocusScan();
    }

    /// <summary>Produit la sortie demandée : impression thermique ou PDF A4. Retourne un message d'erreur éventuel.</summary>
    private static string? ProduireSortie(EncaissementWindow.FormatSortie format,
        Vente ticket, Paiement paiement, decimal rendu)
    {
        // Any format other than Ticket or A4 produces no output and no message.
        switch (format)
        {
            case EncaissementWindow.FormatSortie.Ticket:
                var erreur = TicketEscPos.Imprimer(ticket, paiement, rendu, TicketEscPos.Reglages.Charger());
                // Print settings are reloaded at this point, and any printer error is wrapped into
                // a user-facing message.
                return erreur == null ? null : T("M_ImpressionEchouee", erreur);
            case EncaissementWindow.FormatSortie.A4:
                return GenererA4(ticket);
            default:
                return null;
        }
    }

    /// <summary>Génère le PDF A4 à partir des données relues de la base (totaux définitifs), puis l'ouvre.</summary>
    private static string? GenererA4(Vente ticket)
    {
        try
        {
            var dossier = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "SyvaLor", "documents");
            Directory.CreateDirectory(dossier);
            // The sale is re-read by Id after recording, and the in-memory ticket is used if the
            // lookup returns null.
            var complet = Repository.GetVente(ticket.Id) ?? ticket;
            // The PDF goes to the user's application-data folder, named after the ticket number.
            var chemin = Path.Combine(dossier, $"{ticket.Numero}.pdf");
            PdfGenerator.GenererDocumentVente(complet, chemin);
            // UseShellExecute opens the PDF with whatever application the system associates with
            // it.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(chemin) { UseShellExecute = true });
            return null;
        }
        catch (Exception ex)
        {
            // Any failure, including folder creation or opening the file, is returned as a message
            // instead of being thrown.
            return T("M_EchecExportPdf", ex.Message);
        }
    }
}
