/*
 * Builds ESC/POS receipts for a sale and sends them to a named printer, or renders the same layout
 * as plain text for preview. Reglages reads the printer settings from stored parameters. Imprimer
 * and Apercu both go through Construire, which writes text lines and control sequences into one
 * buffer and leaves the control sequences out in preview mode. A demo sale lets the settings be
 * tested or previewed without real data.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using SyvaLor.Data;
using Models=SyvaLor.Models;


namespace SyvaLor.Services;
public static class TicketEscPos
{
    public const string CleImprimante = "ticket_imprimante";
    public const string CleLargeur = "ticket_largeur";
    public const string CleTiroir = "ticket_tiroir";
    public const string CleAuto = "ticket_auto";
    public const string CleAccents = "ticket_accents";
    public const string ClePied = "ticket_pied";

    private const byte ESC = 0x1B;
    private const byte GS = 0x1D;
    public sealed class Reglages
    {
        public string? Imprimante { get; init; }
        public int Largeur { get; init; } = 42;
        public bool OuvrirTiroir { get; init; } = true;
        public bool ImpressionAutomatique { get; init; } = true;
        public bool Accents { get; init; } = true;
        public string PiedDePage { get; init; } = "Merci de votre visite !";

        public bool Configuree => !string.IsNullOrWhiteSpace(Imprimante);

        /// <summary>
        /// Stored values map as follows: a width of "58" gives 32 columns and anything else 42;
        /// each flag is on unless stored as "0".
        /// </summary>
        public static Reglages Charger() => new()
        {
            Imprimante = Repository.GetParametre(CleImprimante),
            Largeur = Repository.GetParametre(CleLargeur) == "58" ? 32 : 42,
            OuvrirTiroir = Repository.GetParametre(CleTiroir) != "0",
            ImpressionAutomatique = Repository.GetParametre(CleAuto) != "0",
            Accents = Repository.GetParametre(CleAccents) != "0",
            PiedDePage = Repository.GetParametre(ClePied) ?? "Merci de votre visite !",
        };
    }
    /// <summary>
    /// Returns null on success or the exception message, so build and send failures never reach the
    /// caller; the printer name is passed without a check, which Configuree provides.
    /// </summary>
    public static string? Imprimer(Models.Vente ticket, Models.Paiement? paiement, decimal rendu, Reglages reglages)
    {
        try
        {
            var octets = Construire(ticket, paiement, rendu, reglages);
            ImprimanteRaw.Envoyer(reglages.Imprimante!, octets, "Ticket " + ticket.Numero);
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
    public static string? ImprimerTest(Reglages reglages)
    {
        var demo = TicketDemo();
        return Imprimer(demo, new Models.Paiement { Mode = "espèces", Montant = demo.TotalTtc },
            0, reglages);
    }
    public static string Apercu(Models.Vente ticket, Models.Paiement? paiement, decimal rendu, Reglages reglages)
    {
        var octets = Construire(ticket, paiement, rendu, reglages, apercu: true);
        // Each Latin1 byte maps back to one character, so the preview shows the text as encoded,
        // including any '?' put in by SansAccents.
        return Encoding.Latin1.GetString(octets).Replace("\r", "");
    }

    public static string Apercu(Reglages reglages)
    {
        var demo = TicketDemo();
        return Apercu(demo, new Models.Paiement { Mode = "espèces", Montant = demo.TotalTtc }, 0, reglages);
    }

    private static Models.Vente TicketDemo()
    {
        var t = new Models.Vente
        {
            Numero = "TEST-0000",
            Type = "ticket",
            DateDocument = DateTime.Now.ToString("yyyy-MM-dd"),
        };
        t.Lignes.Add(new Models.VenteLigne
        {
            Description = "Article de démonstration",
            Quantite = 2m, PrixHt = 25m, TauxTva = 20m,
        });
        t.Lignes.Add(new Models.VenteLigne
        {
            Description = "Contrôle des accents : éèàçù",
            Quantite = 1m, PrixHt = 10m, TauxTva = 20m,
        });
        // Summed from the lines so the printed totals match the line amounts above them.
        t.TotalHt = t.Lignes.Sum(l => l.TotalHt);
        t.TotalTva = t.Lignes.Sum(l => l.TotalTva);
        t.TotalTtc = t.Lignes.Sum(l => l.TotalTtc);
        return t;
    }
    private static byte[] Construire(Models.Vente ticket, Models.Paiement? paiement, decimal rendu,
        Reglages r, bool apercu = false)
    {
        var societe = Repository.GetSociete() ?? new Models.Societe();
        int largeur = r.Largeur;

        var flux = new MemoryStream();
        // Brut and Texte always write, while Octets writes only when printing, so a preview keeps
        // every text line and line feed but none of the control sequences.
        void Brut(byte[] b) => flux.Write(b, 0, b.Length);
        void Octets(params byte[] b) { if (!apercu) Brut(b); }
        void Texte(string s = "")
        {
            flux.Write(Encoder(s, r.Accents));
            Brut(new byte[] { 0x0A });
        }
        void Align(byte a) => Octets(ESC, 0x61, a);
        void Gras(bool actif) => Octets(ESC, 0x45, (byte)(actif ? 1 : 0));
        void Taille(byte n) => Octets(GS, 0x21, n);
        void Inverse(bool actif) => Octets(GS, 0x42, (byte)(actif ? 1 : 0));
        void Ligne() => Texte(new string('-', largeur));
        void LigneDouble() => Texte(new string('=', largeur));
        // Centres the title between dashes, e.g. " ARTICLES " (10 chars) on 42 columns leaves 32,
        // so 16 dashes on each side; an odd remainder puts the extra dash on the right, and a
        // title wider than the line gets no dashes and is not cut.
        void Entete(string titre)
        {
            string libelle = " " + titre.ToUpperInvariant() + " ";
            int reste = largeur - libelle.Length;
            int gauche = Math.Max(0, reste / 2);
            Gras(true);
            Texte(new string('-', gauche) + libelle + new string('-', Math.Max(0, reste - gauche)));
            Gras(false);
        }

        Octets(ESC, 0x40);
        if (r.Accents) Octets(ESC, 0x74, 16);
        
        Align(1);
        // The logo raster is sent only when printing, 384 wide for 32 columns and 576 otherwise; a
        // preview shows a placeholder line instead, and a null raster adds nothing.
        if (!apercu && !string.IsNullOrWhiteSpace(societe.LogoPath))
        {
            var logo = ImageEscPos.Raster(societe.LogoPath!, r.Largeur == 32 ? 384 : 576, 140);
            if (logo != null) { Brut(logo); Texte(); }
        }
        else if (apercu && !string.IsNullOrWhiteSpace(societe.LogoPath))
            Texte("[ logo de l'entreprise ]");
        
        if (!string.IsNullOrWhiteSpace(societe.Nom))
        {
            Taille(0x11);
            Gras(true);
            // Cut to half the width, e.g. 21 characters on 42 columns, because it is printed with
            // the larger size set just above.
            Texte(Tronquer(societe.Nom, largeur / 2));
            Gras(false);
            Taille(0x00);
        }
        if (!string.IsNullOrWhiteSpace(societe.FormeJuridique))
            Texte(Tronquer(societe.FormeJuridique, largeur));
        foreach (string ligne in EnteteSociete(societe))
        {
            Texte(Tronquer(ligne, largeur));
        }

        Texte();
        Taille(0x10);
        Gras(true);
        Texte("TICKET DE CAISSE");
        Gras(false);
        Taille(0x00);
        Align(0);
        Texte();
        // An empty number is shown as the text Langue.Francais returns for M_NumeroAAttribuer.
        Texte(Deux("N°", ticket.Numero.Length > 0 ? ticket.Numero : Langue.Francais("M_NumeroAAttribuer"), largeur));
        Texte(Deux("Date", FormatDateHeure(ticket.DateDocument), largeur));
        // Labels keep 12 columns, so names are cut to largeur - 12 before Deux aligns them.
        if (Session.EstConnecte) Texte(Deux("Caissier", Tronquer(Session.Utilisateur.Nom, largeur - 12), largeur));
        if (!string.IsNullOrWhiteSpace(ticket.ClientNom))
            Texte(Deux("Client", Tronquer(ticket.ClientNom, largeur - 12), largeur));

        Entete("Articles");
        foreach (var l in ticket.Lignes)
        {
            Gras(true);
            Texte(Tronquer(l.Description, largeur));
            Gras(false);
            string detail = "  " + Nombre(l.Quantite, "0.##") + " x "
                + Nombre(l.PrixHt * (1m + l.TauxTva / 100m));
            if (l.Remise > 0) detail += " -" + Nombre(l.Remise, "0.##") + "%";
            Texte(Deux(detail, Nombre(l.TotalTtc), largeur));
        }
        Ligne();
        Texte(Deux("Total HT", Nombre(ticket.TotalHt), largeur));
        Texte(Deux("TVA", Nombre(ticket.TotalTva), largeur));
        if (ticket.RemiseGlobale > 0)
            Texte(Deux("Remise globale", "-" + Nombre(ticket.RemiseGlobale, "0.##") + "%", largeur));
        Texte();
        Inverse(true);
        Gras(true);
        Texte(Deux(" TOTAL À PAYER", Nombre(ticket.TotalTtc) + " " + societe.Devise + " ", largeur));
        Gras(false);
        Inverse(false);
        Texte();

        if (paiement != null)
        {
            Entete("Règlement");
            Texte(Deux(Langue.Francais(ModesPaiement.CleDe(paiement.Mode)), Nombre(paiement.Montant), largeur));
            if (rendu > 0)
            {
                // Montant is the amount applied to the sale, so the cash received is that plus the
                // change, e.g. 85 with 15 change shows Reçu 100.00.
                Texte(Deux("Reçu", Nombre(paiement.Montant + rendu), largeur));
                Gras(true);
                Texte(Deux("Rendu", Nombre(rendu), largeur));
                Gras(false);
            }
            if (!string.IsNullOrWhiteSpace(paiement.NumeroPiece))
                Texte(Deux("N° pièce", paiement.NumeroPiece!, largeur));
        }

        LigneDouble();

        Align(1);
        if (!string.IsNullOrWhiteSpace(r.PiedDePage))
        {
            Gras(true);
            Texte(Tronquer(r.PiedDePage, largeur));
            Gras(false);
        }
        if (!string.IsNullOrWhiteSpace(societe.Telephone) || !string.IsNullOrWhiteSpace(societe.Email))
            Texte(Tronquer(string.Join("  ",
                new[] { societe.Telephone, societe.Email }.Where(x => !string.IsNullOrWhiteSpace(x))), largeur));
        Texte();
        Texte(Tronquer($"SyvaLor v{InfosApplication.Version} - {InfosApplication.Editeur}", largeur));

        // The closing control sequences go through Octets, so they follow the footer when printing
        // and are absent from the preview; the drawer sequence is sent only when OuvrirTiroir is
        // set.
        Octets(ESC, 0x64, 0x04);
        Octets(GS, 0x56, 0x42, 0x00);
        if (r.OuvrirTiroir)
        {
            Octets(ESC, 0x70, 0x00, 0x19, 0xFA);
        }
        return flux.ToArray();
    }
    private static IEnumerable<string> EnteteSociete(Models.Societe s)
    {
        if (!string.IsNullOrWhiteSpace(s.Adresse)) yield return s.Adresse!;
        if (!string.IsNullOrWhiteSpace(s.Ville)) yield return s.Ville!;
        if (!string.IsNullOrWhiteSpace(s.Ice)) yield return "ICE : " + s.Ice;
        if (!string.IsNullOrWhiteSpace(s.IfFiscal)) yield return "IF : " + s.IfFiscal;
    }

    /// <summary>
    /// Right-aligns droite on the line, e.g. "Total HT" and "125.00" on 42 columns pad the label to
    /// 36 characters; the label is cut to leave at least one space, and a value as wide as the line
    /// is returned alone.
    /// </summary>
    private static string Deux(string gauche, string droite, int largeur)
    {
        int espace = largeur - droite.Length;
        if (espace < 1) return droite;
        if (gauche.Length > espace - 1) gauche = gauche[..(espace - 1)];
        return gauche.PadRight(espace) + droite;
    }

    private static string Tronquer(string s, int largeur) => s.Length > largeur ? s[..largeur] : s;

    /// <summary>
    /// The invariant culture keeps '.' as the separator; "0.00" always shows two decimals while
    /// "0.##" drops trailing zeros, e.g. 1.50 gives 1.5.
    /// </summary>
    private static string Nombre(decimal v, string format = "0.00")
        => v.ToString(format, CultureInfo.InvariantCulture);

    private static string FormatDateHeure(string dateIso)
    {
        // The date comes from the document but the time is the moment of printing; an unparsable
        // date falls back to the current date and time.
        if (!DateTime.TryParse(dateIso, out DateTime d)) return DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        return $"{d:dd/MM/yyyy} {DateTime.Now:HH:mm}";
    }

    private static byte[] Encoder(string s, bool accents)
        => Encoding.Latin1.GetBytes(accents ? s : SansAccents(s));

    /// <summary>
    /// FormD splits accented letters into a base letter plus a combining mark; marks are dropped
    /// and any other non-ASCII character becomes '?', e.g. "éç" gives "ec" and "€" gives "?".
    /// </summary>
    private static string SansAccents(string s)
    {
        string decompose = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decompose.Length);
        foreach (char c in decompose)
        {
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(c <= 127 ? c : '?');
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
