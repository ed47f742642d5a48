using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;

namespace SyvaLor.Views
{
    /// <summary>
    /// Gestion des règlements d'une vente depuis la fiche Clients : encaisser un acompte ou le solde,
    /// corriger ou supprimer une erreur de saisie. Les mutations passent par
    /// <see cref="Repository.EnregistrerReglement"/> / <see cref="Repository.SupprimerReglement"/>.
    /// </summary>
    public partial class ReglementWindow : Window
    {
        /// <summary>
        /// Only the id and total are kept from the sale. The amount paid is always reread from the
        /// database in Rafraichir.
        /// </summary>
        private readonly int _venteId;
        private decimal _totalTtc, _paye;

        /// <summary><c>true</c> si au moins un règlement a été ajouté ou supprimé.</summary>
        public bool Modifie { get; private set; }

        // Les modes de paiement proposés à la saisie.
        private static readonly Libelles.Option[] ModesDisponibles = ModesPaiement.Codes
            .Select(code => new Libelles.Option(code, ModesPaiement.CleDe(code))).ToArray();

        /// <summary>
        /// The first mode is selected by default, so ModesPaiement.Codes must not be empty.
        /// </summary>
        public ReglementWindow(Vente vente)
        {
            InitializeComponent();
            _venteId = vente.Id;
            _totalTtc = vente.TotalTtc;
            TitreBlock.Text = Langue.T("M_ReglementDe", Libelles.De(vente.Type), vente.Numero);
            SousTitreBlock.Text = vente.ClientNom ?? Langue.T("M_ClientDePassage");
            Title = TitreBlock.Text;
            ModeCombo.ItemsSource = ModesDisponibles;
            ModeCombo.SelectedItem = ModesDisponibles[0];
            DatePaiementPicker.SelectedDate = DateTime.Today;
            Rafraichir();
            PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        }

        /// <summary>
        /// Rounded to 2 decimals so that sums of amounts with more decimals still compare cleanly
        /// with zero and with the amount entered. For example, a total of 250.00 with 100.00 paid
        /// leaves 150.00.
        /// </summary>
        private decimal Reste => Math.Round(_totalTtc - _paye, 2);

        /// <summary>Recharge l'historique depuis la base et met à jour les montants et la saisie.</summary>
        private void Rafraichir()
        {
            // The totals are recomputed from the full list on every call and never adjusted step
            // by step, so the display matches the database after any add or delete.
            List<Paiement> reglements = Repository.ListReglements(_venteId);
            _paye = reglements.Sum(p => p.Montant);
            HistoriqueGrid.ItemsSource = reglements.Select(p => new LigneReglement { Paiement = p }).ToList();
            HistoriqueVideBlock.Visibility = reglements.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The grid items are replaced, so any earlier selection is gone. Delete stays disabled
            // until a row is picked again.
            SupprimerBtn.IsEnabled = false;

            TotalBlock.Text = $"{_totalTtc:N2}";
            PayeBlock.Text = $"{_paye:N2}";
            ResteBlock.Text = $"{Reste:N2}";

            // La saisie n'est proposée que s'il reste quelque chose à régler (vente soldée → panneau masqué).
            SaisiePanel.Visibility = Reste > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Entry is hidden once Reste reaches 0 or below. That also hides the Solder and
            // Enregistrer buttons.
            if (Reste > 0)
            {
                // On pré-remplit le champ avec le reste dû, l'utilisateur corrige s'il encaisse moins.
                MontantBox.Text = Montants.FormatSaisie(Reste);
            }
            AfficherInfoCaisse();
        }

        /// <summary>Indique si le règlement sera reporté dans la session de caisse ouverte (mode "espèces" uniquement).</summary>
        private void AfficherInfoCaisse()
        {
            // Compares the mode code, not its label, so the check holds whatever language is
            // shown.
            bool especes = (ModeCombo.SelectedItem as Libelles.Option)?.Code == "espèces";
            // The open session is looked up on every call, so a session opened or closed elsewhere
            // is seen the next time the mode changes.
            bool sessionActive = Repository.GetSessionActive() is not null;
            InfoCaisseBlock.Visibility = especes && sessionActive ? Visibility.Visible : Visibility.Collapsed;
            InfoCaisseBlock.Text = Langue.T("M_ReglementVersCaisse");
        }

        private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while PanelPiece is not yet assigned, so no named element is touched before
            // it exists.
            if (PanelPiece is null) return;
            string code = (ModeCombo.SelectedItem as Libelles.Option)?.Code ?? "espèces";
            // Only cheque and bill payments show the document number, bank and due date.
            bool detail = code is "chèque" or "effet";
            PanelPiece.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
            PanelBanque.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
            PanelEcheance.Visibility = detail ? Visibility.Visible : Visibility.Collapsed;
            AfficherInfoCaisse();
        }

        private void Historique_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SupprimerBtn.IsEnabled = HistoriqueGrid.SelectedItem is LigneReglement;
        }

        /// <summary>Pré-remplit le champ avec le reste dû (saisie d'un seul montant, total ou partiel).</summary>
        private void Solder_Click(object sender, RoutedEventArgs e)
        {
            MontantBox.Text = Montants.FormatSaisie(Reste);
        }

        /// <summary>Valide la saisie, contrôle les montants, enregistre le règlement puis recharge.</summary>
        private void Enregistrer_Click(object sender, RoutedEventArgs e)
        {
            // Zero, negative and unparsable input all end at the check below, as long as Parse
            // returns 0 or less for them.
            decimal montant = Montants.Parse(MontantBox.Text);
            if (montant <= 0)
            {
                AfficherErreur(Langue.T("M_MontantPositif"));
                return;
            }
            // Rejects overpayment. The limit is the rounded Reste, so a payment can never push the
            // amount paid past the total.
            if (montant > Reste)
            {
                AfficherErreur(Langue.T("M_MontantSuperieurReste", Reste.ToString("N2")));
                return;
            }

            // The document fields are kept only while the chosen mode shows them.
            bool detail = PanelPiece.Visibility == Visibility.Visible;
            try
            {
                Repository.EnregistrerReglement(_venteId, new Paiement
                {
                    Mode = (ModeCombo.SelectedItem as Libelles.Option)?.Code ?? "espèces",
                    Montant = montant,
                    DatePaiement = DatePaiementPicker.SelectedDate?.ToString("yyyy-MM-dd") ?? DateTime.Today.ToString("yyyy-MM-dd"),
                    NumeroPiece = detail ? Vide(PieceBox.Text) : null,
                    Banque = detail ? Vide(BanqueBox.Text) : null,
                    DateEcheance = detail ? EcheancePicker.SelectedDate?.ToString("yyyy-MM-dd") : null
                });
            }
            catch (Exception ex)
            {
                AfficherErreur(ex.Message);
                return;
            }

            // Tells the caller to refresh its own view after the dialog closes.
            Modifie = true;
            ErreurBlock.Visibility = Visibility.Collapsed;
            // Only the document fields are cleared. The mode stays, and Rafraichir refills the
            // amount with the new Reste.
            PieceBox.Clear();
            BanqueBox.Clear();
            EcheancePicker.SelectedDate = null;
            Rafraichir();
        }

        /// <summary>Confirme puis supprime le règlement sélectionné.</summary>
        private void Supprimer_Click(object sender, RoutedEventArgs e)
        {
            if (HistoriqueGrid.SelectedItem is not LigneReglement ligne) return;

            if (MessageBox.Show(this, Langue.T("M_ConfirmerSuppressionReglement", ligne.MontantAffiche, ligne.DateAffichee),
                    Langue.T("M_TitreReglement"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            try
            {
                // The amount paid and Reste are never changed here. Rafraichir recomputes them
                // from the database.
                Repository.SupprimerReglement(ligne.Paiement.Id);
            }
            catch (Exception ex)
            {
                AfficherErreur(ex.Message);
                return;
            }

            Modifie = true;
            Rafraichir();
        }

        private void AfficherErreur(string message)
        {
            ErreurBlock.Text = message;
            ErreurBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Turns blank or whitespace-only input into null, so no empty document number or bank is
        /// stored.
        /// </summary>
        private static string? Vide(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

        private void Fermer_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>Ligne d'affichage de l'historique : formate le montant, le mode et la pièce.</summary>
        public sealed class LigneReglement
        {
            public required Paiement Paiement { get; init; }
            public string ModeLibelle => ModesPaiement.Libelle(Paiement.Mode);
            public string? UtilisateurNom => Paiement.UtilisateurNom;
            public string MontantAffiche => $"{Paiement.Montant:N2} MAD";
            /// <summary>
            /// Joins only the non-blank parts. For example, "123 · Bank" or just "123". It is empty
            /// when neither part is set.
            /// </summary>
            public string Piece => string.Join(" · ",
                new[] { Paiement.NumeroPiece, Paiement.Banque }.Where(s => !string.IsNullOrWhiteSpace(s)));
            /// <summary>
            /// Reads the stored text with the invariant culture. If the text cannot be parsed, it
            /// is shown as stored.
            /// </summary>
            public string DateAffichee => DateTime.TryParse(Paiement.DatePaiement, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime d) ? d.ToString("dd/MM/yyyy") : Paiement.DatePaiement;
        }
    }
}
