/*
 * Draws a ring in which each positive value takes an arc proportional to its share of the positive
 * total. The arcs start at the top and run clockwise. A value of zero or less is skipped, but its
 * index still selects the colour, so slice i keeps the same colour as legend line i. Slices are
 * outlined with the background brush, which leaves a thin gap between them. The inner radius is
 * 62% of the outer radius.
 */
using System.Windows;
using System.Windows.Media;
using SyvaLor.Services;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Anneau de répartition (encaissements par mode de paiement) : la part i a la couleur
/// PaletteGraphique.Pinceau(i), comme la ligne i de la légende ; le total est au centre.
/// </summary>
public class AnneauGraphique : GraphiqueBase
{
    protected override void OnRender(DrawingContext dc)
    {
        decimal total = Points.Where(p => p.Valeur > 0).Sum(p => p.Valeur);
        // A 4-pixel margin keeps the outline inside the control.
        double rayon = Math.Min(ActualWidth, ActualHeight) / 2 - 4;
        if (total <= 0 || rayon <= 0)
        {
            DessinerVide(dc, Langue.T("M_AucuneDonnee"));
            return;
        }

        var centre = new Point(ActualWidth / 2, ActualHeight / 2);
        double interieur = rayon * 0.62;
        Point Sur(double degres, double r) =>
            new(centre.X + r * Math.Cos(degres * Math.PI / 180), centre.Y + r * Math.Sin(degres * Math.PI / 180));

        var separation = new Pen(Fond, 2);
        // Screen y grows downward, so −90° is the top and increasing angles turn clockwise.
        double debut = -90;
        for (int i = 0; i < Points.Count; i++)
        {
            if (Points[i].Valeur <= 0) continue;
            // With values 30 and 10 the total is 40, giving sweeps of 270° and 90°.
            double balayage = 360 * (double)(Points[i].Valeur / total);
            Geometry part;
            if (balayage >= 359.99)
            {
                // A single mode fills the ring: two arcs of the same end point would draw nothing.
                part = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new EllipseGeometry(centre, rayon, rayon), new EllipseGeometry(centre, interieur, interieur));
            }
            else
            {
                var geometrie = new StreamGeometry();
                using (var c = geometrie.Open())
                {
                    // The large-arc flag is needed past 180°; without it ArcTo would take the
                    // short way round.
                    bool grand = balayage > 180;
                    c.BeginFigure(Sur(debut, rayon), true, true);
                    c.ArcTo(Sur(debut + balayage, rayon), new Size(rayon, rayon), 0, grand, SweepDirection.Clockwise, true, false);
                    c.LineTo(Sur(debut + balayage, interieur), true, false);
                    c.ArcTo(Sur(debut, interieur), new Size(interieur, interieur), 0, grand, SweepDirection.Counterclockwise, true, false);
                }
                part = geometrie;
            }
            // The brush uses index i, not the count of drawn slices.
            dc.DrawGeometry(PaletteGraphique.Pinceau(i), separation, part);
            debut += balayage;
        }

        var texteTotal = Formater(Abreger(total), 16, TexteFort, gras: true);
        dc.DrawText(texteTotal, new Point(centre.X - texteTotal.Width / 2, centre.Y - texteTotal.Height / 2));
    }
}
