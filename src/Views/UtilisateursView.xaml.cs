/*
 * Lists every user account, including disabled ones, in a grid. It opens the editor dialog for a
 * new account or for the double-clicked row, and reloads the list only when the dialog reports a
 * save.
 */
using System.Windows;
using System.Windows.Controls;
using SyvaLor.Data;
using SyvaLor.Models;

namespace SyvaLor.Views;

public partial class UtilisateursView : UserControl
{
    public UtilisateursView()
    {
        InitializeComponent();
        // The list is filled on each Loaded event, not in the constructor.
        Loaded += (_, _) => Charger();
    }

    private void Charger()
    {
        // true : les comptes désactivés sont listés aussi, pour pouvoir les réactiver.
        Grid.ItemsSource = Repository.ListUtilisateurs(true);
    }

    private void Nouveau_Click(object sender, RoutedEventArgs e)
    {
        OuvrirFormulaire(null);
    }

    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Double-clicks that land with no user row selected do nothing.
        if (Grid.SelectedItem is Utilisateur utilisateur)
            OuvrirFormulaire(utilisateur);
    }

    private void OuvrirFormulaire(Utilisateur? utilisateur)
    {
        var window = new UtilisateurEditorWindow(utilisateur) { Owner = Window.GetWindow(this) };
        // Reloading after a save also refreshes rows whose objects the editor changed in place.
        if (window.ShowDialog() == true) Charger();
    }
}
