/*
 * Turns a sale or purchase into a DocumentPdfData, then lays it out as an A4 PDF with PdfSharp and
 * saves it to the given path. The Preparer methods look up the client or supplier through
 * Repository and pick the title and closing wording from the document type. GenererPdf draws from
 * top to bottom with one running y coordinate that its local helper functions share. It starts a
 * new page when a row or the totals block would pass the bottom of the body area, and it keeps
 * every page's graphics so the footers can show the final page count.
 */
using System.IO;
using SyvaLor.Data;
using SyvaLor.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;

namespace SyvaLor.Services;

/// <summary>
/// Génération des PDFs de documents (ventes <c>devis / facture / bl</c>, achats <c>bc / br /
/// facture_achat</c>).
/// </summary>
public static class PdfGenerator
{
    /// <summary>
    /// Makes sure GlobalFontSettings.FontResolver is assigned only during the first generation in
    /// the process.
    /// </summary>
    private static bool _fontResolverInitialise;

    /// <summary>
    /// Builds the data first with PreparerVente, then renders it and writes it to cheminFichier.
    /// </summary>
    public static void GenererDocumentVente(Vente vente, string cheminFichier)
        => GenererPdf(PreparerVente(vente), cheminFichier);

    public static DocumentPdfData PreparerVente(Vente vente)
    {
        // The client is null when the sale has no ClientId or the repository finds no client. Null
        // shows as "Client de passage" and leaves the ICE and address empty.
        var client = vente.ClientId is {} cid ? Repository.GetClient(cid) : null;
        // Joins only the non-blank parts: Adresse "12 rue X" with a blank Ville gives "12 rue X".
        // Two blank parts give an empty string, which the renderer skips.
        var adresse = client == null ? null : string.Join(", ", new[] { client.Adresse, client.Ville }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Every type other than devis and bl, including facture, avoir and ticket, takes the
        // default "la présente facture" wording.
        var designation = vente.Type switch { "devis" => "le présent devis", "bl" => "le présent bon de livraison", _ => "la présente facture" };
        return new DocumentPdfData
        {
            TitreDocument = LibelleTypeVente(vente.Type).ToUpperInvariant(),
            Numero = vente.Numero, DateDocument = vente.DateDocument, DateEcheance = vente.DateEcheance,
            TiersLabel = "CLIENT", TiersNom = client?.Nom ?? "Client de passage", TiersIce = client?.Ice, TiersAdresse = adresse,
            Lignes = vente.Lignes, AfficherRemise = true,
            TotalHt = vente.TotalHt, TotalTva = vente.TotalTva, TotalTtc = vente.TotalTtc, RemiseGlobale = vente.RemiseGlobale,
            DesignationArrete = designation, Notes = vente.Notes
        };
    }

    public static void GenererDocumentAchat(Achat achat, string cheminFichier)
        => GenererPdf(PreparerAchat(achat), cheminFichier);

    public static DocumentPdfData PreparerAchat(Achat achat)
    {
        // With no supplier, the name shows as "—" rather than a walk-in label.
        var fournisseur = achat.FournisseurId is {} fid ? Repository.GetFournisseur(fid) : null;
        var adresse = fournisseur == null ? null : string.Join(", ", new[] { fournisseur.Adresse, fournisseur.Ville }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Every type other than bc and br, facture_achat included, falls to the default
        // purchase-invoice wording.
        var designation = achat.Type switch { "bc" => "le présent bon de commande", "br" => "le présent bon de réception", _ => "la présente facture d'achat" };
        return new DocumentPdfData
        {
            TitreDocument = LibelleTypeAchat(achat.Type).ToUpperInvariant(),
            Numero = achat.Numero, DateDocument = achat.DateDocument, DateEcheance = achat.DateEcheance,
            TiersLabel = "FOURNISSEUR", TiersNom = fournisseur?.Nom ?? "—", TiersIce = fournisseur?.Ice, TiersAdresse = adresse,
            Lignes = achat.Lignes, AfficherRemise = false,
            TotalHt = achat.TotalHt, TotalTva = achat.TotalTva, TotalTtc = achat.TotalTtc, RemiseGlobale = 0,
            DesignationArrete = designation, Notes = achat.Notes
        };
    }

    private static void GenererPdf(DocumentPdfData data, string cheminFichier)
    {
        // Assigns the font resolver before any XFont is created below.
        if (!_fontResolverInitialise)
        {
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
            _fontResolverInitialise = true;
        }

        // With no stored company, an empty Societe is used, and its blank name is drawn as "—".
        var societe = Repository.GetSociete() ?? new Societe();

        var document = new PdfSharp.Pdf.PdfDocument();
        // The finally block disposes the document even when drawing or saving throws.
        try
        {
            var fontTitre = new XFont("Arial", 15, XFontStyleEx.Bold);
            var fontSousTitre = new XFont("Arial", 10, XFontStyleEx.Bold);
            var fontTexte = new XFont("Arial", 9, XFontStyleEx.Regular);
            var fontPetit = new XFont("Arial", 8, XFontStyleEx.Regular);
            var fontEntete = new XFont("Arial", 8, XFontStyleEx.Bold);
            var noir = XBrushes.Black;
            var gris = XBrushes.Gray;
            var penGris = new XPen(XColors.Gray, 0.5);

            // Holds every page's XGraphics until the end, so each footer can be drawn once the
            // page count is known.
            var pages = new List<XGraphics>();
            PdfSharp.Pdf.PdfPage page = null!;
            XGraphics gfx = null!;
            double largeurUtile = 0, basDeZone = 0, y = 0;
            double xLabel = 0;

            // Adds an A4 page and resets the shared layout state. At a page width of 595 points,
            // largeurUtile is 515. basDeZone stops the body 62 points above the bottom margin,
            // which leaves room for the footer drawn 50 points above that margin.
            void NouvellePage()
            {
                page = document.AddPage();
                page.Size = PdfSharp.PageSize.A4;
                gfx = XGraphics.FromPdfPage(page);
                pages.Add(gfx);
                largeurUtile = page.Width.Point - 2 * Marge;
                basDeZone = page.Height.Point - Marge - 22 - 40;
                y = Marge;
            }

            // Identité du document avec son logo : vendeur à gauche, référence du document à droite.
            NouvellePage();
            // yDoc tracks the left (company) column and y tracks the right (document reference)
            // column, so the two columns grow independently.
            double yDoc = y, xTexte = Marge;
            using var logoPdf = ChargerLogoPdf(societe.LogoPath);
            if (logoPdf != null)
            {
                // Fits the logo inside a 54×54 box and keeps its aspect ratio. For example,
                // 200×100 pixels gives a scale of 0.27 and draws at 54×27.
                double scale = Math.Min(54.0 / logoPdf.PixelWidth, 54.0 / logoPdf.PixelHeight);
                gfx.DrawImage(logoPdf, Marge, y, logoPdf.PixelWidth * scale, logoPdf.PixelHeight * scale);
                // Shifts the company text right by the logo box plus a 10-point gap.
                xTexte = Marge + 64;
            }
            gfx.DrawString(string.IsNullOrWhiteSpace(societe.Nom) ? "—" : societe.Nom, fontSousTitre, noir, new XPoint(xTexte, yDoc));
            yDoc += 14;
            foreach (var ligne in LignesSociete(societe))
            {
                gfx.DrawString(ligne, fontPetit, gris, new XPoint(xTexte, yDoc));
                yDoc += 11;
            }

            // The reference column takes the right 48% of the usable width, and its text is
            // right-aligned to the margin.
            var largeurDroite = largeurUtile * 0.48;
            double xDroite = Marge + largeurUtile - largeurDroite;
            gfx.DrawString(data.TitreDocument, fontTitre, noir, new XRect(xDroite, y, largeurDroite, 20), XStringFormats.TopRight);
            y += 20;
            gfx.DrawString("N° " + data.Numero, fontSousTitre, noir, new XRect(xDroite, y, largeurDroite, 16), XStringFormats.TopRight);
            y += 20;
            gfx.DrawString("Date : " + FormatDate(data.DateDocument), fontTexte, noir, new XRect(xDroite, y, largeurDroite, 14), XStringFormats.TopRight);
            y += 14;
            if (!string.IsNullOrWhiteSpace(data.DateEcheance))
            {
                gfx.DrawString("Échéance : " + FormatDate(data.DateEcheance), fontTexte, noir, new XRect(xDroite, y, largeurDroite, 14), XStringFormats.TopRight);
                y += 14;
            }

            // Starts the party box 16 points below whichever column ended lower.
            y = Math.Max(yDoc, y) + 16;
            // The party box is 58 points high. It holds the label, the name and up to two optional
            // lines, 12 points apart.
            gfx.DrawRectangle(penGris, Marge, y, largeurUtile, 58);
            gfx.DrawString(data.TiersLabel, fontEntete, gris, new XPoint(Marge + 8, y + 13));
            double yTiers = y + 26;
            gfx.DrawString(data.TiersNom ?? "—", fontTexte, noir, new XPoint(Marge + 8, yTiers));
            yTiers += 12;
            if (!string.IsNullOrWhiteSpace(data.TiersIce))
            {
                gfx.DrawString("ICE : " + data.TiersIce, fontTexte, noir, new XPoint(Marge + 8, yTiers));
                yTiers += 12;
            }
            if (!string.IsNullOrWhiteSpace(data.TiersAdresse))
                gfx.DrawString(data.TiersAdresse, fontTexte, noir, new XPoint(Marge + 8, yTiers));
            // 58 points of box plus a 16-point gap before the table.
            y += 74;

            // Headers and weights are appended in step, and the row values below follow the same
            // order. With the discount column the weights sum to 1.00; without it they sum to
            // 0.92, so a purchase table stops short of the right margin.
            var entetes = new List<string> { "Réf", "Désignation", "Qté", "P.U. HT" };
            var poids = new List<double> { 0.10, 0.32, 0.08, 0.12 };
            if (data.AfficherRemise) { entetes.Add("Rem. %"); poids.Add(0.08); }
            entetes.Add("Total HT"); poids.Add(0.12);
            entetes.Add("TVA %"); poids.Add(0.08);
            entetes.Add("Total TTC"); poids.Add(0.10);

            // colX holds one more entry than there are columns: column i spans colX[i] to
            // colX[i+1], with a 3-point inset on each side of its text.
            var colX = new double[entetes.Count + 1];
            colX[0] = Marge;
            for (int i = 0; i < poids.Count; i++) colX[i + 1] = colX[i] + largeurUtile * poids[i];

            // Draws the shaded 16-point header row at the current y. It is called on the first
            // page and again after every page break in the row loop.
            void DessinerEnteteTableau()
            {
                gfx.DrawRectangle(XBrushes.WhiteSmoke, Marge, y, largeurUtile, 16);
                for (int i = 0; i < entetes.Count; i++)
                {
                    // Only the designation column is left-aligned; every other cell is centred.
                    var format = i == 1 ? XStringFormats.CenterLeft : XStringFormats.Center;
                    gfx.DrawString(entetes[i], fontEntete, noir,
                        new XRect(colX[i] + 3, y, colX[i + 1] - colX[i] - 6, 16), format);
                }
                y += 16;
            }

            // Draws a total in the right-hand 200 points: a 140-point label box and a 60-point
            // right-aligned value box. xLabel must be set before the first call.
            void DessinerTotal(string libelle, string valeur, bool accent = false)
            {
                var font = accent ? fontSousTitre : fontTexte;
                gfx.DrawString(libelle, font, noir, new XRect(xLabel, y, 140, 14), XStringFormats.CenterLeft);
                gfx.DrawString(valeur, font, noir, new XRect(xLabel + 140, y, 60, 14), XStringFormats.CenterRight);
                y += 16;
            }

            DessinerEnteteTableau();

            foreach (var ligne in data.Lignes)
            {
                // Breaks the page before a row whose 16-point height would cross basDeZone, then
                // repeats the continuation header and the table header.
                if (y + 16 > basDeZone)
                {
                    NouvellePage();
                    EnteteSuite(gfx, data, societe, Marge, largeurUtile, ref y, fontSousTitre, fontPetit, noir, gris, penGris);
                    DessinerEnteteTableau();
                }
                var valeurs = new List<string>
                {
                    ligne.ProduitReference ?? "",
                    ligne.Description,
                    ligne.Quantite.ToString("N2", System.Globalization.CultureInfo.InvariantCulture),
                    ligne.PrixHt.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)
                };
                // The discount value is added only when its header was added, so values and
                // columns stay aligned.
                if (data.AfficherRemise) valeurs.Add(ligne.Remise.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
                valeurs.Add(ligne.TotalHt.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));
                valeurs.Add(ligne.TauxTva.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
                valeurs.Add(ligne.TotalTtc.ToString("N2", System.Globalization.CultureInfo.InvariantCulture));

                for (int i = 0; i < valeurs.Count; i++)
                {
                    var format = i == 1 ? XStringFormats.CenterLeft : XStringFormats.Center;
                    gfx.DrawString(valeurs[i], fontPetit, noir,
                        new XRect(colX[i] + 3, y, colX[i + 1] - colX[i] - 6, 16), format);
                }
                gfx.DrawLine(penGris, Marge, y + 16, Marge + largeurUtile, y + 16);
                y += 16;
            }

            // Récapitulatif TVA + totaux.
            y += 10;
            // Materialised once, both to size the block and to draw it.
            var recap = data.RecapTva().ToList();
            // Estimates the height of the summary block: 12 points per VAT rate, 16 per total line
            // (four with a global discount, otherwise three), 60 for the spacing and the
            // amount-in-words text, and 40 more for notes. Two rates, no discount and no notes
            // need 132 points.
            double besoin = 12 * recap.Count + 16 * (data.RemiseGlobale > 0 ? 4 : 3) + 60 + (string.IsNullOrWhiteSpace(data.Notes) ? 0 : 40);
            // Moves the whole summary to a new page when it would not fit, so it is never split.
            if (y + besoin > basDeZone)
            {
                NouvellePage();
                EnteteSuite(gfx, data, societe, Marge, largeurUtile, ref y, fontSousTitre, fontPetit, noir, gris, penGris);
            }

            foreach (var (taux, htBase, tvaBase) in recap)
            {
                gfx.DrawString($"TVA {taux:N0}% sur {htBase:N2} MAD : {tvaBase:N2} MAD", fontPetit, noir, new XPoint(Marge, y));
                y += 12;
            }

            y += 8;
            // Right-aligns the totals block: its 200-point width ends at the right margin.
            xLabel = Marge + largeurUtile - 200;
            DessinerTotal("Total HT", $"{data.TotalHt:N2} MAD");
            if (data.RemiseGlobale > 0)
                DessinerTotal("Remise globale", $"{data.RemiseGlobale:N2} %");
            DessinerTotal("Total TVA", $"{data.TotalTva:N2} MAD");
            DessinerTotal("Total TTC", $"{data.TotalTtc:N2} MAD", accent: true);

            y += 14;
            // Writes the amount in words, as returned by MontantEnLettres.Convertir for TotalTtc,
            // into a 30-point box beneath the totals.
            gfx.DrawString(
                $"Arrêté {data.DesignationArrete} à la somme de : {MontantEnLettres.Convertir(data.TotalTtc)}.",
                fontTexte, noir,
                new XRect(Marge, y, largeurUtile, 30),
                XStringFormats.TopLeft);
            y += 30;

            if (!string.IsNullOrWhiteSpace(data.Notes))
            {
                gfx.DrawString(data.Notes, fontPetit, gris,
                    new XRect(Marge, y, largeurUtile, 40),
                    XStringFormats.TopLeft);
            }

            // Every page is A4, so the first page's height serves for all footers.
            double hauteurPage = document.Pages[0].Height.Point;
            for (int i = 0; i < pages.Count; i++)
            {
                var g = pages[i];
                // The footer rule sits 50 points above the bottom margin, 12 points below
                // basDeZone.
                double yPied = hauteurPage - Marge - 50;
                g.DrawLine(penGris, Marge, yPied, Marge + largeurUtile, yPied);
                yPied += 10;
                if (!string.IsNullOrWhiteSpace(societe.Rib))
                    g.DrawString("RIB : " + societe.Rib, fontPetit, gris, new XPoint(Marge, yPied));
                g.DrawString("Conditions de règlement : comptant, sauf accord préalable.", fontPetit, gris,
                    new XPoint(Marge, yPied + 12));

                // Only the last page gets the signature label, on the same line as the RIB.
                if (i == pages.Count - 1)
                {
                    g.DrawString("Signature et cachet",
                        fontPetit,
                        gris,
                        new XRect(Marge, yPied, largeurUtile, 12),
                        XStringFormats.TopRight);
                }

                // Page numbers share the line of the payment conditions, right-aligned.
                g.DrawString($"Page {i + 1} sur {pages.Count}",
                    fontPetit,
                    gris,
                    new XRect(Marge, yPied + 12, largeurUtile, 12),
                    XStringFormats.TopRight);
            }

            // Graphics are disposed before Save, after all footer drawing is done.
            foreach (var g in pages) g.Dispose();
            document.Save(cheminFichier);
        }
        finally
        {
            document.Dispose();
        }
    }

    /// <summary>
    /// Draws a compact continuation header at the top of a new page: the company name at the left,
    /// the title and number marked "(suite)" at the right, then a rule. It advances y by 32 points
    /// in total through the ref parameter.
    /// </summary>
    private static void EnteteSuite(XGraphics gfx, DocumentPdfData data, Societe societe, double marge, double largeurUtile, ref double y, XFont fontSousTitre, XFont fontPetit, XBrush noir, XBrush gris, XPen penGris)
    {
        gfx.DrawString(string.IsNullOrWhiteSpace(societe.Nom) ? "—" : societe.Nom, fontSousTitre, noir, new XPoint(marge, y + 10));
        gfx.DrawString(data.TitreDocument + " N° " + data.Numero + " (suite)", fontPetit, gris,
            new XRect(marge, y, largeurUtile, 14), XStringFormats.TopRight);
        y += 20;
        gfx.DrawLine(penGris, marge, y, marge + largeurUtile, y);
        y += 12;
    }

    /// <summary>
    /// Margin in points, used on all four sides.
    /// </summary>
    private const double Marge = 40;

    /// <summary>
    /// Unknown types are returned unchanged, so the title becomes the raw type in upper case.
    /// </summary>
    private static string LibelleTypeVente(string type) => type switch
    {
        "devis" => "Devis",
        "facture" => "Facture",
        "bl" => "Bon de livraison",
        "avoir" => "Avoir",
        "ticket" => "Ticket",
        _ => type
    };

    private static string LibelleTypeAchat(string type) => type switch
    {
        "bc" => "Bon de commande",
        "br" => "Bon de réception",
        "facture_achat" => "Facture d'achat",
        _ => type
    };

    /// <summary>
    /// Returns blank input as it is (null becomes ""). A value that parses with the invariant
    /// culture is reformatted as day/month/year, and any other string is printed unchanged.
    /// </summary>
    private static string FormatDate(string iso)
        => string.IsNullOrWhiteSpace(iso) ? iso ?? "" : (DateTime.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt) ? dt.ToString("dd/MM/yyyy") : iso);

    /// <summary>Le logo de la société en <see cref="XImage"/>, ou <c>null</c> si absent.</summary>
    private static XImage? ChargerLogoPdf(string? nomFichier)
    {
        // Returns null when the name resolves to no path or no existing file. Any load failure
        // also gives null, so the PDF is then produced without a logo.
        var chemin = ImagesProduits.CheminComplet(nomFichier);
        if (chemin == null || !File.Exists(chemin)) return null;
        try { return XImage.FromFile(chemin); } catch { return null; }
    }

    /// <summary>
    /// Yields the company lines in a fixed order: identifiers, legal mentions, address, contacts.
    /// Items within a line are separated by three spaces.
    /// </summary>
    private static IEnumerable<string> LignesSociete(Societe s)
    {
        var identifiants = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.Ice)) identifiants.Add("ICE: " + s.Ice);
        if (!string.IsNullOrWhiteSpace(s.IfFiscal)) identifiants.Add("IF: " + s.IfFiscal);
        if (!string.IsNullOrWhiteSpace(s.Rc)) identifiants.Add("RC: " + s.Rc + (string.IsNullOrWhiteSpace(s.RcVille) ? "" : " " + s.RcVille));
        // The company details give at most four lines, and an empty group adds no line. The
        // identity block moves down 11 points for each line.
        if (identifiants.Count > 0) yield return string.Join("   ", identifiants);

        var mentions = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.Patente)) mentions.Add("Patente: " + s.Patente);
        if (!string.IsNullOrWhiteSpace(s.Cnss)) mentions.Add("CNSS: " + s.Cnss);
        // Capital is shown only when it is set and positive.
        if (s.Capital is {} cap && cap > 0) mentions.Add($"Capital: {cap:N0} MAD");
        if (mentions.Count > 0) yield return string.Join("   ", mentions);

        var adresse = string.Join(", ", new[] { s.Adresse, s.Ville }.Where(x => !string.IsNullOrWhiteSpace(x)));
        if (!string.IsNullOrWhiteSpace(adresse)) yield return adresse;

        var contacts = new List<string>();
        if (!string.IsNullOrWhiteSpace(s.Telephone)) contacts.Add("Tél: " + s.Telephone);
        if (!string.IsNullOrWhiteSpace(s.Email)) contacts.Add(s.Email!);
        if (contacts.Count > 0) yield return string.Join("   ", contacts);
    }

    /// <summary>Les données d'un document à mettre en page : issu d'une vente ou d'un achat.</summary>
    public sealed class DocumentPdfData
    {
        public required string TitreDocument { get; init; }
        public required string Numero { get; init; }
        public required string DateDocument { get; init; }
        public string? DateEcheance { get; init; }
        public required string TiersLabel { get; init; }
        public string? TiersNom { get; init; }
        public string? TiersIce { get; init; }
        public string? TiersAdresse { get; init; }
        public required List<VenteLigne> Lignes { get; init; }
        public bool AfficherRemise { get; init; }
        public decimal TotalHt { get; init; }
        public decimal TotalTva { get; init; }
        public decimal TotalTtc { get; init; }
        public decimal RemiseGlobale { get; init; }
        /// <summary>Désignation du document dans l'arrêté du montant (« le présent devis », « la présente facture », etc.).</summary>
        public required string DesignationArrete { get; init; }
        public string? Notes { get; init; }

        /// <summary>Récap TVA par taux, ventilé après application de la remise globale.</summary>
        public IEnumerable<(decimal taux, decimal htBase, decimal tvaBase)> RecapTva()
        {
            // A global discount of 10 gives a factor of 0.9, so a rate group with 1,000.00 HT and
            // 200.00 VAT reports 900.00 and 180.00.
            decimal facteur = 1 - RemiseGlobale / 100m;
            // Groups lines by VAT rate and lists them from the lowest rate up. Each base is
            // rounded to two decimals on its own.
            return Lignes.GroupBy(l => l.TauxTva)
                .OrderBy(g => g.Key)
                .Select(g => (
                    taux: g.Key,
                    htBase: Math.Round(g.Sum(l => l.TotalHt) * facteur, 2),
                    tvaBase: Math.Round(g.Sum(l => l.TotalTva) * facteur, 2)));
        }
    }
}
