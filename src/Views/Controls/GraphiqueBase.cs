/*
 * Shared base for charts drawn straight onto a DrawingContext, with the drawing itself left to
 * derived classes. It holds the series points and requests a redraw whenever they are set or the
 * size changes. It supplies theme brushes with fixed fallbacks, text formatting at the element's
 * DPI, and a centred message for empty charts.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SyvaLor.Models;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Base commune des graphiques dessinés au DrawingContext, aux couleurs du thème.
/// </summary>
public abstract class GraphiqueBase : FrameworkElement
{
    /// <summary>
    /// Never null, because the setter turns null into an empty array.
    /// </summary>
    private IReadOnlyList<PointSerie> _points = Array.Empty<PointSerie>();

    public IReadOnlyList<PointSerie> Points
    {
        get => _points;
        // Each assignment requests a new render, even if the same list is assigned again.
        set { _points = value ?? Array.Empty<PointSerie>(); InvalidateVisual(); }
    }

    protected GraphiqueBase()
    {
        // Toujours de gauche à droite, quelle que soit la langue de l'interface.
        FlowDirection = FlowDirection.LeftToRight;
        // Redraws on resize because positions depend on ActualWidth and ActualHeight.
        SizeChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// Looked up on each access, so a redraw uses the current resource or falls back to gray when
    /// it is missing.
    /// </summary>
    protected static Brush Texte => PaletteGraphique.Ressource("BrushText2") ?? Brushes.Gray;
    protected static Brush TexteFaible => PaletteGraphique.Ressource("BrushText3") ?? Brushes.Gray;
    protected static Brush Grille => PaletteGraphique.Ressource("BrushBorder") ?? Brushes.Gray;
    protected static Brush Fond => PaletteGraphique.Ressource("BrushSurface") ?? Brushes.White;
    protected static Brush TexteFort => PaletteGraphique.Ressource("BrushText") ?? Brushes.Black;

    protected FormattedText Formater(string texte, double taille, Brush couleur, bool gras = false)
    {
        var face = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal,
                                gras ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // PixelsPerDip comes from this element's DPI so text keeps its size on scaled displays.
        return new FormattedText(texte, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                 face, taille, couleur, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    protected void DessinerVide(DrawingContext dc, string message)
    {
        var txt = Formater(message, 12, TexteFaible);
        // Centres the text: a width of 300 and a text width of 100 put it at x = 100.
        dc.DrawText(txt, new Point((ActualWidth - txt.Width) / 2, (ActualHeight - txt.Height) / 2));
    }

    /// <summary>Montant abrégé pour l'axe : 12 500 → "12.5k".</summary>
    protected static string Abreger(decimal v) =>
        v >= 1_000_000m ? (v / 1_000_000m).ToString("0.#", CultureInfo.InvariantCulture) + "M"
      : v >= 1_000m     ? (v / 1_000m).ToString("0.#", CultureInfo.InvariantCulture) + "k"
                        : v.ToString("0", CultureInfo.InvariantCulture);
}
