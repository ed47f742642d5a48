/*
 * Lets the user create or edit one purchase document of a given type, showing its lines in an
 * editable grid and keeping running totals. The constructor either builds a new draft dated today
 * or loads a stored document through Repository, then fills the supplier, status, date and notes
 * controls before turning on total calculation. Adding, removing and editing lines all lead to
 * RecalculerTotaux. Enregistrer checks the lines, copies the control values onto _achat and then
 * creates or updates it. PDF export and transformation need a saved document, and both a save and
 * a transformation close the window with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Licensing;
using SyvaLor.Models;
using SyvaLor.Services;
using static SyvaLor.Services.Libelles;

namespace SyvaLor.Views;

public partial class AchatEditorWindow : Window
{
    /// <summary>
    /// Built once and shared by every window; index 0 is the fallback when a stored status code
    /// matches no option.
    /// </summary>
    private static readonly Option[] StatutsDisponibles = Libelles.Options(Libelles.StatutsAchat);

    private readonly Achat _achat;
    private readonly ObservableCollection<VenteLigne> _lignes;
    /// <summary>
    /// Set while this code itself changes the supplier combo's items or text, so
    /// FournisseurCombo_TextChanged ignores those changes and does not filter again or recurse.
    /// </summary>
    private bool _suppressFournisseurFilter;
    /// <summary>
    /// Stays false until the constructor has filled every control, so RecalculerTotaux does nothing
    /// during setup and runs once at the end.
    /// </summary>
    private bool _initialise;
    /// <summary>
    /// Kept apart from the combo because filtering swaps its items. Only a selection holding an int
    /// updates it, so if filtering leaves no selection, the last supplier chosen is still the one
    /// saved.
    /// </summary>
    private int? _fournisseurIdSelectionne;

    public AchatEditorWindow(string type, int? achatId = null)
    {
        InitializeComponent();
        if (achatId == null)
        {
            // A new document starts as "brouillon" with today's date in the same yyyy-MM-dd form
            // that Enregistrer writes back.
            _achat = new Achat { Type = type, DateDocument = DateTime.Now.ToString("yyyy-MM-dd"), Statut = "brouillon" };
        }
        else
        {
            _achat = Repository.GetAchat(achatId.Value) ?? throw new InvalidOperationException("Document introuvable.");
        }
        // This collection is separate from _achat.Lignes, so lines added or removed stay out of
        // _achat until Enregistrer replaces its list. The VenteLigne objects themselves are
        // shared.
        _lignes = new ObservableCollection<VenteLigne>(_achat.Lignes);
        LignesGrid.ItemsSource = _lignes;

        TitreBlock.Text = achatId == null
            ? "Nouveau " + Libelle(type)
            : $"Modifier — {_achat.Numero} ({Libelle(_achat.Type)})";
        Title = TitreBlock.Text;
        // The button is shown only for a saved document whose type is a key in
        // TransformationsAchatAutorisees.
        TransformerBtn.Visibility = _achat.Id > 0 && Repository.TransformationsAchatAutorisees.ContainsKey(_achat.Type)
            ? Visibility.Visible
            : Visibility.Collapsed;
        ExporterPdfBtn.Visibility = _achat.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
        OrigineBlock.Text = _achat.DocumentOrigineId.HasValue ? $"Transformé depuis le document #{_achat.DocumentOrigineId}" : "";

        InitialiserFournisseurCombo();
        StatutCombo.ItemsSource = StatutsDisponibles;
        StatutCombo.SelectedItem = StatutsDisponibles.FirstOrDefault(o => o.Code == _achat.Statut) ?? StatutsDisponibles[0];
        // A stored date that is blank or cannot be parsed shows as today.
        DateDocumentPicker.SelectedDate = ParseDate(_achat.DateDocument) ?? DateTime.Now.Date;
        DateEcheancePicker.SelectedDate = ParseDate(_achat.DateEcheance);
        NotesBox.Text = _achat.Notes ?? "";

        _initialise = true;
        RecalculerTotaux();
    }

    /// <summary>
    /// Any other type code is shown as it is.
    /// </summary>
    private static string Libelle(string type) => type switch
    {
        "bc" => "Bon de commande",
        "br" => "Bon de réception",
        "facture_achat" => "Facture d'achat",
        _ => type,
    };

    /// <summary>
    /// Dates are parsed with the invariant culture, and a blank or unreadable value gives null.
    /// </summary>
    private static DateTime? ParseDate(string? s) =>
        string.IsNullOrWhiteSpace(s) || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? null : d;

    private void InitialiserFournisseurCombo()
    {
        _suppressFournisseurFilter = true;
        FournisseurCombo.ItemsSource = Repository.ListFournisseurs();
        if (_achat.FournisseurId.HasValue)
        {
            FournisseurCombo.SelectedValue = _achat.FournisseurId.Value;
        }
        _fournisseurIdSelectionne = _achat.FournisseurId;
        _suppressFournisseurFilter = false;
    }

    private void FournisseurCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressFournisseurFilter)
        {
            return;
        }
        // Replacing ItemsSource and putting Text back can raise TextChanged again, and the guard
        // stops that from starting another query. Text is restored so the user's typing survives
        // the swap of items.
        _suppressFournisseurFilter = true;
        var texte = FournisseurCombo.Text;
        FournisseurCombo.ItemsSource = Repository.ListFournisseurs(texte);
        FournisseurCombo.Text = texte;
        _suppressFournisseurFilter = false;
    }

    private void FournisseurCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FournisseurCombo.SelectedValue is int id)
        {
            _fournisseurIdSelectionne = id;
        }
    }

    private void AjouterProduit_Click(object sender, RoutedEventArgs e) => OuvrirPicker();

    private void RechercheProduit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Handled keeps the same Enter from also pressing the default "Enregistrer" button.
            e.Handled = true;
            OuvrirPicker();
        }
    }

    private void OuvrirPicker()
    {
        // The current search text becomes the picker's starting filter.
        var picker = new ProduitPickerWindow(RechercheProduit.Text) { Owner = this };
        if (picker.ShowDialog() == true && picker.Selectionne != null)
        {
            var p = picker.Selectionne;
            // A picked product comes in as one unit at its purchase price before tax, with its own
            // VAT rate.
            _lignes.Add(new VenteLigne
            {
                ProduitId = p.Id,
                Description = p.Nom,
                Quantite = 1m,
                PrixHt = p.PrixAchatHt,
                TauxTva = p.TauxTva,
            });
            RechercheProduit.Clear();
            RecalculerTotaux();
        }
    }

    private void SupprimerLigne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: VenteLigne l })
        {
            _lignes.Remove(l);
            RecalculerTotaux();
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the VenteLigne. Queuing the
    /// recalculation at Background priority lets that value be stored first, so the new totals
    /// include it.
    /// </summary>
    private void LignesGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) =>
        Dispatcher.BeginInvoke(new Action(RecalculerTotaux), System.Windows.Threading.DispatcherPriority.Background);

    private void RecalculerTotaux()
    {
        if (!_initialise)
        {
            return;
        }
        // Each total is rounded to 2 places before TTC is added up. For example, 10.004 before tax
        // plus 2.0008 VAT gives 10.00 + 2.00 = 12.00.
        var ht = Math.Round(_lignes.Sum(l => l.TotalHt), 2);
        var tva = Math.Round(_lignes.Sum(l => l.TotalTva), 2);
        var ttc = ht + tva;
        // N2 with the invariant culture prints 1234.5 as "1,234.50".
        TotalHtBlock.Text = ht.ToString("N2", CultureInfo.InvariantCulture);
        TotalTvaBlock.Text = tva.ToString("N2", CultureInfo.InvariantCulture);
        TotalTtcBlock.Text = ttc.ToString("N2", CultureInfo.InvariantCulture);
    }

    private void ExporterPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_achat.Id == 0)
        {
            return;
        }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _achat.Numero + ".pdf",
            Filter = "Fichiers PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }
        try
        {
            // The document is reloaded from storage, so the PDF shows the saved state and not any
            // unsaved edits in this window.
            var complet = Repository.GetAchat(_achat.Id) ?? throw new InvalidOperationException("Document introuvable.");
            PdfGenerator.GenererDocumentAchat(complet, dlg.FileName);
            // The file opens in the shell's default viewer. Any failure in loading, generating or
            // opening it is shown in the error box.
            Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Langue.T("M_EchecExportPdf", ex.Message), Langue.T("M_TitreExportPdf"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Transformer_Click(object sender, RoutedEventArgs e)
    {
        if (_achat.Id == 0)
        {
            return;
        }
        // A type with an empty list of targets is treated the same as a type with no entry.
        if (!Repository.TransformationsAchatAutorisees.TryGetValue(_achat.Type, out var ciblesPossibles) || ciblesPossibles.Length == 0)
        {
            MessageBox.Show(this, Langue.T("M_AucuneTransformation"), Langue.T("M_TitreTransformer"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var menu = new ContextMenu();
        foreach (var cible in ciblesPossibles)
        {
            var item = new MenuItem { Header = "Vers " + Libelle(cible) };
            // Each lambda captures its own copy of cible for the current pass through the loop.
            item.Click += (_, _) => ExecuterTransformation(cible);
            menu.Items.Add(item);
        }
        menu.PlacementTarget = TransformerBtn;
        menu.IsOpen = true;
    }

    private void ExecuterTransformation(string cibleType)
    {
        // Only the stored document's Id is passed, so edits not yet saved in this window are
        // neither carried over nor saved.
        var doc = Repository.TransformerAchat(_achat.Id, cibleType);
        MessageBox.Show(this, Langue.T("M_DocumentCree", doc.Numero), Langue.T("M_TitreTransformer"), MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
        Close();
    }

    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (_lignes.Count == 0)
        {
            MessageBox.Show(this, Langue.T("M_AjouterUneLigne"), Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_lignes.Any(l => l.Quantite <= 0m))
        {
            MessageBox.Show(this, Langue.T("M_QuantitePositive"), Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        _achat.FournisseurId = _fournisseurIdSelectionne;
        // If no date is picked, today is used.
        _achat.DateDocument = (DateDocumentPicker.SelectedDate ?? DateTime.Now).ToString("yyyy-MM-dd");
        _achat.DateEcheance = DateEcheancePicker.SelectedDate?.ToString("yyyy-MM-dd");
        _achat.Statut = (StatutCombo.SelectedItem as Option)?.Code ?? "brouillon";
        _achat.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text;
        // The saved lines are replaced by a snapshot of the grid's lines.
        _achat.Lignes = _lignes.ToList();

        try
        {
            if (_achat.Id == 0)
            {
                Repository.CreerAchat(_achat);
            }
            else
            {
                Repository.ModifierAchat(_achat);
            }
        }
        catch (LicenceBloqueeException ex)
        {
            // When the licence blocks a save, the window stays open and the edits are kept.
            MessageBox.Show(this, ex.Message, Langue.T("M_TitreLicence"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        // Nothing has been copied onto _achat, because that happens only in Enregistrer_Click.
        DialogResult = false;
        Close();
    }
}
