using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SyvaLor.Models;
using SyvaLor.Services;
using static SyvaLor.Services.TicketEscPos;

namespace SyvaLor.Views;

public partial class EncaissementWindow : Window
{
    /// <summary>
    /// Codes + libellés proposés à l'encaissement.
    /// </summary>
    private static readonly Services.Libelles.Option[] ModesDisponibles =
        ModesPaiement.Codes.Select(c => new Services.Libelles.Option(c, ModesPaiement.CleDe(c))).ToArray();

    private readonly decimal _total;
    private readonly Vente _ticket;
    private readonly Reglages _reglages;
    private bool _initialise;

    /// <summary>Paiement saisi ; renseigné uniquement lorsque la boîte se ferme sur « Valider ».</summary>
    public Paiement? Paiement { get; private set; }

    /// <summary>Monnaie rendue, en dirhams (0 pour tout mode autre qu'espèces).</summary>
    public decimal Rendu { get; private set; }

    public enum FormatSortie { Aucun, Ticket, A4 }

    /// <summary>Format chosen by the user in the dialog.</summary>
    public FormatSortie Format { get; private set; } = FormatSortie.Ticket;

    public EncaissementWindow(Vente ticket)
    {
        InitializeComponent();
        _ticket = ticket;
        _total = ticket.TotalTtc;
        _reglages = Reglages.Charger();

        TotalBlock.Text = _total.ToString("N2", CultureInfo.InvariantCulture);

        ModeCombo.ItemsSource = ModesDisponibles;
        ModeCombo.SelectedItem = ModesDisponibles[0];   // Espèces
        RecuBox.Text = FormatSaisie(_total);

        PreparerImpression();

        // The flag is set only after the combo, the received amount and the print format are
        // filled, because the selection-change and text-change handlers fire during that setup and
        // must do nothing until then.
        _initialise = true;
        Recalculer();

        Loaded += (_, _) => { RecuBox.Focus(); RecuBox.SelectAll(); };

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter validates from any field; Valider_Click itself refuses while the cash
                // amount is insufficient.
                Valider_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                DialogResult = false;
                Close();
            }
        };
    }

    // Le code est ce qui est enregistré et interrogé ; seul le libellé est traduit.
    private string ModeSelectionne => (ModeCombo.SelectedItem as Services.Libelles.Option)?.Code ?? "espèces";

    // Configured: show the printer and print a ticket by default when automatic printing is on.
    // Unconfigured: the ticket button stays disabled and the text block says so.
    private void PreparerImpression()
    {
        if (_reglages.Configuree)
        {
            ImprimanteBlock.Text = _reglages.Imprimante;
            // Without automatic printing the default is no output, even when a printer is
            // configured.
            Format = _reglages.ImpressionAutomatique ? FormatSortie.Ticket : FormatSortie.Aucun;
        }
        else
        {
            FormatTicketBtn.IsEnabled = false;
            ImprimanteBlock.Text = Langue.T("M_AucuneImprimanteConfiguree");
            Format = FormatSortie.Aucun;
        }
        AppliquerFormat();
    }

    private void Format_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        Format = tag switch
        {
            "ticket" => FormatSortie.Ticket,
            "a4"     => FormatSortie.A4,
            _        => FormatSortie.Aucun,
        };
        AppliquerFormat();
    }

    /// <summary>Marque le format sélectionné et rafraîchit l'aperçu — le format ne se devine pas.</summary>
    private void AppliquerFormat()
    {
        Style primaire = (Style)Application.Current.Resources["BtnPrimary"];
        Style secondaire = (Style)Application.Current.Resources["BtnSecondary"];
        FormatAucunBtn.Style  = Format == FormatSortie.Aucun  ? primaire : secondaire;
        FormatTicketBtn.Style = Format == FormatSortie.Ticket ? primaire : secondaire;
        FormatA4Btn.Style     = Format == FormatSortie.A4     ? primaire : secondaire;
        RafraichirApercu();
    }

    private void RafraichirApercu()
    {
        // "Aucun" still shows the ticket preview; only A4 replaces it with a message.
        bool ticket = Format != FormatSortie.A4;   // pas d'aperçu texte pour l'A4
        ApercuScroll.Visibility = ticket ? Visibility.Visible : Visibility.Collapsed;
        ApercuIndisponibleBlock.Visibility = ticket ? Visibility.Collapsed : Visibility.Visible;
        if (!ticket)
        {
            ApercuIndisponibleBlock.Text = Langue.T("M_ApercuA4");
            return;
        }

        // The preview records the sale total as the amount paid, not the cash received; the cash
        // received only appears through the change.
        bool piece = PanelPiece.Visibility == Visibility.Visible;
        var paiement = new Paiement { Mode = ModeSelectionne, Montant = _total, NumeroPiece = piece ? Vide(PieceBox.Text) : null };
        // Negative change is clamped to 0 so the preview never prints a negative amount while the
        // cashier is still typing.
        ApercuBlock.Text = TicketEscPos.Apercu(_ticket, paiement, Math.Max(0, Rendu), _reglages);
    }

    private static string? Vide(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Saisie vers montant : les espaces sont ignorés, le dernier séparateur (virgule ou point)
    /// est le séparateur décimal et les autres sont des séparateurs de milliers ignorés.
    /// Une saisie illisible vaut 0.
    /// </summary>
    private static decimal ParseDecimal(string s) => Montants.Parse(s);

    /// <summary>Format canonique des montants saisis — 0.00, le séparateur français n'y entre pas.</summary>
    private static string FormatSaisie(decimal v) => Montants.FormatSaisie(v);

    private void ModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_initialise) return;

        bool especes = ModeSelectionne == "espèces";
        bool piece = ModeSelectionne is "chèque" or "effet";
        PanelEspeces.Visibility = especes ? Visibility.Visible : Visibility.Collapsed;
        PanelPiece.Visibility = piece ? Visibility.Visible : Visibility.Collapsed;
        Recalculer();
    }

    private void RecuBox_TextChanged(object sender, TextChangedEventArgs e) => Recalculer();

    // Billets qui s'additionnent: en espèces les clients tendent plusieurs billets — le
    // caissier ne devrait pas avoir à les additionner mentalement. Le premier billet d'un
    // encaissement remplace le montant saisi ; les suivants s'y ajoutent.

    /// <summary>True après le premier billet tendu — les suivants s'y additionnent au lieu de le remplacer.</summary>
    private bool _cumulBillets;

    private void Billet_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string tag }) return;
        decimal courant = ParseDecimal(RecuBox.Text);
        // The first banknote replaces the typed amount and later ones add to it: with a total of
        // 85, tapping 100 then 50 gives 150 and a change of 65.
        decimal nouveau = _cumulBillets ? courant + ParseDecimal(tag) : ParseDecimal(tag);
        _cumulBillets = true;
        RecuBox.Text = FormatSaisie(nouveau);
    }

    private void Appoint_Click(object sender, RoutedEventArgs e)
    {
        // Pressing "Appoint" resets the accumulation, so the next banknote starts a fresh sum
        // instead of adding to the exact total.
        _cumulBillets = false;
        RecuBox.Text = FormatSaisie(_total);
    }

    private void Recalculer()
    {
        if (!_initialise) return;

        // Hors espèces, aucun rendu ne s'exprime: rien n'est vert, rien n'est bloqué.
        if (ModeSelectionne != "espèces")
        {
            // Non-cash modes always record 0 change and never block validation.
            Rendu = 0;
            ErreurBlock.Visibility = Visibility.Collapsed;
            ValiderBtn.IsEnabled = true;
            RafraichirApercu();
            return;
        }

        decimal recu = ParseDecimal(RecuBox.Text);
        // Rounding to cents keeps a cent-level difference from blocking validation; a negative
        // value means cash is still short.
        Rendu = Math.Round(recu - _total, 2);

        bool suffisant = Rendu >= 0;
        RenduBlock.Text = $"{(suffisant ? Rendu : 0m):N2} MAD";
        RenduBlock.Foreground = (System.Windows.Media.Brush)Application.Current.Resources[
            suffisant ? "BrushSuccess" : "BrushDanger"];

        if (suffisant)
        {
            ErreurBlock.Visibility = Visibility.Collapsed;
        }
        else
        {
            ErreurBlock.Text = Langue.T("M_MontantInsuffisant", Math.Abs(Rendu).ToString("N2"));
            ErreurBlock.Visibility = Visibility.Visible;
        }
        // In cash mode, validation stays disabled while the amount received is below the total,
        // and Valider_Click checks this flag, so the Enter key cannot get round it.
        ValiderBtn.IsEnabled = suffisant;
        RafraichirApercu();
    }

    private void Valider_Click(object sender, RoutedEventArgs e)
    {
        // Enter goes through this handler too, so the check is repeated here rather than relying
        // on the button's disabled state.
        if (!ValiderBtn.IsEnabled) return;

        // The document fields are kept only while the chosen mode shows them.
        bool piece = PanelPiece.Visibility == Visibility.Visible;
        Paiement = new Paiement
        {
            Mode = ModeSelectionne,
            Montant = _total,
            NumeroPiece = piece ? Vide(PieceBox.Text) : null,
            Banque = piece ? Vide(BanqueBox.Text) : null,
            DateEcheance = piece ? EcheancePicker.SelectedDate?.ToString("yyyy-MM-dd") : null,
        };
        DialogResult = true;
        Close();
    }

    private void Annuler_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
