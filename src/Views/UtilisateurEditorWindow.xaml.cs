/*
 * Dialog that creates a user account or edits an existing one, depending on whether a user is
 * passed to the constructor. Edit mode hides the password fields and offers a separate
 * password-change dialog instead. On save, the fields are validated first. The account is refused
 * if it would deactivate the signed-in user or remove the last active admin. Only then are the
 * values copied onto the user, saved through Repository, and, for a new account, given its
 * password.
 */
using System.Linq;
using System.Windows;
using SyvaLor.Data;
using SyvaLor.Services;

namespace SyvaLor.Views;

public partial class UtilisateurEditorWindow : Window
{
    private const int LongueurMinimale = 4;

    private readonly Models.Utilisateur _utilisateur;
    private readonly bool _edition;

    private static readonly Libelles.Option[] RolesDisponibles = Libelles.Options(Libelles.Roles);

    public UtilisateurEditorWindow(Models.Utilisateur? utilisateur = null)
    {
        InitializeComponent();

        // Edit mode is set only by whether a user was supplied; it drives the title, the visible
        // panels and which checks run on save.
        _edition = utilisateur != null;
        _utilisateur = utilisateur ?? new Models.Utilisateur();

        TitreBlock.Text = _edition ? "Modifier — " + _utilisateur.Nom : "Nouvel utilisateur";
        Title = TitreBlock.Text;

        RoleCombo.ItemsSource = RolesDisponibles;
        // If the user's role matches no available option, as can happen for a new user, "caissier"
        // is preselected.
        RoleCombo.SelectedItem = RolesDisponibles.FirstOrDefault(o => o.Code == _utilisateur.Role)
            ?? RolesDisponibles.First(o => o.Code == "caissier");

        NomBox.Text = _utilisateur.Nom;
        IdentifiantBox.Text = _utilisateur.Identifiant;
        // New accounts start active; existing ones show their stored state.
        ActifCheck.IsChecked = _edition ? _utilisateur.Actif : true;

        // A la creation, le mot de passe se saisit avec l'utilisateur ; les changements de
        // mot de passe passent ensuite par l'action dediee.
        PanelMotDePasse.Visibility = _edition ? Visibility.Collapsed : Visibility.Visible;
        ChangerMotDePasseBtn.Visibility = _edition ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => NomBox.Focus();
    }

    /// <summary>
    /// Returns "caissier" when nothing usable is selected, the same default as the constructor.
    /// </summary>
    private string RoleSelectionne => (RoleCombo.SelectedItem as Libelles.Option)?.Code ?? "caissier";

    private void ChangerMotDePasse_Click(object sender, RoutedEventArgs e)
    {
        // Shown modally over this editor; the confirmation appears only when the dialog returns
        // true.
        var fenetre = new ChangerMotDePasseWindow(_utilisateur, false) { Owner = this };
        if (fenetre.ShowDialog() == true)
            MessageBox.Show(this, Langue.T("M_MotDePasseMisAJour"), Langue.T("M_TitreUtilisateur"),
                MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Enregistrer_Click(object sender, RoutedEventArgs e)
    {
        var nom = NomBox.Text.Trim();
        var identifiant = IdentifiantBox.Text.Trim();
        bool actif = ActifCheck.IsChecked == true;

        if (nom.Length == 0 || identifiant.Length == 0)
        {
            AfficherErreur(Langue.T("M_NomEtIdentifiantRequis"));
            return;
        }
        // In edit mode the user's own Id is excluded, so keeping an unchanged identifier is not a
        // duplicate; a new user passes null.
        if (Repository.IdentifiantExiste(identifiant, _edition ? _utilisateur.Id : (int?)null))
        {
            AfficherErreur(Langue.T("M_IdentifiantDejaUtilise", identifiant));
            return;
        }
        // A new account needs a password of at least 4 characters; "abc" is refused.
        if (!_edition && MotDePasseBox.Password.Length < LongueurMinimale)
        {
            AfficherErreur(Langue.T("M_LongueurMotDePasse", LongueurMinimale));
            return;
        }
        if (_edition && !actif)
        {
            // Compares against the signed-in session user, so nobody can deactivate their own
            // account.
            if (_utilisateur.Id == Session.Utilisateur.Id)
            {
                AfficherErreur(Langue.T("M_PasAutoDesactivation"));
                return;
            }
            // Applies only to a currently active admin; with 1 active admin counted, unchecking
            // Actif is refused.
            if (_utilisateur.Role == "admin" && _utilisateur.Actif
                && Repository.CompterAdminsActifs() <= 1)
            {
                AfficherErreur(Langue.T("M_DernierAdmin"));
                return;
            }
        }
        // The same last-admin rule, here for changing that admin's role rather than deactivating
        // them.
        if (_edition && _utilisateur.Role == "admin"
            && RoleSelectionne != "admin"
            && _utilisateur.Actif && Repository.CompterAdminsActifs() <= 1)
        {
            AfficherErreur(Langue.T("M_DernierAdminRole"));
            return;
        }

        // Values are written only after every check passes, so a rejected save leaves the
        // passed-in object untouched.
        _utilisateur.Nom = nom;
        _utilisateur.Identifiant = identifiant;
        _utilisateur.Role = RoleSelectionne;
        _utilisateur.Actif = actif;
        Repository.SaveUtilisateur(_utilisateur);

        // The password is stored after the record is saved, using the user's Id at that point.
        if (!_edition)
            Repository.DefinirMotDePasse(_utilisateur.Id, MotDePasseBox.Password);

        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void AfficherErreur(string message)
    {
        // Errors appear inline and the window stays open for correction.
        ErreurBlock.Text = message;
        ErreurBlock.Visibility = Visibility.Visible;
    }
}
