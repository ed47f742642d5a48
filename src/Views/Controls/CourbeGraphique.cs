/*
 * Draws the daily revenue curve. The plot area is whatever remains inside the fixed margins, and
 * each point is scaled against the largest value. The chart is then drawn as grid lines with
 * amount labels, a translucent area under the curve, the stroked curve, one dot per point and a
 * label under every other point.
 */
using System.Windows;
using System.Windows.Media;
using SyvaLor.Services;

namespace SyvaLor.Views.Controls;

/// <summary>
/// Courbe du chiffre d'affaires par jour (tableau de bord) : une valeur par point, axe des montants
/// à gauche, libellés des jours en bas.
/// </summary>
public class CourbeGraphique : GraphiqueBase
{
    private const double MargeGauche = 44, MargeBas = 22, MargeHaut = 10, MargeDroite = 10;

    protected override void OnRender(DrawingContext dc)
    {
        double largeur = ActualWidth - MargeGauche - MargeDroite, hauteur = ActualHeight - MargeHaut - MargeBas;
        decimal max = Points.Count == 0 ? 0 : Points.Max(p => p.Valeur);
        // A maximum of zero or less would make Position divide by zero, and a control smaller than
        // its margins leaves no room to plot. Either case shows the empty message instead.
        if (max <= 0 || largeur <= 0 || hauteur <= 0)
        {
            DessinerVide(dc, Langue.T("M_AucuneDonnee"));
            return;
        }

        var grille = new Pen(Grille, 1);
        for (int i = 0; i <= 4; i++)
        {
            // i = 0 is the baseline and i = 4 is the top. With hauteur 200, y takes the values
            // 210, 160, 110, 60 and 10, labelled 0, ¼, ½, ¾ and all of max.
            double y = MargeHaut + hauteur - hauteur * i / 4;
            dc.DrawLine(grille, new Point(MargeGauche, y), new Point(MargeGauche + largeur, y));
            var graduation = Formater(Abreger(max * i / 4), 10, TexteFaible);
            dc.DrawText(graduation, new Point(MargeGauche - graduation.Width - 6, y - graduation.Height / 2));
        }

        double pas = Points.Count > 1 ? largeur / (Points.Count - 1) : 0;
        // A point equal to max touches the top margin. With a single point, pas is 0 and the point
        // sits on the left edge.
        Point Position(int i) => new(MargeGauche + pas * i, MargeHaut + hauteur - (double)(Points[i].Valeur / max) * hauteur);

        var couleur = PaletteGraphique.Couleur(0);
        var pinceau = PaletteGraphique.Pinceau(0);
        var ligne = new StreamGeometry();
        var aire = new StreamGeometry();
        using (var c = ligne.Open())
        using (var a = aire.Open())
        {
            c.BeginFigure(Position(0), false, false);
            // The area is filled and closed. It starts on the baseline under the first point and
            // ends on the baseline under the last, and its edges are unstroked so only the curve
            // gets an outline.
            a.BeginFigure(new Point(Position(0).X, MargeHaut + hauteur), true, true);
            a.LineTo(Position(0), false, false);
            for (int i = 1; i < Points.Count; i++)
            {
                c.LineTo(Position(i), true, true);
                a.LineTo(Position(i), false, false);
            }
            a.LineTo(new Point(Position(Points.Count - 1).X, MargeHaut + hauteur), false, false);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(40, couleur.R, couleur.G, couleur.B)), null, aire);
        dc.DrawGeometry(null, new Pen(pinceau, 2), ligne);

        for (int i = 0; i < Points.Count; i++)
        {
            dc.DrawEllipse(pinceau, null, Position(i), 3, 3);
            // One day label in two keeps 14 labels readable; the last day is always named.
            if (i % 2 != (Points.Count - 1) % 2) continue;
            // With 14 points the last index is 13, so the labels fall on 1, 3, …, 13, each centred
            // under its dot.
            var jour = Formater(Points[i].Libelle, 10, Texte);
            dc.DrawText(jour, new Point(Position(i).X - jour.Width / 2, MargeHaut + hauteur + 4));
        }
    }
}
