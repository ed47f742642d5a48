/*
 * Applies a colour theme by loading Themes/{key}.xaml as a resource dictionary, optionally
 * overriding its two accent brushes, and putting it first among the application's merged
 * dictionaries. The theme key and accent are stored as parameters through Repository.
 * ChargerDepuisParametres reads them back, and Enregistrer writes them before applying.
 */
using System.Windows;
using System.Windows.Media;
using SyvaLor.Data;
namespace SyvaLor.Services;
public static class Theme
{
    public const string CleTheme = "theme";
    public const string CleAccent = "theme_accent";
    public const string ThemeParDefaut = "BleuNuit";
    
    /// <summary>
    /// Each key must match a XAML file under Themes/; the other two strings are resource keys for
    /// the label and description.
    /// </summary>
    public static readonly (string Cle, string LibelleCle, string DescriptionCle)[] Disponibles =
    {
        ("BleuNuit", "M_ThemeBleuNuit", "M_ThemeBleuNuitDesc"),
        ("Ardoise", "M_ThemeArdoise", "M_ThemeArdoiseDesc"),
        ("Emeraude", "M_ThemeEmeraude", "M_ThemeEmeraudeDesc"),
        ("Clair", "M_ThemeClair", "M_ThemeClairDesc"),
    };
    /// <summary>
    /// The empty hex entry keeps the theme's own accent, since Convertir returns null for it and
    /// Appliquer then overrides nothing.
    /// </summary>
    public static readonly (string Hex, string LibelleCle)[] AccentsProposes =
    {
        ("", "M_AccentTheme"),
        ("#2196F3", "M_AccentBleu"),
        ("#10B981", "M_AccentVert"),
        ("#F59E0B", "M_AccentOrange"),
        ("#8B5CF6", "M_AccentViolet"),
        ("#E11D48", "M_AccentRouge"),
    };
    
    public static void ChargerDepuisParametres()
    {
        Appliquer(Repository.GetParametre(CleTheme) ?? ThemeParDefaut,
            Repository.GetParametre(CleAccent));
    }
    
    public static string ThemeActuel => Repository.GetParametre(CleTheme) ?? ThemeParDefaut;
    public static string AccentActuel => Repository.GetParametre(CleAccent) ?? "";

    public static void Enregistrer(string cle, string? accentHex)
    {
        Repository.SetParametre(CleTheme, cle);
        Repository.SetParametre(CleAccent, accentHex);
        Appliquer(cle, accentHex);
    }
    
    public static void Appliquer(string cle, string? accentHex)
    {
        // An unknown key falls back to the default theme; if that also fails to load, the current
        // theme stays in place.
        var dictionnaire = Ouvrir(cle) ?? Ouvrir(ThemeParDefaut);
        if (dictionnaire == null) return;
        
        if (Convertir(accentHex) is { } accent)
        {
            dictionnaire["BrushBright"] = Fige(accent);
            // The darker brush is 75% of each channel, e.g. #2196F3 gives #1870B6.
            dictionnaire["BrushBlue"] = Fige(Assombrir(accent, 0.75));
        }
        
        var fusionnes = Application.Current.Resources.MergedDictionaries;
        // Slot 0 holds the theme, so switching replaces it and leaves any later merged
        // dictionaries alone.
        if (fusionnes.Count == 0) fusionnes.Add(dictionnaire);
        else fusionnes[0] = dictionnaire;
    }

    private static ResourceDictionary? Ouvrir(string cle)
    {
        try
        {
            return new ResourceDictionary
            {
                Source = new Uri($"pack://application:,,,/Themes/{cle}.xaml", UriKind.Absolute),
            };
        }
        catch { return null; }
    }
    public static Color? Convertir(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        string forme = hex.Trim();
        if (!forme.StartsWith('#')) forme = "#" + forme;
        // Only six hex digits are accepted, e.g. " 10b981 " is trimmed and becomes "#10b981";
        // shorthand "#FFF" and eight-digit ARGB forms return null.
        if (forme.Length != 7) return null;
        try
        {
            return (Color)ColorConverter.ConvertFromString(forme);
        }
        catch (FormatException) { return null; }
    }
    public static string EnHex(Color c) => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"#{c.R:X2}{c.G:X2}{c.B:X2}");

    /// <summary>
    /// The byte casts truncate, e.g. 0x21 × 0.75 = 24.75 becomes 24 (0x18).
    /// </summary>
    private static Color Assombrir(Color c, double facteur) => Color.FromRgb(
        (byte)(c.R * facteur), (byte)(c.G * facteur), (byte)(c.B * facteur));

    private static SolidColorBrush Fige(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
