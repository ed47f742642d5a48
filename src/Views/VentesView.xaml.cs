/*
 * Shows a filterable list of sales documents with a preview of the selected one. On Loaded it
 * fills the client and status combos, sets `_initialise` and calls `Charger`. `Charger` queries
 * the repository with the current filters and can narrow the result to unpaid documents. It then
 * binds the rows, fills the summary, rebuilds the type tabs with their counts, and clears the
 * selection. Selecting a row re-reads that sale into `_selection`, which the edit, payment and
 * export buttons act on. Those dialogs reload the list only when they report a change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

/// <summary>
/// Liste des ventes. Les onglets filtrent par type de document, les autres filtres par client,
/// période, statut et reste dû ; la vente sélectionnée s'affiche en aperçu.
/// </summary>
public partial class VentesView : UserControl
{
    /// <summary>
    /// Tab codes in display order; the empty code is the all-types tab, which `Type_Click` turns
    /// into a null `_type` and `SurlignerOnglets` compares as an empty string.
    /// </summary>
    private static readonly string[] TypesDocument = { "", "devis", "facture", "bl", "avoir", "ticket" };

    /// <summary>Option d'un filtre de liste (Valeur null = « Tous »).</summary>
    private sealed record OptionFiltre(object? Valeur, string Libelle)
    {
        /// <summary>
        /// Returning the label lets a combo box with no item template show readable text.
        /// </summary>
        public override string ToString() => Libelle;
    }

    /// <summary>Ligne de la liste — enveloppe la vente et ses libellés traduits.</summary>
    public sealed class LigneListe
    {
        public required Vente Vente { get; init; }
        public string Numero => Vente.Numero;
        public string TypeLibelle => Libelles.De(Vente.Type);
        public string ClientNom => Vente.ClientNom;
        public string StatutLibelle => Libelles.De(Vente.Statut);
        /// <summary>
        /// The stored date is parsed with the invariant culture and shown as day/month/year; if
        /// parsing fails, the raw stored text is shown unchanged.
        /// </summary>
        public string DateAffichee => DateTime.TryParse(Vente.DateDocument, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : Vente.DateDocument;
        public string TotalAffiche => $"{Vente.TotalTtc:N2} MAD";
        /// <summary>
        /// The remaining amount is shown only for documents that can take a payment. For example,
        /// total 1200 and paid 450 gives 750.00 MAD; devis and tickets show an empty cell.
        /// </summary>
        public string ResteAffiche => EstEncaissable(Vente) ? $"{Vente.TotalTtc - Vente.MontantPaye:N2} MAD" : "";
    }

    /// <summary>Onglet d'un type de document avec son nombre de lignes.</summary>
    private sealed record OngletType(string Code, string Libelle, int Compte);

    private string? _type;               // null = tous les types
    /// <summary>
    /// Guards `Filtre_Change` so that combo and picker changes made while filling or resetting the
    /// filters do not each trigger a reload.
    /// </summary>
    private bool _initialise;
    /// <summary>
    /// The sale as re-read from the repository on selection, not the row's copy; it is null
    /// whenever no row is selected.
    /// </summary>
    private Vente? _selection;

    public VentesView()
    {
        InitializeComponent();
        // Filters are filled before the flag is set, so setting `SelectedIndex` there does not
        // reach `Charger` through `Filtre_Change`.
        Loaded += (_, _) =>
        {
            ChargerFiltres();
            _initialise = true;
            Charger();
        };
    }

    /// <summary>Remplit les filtres clients et statuts, chacun précédé de l'option « Tous ».</summary>
    private void ChargerFiltres()
    {
        // The null-valued entry sits at index 0, so `SelectedIndex = 0` means no client filter and
        // `ClientSelectionne` returns null.
        var clients = new List<OptionFiltre> { new(null, Langue.T("M_TousLesClients")) };
        clients.AddRange(Repository.ListClients().Select(c => new OptionFiltre(c.Id, c.Nom)));
        ClientCombo.ItemsSource = clients;
        ClientCombo.SelectedIndex = 0;

        var statuts = new List<OptionFiltre> { new(null, Langue.T("M_TousLesStatuts")) };
        statuts.AddRange(Libelles.StatutsVente.Select(s => new OptionFiltre(s, Libelles.De(s))));
        StatutCombo.ItemsSource = statuts;
        StatutCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// `as int?` yields null for the "all" option, so the repository receives no client filter; the
    /// status property behaves the same way.
    /// </summary>
    private int? ClientSelectionne => (ClientCombo.SelectedItem as OptionFiltre)?.Valeur as int?;
    private string? StatutSelectionne => (StatutCombo.SelectedItem as OptionFiltre)?.Valeur as string;
    /// <summary>
    /// Dates are passed as year-month-day text; an empty picker stays null, meaning no bound on
    /// that side.
    /// </summary>
    private static string? Iso(DateTime? d) => d?.ToString("yyyy-MM-dd");

    private void Filtre_Change(object sender, RoutedEventArgs e)
    {
        if (_initialise) Charger();
    }

    private void Reinitialiser_Click(object sender, RoutedEventArgs e)
    {
        // With the flag cleared, each control reset below does not call `Charger` through
        // `Filtre_Change`; a single reload runs at the end.
        _initialise = false;
        _type = null;
        Recherche.Text = "";
        ClientCombo.SelectedIndex = 0;
        StatutCombo.SelectedIndex = 0;
        ImpayesCheck.IsChecked = false;
        DebutPicker.SelectedDate = null;
        FinPicker.SelectedDate = null;
        _initialise = true;
        Charger();
    }

    private void Type_Click(object sender, RoutedEventArgs e)
    {
        // The tab button's Tag carries the type code; an empty code selects all types.
        if (sender is not Button b || b.Tag is not string code) return;
        _type = code.Length == 0 ? null : code;
        Charger();
    }

    /// <summary>Une vente peut recevoir un règlement.</summary>
    private static bool EstEncaissable(Vente v) =>
        v.Type is "facture" or "bl" or "avoir" && v.Statut != "annulé";

    /// <summary>Charge la liste selon les filtres, puis les compteurs des onglets, puis le résumé.</summary>
    private void Charger()
    {
        var ventes = Repository.ListVentes(_type, Recherche.Text, ClientSelectionne,
            Iso(DebutPicker.SelectedDate), Iso(FinPicker.SelectedDate), StatutSelectionne);

        // The unpaid filter is applied in memory after the query and keeps payable documents whose
        // remaining amount is above zero.
        if (ImpayesCheck.IsChecked == true)
            ventes = [.. ventes.Where(v => EstEncaissable(v) && v.TotalTtc - v.MontantPaye > 0)];

        // The summary is computed from the same filtered list as the grid, so the two agree.
        Grid.ItemsSource = ventes.Select(v => new LigneListe { Vente = v }).ToList();
        AfficherResume(ventes);
        ChargerOnglets();

        // The list was rebuilt, so any previous selection is dropped and the buttons that need one
        // are disabled.
        _selection = null;
        Apercu.Vider();
        ModifierBtn.IsEnabled = ReglementBtn.IsEnabled = ExporterBtn.IsEnabled = false;
    }

    /// <summary>Nombre, total et reste dû du résultat.</summary>
    private void AfficherResume(List<Vente> ventes)
    {
        decimal total = ventes.Sum(v => v.TotalTtc);
        // Only payable documents add to the remainder. For example, a facture of 1000 with 400
        // paid plus a devis of 500 gives a total of 1500 and a remainder of 600.
        decimal reste = ventes.Where(EstEncaissable).Sum(v => v.TotalTtc - v.MontantPaye);
        ResumeNombreBlock.Text = Langue.T("M_NbDocuments", ventes.Count);
        ResumeTotalBlock.Text = $"{total:N2} MAD";
        ResumeResteBlock.Text = Langue.T("M_ResteDu", reste.ToString("N2"));
    }

    /// <summary>Onglets : nombre de lignes par type selon les filtres courants (hors le type lui-même).</summary>
    private void ChargerOnglets()
    {
        // Counts use the same filters except the type itself; the unpaid checkbox is not among the
        // arguments.
        var comptes = Repository.CompterVentesParType(Recherche.Text, ClientSelectionne,
            Iso(DebutPicker.SelectedDate), Iso(FinPicker.SelectedDate), StatutSelectionne);

        // The all-types tab shows the sum of every per-type count; a type missing from the result
        // shows 0.
        TypesBar.ItemsSource = TypesDocument.Select(code => new OngletType(
            code,
            code.Length == 0 ? Langue.T("M_TousLesTypes") : Libelles.De(code),
            code.Length == 0 ? comptes.Values.Sum() : comptes.GetValueOrDefault(code))).ToList();

        // Highlighting is queued at Loaded priority so the tab bar has generated containers for
        // the new ItemsSource before they are searched.
        Dispatcher.BeginInvoke(new Action(SurlignerOnglets),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void SurlignerOnglets()
    {
        foreach (var item in TypesBar.Items)
        {
            // Each tab's container is expected to be a ContentPresenter whose first visual child
            // is the Button; `ApplyTemplate` makes that child exist, and any item that does not
            // match is skipped.
            if (TypesBar.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter cp) continue;
            cp.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(cp) == 0) continue;
            if (VisualTreeHelper.GetChild(cp, 0) is not Button b) continue;
            // A null `_type` and an empty Tag both compare as "", so the all-types tab is
            // highlighted when no type is chosen.
            bool actif = (b.Tag as string ?? "") == (_type ?? "");
            b.Style = (Style)Application.Current.Resources[actif ? "BtnPrimary" : "BtnSecondary"];
        }
    }

    // ─── Sélection ──────────────────────────────────────────────────────────

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not LigneListe ligne)
        {
            _selection = null;
            Apercu.Vider();
            ModifierBtn.IsEnabled = ReglementBtn.IsEnabled = ExporterBtn.IsEnabled = false;
            return;
        }

        // The sale is reloaded by Id so the preview and buttons use stored data; if it is not
        // found, the preview is emptied.
        _selection = Repository.GetVente(ligne.Vente.Id);
        if (_selection == null) { Apercu.Vider(); return; }

        Apercu.Afficher(PdfGenerator.PreparerVente(_selection));
        ModifierBtn.IsEnabled = true;
        ReglementBtn.IsEnabled = EstEncaissable(_selection);
        // Export is offered for the four document types except tickets, while editing is enabled
        // for any found sale.
        ExporterBtn.IsEnabled = _selection.Type is "devis" or "facture" or "bl" or "avoir";
    }

    private void Reglement_Click(object sender, RoutedEventArgs e)
    {
        if (_selection == null) return;
        var win = new ReglementWindow(_selection) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        // The list is reloaded only when the payment dialog reports a change.
        if (win.Modifie) Charger();     // un règlement change le reste dû affiché
    }

    private void Exporter_Click(object sender, RoutedEventArgs e)
    {
        if (_selection == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _selection.Numero + ".pdf",
            Filter = "Fichiers PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf"
        };
        // Cancelling the dialog returns before any file is written.
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        try
        {
            // Le PDF dérive du document enregistré en base, pour correspondre à ce qui y figure.
            PdfGenerator.GenererDocumentVente(_selection, dlg.FileName);
            // The new file is opened with the shell's default application; a failure in generating
            // or opening it is reported in an error message box.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(Langue.T("M_EchecExportPdf", ex.Message), Langue.T("M_TitreExportPdf"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ─── Création / modification ────────────────────────────────────────────

    private void Modifier_Click(object sender, RoutedEventArgs e)
    {
        if (_selection != null)
            OuvrirEditeur(_selection.Type, _selection.Id);
    }

    private void NouveauDevis_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("devis");
    private void NouvelleFacture_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("facture");
    private void NouveauBl_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("bl");
    private void NouvelAvoir_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("avoir");
    private void NouveauTicket_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("ticket");

    /// <summary>
    /// A null `venteId` creates a new document of the given type; the list reloads only when the
    /// editor returns true.
    /// </summary>
    private void OuvrirEditeur(string type, int? venteId = null)
    {
        var win = new VenteEditorWindow(type, venteId) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;

        Charger();
        // Rafraîchit l'état de la licence dans la fenêtre principale.
        if (Window.GetWindow(this) is MainWindow main)
            main.RafraichirLicence();
    }

    /// <summary>Double-clic : ouvre le document en édition.</summary>
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click opens the grid row's own sale rather than `_selection`.
        if (Grid.SelectedItem is LigneListe ligne)
            OuvrirEditeur(ligne.Vente.Type, ligne.Vente.Id);
    }
}
