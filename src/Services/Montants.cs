using System.Globalization;
namespace SyvaLor.Services;

/// <summary>Saisie des montants : format canonique 0.00 et lecture tolérante des séparateurs.</summary>
public static class Montants
{
    /// <summary>Format canonique des montants saisis — 0.00, le séparateur français n'y entre pas.</summary>
    public static string FormatSaisie(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Saisie vers montant : les espaces sont ignorés, le dernier séparateur (virgule ou point)
    /// est le séparateur décimal et les autres sont des séparateurs de milliers ignorés.
    /// Une saisie illisible vaut 0.
    /// </summary>
    public static decimal Parse(string? s) => Lire(s, out var v) ? v : 0m;

    /// <summary>Vrai quand la saisie contient un montant lisible.</summary>
    public static bool EstRenseigne(string s) => Lire(s, out _);

    private static bool Lire(string? s, out decimal v)
    {
        v = 0m;
        if (string.IsNullOrWhiteSpace(s)) return false;
        string t = s.Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "");
        // The last comma or point is the decimal separator and every earlier one is dropped, so
        // "1.234,50" and "1,234.50" both give 1234.50, while "1,234" gives 1.234, not 1234.
        int dernierSep = Math.Max(t.LastIndexOf(','), t.LastIndexOf('.'));
        if (dernierSep >= 0)
            t = t[..dernierSep].Replace(",", "").Replace(".", "") + "." + t[(dernierSep + 1)..];
        return decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
    }
}
