/*
 * Lists clients in a grid filtered by the search box, and creates or edits a client through a
 * generic six-field dialog. Double-clicking a row edits that client, and the new button starts
 * from a blank Client. After a save, the list reloads with the current search text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views
{
    public partial class ClientsView : UserControl
    {
        public ClientsView()
        {
            InitializeComponent();
            Loaded += (_, _) => Charger();
        }

        /// <summary>
        /// A null query lists without filtering; the search box calls this on every keystroke.
        /// </summary>
        private void Charger(string? q = null) => Grid.ItemsSource = Repository.ListClients(q);

        private void Recherche_TextChanged(object sender, TextChangedEventArgs e) => Charger(Recherche.Text);

        private void Nouveau_Click(object sender, RoutedEventArgs e) => OuvrirFormulaire(null);

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is Client c)
                OuvrirFormulaire(c);
        }

        private void OuvrirFormulaire(Client? client)
        {
            bool creation = client == null;
            client ??= new Client();
            var form = new SimpleFormDialog(creation ? "Nouveau client" : "Modifier — " + client.Nom,
                ("Nom *", client.Nom), ("ICE", client.Ice ?? ""), ("Téléphone", client.Telephone ?? ""),
                ("Email", client.Email ?? ""), ("Adresse", client.Adresse ?? ""), ("Ville", client.Ville ?? ""));
            if (form.ShowDialog() != true) return;
            // Values come back in the order the fields were passed: 0 name, 1 ICE, 2 phone, 3
            // email, 4 address, 5 city.
            var v = form.Values;
            // Name is the only required field; a blank name stops before the client object is
            // touched, so nothing is saved.
            if (string.IsNullOrWhiteSpace(v[0])) { MessageBox.Show(Langue.T("M_NomClientRequis"), Langue.T("M_TitreValidation"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // When editing, the grid's own Client instance is changed in place before it is saved.
            client.Nom = v[0].Trim();
            client.Ice = Vide(v[1]);
            client.Telephone = Vide(v[2]);
            client.Email = Vide(v[3]);
            client.Adresse = Vide(v[4]);
            client.Ville = Vide(v[5]);
            Repository.SaveClient(client);
            Charger(Recherche.Text);
        }

        /// <summary>
        /// Blank or whitespace-only input becomes null; anything else is trimmed, e.g. "  Rabat "
        /// gives "Rabat".
        /// </summary>
        private static string? Vide(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}
