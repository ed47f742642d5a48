using System.Windows;
using System.Windows.Input;

namespace SyvaLor.Views;

/// <summary>
/// Aperçu du ticket thermique sous forme de texte brut.
/// Échap ferme la fenêtre.
/// </summary>
public partial class ApercuTicketWindow : Window
{
    public ApercuTicketWindow(string ticket)
    {
        InitializeComponent();
        TicketBlock.Text = ticket;
        // PreviewKeyDown sees Escape even when a child control has focus and would handle the key
        // itself.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    private void Fermer_Click(object sender, RoutedEventArgs e) => Close();
}
