/*
 * Lists suppliers in a grid and opens a shared form dialog to create or edit one. The list loads
 * when the control is shown and reloads on each search keystroke and after each save, always with
 * the current search text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

public partial class FournisseursView : UserControl
{
    public FournisseursView()
    {
        InitializeComponent();
        Loaded += (_, _) => Charger();
    }

    /// <summary>
    /// The filtering is done by the repository; a null query comes only from the first load.
    /// </summary>
    private void Charger(string? q = null) => Grid.ItemsSource = Repository.ListFournisseurs(q);

    private void Recherche_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
        Charger(Recherche.Text);

    private void Nouveau_Click(object sender, RoutedEventArgs e) => OuvrirFormulaire(null);

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is Fournisseur fournisseur) OuvrirFormulaire(fournisseur);
    }

    private void OuvrirFormulaire(Fournisseur? fournisseur)
    {
        bool edition = fournisseur is not null;
        // When editing, the grid's own object is changed in place, but only after the name check
        // passes, so a cancelled or rejected form leaves it untouched.
        var f = fournisseur ?? new Fournisseur();  // null = création
        var dlg = new SimpleFormDialog(edition ? "Modifier — " + f.Nom : "Nouveau fournisseur", new[]
        {
            ("Nom *",     f.Nom),
            ("ICE",       f.Ice ?? ""),
            ("Téléphone", f.Telephone ?? ""),
            ("Email",     f.Email ?? ""),
            ("Adresse",   f.Adresse ?? ""),
            ("Ville",     f.Ville ?? ""),
        });
        if (dlg.ShowDialog() != true) return;

        var v = dlg.Values;
        // The indexes into Values follow the order of the field pairs above, so reordering the
        // fields means updating every index below.
        if (string.IsNullOrWhiteSpace(v[0]))
        {
            MessageBox.Show(Langue.T("M_NomFournisseurRequis"), Langue.T("M_TitreValidation"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        f.Nom = v[0].Trim();
        f.Ice = Vide(v[1]);
        f.Telephone = Vide(v[2]);
        f.Email = Vide(v[3]);
        f.Adresse = Vide(v[4]);
        f.Ville = Vide(v[5]);
        Repository.SaveFournisseur(f);
        Charger(Recherche.Text);
    }

    /// <summary>
    /// A blank field is stored as null rather than an empty string; any other value is trimmed.
    /// </summary>
    private static string? Vide(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
