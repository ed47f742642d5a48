using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

/// <summary>Sélection d'un produit existant, avec recherche.</summary>
public partial class ProduitPickerWindow : Window
{
    /// <summary>Produit choisi, ou nul si l'opérateur a annulé.</summary>
    public Produit? Selectionne { get; private set; }

    public ProduitPickerWindow(string? recherche = null)
    {
        InitializeComponent();
        Recherche.Text = recherche ?? "";
        // Loaded also fills the list when the initial search term is empty, as setting an empty
        // Recherche.Text fires no TextChanged.
        Loaded += (_, _) =>
        {
            Charger(Recherche.Text);
            Recherche.Focus();
            Recherche.SelectAll();
        };
    }

    private void Charger(string? q)
    {
        Grid.ItemsSource = Repository.ListProduits(q);
    }

    private void Recherche_TextChanged(object sender, TextChangedEventArgs e) => Charger(Recherche.Text);

    private void Recherche_KeyDown(object sender, KeyEventArgs e)
    {
        // Entrée sélectionne la première ligne sans avoir à quitter le champ.
        if (e.Key == Key.Return && Grid.Items.Count > 0)
        {
            Grid.SelectedIndex = 0;
            Valider();
        }
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Valider();

    private void Grid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) Valider();
    }

    private void Valider()
    {
        // Does nothing when no row is selected, so Selectionne stays null and DialogResult unset.
        if (Grid.SelectedItem is not Produit p) return;
        Selectionne = p;
        DialogResult = true;
        Close();
    }
}
