/*
 * Builds a modal form from label and initial-value pairs: each pair adds an uppercased caption and
 * a text box styled from application resources, followed by cancel and save buttons. The save
 * button sets DialogResult to true and the cancel button sets it to false, so a caller can check
 * that result before reading the entered text through Values.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvaLor.Views;

/// <summary>Dialogue de saisie rudimentaire.</summary>
public class SimpleFormDialog : Window
{
    private readonly TextBox[] _fields;
    /// <summary>
    /// Reads the current text of every box at call time, in the same order as the pairs given to
    /// the constructor; with no pairs it returns an empty array.
    /// </summary>
    public string[] Values => _fields.Select(f => f.Text).ToArray();

    public SimpleFormDialog(string titre, params (string label, string? valeur)[] champs)
    {
        Title = titre; Width = 420; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = (Brush)Application.Current.Resources["BrushSurface"];
        ResizeMode = ResizeMode.NoResize;
        var root = new StackPanel { Margin = new Thickness(24) };
        root.Children.Add(new TextBlock { Text = titre, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = (Brush)Application.Current.Resources["BrushText"], Margin = new Thickness(0, 0, 0, 16) });
        _fields = new TextBox[champs.Length];
        for (int i = 0; i < champs.Length; i++)
        {
            var (label, val) = champs[i];
            // The first caption gets no top margin and later ones get 10, which spaces the groups
            // without adding a gap under the title.
            root.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, Foreground = (Brush)Application.Current.Resources["BrushText3"], Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 4) });
            var tb = new TextBox { Style = (Style)Application.Current.Resources["Input"], Text = val };
            root.Children.Add(tb); _fields[i] = tb;
        }
        var boutons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        var annuler = new Button { Content = "Annuler", Style = (Style)Application.Current.Resources["BtnSecondary"], Margin = new Thickness(0, 0, 10, 0) };
        var ok = new Button { Content = "Enregistrer", Style = (Style)Application.Current.Resources["BtnPrimary"] };
        // In a window opened with ShowDialog, setting DialogResult already closes it.
        annuler.Click += (_, _) => { DialogResult = false; Close(); };
        ok.Click += (_, _) => { DialogResult = true; Close(); };
        boutons.Children.Add(annuler); boutons.Children.Add(ok);
        root.Children.Add(boutons);
        Content = root;
    }
}
