/*
 * Edits one Produit in a modal dialog. The product is either the one passed in or a new instance.
 * The constructor copies the product into the controls and only then sets _initialise, so the TTC
 * and preview handlers stay idle while the boxes are filled. A chosen photo is copied through
 * ImagesProduits.Enregistrer and shown through ImagesProduits.Charger, and its path is held in
 * _imagePath until save. Enregistrer_Click writes the controls back into the same instance and
 * saves it through Data.Repository. The window closes with DialogResult true only when that save
 * succeeds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Models;
using SyvaLor.Services;
using static SyvaLor.Services.Libelles;

namespace SyvaLor.Views;

/// <summary>
/// Fiche produit : type normalisé, prix HT/TTC, seuil, photo.
/// </summary>
public partial class ProduitEditorWindow : Window
{
    /// <summary>
    /// Built once and shared by every window; TypeCombo falls back to its first entry.
    /// </summary>
    private static readonly Option[] TypesDisponibles = Libelles.Options(Libelles.TypesProduit);

    private readonly Produit _produit;
    /// <summary>
    /// True when a product was passed in; it drives the title, the 20 % default VAT and whether
    /// GereStock is kept on save.
    /// </summary>
    private readonly bool _edition;
    /// <summary>
    /// Stays false while the constructor fills the controls; RafraichirPrixTtc and
    /// TypeCombo_SelectionChanged do nothing until it is set.
    /// </summary>
    private bool _initialise;

    /// <summary>Chemin retenu pour la photo.</summary>
    private string? _imagePath;

    public ProduitEditorWindow(Produit? produit = null)
    {
        InitializeComponent();
        _edition = produit != null;
        // An existing product is modified in place by Enregistrer_Click, before SaveProduit runs.
        _produit = produit ?? new Produit();
        _imagePath = _produit.ImagePath;

        TitreBlock.Text = _edition ? $"Modifier — {_produit.Nom}" : "Nouveau produit";
        Title = TitreBlock.Text;

        CategorieCombo.ItemsSource = Data.Repository.ListCategories().Select(c => c.Nom).ToList();
        CategorieCombo.Text = _produit.CategorieNom ?? "";

        TypeCombo.ItemsSource = TypesDisponibles;
        // If the stored Type matches no option code, the first option is shown, and saving then
        // writes that option's code.
        TypeCombo.SelectedItem = TypesDisponibles.FirstOrDefault(o => o.Code == _produit.Type)
            ?? TypesDisponibles[0];

        NomBox.Text = _produit.Nom;
        ReferenceBox.Text = _produit.Reference ?? "";
        CodeBarreBox.Text = _produit.CodeBarre ?? "";
        PrixAchatBox.Text = Montants.FormatSaisie(_produit.PrixAchatHt);
        PrixVenteBox.Text = Montants.FormatSaisie(_produit.PrixVenteHt);
        // 20 % par défaut pour un nouveau produit.
        TvaBox.Text = Montants.FormatSaisie(_edition ? _produit.TauxTva : 20m);
        StockMinBox.Text = Montants.FormatSaisie(_produit.StockMin);

        // Set before the two refreshes so they run once, with every box already filled.
        _initialise = true;
        RafraichirApercu();
        RafraichirPrixTtc();

        Clavier.Visibility = ClavierTactile.Actif ? Visibility.Visible : Visibility.Collapsed;

        // Focus waits for Loaded, once the window is displayed; selecting all lets typing replace
        // the existing name.
        Loaded += (_, _) =>
        {
            NomBox.Focus();
            NomBox.SelectAll();
        };
    }

    private void Champ_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is Control c)
            Clavier.Attacher(c);
    }

    private void Clavier_EntreeDemandee(object? sender, EventArgs e)
    {
        if (Keyboard.FocusedElement is UIElement el)
            el.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }

    private void ChoisirImage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif",
            CheckFileExists = true,
        };
        // ShowDialog returns bool?; both null and false count as a cancel.
        if (dlg.ShowDialog(this) != true) return;

        try
        {
            // The path kept is the one returned by Enregistrer, not the picked file; if it throws,
            // the previous path and preview stay unchanged.
            _imagePath = ImagesProduits.Enregistrer(dlg.FileName);
            RafraichirApercu();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                Langue.T("M_ImageInutilisable", ex.Message),
                Langue.T("M_TitrePhoto"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RetirerImage_Click(object sender, RoutedEventArgs e)
    {
        // Only the window's path is cleared; the product loses its photo at save, not now.
        _imagePath = null;
        RafraichirApercu();
    }


    private void RafraichirApercu()
    {
        // A null image switches the preview to the placeholder icon and hides the remove button.
        var img = ImagesProduits.Charger(_imagePath, 256);
        var visible = img != null;
        Apercu.Source = img;
        Apercu.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        IconePlaceholder.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
        RetirerImageBtn.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // Sans photo, l'icône reflète le type choisi ; elle se met à jour en direct.
        if (!visible)
            IconePlaceholder.Text = TypeSelectionne == "service" ? "🔧" : "📦";
    }

    /// <summary>
    /// Falls back to "produit" when no Option is selected.
    /// </summary>
    private string TypeSelectionne => (TypeCombo.SelectedItem as Option)?.Code ?? "produit";

    private void TypeCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_initialise) RafraichirApercu();
    }

    private void Prix_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => RafraichirPrixTtc();

    /// <summary>HT + TVA = TTC, recalculé à chaque saisie du prix ou du taux.</summary>
    private void RafraichirPrixTtc()
    {
        if (!_initialise) return;
        var ht = Montants.Parse(PrixVenteBox.Text);
        var taux = Montants.Parse(TvaBox.Text);
        // Example: HT 10 and rate 20 give 10 × 1.20 = 12.00. Math.Round defaults to banker's
        // rounding, so 10.125 becomes 10.12.
        var ttc = System.Math.Round(ht * (1 + taux / 100m), 2);
        // The invariant culture always shows a dot as the decimal separator and a comma between
        // thousands, e.g. 1,234.50.
        PrixTtcBlock.Text = ttc.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        // The name is the only required field; the other boxes go through Vide or Montants.Parse
        // without validation.
        if (string.IsNullOrWhiteSpace(NomBox.Text))
        {
            MessageBox.Show(this, Langue.T("M_NomProduitRequis"),
                Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _produit.Nom = NomBox.Text.Trim();
        // The combo's typed text is passed, not just a listed name, so a new category can come
        // from here.
        _produit.CategorieId = Data.Repository.GetOrCreateCategorie(CategorieCombo.Text);
        _produit.Type = TypeSelectionne;
        _produit.Reference = Vide(ReferenceBox.Text);
        _produit.CodeBarre = Vide(CodeBarreBox.Text);
        _produit.PrixAchatHt = Montants.Parse(PrixAchatBox.Text);
        _produit.PrixVenteHt = Montants.Parse(PrixVenteBox.Text);
        _produit.TauxTva = Montants.Parse(TvaBox.Text);
        _produit.StockMin = Montants.Parse(StockMinBox.Text);
        _produit.ImagePath = _imagePath;

        // À la création, le stock n'est géré que pour le type « produit » ;
        // en modification, le réglage existant est conservé.
        _produit.GereStock = _edition ? _produit.GereStock : _produit.Type == "produit";

        try
        {
            Data.Repository.SaveProduit(_produit);
        }
        catch (Licensing.LicenceBloqueeException ex)
        {
            MessageBox.Show(this, ex.Message, Langue.T("M_TitreLicence"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Langue.T("M_EnregistrementImpossible", ex.Message),
                Langue.T("M_TitreProduit"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Reached only after a successful save; ProduitsView reloads only on a true result.
        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Blank or whitespace becomes null, otherwise the text is trimmed: "  AB " gives "AB".
    /// </summary>
    private static string? Vide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
