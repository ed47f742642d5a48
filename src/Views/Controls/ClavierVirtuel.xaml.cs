/*
 * Builds an on-screen keyboard in code at construction and sends key presses to the one control
 * passed to Attacher. The Tag of each key holds the text it inserts. Backspace, shift and enter
 * have a null Tag and their own handlers. Shift flips a flag and relabels every letter key.
 * Insertion and deletion work at the caret or selection in a TextBox, but only at the end in a
 * PasswordBox. Enter changes no text and raises EntreeDemandee for the host. Until Attacher is
 * called, the target is null and key presses change nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Clavier à l'écran pour les postes tactiles. Il s'attache à un
/// champ (TextBox / PasswordBox) et y envoie les frappes.
/// </summary>
public partial class ClavierVirtuel : UserControl
{
    /// <summary>
    /// Raised by the Enter key; the keyboard itself inserts no newline.
    /// </summary>
    public event EventHandler? EntreeDemandee;

    /// <summary>
    /// Only TextBox and PasswordBox targets are handled; a null target or any other control type
    /// makes every key a no-op.
    /// </summary>
    private Control? _cible;
    /// <summary>
    /// Stays on until shift is pressed again; it is not reset after one letter.
    /// </summary>
    private bool _majuscule;
    /// <summary>
    /// Holds only letter keys, so shift relabels letters and leaves digits and punctuation as they
    /// are.
    /// </summary>
    private readonly List<Button> _touchesLettres = new();
    private Button? _majBtn;

    public ClavierVirtuel()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it needs LignesPanel and the "Touche" style
        // defined in XAML.
        Construire();
    }

    /// <summary>
    /// Replaces any earlier target; only one field is fed at a time.
    /// </summary>
    public void Attacher(Control cible) => _cible = cible;

    private void Construire()
    {
        // Row order: digits with backspace, two AZERTY letter rows, shift with the last letters
        // and punctuation, then symbols, space and enter.
        LignesPanel.Children.Add(LigneChiffres());
        LignesPanel.Children.Add(LigneLettres("azertyuiop"));
        LignesPanel.Children.Add(LigneLettres("qsdfghjklm"));
        LignesPanel.Children.Add(LigneQuatre());
        LignesPanel.Children.Add(LigneCinq());
    }

    private static StackPanel NouvelleLigne() =>
        new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };

    private StackPanel LigneChiffres()
    {
        var ligne = NouvelleLigne();
        foreach (var ch in "1234567890")
            ligne.Children.Add(CreerTouche(ch.ToString(), ch.ToString(), Touche_Click));
        ligne.Children.Add(CreerTouche("⌫", null, Effacer_Click, largeur: 90));
        return ligne;
    }

    private StackPanel LigneLettres(string lettres)
    {
        var ligne = NouvelleLigne();
        foreach (var ch in lettres) ligne.Children.Add(AjouterLettre(ch));
        return ligne;
    }

    private StackPanel LigneQuatre()
    {
        var ligne = NouvelleLigne();
        // Kept so Maj_Click can recolor it to show the shift state.
        _majBtn = CreerTouche("⇧", null, Maj_Click, largeur: 90);
        ligne.Children.Add(_majBtn);
        foreach (var ch in "wxcvbn") ligne.Children.Add(AjouterLettre(ch));
        ligne.Children.Add(CreerTouche(",", ",", Touche_Click));
        ligne.Children.Add(CreerTouche(".", ".", Touche_Click));
        return ligne;
    }

    private StackPanel LigneCinq()
    {
        var ligne = NouvelleLigne();
        foreach (var ch in new[] { "-", "_", "@" })
            ligne.Children.Add(CreerTouche(ch, ch, Touche_Click));
        ligne.Children.Add(CreerTouche("Espace", " ", Touche_Click, largeur: 260));
        ligne.Children.Add(CreerTouche("Entrée ⏎", null, Entree_Click, largeur: 130));
        return ligne;
    }

    private Button AjouterLettre(char c)
    {
        var b = CreerTouche(c.ToString(), c.ToString(), Touche_Click);
        _touchesLettres.Add(b);
        return b;
    }

    private Button CreerTouche(string contenu, string? valeur, RoutedEventHandler handler,
                               double? largeur = null)
    {
        // Content is the label and Tag is the inserted text; the two differ for the space key,
        // labelled "Espace" but inserting " ".
        var btn = new Button
        {
            Content = contenu,
            Tag = valeur,
            Style = (Style)Resources["Touche"],
        };
        if (largeur != null) btn.Width = largeur.Value;
        btn.Click += handler;
        return btn;
    }

    private void Touche_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender without a string Tag.
        if (sender is not Button { Tag: string valeur }) return;
        // Only a single letter is uppercased while shift is on: "a" becomes "A", while "," and " "
        // pass unchanged.
        var texte = valeur.Length == 1 && char.IsLetter(valeur[0]) && _majuscule
            ? valeur.ToUpperInvariant() : valeur;
        Inserer(texte);
    }

    private void Maj_Click(object sender, RoutedEventArgs e)
    {
        _majuscule = !_majuscule;
        foreach (var b in _touchesLettres)
            b.Content = _majuscule ? ((string)b.Tag).ToUpperInvariant() : (string)b.Tag;
        if (_majBtn != null)
            _majBtn.Background = Application.Current.Resources[_majuscule ? "BrushBlue" : "BrushSurface2"] as Brush;
    }

    private void Effacer_Click(object sender, RoutedEventArgs e)
    {
        switch (_cible)
        {
            case TextBox tb:
                var p = tb.SelectionStart;
                // A selection is deleted with the caret left at its start; otherwise the character
                // before the caret goes, so "abc" with the caret at 3 becomes "ab" with the caret
                // at 2. At position 0 nothing changes.
                if (tb.SelectionLength > 0)
                {
                    tb.Text = tb.Text.Remove(p, tb.SelectionLength);
                    tb.SelectionStart = p;
                }
                else if (p > 0)
                {
                    tb.Text = tb.Text.Remove(p - 1, 1);
                    tb.SelectionStart = p - 1;
                }
                // Gives focus back to the field after the key press.
                tb.Focus();
                break;

            case PasswordBox pb:
                // A PasswordBox offers no caret here, so only the last character is removed.
                if (pb.Password.Length > 0) pb.Password = pb.Password[..^1];
                pb.Focus();
                break;
        }
    }

    private void Entree_Click(object sender, RoutedEventArgs e) =>
        EntreeDemandee?.Invoke(this, EventArgs.Empty);

    private void Inserer(string texte)
    {
        switch (_cible)
        {
            case TextBox tb:
                var p = tb.SelectionStart;
                // Replaces the selection with the text and puts the caret after it: "abc" with "b"
                // selected (start 1, length 1) and "x" typed gives "axc" with the caret at 2.
                tb.Text = tb.Text.Remove(p, tb.SelectionLength).Insert(p, texte);
                tb.SelectionStart = p + texte.Length;
                tb.Focus();
                break;

            case PasswordBox pb:
                // Always appends at the end, whatever the cursor position.
                pb.Password += texte;
                pb.Focus();
                break;
        }
    }
}
