/*
 * Shows the catalogue in a grid, filtered by search text and category. An entry with Id 0 heads
 * the category list and means no filter. On Loaded, categories are filled before _initialise is
 * set, so the selection change this causes runs no query, and then the list loads once. A
 * double-click or the new button opens ProduitEditorWindow modally. A confirmed save reloads both
 * lists and refreshes the licence display.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

/// <summary>Catalogue : tous les produits et services du commerce.</summary>
public partial class ProduitsView : UserControl
{
    /// <summary>
    /// A new instance on each read, so entries are matched by Id, not by reference.
    /// </summary>
    private static Categorie ToutesCategories => new() { Id = 0, Nom = Libelles.ToutesCategories };

    private bool _initialise;

    public ProduitsView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ChargerCategories();
            _initialise = true;
            Charger();
        };
    }

    private void ChargerCategories()
    {
        // Keeps the selected Id across reloads; 0 when nothing is selected.
        var precedente = (CategorieFiltre.SelectedItem as Categorie)?.Id ?? 0;
        var liste = new List<Categorie> { ToutesCategories };
        liste.AddRange(Repository.ListCategories());
        CategorieFiltre.ItemsSource = liste;
        CategorieFiltre.SelectedItem = liste.FirstOrDefault(c => c.Id == precedente) ?? ToutesCategories;
    }

    /// <summary>
    /// Id 0 maps to null, meaning no category filter.
    /// </summary>
    private int? CategorieSelectionnee => (CategorieFiltre.SelectedItem as Categorie) is { Id: > 0 } c ? c.Id : null;

    private void Charger()
    {
        if (!_initialise) return;
        Grid.ItemsSource = Repository.ListProduits(Recherche.Text, CategorieSelectionnee);
    }

    private void Recherche_TextChanged(object sender, TextChangedEventArgs e) => Charger();

    private void CategorieFiltre_SelectionChanged(object sender, SelectionChangedEventArgs e) => Charger();

    private void Nouveau_Click(object sender, RoutedEventArgs e) => OuvrirFormulaire(null);

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is Produit p) OuvrirFormulaire(p);
    }

    private void OuvrirFormulaire(Produit? produit)
    {
        var win = new ProduitEditorWindow(produit) { Owner = Window.GetWindow(this) };
        // A cancelled or failed edit leaves the list untouched.
        if (win.ShowDialog() != true) return;
        ChargerCategories();   // une catégorie nouvellement créée doit apparaître en filtre
        Charger();
        // Un produit de plus change le quota d'essai affiché dans la fenêtre principale.
        if (Window.GetWindow(this) is MainWindow main) main.RafraichirLicence();
    }
}
