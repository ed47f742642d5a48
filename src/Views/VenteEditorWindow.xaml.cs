using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SyvaLor.Data;
using SyvaLor.Licensing;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

/// <summary>
/// Editeur d'un document de vente (devis, facture, avoir, BL, ticket).
/// </summary>
public partial class VenteEditorWindow : Window
{
    private static readonly Libelles.Option[] StatutsDisponibles =
        Libelles.Options(Libelles.StatutsVente);

    private readonly Vente _vente;
    private readonly ObservableCollection<VenteLigne> _lignes;
    private bool _suppressClientFilter;
    private bool _initialise;

    /// <summary>Client choisi (memorise pour rester exact malgre le filtrage de la liste).</summary>
    private int? _clientIdSelectionne;

    /// <param name="type">Type du document a créer (utilisé seulement si <paramref name="venteId"/> est null).</param>
    /// <param name="venteId">Si renseigné, modifie le document existant.</param>
    public VenteEditorWindow(string type, int? venteId = null)
    {
        InitializeComponent();

        if (venteId is int id)
        {
            _vente = Repository.GetVente(id)
                     ?? throw new InvalidOperationException("Document introuvable.");
        }
        else
        {
            _vente = new Vente
            {
                Type = type,
                DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
                Statut = "brouillon"
            };
        }

        // Lines are edited in a copy; _vente.Lignes is replaced only on save, so Cancel leaves the
        // loaded document untouched.
        _lignes = new ObservableCollection<VenteLigne>(_vente.Lignes);
        LignesGrid.ItemsSource = _lignes;

        TitreBlock.Text = venteId is null
            ? Langue.T("M_NouveauDocument", Libelle(type))
            : Langue.T("M_ModifierDocument", _vente.Numero, Libelle(_vente.Type));
        Title = TitreBlock.Text;

        // Converting and exporting need a saved document (Id > 0); a new document has Id 0 until
        // CreerVente runs.
        TransformerBtn.Visibility = _vente.Id > 0 ? Visibility.Visible : Visibility.Collapsed;
        // PDF export is offered only for quote, invoice and delivery note types.
        ExporterPdfBtn.Visibility = _vente.Id > 0
                                    && _vente.Type is "devis" or "facture" or "bl"
            ? Visibility.Visible : Visibility.Collapsed;
        OrigineBlock.Text = _vente.DocumentOrigineId is int orig
            ? Langue.T("M_TransformeDepuis", orig) : "";

        InitialiserClientCombo();

        StatutCombo.ItemsSource = StatutsDisponibles;
        // An unknown or empty stored status falls back to the first available option.
        StatutCombo.SelectedItem = StatutsDisponibles.FirstOrDefault(o => o.Code == _vente.Statut)
                                   ?? StatutsDisponibles[0];
        // A missing or unreadable document date shows today; a missing due date stays empty.
        DateDocumentPicker.SelectedDate = ParseDate(_vente.DateDocument) ?? DateTime.Now.Date;
        DateEcheancePicker.SelectedDate = ParseDate(_vente.DateEcheance);
        NotesBox.Text = _vente.Notes ?? "";
        // Written in invariant culture so that ParseDecimal reads it back with the same decimal
        // separator.
        RemiseGlobaleBox.Text = _vente.RemiseGlobale.ToString(CultureInfo.InvariantCulture);

        // Set last, after every control is filled, so the recalculation below sees complete
        // inputs.
        _initialise = true;
        RecalculerTotaux();
    }

    // ---------------------------------------------------------
    // Helpers
    // ---------------------------------------------------------

    /// <summary>Libellé métier d'un type de document (Devis, Facture…).</summary>
    private static string Libelle(string type) => Libelles.De(type);

    /// <summary>
    /// Convertit une date « yyyy-MM-dd » (ou null/illisible) en DateTime.
    /// </summary>
    private static DateTime? ParseDate(string? s)
    {
        // Null, blank or unreadable text all give null instead of throwing.
        return string.IsNullOrWhiteSpace(s)
               || !DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? null
            : d;
    }

    /// <summary>
    /// Convertit une saisie numérique en decimal, virgule ou point décimal (0 si illisible).
    /// </summary>
    private static decimal ParseDecimal(string? s) => Montants.Parse(s);

    /// <summary>
    /// Initialise la combo client avec toute la liste et sélectionne le client du
    /// document, s’il existe (mode modification).
    /// </summary>
    private void InitialiserClientCombo()
    {
        _suppressClientFilter = true;
        ClientCombo.ItemsSource = Repository.ListClients();
        if (_vente.ClientId is int clientId)
        {
            ClientCombo.SelectedValue = clientId;
        }
        // Set even when ClientId is null so that saving without picking a client keeps no client
        // rather than a stale one.
        _clientIdSelectionne = _vente.ClientId;
        _suppressClientFilter = false;
    }

    /// <summary>
    /// Filtre la liste des clients selon ce qui est saisi dans le champ
    /// éditable de la combo (recherche par nom ou ICE). La réassignation de
    /// l'ItemsSource efface le texte saisi → on le re-renseigne via
    /// <see cref="_suppressClientFilter"/> pour éviter la récursion infinie.
    /// </summary>
    private void ClientCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Guard against re-entry: the ItemsSource and Text assignments below raise TextChanged
        // again, which would otherwise refilter endlessly.
        if (_suppressClientFilter) return;
        _suppressClientFilter = true;
        var texte = ClientCombo.Text;
        ClientCombo.ItemsSource = Repository.ListClients(texte);
        // Reassigning ItemsSource clears the typed text, so it is put back to keep what the user
        // is typing.
        ClientCombo.Text = texte;
        _suppressClientFilter = false;
    }

    /// <summary>
    /// Mémorise l'id du client choisi dans la liste (sélection robuste au
    /// filtrage de la liste déclenché pendant la saisie).
    /// </summary>
    private void ClientCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a real list selection updates the remembered id; filtering can leave SelectedValue
        // null, and that must not erase the chosen client.
        if (ClientCombo.SelectedValue is int selection)
        {
            _clientIdSelectionne = selection;
        }
    }

    // ---------------------------------------------------------
    // Lignes de la vente (ajout / suppression / recalcul)
    // ---------------------------------------------------------

    private void AjouterProduit_Click(object sender, RoutedEventArgs e) => OuvrirPicker();

    private void RechercheProduit_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Handled keeps the same Enter from also pressing the default "Enregistrer" button.
        e.Handled = true;
        OuvrirPicker();
    }

    private void OuvrirPicker()
    {
        var dlg = new ProduitPickerWindow(RechercheProduit.Text) { Owner = this };
        // A picked product becomes a new line with quantity 1 and the product's price and VAT rate
        // copied in; later product changes do not alter the line.
        if (dlg.ShowDialog() == true && dlg.Selectionne != null)
        {
            _lignes.Add(new VenteLigne
            {
                ProduitId = dlg.Selectionne.Id,
                Description = dlg.Selectionne.Nom,
                Quantite = 1m,
                PrixHt = dlg.Selectionne.PrixVenteHt,
                TauxTva = dlg.Selectionne.TauxTva
            });
            RechercheProduit.Clear();
            RecalculerTotaux();
        }
    }

    private void SupprimerLigne_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is VenteLigne l)
        {
            _lignes.Remove(l);
            RecalculerTotaux();
        }
    }

    private void LignesGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Le binding en mémoire a déjà pris la valeur ; on laisse le temps
        // au DataGrid de le committer avant de recalculer.
        Dispatcher.BeginInvoke(new Action(RecalculerTotaux), DispatcherPriority.Background);
    }

    private void RemiseGlobaleBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RecalculerTotaux();
    }

    /// <summary>
    /// Calcule total HT, TVA et TTC à partir des lignes et de la remise globale.
    /// </summary>
    private void RecalculerTotaux()
    {
        if (!_initialise) return;

        var sommeHt = _lignes.Sum(l => l.TotalHt);
        var sommeTva = _lignes.Sum(l => l.TotalTva);
        // Global discount is a percentage applied to both sums: 10 gives coef 0.9, so 200.00 HT
        // and 40.00 VAT become 180.00 and 36.00, total 216.00. Unreadable input counts as 0, i.e.
        // no discount.
        var coef = 1m - (ParseDecimal(RemiseGlobaleBox.Text) / 100m);
        // HT and VAT are rounded separately and TTC is their sum, so the displayed TTC always
        // equals the two displayed figures added together.
        var ht = Math.Round(sommeHt * coef, 2);
        var tva = Math.Round(sommeTva * coef, 2);
        var ttc = ht + tva;

        TotalHtBlock.Text = ht.ToString("N2", CultureInfo.InvariantCulture);
        TotalTvaBlock.Text = tva.ToString("N2", CultureInfo.InvariantCulture);
        TotalTtcBlock.Text = ttc.ToString("N2", CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------
    // PDF
    // ---------------------------------------------------------

    private void ExporterPdf_Click(object sender, RoutedEventArgs e)
    {
        // Export works from the stored record, so an unsaved document cannot be exported.
        if (_vente.Id == 0) return; // doit être enregistré d'abord

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _vente.Numero + ".pdf",
            Filter = "Fichiers PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf"
        };
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // Regenere depuis la base pour reprendre les totaux persistes.
            var complet = Repository.GetVente(_vente.Id)
                        ?? throw new InvalidOperationException("Document introuvable.");
            PdfGenerator.GenererDocumentVente(complet, dlg.FileName);
            // UseShellExecute opens the file with whatever program is associated with .pdf.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(dlg.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Langue.T("M_EchecExportPdf", ex.Message),
                            Langue.T("M_TitreExportPdf"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------
    // Transformation devis -> facture, BL -> facture ...
    // ---------------------------------------------------------

    private void Transformer_Click(object sender, RoutedEventArgs e)
    {
        if (_vente.Id == 0) return;
        // A type with no entry or an empty target list cannot be converted.
        if (!Repository.TransformationsAutorisees.TryGetValue(_vente.Type, out var cibles) || cibles.Length == 0)
        {
            MessageBox.Show(this, Langue.T("M_AucuneTransformation"), Langue.T("M_TitreTransformer"),
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var menu = new ContextMenu();
        foreach (var cible in cibles)
        {
            var item = new MenuItem { Header = "Vers " + Libelle(cible) };
            // Each loop iteration captures its own cible, so each menu item converts to its own
            // target.
            item.Click += (_, _) => ExecuterTransformation(cible);
            menu.Items.Add(item);
        }
        menu.PlacementTarget = TransformerBtn;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Transforme le document courant en <paramref name="cibleType"/>, annonce le
    /// numéro du document créé puis ferme l'éditeur.
    /// </summary>
    private void ExecuterTransformation(string cibleType)
    {
        var cree = Repository.TransformerVente(_vente.Id, cibleType);
        MessageBox.Show(this, Langue.T("M_DocumentCree", cree.Numero),
                        Langue.T("M_TitreTransformer"), MessageBoxButton.OK, MessageBoxImage.Information);
        // The window closes right after conversion; edits not saved beforehand are not carried
        // into the new document.
        DialogResult = true;
        Close();
    }

    // ---------------------------------------------------------
    // Actions principales
    // ---------------------------------------------------------

    /// <summary>
    /// Valide la saisie, remplit l'objet de domaine puis enregistre via
    /// <see cref="Repository"/> (création ou modification selon <c>Id</c>).
    /// </summary>
    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        if (_lignes.Count == 0)
        {
            MessageBox.Show(this, Langue.T("M_AjouterUneLigne"),
                            Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Zero and negative quantities are refused; an empty document is refused just above.
        if (_lignes.Any(l => l.Quantite <= 0))
        {
            MessageBox.Show(this, Langue.T("M_QuantitePositive"),
                            Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _vente.ClientId = _clientIdSelectionne;
        // An empty date picker saves today's date; an empty due date is stored as null.
        _vente.DateDocument = (DateDocumentPicker.SelectedDate ?? DateTime.Now).ToString("yyyy-MM-dd");
        _vente.DateEcheance = DateEcheancePicker.SelectedDate?.ToString("yyyy-MM-dd");
        // With no status selected, the document is saved as draft.
        _vente.Statut = (StatutCombo.SelectedItem as Libelles.Option)?.Code ?? "brouillon";
        _vente.RemiseGlobale = ParseDecimal(RemiseGlobaleBox.Text);
        // Blank notes are stored as null, not as an empty string.
        _vente.Notes = string.IsNullOrWhiteSpace(NotesBox.Text) ? null : NotesBox.Text;
        _vente.Lignes = _lignes.ToList();

        try
        {
            // Id 0 means the document has not been stored yet, so it is created; otherwise it is
            // updated.
            if (_vente.Id == 0)
                Repository.CreerVente(_vente);
            else
                Repository.ModifierVente(_vente);
        }
        catch (LicenceBloqueeException ex)
        {
            // A licence block keeps the window open with its input intact; any other exception is
            // not caught here.
            MessageBox.Show(this, ex.Message, Langue.T("M_TitreLicence"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
