using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Ein Strich: die Punkte des Stiftes und die Vorgabe, mit der er gezeichnet wird. Der
/// Strich trägt seine Form selbst - Änderung (<see cref="Invalidate"/>) zeichnet ihn neu.
/// </summary>
public sealed class Stroke
{
    /// <summary>
    /// Einen neuen Strich legen. Die Vorgabe wird KOPIERT (spätere Änderung gilt nur
    /// für die nächsten Striche).
    /// </summary>
    public Stroke(StylusPointCollection stylusPoints, DrawingAttributes? drawingAttributes = null)
    {
        ArgumentNullException.ThrowIfNull(stylusPoints);
        if (stylusPoints.Count == 0)
            throw new ArgumentException("Ein Strich braucht mindestens einen Punkt.", nameof(stylusPoints));

        // Up to MaxPunkte, the caller's collection itself is kept, not copied, so later changes to
        // it reach this stroke. Longer input keeps only its first 100,000 points in a new
        // collection.
        StylusPoints = stylusPoints.Count <= MaxPunkte ? stylusPoints : new StylusPointCollection(stylusPoints.Take(MaxPunkte));
        // A null argument gives the defaults: black, 2 by 2 DIP.
        DrawingAttributes = drawingAttributes?.Clone() ?? new DrawingAttributes();
    }

    /// <summary>Die aufgezeichneten Punkte in der Reihenfolge der Aufzeichnung.</summary>
    public StylusPointCollection StylusPoints { get; }

    /// <summary>Die Vorgabe des Striches.</summary>
    public DrawingAttributes DrawingAttributes { get; }

    /// <summary>Welcher Sammlung der Strich angehört (sonst <c>null</c>).</summary>
    internal StrokeCollection? Besitzer { get; set; }

    /// <summary>
    /// Der Strich hat sich geändert - die Fläche im letzten Stand neu zeichnen.
    /// </summary>
    public void Invalidate()
    {
        // The caches are cleared before the owner is told, so anything it reads in Geaendert is
        // rebuilt from the current points.
        _form = null;
        _pinsel = null;
        _grenzen = null;
        Besitzer?.Geaendert(this);
    }

    private PathGeometry? _form;
    private Brush? _pinsel;

    /// <summary>Die Hälfte der Stärken eines Punktes (je x und y).</summary>
    internal (double X, double Y) Halb(StylusPoint p)
    {
        DrawingAttributes a = DrawingAttributes;
        // The default pressure 0.5 gives a factor of 1, which is full width. Pressure 0.25 with
        // Width 4 gives a half-width of 1. Pressure 0 is held at 0.15.
        double f = a.IgnorePressure ? 1 : Math.Clamp(p.PressureFactor * 2, 0.15, 2);
        return (a.Width / 2 * f, a.Height / 2 * f);
    }

    private Rect? _grenzen;

    /// <summary>
    /// Der Rahmen des Striches (DIP).
    /// </summary>
    public Rect GetBounds()
    {
        // The cache is reset only by Invalidate, so changing the points without calling it leaves
        // stale bounds.
        if (_grenzen is { } alt) return alt;
        double l = double.PositiveInfinity, o = l, r = double.NegativeInfinity, u = r;
        foreach (StylusPoint p in StylusPoints)
        {
            (double hx, double hy) = Halb(p);
            l = Math.Min(l, p.X - hx);
            o = Math.Min(o, p.Y - hy);
            r = Math.Max(r, p.X + hx);
            u = Math.Max(u, p.Y + hy);
        }
        return (_grenzen = new Rect(l, o, r - l, u - o)).Value;
    }

    /// <summary>
    /// Steht der Punkt auf dem Strich? Radieren - ein kleiner Radius erwischt einen
    /// Punkt nicht genau.
    /// </summary>
    public bool HitTest(Point punkt, double radius = 0.5)
    {
        Rect r = GetBounds();
        // A point outside the bounds widened by the radius cannot hit, so it skips the per-segment
        // loop.
        if (punkt.X < r.Left - radius || punkt.X > r.Right + radius
            || punkt.Y < r.Top - radius || punkt.Y > r.Bottom + radius) return false;

        var pts = StylusPoints;
        for (int i = 0; i < pts.Count; i++)
        {
            (double hx, double hy) = Halb(pts[i]);
            // The larger half-axis is used, so with unequal Width and Height a hit may register
            // slightly outside the drawn ellipse.
            double tol = Math.Max(hx, hy) + radius;
            if (i == 0)
            {
                // The first point is tested as a zero-length segment, so a single-point stroke can
                // still be hit.
                if (Abstand(punkt, pts[0].ToPoint(), pts[0].ToPoint()) <= tol) return true;
            }
            else if (Abstand(punkt, pts[i - 1].ToPoint(), pts[i].ToPoint()) <= tol) return true;
        }
        return false;
    }

    internal static double Abstand(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double laenge = dx * dx + dy * dy;
        // The projection is clamped to 0 to 1 so the nearest point stays on the segment, and zero
        // length measures to a. Example: p (1,1), a (0,0), b (2,0) gives t = 0.5 and distance 1.
        double t = laenge <= 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / laenge, 0, 1);
        double qx = a.X + t * dx - p.X, qy = a.Y + t * dy - p.Y;
        return Math.Sqrt(qx * qx + qy * qy);
    }

    /// <summary>
    /// Die Kontur des Striches als Pfad - Stift auf jedem Punkt, verbunden zur
    /// Fläche.
    /// </summary>
    public PathGeometry GetGeometry() => _form ??= Kontur(StylusPoints, this);

    internal Brush Pinsel
    {
        get
        {
            if (_pinsel is { } alt) return alt;
            Color f = DrawingAttributes.Color;
            // The highlighter halves alpha, so 255 becomes 127. The brush is cached until
            // Invalidate.
            return _pinsel = new SolidColorBrush(DrawingAttributes.IsHighlighter
                ? Color.FromArgb((byte)(f.A / 2), f.R, f.G, f.B) : f);
        }
    }

    internal static PathGeometry Kontur(IReadOnlyList<StylusPoint> punkte, Stroke vorlage)
    {
        PathBuilder b = new();
        IReadOnlyList<StylusPoint> pts = vorlage.DrawingAttributes.FitToCurve && punkte.Count > 2
            ? Geglaettet(punkte) : punkte;
        bool eckig = vorlage.DrawingAttributes.StylusTip == StylusTip.Rectangle;

        // Punkt für Punkt: die Spitze auf jedem Punkt, dazu das Viereck zum vorigen Punkt.
        for (int j = 0; j < pts.Count; j++)
        {
            StylusPoint p = pts[j];
            (double hx, double hy) = vorlage.Halb(p);
            Spitze(b, p.X, p.Y, hx, hy, eckig);

            if (j == 0) continue;
            StylusPoint q = pts[j - 1];
            (double qhx, double qhy) = vorlage.Halb(q);
            double dx = p.X - q.X, dy = p.Y - q.Y;
            double strecke = Math.Sqrt(dx * dx + dy * dy);
            // A repeated point draws only its tip. Skipping it avoids dividing by zero in the
            // normal.
            if (strecke < 1e-9) continue;

            // Der Stift senkrecht zur Bewegung, je Punkt in seiner Stärke.
            double nx = -dy / strecke, ny = dx / strecke;
            Point q1 = new(q.X + nx * qhx, q.Y + ny * qhy);
            Point p1 = new(p.X + nx * hx, p.Y + ny * hy);
            Point p2 = new(p.X - nx * hx, p.Y - ny * hy);
            Point q2 = new(q.X - nx * qhx, q.Y - ny * qhy);
            // Die Wicklung dreht je nach Bewegungsrichtung - und die Füllung heisst
            // "nonzero": die entgegengesetzte Seite zählt minus, der Strich bekäme
            // Aussparungen. Auf eine Seite des Stiftes bringen (Fläche positiv).
            if (Flaeche(q1, p1, p2, q2) < 0) (q2, p1) = (p1, q2);
            b.MoveTo(q1.X, q1.Y).LineTo(p1.X, p1.Y).LineTo(p2.X, p2.Y).LineTo(q2.X, q2.Y).Close();
        }

        // NonZero makes overlapping tips and quads fill as one area.
        return b.Build(FillRule.NonZero);
    }

    // Die doppelte Fläche des Vierecks, das Vorzeichen gibt die Wicklung.
    private static double Flaeche(Point a, Point b, Point c, Point d)
        => (a.X * b.Y - b.X * a.Y) + (b.X * c.Y - c.X * b.Y)
         + (c.X * d.Y - d.X * c.Y) + (d.X * a.Y - a.X * d.Y);

    // Die Spitze des Stiftes - rund oder eckig.
    private static void Spitze(PathBuilder b, double x, double y, double hx, double hy, bool eckig)
    {
        if (eckig)
        {
            b.MoveTo(x - hx, y - hy).LineTo(x + hx, y - hy).LineTo(x + hx, y + hy).LineTo(x - hx, y + hy).Close();
            return;
        }
        // This is 4/3·(√2−1), the usual control-point factor for a quarter circle.
        const double k = 0.5522847498307936; // die Ellipse aus vier Béziers
        b.MoveTo(x + hx, y)
         .CubicTo(x + hx, y + hy * k, x + hx * k, y + hy, x, y + hy)
         .CubicTo(x - hx * k, y + hy, x - hx, y + hy * k, x - hx, y)
         .CubicTo(x - hx, y - hy * k, x - hx * k, y - hy, x, y - hy)
         .CubicTo(x + hx * k, y - hy, x + hx, y - hy * k, x + hx, y)
         .Close();
    }

    // Die Kardinalspline durch die gezogenen Punkte - ein gezogener Strich wird rund.
    private static List<StylusPoint> Geglaettet(IReadOnlyList<StylusPoint> p)
    {
        // Each segment gives 4 samples (u = 0, 0.25, 0.5, 0.75), so n points become 4(n−1)+1. For
        // example, 3 points become 9.
        const int Teiler = 4;
        List<StylusPoint> ergebnis = new(p.Count * Teiler);
        for (int i = 0; i < p.Count - 1; i++)
        {
            // At both ends the end point doubles as its own missing neighbour.
            StylusPoint a = p[Math.Max(0, i - 1)], b = p[i], c = p[i + 1], d = p[Math.Min(p.Count - 1, i + 2)];
            for (int t = 0; t < Teiler; t++)
            {
                double u = t / (double)Teiler, u2 = u * u, u3 = u2 * u;
                // This is the Catmull-Rom form. At u = 0 it returns b exactly, so every original
                // point is kept.
                double x = 0.5 * ((2 * b.X) + (-a.X + c.X) * u
                    + (2 * a.X - 5 * b.X + 4 * c.X - d.X) * u2 + (-a.X + 3 * b.X - 3 * c.X + d.X) * u3);
                double y = 0.5 * ((2 * b.Y) + (-a.Y + c.Y) * u
                    + (2 * a.Y - 5 * b.Y + 4 * c.Y - d.Y) * u2 + (-a.Y + 3 * b.Y - 3 * c.Y + d.Y) * u3);
                ergebnis.Add(new StylusPoint(x, y, (float)(b.PressureFactor + (c.PressureFactor - b.PressureFactor) * u)));
            }
        }
        // The loop never reaches u = 1, so the last point is added here.
        ergebnis.Add(p[^1]);
        return ergebnis;
    }

    /// <summary>Die Punkte je Strich höchstens - einem falschen Datenstrom eine Grenze.</summary>
    public const int MaxPunkte = 100_000;
}
