/*
 * Login dialog that reads an identifier and password, checks them through the repository, and
 * opens the session. It closes with DialogResult true only after a successful check and, when the
 * account requires it, a completed password change. Enter in any field, the virtual keyboard's
 * enter request and the button all follow the same connection path. The password can be shown or
 * hidden by swapping a masked box and a plain text box, and only the visible one is read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views;

public partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();

        TitreBlock.Text = "SyvaLor";
        // The footer holds two lines: the signature, then the email and phone number.
        PiedBlock.Text = $"{InfosApplication.Signature}\n{InfosApplication.EmailAffichage}  ·  {InfosApplication.TelephoneAffichage}";

        // Clavier tactile visible seulement lorsqu'il est activé : connexion
        // sans clavier physique.
        Clavier.Visibility = ClavierTactile.Actif ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => IdentifiantBox.Focus();

        // La touche Entrée valide depuis n'importe quel champ de la page.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Connexion_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    /// <summary>Le clavier virtuel s'attache au champ qui reçoit le focus.</summary>
    private void Champ_GotFocus(object sender, RoutedEventArgs e)
    {
        // The virtual keyboard types into whichever field it is attached to, so it follows the
        // focus from field to field.
        if (sender is Control champ) Clavier.Attacher(champ);
    }

    /// <summary>
    /// The virtual keyboard's enter key goes through the same checks as the physical Enter key.
    /// </summary>
    private void Clavier_EntreeDemandee(object? sender, System.EventArgs e) => Connexion_Click(this, new RoutedEventArgs());

    /// <summary>Bouton unique : un champ en clair et un masqué, l'un remplaçant l'autre.</summary>
    private void AfficherMotDePasse_Click(object sender, RoutedEventArgs e)
    {
        if (MotDePasseTexteBox.Visibility != Visibility.Visible)
        {
            // The value is copied before the swap so that toggling keeps the typed password; the
            // other branch copies it back.
            MotDePasseTexteBox.Text = MotDePasseBox.Password;
            MotDePasseTexteBox.Visibility = Visibility.Visible;
            MotDePasseBox.Visibility = Visibility.Collapsed;
            AfficherMotDePasseBtn.Content = "🙈";
            MotDePasseTexteBox.Focus();
            MotDePasseTexteBox.CaretIndex = MotDePasseTexteBox.Text.Length;
        }
        else
        {
            MotDePasseBox.Password = MotDePasseTexteBox.Text;
            MotDePasseBox.Visibility = Visibility.Visible;
            MotDePasseTexteBox.Visibility = Visibility.Collapsed;
            AfficherMotDePasseBtn.Content = "👁";
            MotDePasseBox.Focus();
        }
    }

    /// <summary>
    /// The hidden field may hold an old value after edits in the visible one, so only the visible
    /// field counts.
    /// </summary>
    private string MotDePasseSaisi =>
        MotDePasseTexteBox.Visibility == Visibility.Visible ? MotDePasseTexteBox.Text : MotDePasseBox.Password;

    /// <summary>Vide le champ mot de passe (visible ou masqué) et y replace le curseur.</summary>
    private void ViderMotDePasse()
    {
        // Both fields are cleared so the hidden one keeps no stale password that a later toggle
        // could bring back.
        MotDePasseBox.Clear();
        MotDePasseTexteBox.Clear();
        (MotDePasseTexteBox.Visibility == Visibility.Visible ? (UIElement)MotDePasseTexteBox : MotDePasseBox).Focus();
    }

    private void Connexion_Click(object sender, RoutedEventArgs e)
    {
        string identifiant = IdentifiantBox.Text.Trim();
        string mdp = MotDePasseSaisi;

        // Only the identifier is trimmed; spaces in the password are kept and count as characters.
        if (identifiant.Length == 0 || mdp.Length == 0)
        {
            AfficherErreur(Langue.T("M_SaisirIdentifiants"));
            return;
        }

        // A null user means the check failed; the flag tells whether a password change is required
        // before entry.
        var (utilisateur, aChanger) = Repository.Authentifier(identifiant, mdp);
        if (utilisateur is null)
        {
            AfficherErreur(Langue.T("M_IdentifiantsIncorrects"));
            // The identifier stays filled in so only the password has to be typed again.
            ViderMotDePasse();
            return;
        }

        // Changement de mot de passe exigé: obligatoire avant d'entrer.
        if (aChanger)
        {
            var changement = new ChangerMotDePasseWindow(utilisateur, true){ Owner = this };
            // If the change dialog does not return true, no session is opened and the window stays
            // open for another try.
            if (changement.ShowDialog() != true)
            {
                AfficherErreur(Langue.T("M_MotDePasseObligatoire"));
                return;
            }
        }

        // The session opens only after every check has passed, just before the dialog reports
        // success.
        Session.Ouvrir(utilisateur);
        DialogResult = true;
        Close();
    }

    private void AfficherErreur(string message)
    {
        ErreurBlock.Text = message;
        ErreurBlock.Visibility = Visibility.Visible;
    }
}
