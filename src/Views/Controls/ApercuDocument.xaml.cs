/*
 * Fills a paper-style preview of a commercial document from a DocumentPdfData. The constructor
 * starts in the empty state through Vider, and Afficher switches to the paper. Afficher hides the
 * placeholder, then fills each area from top to bottom: the stored company, the document title,
 * number and dates, the third party, the item lines and the totals. Item lines become LigneApercu
 * rows whose fields are already formatted strings. Vider and Afficher toggle the same two elements
 * in opposite ways, so either can be called again to switch between the empty and filled states.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SyvaLor.Data;
using SyvaLor.Models;
using SyvaLor.Services;
using static SyvaLor.Services.PdfGenerator;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Aperçu fidèle du document commercial (devis · bon · facture · avoir) en WPF,
/// bâti sur la <see cref="DocumentPdfData"/>.
/// </summary>
public partial class ApercuDocument : UserControl
{
    public ApercuDocument()
    {
        InitializeComponent();
        // Starts empty so the paper stays hidden until Afficher receives data.
        Vider();
    }

    public void Vider()
    {
        Papier.Visibility = Visibility.Collapsed;
        VideBlock.Visibility = Visibility.Visible;
        VideBlock.Text = Langue.T("M_SelectionnezUnDocument");
    }

    public void Afficher(DocumentPdfData data)
    {
        VideBlock.Visibility = Visibility.Collapsed;
        Papier.Visibility = Visibility.Visible;

        // With no stored company a blank Societe is used, so the fields below are read from an
        // object instead of failing on null, and the name then shows "—".
        var s = Repository.GetSociete() ?? new Societe();
        LogoImage.Source = ImagesProduits.Charger(s.LogoPath, 256);
        SocieteNomBlock.Text = string.IsNullOrWhiteSpace(s.Nom) ? "—" : s.Nom;
        // LignesSociete skips empty groups, so a company with only a city gives a single line.
        SocieteLignesBlock.Text = string.Join("\n", LignesSociete(s));

        // En-tête de document : titre · N° · dates.
        TitreBlock.Text = data.TitreDocument;
        NumeroBlock.Text = "N° " + data.Numero;
        // With no due date only the document date shows; otherwise a second line adds the due-date
        // label and its date.
        DatesBlock.Text = string.IsNullOrWhiteSpace(data.DateEcheance)
            ? FormatDate(data.DateDocument)
            : $"{FormatDate(data.DateDocument)}\n{Langue.T("M_EcheanceLe")} {FormatDate(data.DateEcheance)}";

        // Client · fournisseur.
        TiersLabelBlock.Text = data.TiersLabel;
        TiersNomBlock.Text = data.TiersNom ?? "—";
        // The ICE entry becomes null when blank, and the filter drops it together with a blank
        // address, so no empty lines are joined in.
        TiersDetailBlock.Text = string.Join("\n", new[]
        {
            string.IsNullOrWhiteSpace(data.TiersIce) ? null : "ICE : " + data.TiersIce,
            data.TiersAdresse,
        }.Where(x => !string.IsNullOrWhiteSpace(x)));

        // Lignes.
        LignesListe.ItemsSource = data.Lignes.Select(l => new LigneApercu
        {
            Description = l.Description,
            Reference = l.ProduitReference ?? "",
            Quantite = N(l.Quantite),
            PrixHt = N(l.PrixHt),
            Tva = $"{l.TauxTva:N0}%",
            TotalTtc = N(l.TotalTtc),
        }).ToList();

        // Totaux.
        TvaListe.ItemsSource = data.RecapTva()
            .Select(t => Langue.T("M_RecapTva", t.taux.ToString("N0", CultureInfo.InvariantCulture), N(t.htBase), N(t.tvaBase)))
            .ToList();
        // Amounts use N, so 12500.5 shows as "12,500.50 MAD".
        TotalHtBlock.Text = N(data.TotalHt) + " MAD";
        TotalTvaBlock.Text = N(data.TotalTva) + " MAD";
        // The discount row appears only for a positive RemiseGlobale.
        RemisePanel.Visibility = data.RemiseGlobale > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even when the row is hidden; 10.5 gives "-10.5 %" and 10 gives "-10 %".
        RemiseBlock.Text = "-" + data.RemiseGlobale.ToString("0.##", CultureInfo.InvariantCulture) + " %";
        TotalTtcBlock.Text = N(data.TotalTtc) + " MAD";

        // The amount in words is built from TotalTtc, which already includes the discount and VAT
        // as computed in the data.
        LettresBlock.Text = Langue.T("M_ArreteALaSomme",
            data.DesignationArrete, MontantEnLettres.Convertir(data.TotalTtc));

        NotesBlock.Text = data.Notes ?? "";
        // Blank or whitespace-only notes hide the block entirely.
        NotesBlock.Visibility = string.IsNullOrWhiteSpace(data.Notes)
            ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Yields at most three lines: identifiers joined by three spaces, address and city joined by a
    /// comma, then phone and email. A group with no non-blank value yields no line.
    /// </summary>
    private static IEnumerable<string> LignesSociete(Societe s)
    {
        var ids = new[] { string.IsNullOrWhiteSpace(s.Ice) ? null : "ICE : " + s.Ice,
                          string.IsNullOrWhiteSpace(s.IfFiscal) ? null : "IF : " + s.IfFiscal,
                          string.IsNullOrWhiteSpace(s.Rc) ? null : "RC : " + s.Rc }
            .Where(x => x != null).ToArray();
        if (ids.Any()) yield return string.Join("   ", ids);

        var adresse = new[] { s.Adresse, s.Ville }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (adresse.Any()) yield return string.Join(", ", adresse);

        var contact = new[] { string.IsNullOrWhiteSpace(s.Telephone) ? null : "Tél : " + s.Telephone,
                              s.Email }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (contact.Any()) yield return string.Join("   ", contact);
    }

    /// <summary>
    /// Invariant "N2" gives comma thousands and a dot decimal: 1234.5 becomes "1,234.50".
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Text that parses becomes day/month/year; text that does not parse is returned unchanged, and
    /// null gives an empty string.
    /// </summary>
    private static string FormatDate(string? iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd/MM/yyyy") : iso ?? "";

    /// <summary>Ligne prête à afficher dans le papier.</summary>
    public sealed class LigneApercu
    {
        public required string Description { get; init; }
        public required string Reference { get; init; }
        public required string Quantite { get; init; }
        public required string PrixHt { get; init; }
        public required string Tva { get; init; }
        public required string TotalTtc { get; init; }

        /// <summary>
        /// Afficher maps a null product reference to "", so lines without a reference hide that
        /// part.
        /// </summary>
        public Visibility ReferenceVisible => Reference.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
