using System.Windows;
using System.Windows.Media;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Couleurs des courbes, alignées sur la palette de l'application.
/// </summary>
public static class PaletteGraphique
{
    private static readonly Color[] Secondaires =
    {
        Color.FromRgb(0x22, 0xC5, 0x5E), // vert
        Color.FromRgb(0xF5, 0x9E, 0x0B), // ambre
        Color.FromRgb(0xA7, 0x8B, 0xFA), // violet
        Color.FromRgb(0xEF, 0x44, 0x44), // rouge
        Color.FromRgb(0x14, 0xB8, 0xA6), // sarcelle
    };

    /// <summary>Couleur d'une série : la principale d'abord, puis la gamme.</summary>
    public static Color Couleur(int index) =>
        index % (Secondaires.Length + 1) == 0
            ? Ressource("BrushBright")?.Color ?? Color.FromRgb(0x21, 0x96, 0xF3)
            : Secondaires[(index % (Secondaires.Length + 1)) - 1];

    public static Brush Pinceau(int index)
    {
        var b = new SolidColorBrush(Couleur(index));
        // A frozen brush cannot change afterwards and can be shared across render passes.
        b.Freeze(); // prêt pour le rendu
        return b;
    }

    /// <summary>Pinceau de l'application par clé de ressource (null hors contexte WPF).</summary>
    public static SolidColorBrush? Ressource(string cle) =>
        Application.Current?.TryFindResource(cle) as SolidColorBrush;
}
