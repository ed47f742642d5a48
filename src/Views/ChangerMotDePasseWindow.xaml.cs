/*
 * Lets a user set a new password, either freely with Cancel and Escape available, or as a required
 * step where the window refuses to close until one is saved. Enter runs the same validation as the
 * save button: a minimum length, then a matching confirmation, before Repository stores the
 * password. The _enregistre flag is raised just before the window closes, so OnClosing lets that
 * close through in mandatory mode.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views
{
    /// <summary>
    /// Définit un nouveau mot de passe pour un compte. En mode obligatoire, la fenêtre
    /// refuse de se fermer tant que le nouveau mot de passe n'est pas enregistré.
    /// </summary>
    public partial class ChangerMotDePasseWindow : Window
    {
        /// <summary>
        /// Shorter passwords are refused, so "abc" fails and "abcd" passes.
        /// </summary>
        private const int LongueurMinimale = 4;

        private readonly Utilisateur _utilisateur;
        private readonly bool _obligatoire;
        /// <summary>
        /// Set only after a successful save; in mandatory mode OnClosing cancels every close until
        /// it is true.
        /// </summary>
        private bool _enregistre;

        public ChangerMotDePasseWindow(Utilisateur utilisateur, bool obligatoire = false)
        {
            InitializeComponent();
            _utilisateur = utilisateur;
            _obligatoire = obligatoire;

            TitreBlock.Text = obligatoire ? "Définissez votre mot de passe" : "Mot de passe — " + utilisateur.Nom;
            SousTitreBlock.Text = obligatoire
                ? "Ce compte utilise encore le mot de passe initial. Choisissez-en un nouveau pour continuer."
                : "Nouveau mot de passe pour l'identifiant « " + utilisateur.Identifiant + " ».";
            AnnulerBtn.Visibility = obligatoire ? Visibility.Collapsed : Visibility.Visible;

            Loaded += (_, _) => NouveauBox.Focus();
            // PreviewKeyDown sees Enter before the focused password boxes do, so Enter from either
            // field submits. Escape does nothing in mandatory mode.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    Enregistrer_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape && !obligatoire)
                {
                    DialogResult = false;
                    Close();
                }
            };
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancels every close attempt in mandatory mode, including the title-bar button, until
            // the password is saved.
            if (_obligatoire && !_enregistre)
                e.Cancel = true;
            base.OnClosing(e);
        }

        private void Enregistrer_Click(object sender, RoutedEventArgs e)
        {
            string nouveau = NouveauBox.Password;
            if (nouveau.Length < LongueurMinimale)
            {
                AfficherErreur(Langue.T("M_LongueurMotDePasse", LongueurMinimale));
                return;
            }
            if (nouveau != ConfirmationBox.Password)
            {
                AfficherErreur(Langue.T("M_MotsDePasseDifferents"));
                // On a mismatch only the confirmation is cleared, so the user retypes just that
                // field.
                ConfirmationBox.Clear();
                ConfirmationBox.Focus();
                return;
            }

            Repository.DefinirMotDePasse(_utilisateur.Id, nouveau);
            // Must be set before DialogResult, because assigning DialogResult on a modal window
            // already starts the close that OnClosing checks.
            _enregistre = true;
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
            ErreurBlock.Text = message;
            ErreurBlock.Visibility = Visibility.Visible;
        }
    }
}
