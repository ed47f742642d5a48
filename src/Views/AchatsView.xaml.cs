using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

/// <summary>
/// Module Achats — bons de commande, bons de réception et factures d'achat,
/// présentés dans une seule liste filtrable par type, avec un aperçu PDF du
/// document sélectionné. Un double-clic ouvre le document dans l'éditeur.
/// </summary>
public partial class AchatsView : UserControl
{
    /// <summary>Les quatre filtres de l'écran : "" = tous les documents.</summary>
    private static readonly string[] TypesDocument = ["", "bc", "br", "facture_achat"];

    /// <summary>Type sélectionné dans les onglets ; null = tous.</summary>
    private string? _type;

    private bool _initialise;
    private Achat? _selection;

    /// <summary>Option d'un filtre déroulant ; Valeur null = pas de filtre.</summary>
    private sealed record OptionFiltre(object? Valeur, string Libelle)
    {
        public override string ToString() => Libelle;
    }

    /// <summary>Onglet de type de document, avec son nombre de documents.</summary>
    private sealed record OngletType(string Code, string Libelle, int Compte);

    /// <summary>Ligne de la grille, décorée de ses libellés d'affichage.</summary>
    public sealed class LigneListe
    {
        public required Achat Achat { get; init; }
        public string Numero => Achat.Numero;
        public string TypeLibelle => Libelles.De(Achat.Type);
        public string FournisseurNom => Achat.FournisseurNom;
        public string StatutLibelle => Libelles.De(Achat.Statut);
        /// <summary>
        /// Dates are parsed with the invariant culture and shown as dd/MM/yyyy; text that does not
        /// parse is shown unchanged.
        /// </summary>
        public string DateAffichee => DateTime.TryParse(Achat.DateDocument, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d.ToString("dd/MM/yyyy") : Achat.DateDocument;
        public string TotalAffiche => $"{Achat.TotalTtc:N2} MAD";
    }

    public AchatsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // Les filtres d'abord : tant que _initialise est faux, leurs
            // événements ne rechargent pas la liste.
            ChargerFiltres();
            _initialise = true;
            Charger();
        };
    }

    private void ChargerFiltres()
    {
        var fournisseurs = new List<OptionFiltre> { new(null, Langue.T("M_TousLesFournisseurs")) };
        fournisseurs.AddRange(Repository.ListFournisseurs().Select(f => new OptionFiltre(f.Id, f.Nom)));
        FournisseurCombo.ItemsSource = fournisseurs;
        FournisseurCombo.SelectedIndex = 0;

        var statuts = new List<OptionFiltre> { new(null, Langue.T("M_TousLesStatuts")) };
        statuts.AddRange(Libelles.StatutsAchat.Select(s => new OptionFiltre(s, Libelles.De(s))));
        StatutCombo.ItemsSource = statuts;
        StatutCombo.SelectedIndex = 0;
    }

    /// <summary>Fournisseur choisi dans le filtre, null = tous.</summary>
    private int? FournisseurSelectionne => (FournisseurCombo.SelectedItem as OptionFiltre)?.Valeur as int?;
    /// <summary>Statut choisi dans le filtre, null = tous.</summary>
    private string? StatutSelectionne => (StatutCombo.SelectedItem as OptionFiltre)?.Valeur as string;

    /// <summary>
    /// Dates go to the repository as yyyy-MM-dd; an empty picker gives null, meaning no bound.
    /// </summary>
    private static string? Iso(DateTime? d) => d?.ToString("yyyy-MM-dd");

    private void Filtre_Change(object sender, RoutedEventArgs e)
    {
        if (_initialise) Charger();
    }

    /// <summary>Remet tous les filtres à blanc, dates comprises.</summary>
    private void Reinitialiser_Click(object sender, RoutedEventArgs e)
    {
        // While _initialise is false, the SelectionChanged, TextChanged and SelectedDateChanged
        // events raised by the resets below skip Charger, so the list reloads once at the end
        // instead of once per control.
        _initialise = false;
        _type = null;
        Recherche.Text = "";
        FournisseurCombo.SelectedIndex = 0;
        StatutCombo.SelectedIndex = 0;
        DebutPicker.SelectedDate = null;
        FinPicker.SelectedDate = null;
        _initialise = true;
        Charger();
    }

    /// <summary>Clic sur un des quatre onglets de type de document.</summary>
    private void Type_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string type }) return;
        // Tag "" is the "all" tab and is stored as null, the value the repository receives for no
        // type filter.
        _type = type.Length == 0 ? null : type;
        Charger();
    }

    private void Charger()
    {
        var achats = Repository.ListAchats(
            _type, Recherche.Text, FournisseurSelectionne, Iso(DebutPicker.SelectedDate), Iso(FinPicker.SelectedDate),
            StatutSelectionne);
        Grid.ItemsSource = achats.Select(a => new LigneListe { Achat = a }).ToList();

        AfficherResume(achats);
        ChargerOnglets();

        // A reload replaces ItemsSource, so the previous selection and its preview are dropped and
        // the edit and export buttons stay off until a new row is picked.
        _selection = null;
        Apercu.Vider();
        ModifierBtn.IsEnabled = ExporterBtn.IsEnabled = false;
    }

    /// <summary>
    /// Montre le nombre de documents, leur total, et le reste à payer des
    /// factures d'achat non annulées.
    /// </summary>
    private void AfficherResume(List<Achat> achats)
    {
        var totalTtc = achats.Sum(a => a.TotalTtc);
        // Only purchase invoices that are not cancelled count toward the amount owed; e.g. totals
        // 1200 and 800 with 500 paid on the first give 700 + 800 = 1500. An overpaid invoice
        // lowers the sum.
        var reste = achats.Where(a => a.Type == "facture_achat" && a.Statut != "annulé")
            .Sum(a => a.TotalTtc - a.MontantPaye);

        ResumeNombreBlock.Text = Langue.T("M_NbDocuments", achats.Count);
        ResumeTotalBlock.Text = $"{totalTtc:N2} MAD";
        ResumeResteBlock.Text = Langue.T("M_ResteAPayer", reste.ToString("N2"));
    }

    /// <summary>
    /// Remplit les onglets de type avec le nombre de documents de chacun,
    /// selon les autres filtres en cours.
    /// </summary>
    private void ChargerOnglets()
    {
        // Counts ignore the selected type so every tab shows what it would list if clicked, under
        // the same text, supplier, date and status filters.
        var comptes = Repository.CompterAchatsParType(
            Recherche.Text, FournisseurSelectionne, Iso(DebutPicker.SelectedDate), Iso(FinPicker.SelectedDate),
            StatutSelectionne);
        TypesBar.ItemsSource = TypesDocument
            .Select(code => new OngletType(
                code,
                code.Length == 0 ? Langue.T("M_TousLesTypes") : Libelles.De(code),
                code.Length == 0 ? comptes.Values.Sum() : comptes.GetValueOrDefault(code)))
            .ToList();

        // Les boutons des onglets n'existent qu'après génération des conteneurs.
        Dispatcher.BeginInvoke(new Action(SurlignerOnglets), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Met en évidence l'onglet actif.</summary>
    private void SurlignerOnglets()
    {
        foreach (var item in TypesBar.Items)
        {
            if (TypesBar.ItemContainerGenerator.ContainerFromItem(item) is not ContentPresenter holder) continue;
            holder.ApplyTemplate();
            if (VisualTreeHelper.GetChildrenCount(holder) == 0) continue;
            if (VisualTreeHelper.GetChild(holder, 0) is not Button btn) continue;

            // The "all" tab has Tag "" while _type is null for it, so both sides are normalised to
            // "" before comparing.
            var actif = (btn.Tag as string ?? "") == (_type ?? "");
            btn.Style = (Style)Application.Current.Resources[actif ? "BtnPrimary" : "BtnSecondary"];
        }
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not LigneListe ligne)
        {
            _selection = null;
            Apercu.Vider();
            ModifierBtn.IsEnabled = ExporterBtn.IsEnabled = false;
            return;
        }
        // The document is fetched again by id rather than taken from the row, so the preview uses
        // current data; if it no longer exists only the preview is cleared and the buttons keep
        // their state.
        _selection = Repository.GetAchat(ligne.Achat.Id);
        if (_selection is null) { Apercu.Vider(); return; }
        Apercu.Afficher(PdfGenerator.PreparerAchat(_selection));
        ModifierBtn.IsEnabled = ExporterBtn.IsEnabled = true;
    }

    private void Exporter_Click(object sender, RoutedEventArgs e)
    {
        if (_selection is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _selection.Numero + ".pdf",
            Filter = "Fichiers PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            PdfGenerator.GenererDocumentAchat(_selection, dlg.FileName);
            // The file opens through the shell with its default application; a failure there is
            // reported with the same message as a failed export.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Langue.T("M_EchecExportPdf", ex.Message),
                Langue.T("M_TitreExportPdf"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Modifier_Click(object sender, RoutedEventArgs e)
    {
        if (_selection is not null) OuvrirEditeur(_selection.Type, _selection.Id);
    }

    private void NouveauBc_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("bc");
    private void NouveauBr_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("br");
    private void NouvelleFactureAchat_Click(object sender, RoutedEventArgs e) => OuvrirEditeur("facture_achat");

    private void OuvrirEditeur(string type, int? achatId = null)
    {
        var w = new AchatEditorWindow(type, achatId) { Owner = Window.GetWindow(this) };
        // The list reloads only when the editor closes with a true result; cancelling leaves the
        // grid and selection untouched.
        if (w.ShowDialog() != true) return;
        Charger();
        if (Window.GetWindow(this) is MainWindow main) main.RafraichirLicence();
    }

    /// <summary>Double-clic ouvre la fiche du document dans l'éditeur.</summary>
    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is LigneListe ligne)
            OuvrirEditeur(ligne.Achat.Type, ligne.Achat.Id);
    }
}
