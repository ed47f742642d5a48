/*
 * Shows whether the till is open or closed and lets the user open it with a float or close it with
 * a counted amount. After loading and after each action, the view reloads the active session from
 * Repository and shows either the opening panel or the closing panel. Opening sends the typed
 * float and the current user's id. Closing asks for confirmation, then reports the expected total
 * and the difference that Repository returns. Closing works on the cached _session, so the view
 * refreshes it after every attempt.
 */
using System.Windows;
using System.Windows.Controls;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views
{
    public partial class CaisseView : UserControl
    {
        /// <summary>
        /// Active session as last read by Rafraichir; null means the till is closed and only the
        /// opening panel is shown.
        /// </summary>
        private CaisseSession? _session;

        public CaisseView()
        {
            InitializeComponent();
            Loaded += (_, _) => Rafraichir();
        }

        /// <summary>Recharge l'état de la caisse et l'affiche.</summary>
        private void Rafraichir()
        {
            _session = Repository.GetSessionActive();
            bool ouverte = _session != null;
            PanelOuverture.Visibility = ouverte ? Visibility.Collapsed : Visibility.Visible;
            PanelFermeture.Visibility = ouverte ? Visibility.Visible : Visibility.Collapsed;
            // With no active session, the amount fields keep whatever they last displayed, but
            // their panel is hidden.
            if (_session == null)
                return;

            decimal encaissements = Repository.GetEncaissementsSession(_session.Id);
            // Expected cash is the opening float plus the session's receipts, e.g. 200.00 +
            // 1350.50 = 1550.50 MAD. It pre-fills the counted-amount box, so an exact count needs
            // no typing.
            decimal theorique = _session.FondOuverture + encaissements;
            SessionInfoBlock.Text = Langue.T("M_OuverteLe", DateTime.Parse(_session.DateOuverture).ToString("dd/MM/yyyy HH:mm"));
            FondBlock.Text = $"{_session.FondOuverture:N2} MAD";
            EncaissementsBlock.Text = $"{encaissements:N2} MAD";
            TheoriqueBlock.Text = $"{theorique:N2} MAD";
            FondReelBox.Text = Montants.FormatSaisie(theorique);
        }

        private void Ouvrir_Click(object sender, RoutedEventArgs e)
        {
            decimal fond = Montants.Parse(FondOuvertureBox.Text);
            // The null-forgiving operator assumes a logged-in user; Session.Utilisateur being null
            // here would throw.
            var (ok, erreur) = Repository.OuvrirCaisse(Session.Utilisateur!.Id, fond);
            if (!ok)
            {
                MessageBox.Show(erreur ?? Langue.T("M_OuvertureImpossible"), Langue.T("M_TitreCaisse"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // Refreshes on failure too, so the panels match whatever state the repository now
                // holds.
                Rafraichir();
                return;
            }
            Rafraichir();
            MessageBox.Show(Langue.T("M_CaisseOuverteAvec", fond.ToString("N2")), Langue.T("M_TitreCaisse"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Fermer_Click(object sender, RoutedEventArgs e)
        {
            // With no cached session there is nothing to close, so the view only reloads its
            // state.
            if (_session == null)
            { Rafraichir(); return; }
            // Blank input is refused here rather than passed on to Montants.Parse.
            if (!Montants.EstRenseigne(FondReelBox.Text))
            {
                MessageBox.Show(Langue.T("M_SaisirMontantCompte"), Langue.T("M_TitreCloture"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            decimal fondReel = Montants.Parse(FondReelBox.Text);
            if (MessageBox.Show(Langue.T("M_ConfirmerCloture", fondReel.ToString("N2")), Langue.T("M_TitreCloture"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var (theorique, ecart) = Repository.FermerCaisse(_session.Id, fondReel);
            // The sign of the difference picks the message: positive is a surplus, zero is no
            // difference, and negative is a shortage shown as an absolute value, e.g. -20 is
            // reported as 20.00 missing.
            string messageEcart = ecart > 0 ? Langue.T("M_Excedent", ecart.ToString("N2"))
                               : ecart == 0 ? Langue.T("M_AucunEcart")
                               : Langue.T("M_Manquant", Math.Abs(ecart).ToString("N2"));
            MessageBox.Show(Langue.T("M_CaisseCloturee", theorique.ToString("N2"), fondReel.ToString("N2"), messageEcart),
                Langue.T("M_TitreCloture"), MessageBoxButton.OK, MessageBoxImage.Information);
            // Reloading after closing switches back to the opening panel once the repository no
            // longer reports an active session.
            Rafraichir();
        }
    }
}
