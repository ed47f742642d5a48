namespace SyvaLor.Services;

/// <summary>Montant en toutes lettres, en dirhams et centimes (« cent vingt dirhams et cinquante centimes »).</summary>
public static class MontantEnLettres
{
    private static readonly string[] Unites =
    {
        "zéro", "un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix",
        "onze", "douze", "treize", "quatorze", "quinze", "seize", "dix-sept", "dix-huit", "dix-neuf",
    };
    private static readonly string[] Dizaines =
        { "", "", "vingt", "trente", "quarante", "cinquante", "soixante", "soixante", "quatre-vingt", "quatre-vingt" };

    public static string Convertir(decimal montant)
    {
        decimal arrondi = Math.Round(Math.Abs(montant), 2);
        long entier = (long)decimal.Truncate(arrondi);
        int centimes = (int)((arrondi - entier) * 100);

        string texte = (montant < 0 ? "moins " : "") + Nombre(entier)
            // « un million de dirhams » : « de » suit un million ou un milliard rond.
            + (entier >= 1_000_000 && entier % 1_000_000 == 0 ? " de" : "")
            + (entier > 1 ? " dirhams" : " dirham");
        if (centimes > 0) texte += " et " + Nombre(centimes) + (centimes > 1 ? " centimes" : " centime");
        return texte;
    }

    private static string Nombre(long n)
    {
        if (n < 1000) return Centaines((int)n, true);
        var parties = new List<string>();
        foreach (var (valeur, nom) in new[] { (1_000_000_000L, "milliard"), (1_000_000L, "million") })
        {
            long q = n / valeur;
            if (q == 0) continue;
            parties.Add(Nombre(q) + " " + nom + (q > 1 ? "s" : ""));
            n %= valeur;
        }
        long milliers = n / 1000;
        // « mille » est invariable et ne prend jamais « un » devant lui.
        if (milliers == 1) parties.Add("mille");
        else if (milliers > 1) parties.Add(Centaines((int)milliers, false) + " mille");
        if (n % 1000 > 0) parties.Add(Centaines((int)(n % 1000), true));
        return string.Join(" ", parties);
    }

    /// <summary>0 à 999 ; <paramref name="final"/> : rien ne suit, « cents » et « vingts » prennent un s.</summary>
    private static string Centaines(int n, bool final)
    {
        int c = n / 100, reste = n % 100;
        if (c == 0) return DizainesEtUnites(reste, final);
        string cent = c == 1 ? "cent" : Unites[c] + " cent" + (reste == 0 && final ? "s" : "");
        return reste == 0 ? cent : cent + " " + DizainesEtUnites(reste, final);
    }

    private static string DizainesEtUnites(int n, bool final)
    {
        if (n < 20) return Unites[n];
        int d = n / 10, u = n % 10;
        // Soixante-dix et quatre-vingt-dix se forment sur dix à dix-neuf.
        if (d == 7 || d == 9) u += 10;
        if (u == 0) return Dizaines[d] + (d == 8 && final ? "s" : "");
        string liaison = (u == 1 || u == 11) && d != 8 && d != 9 ? " et " : "-";
        return Dizaines[d] + liaison + Unites[u];
    }
}
