/*
 * Lays out the range slider's rail, its coloured track and both thumbs, and converts between
 * positions on that rail and values. Measure must run before any layout or value conversion,
 * because `Masse` reads the thumbs' `DesiredSize` to find the usable travel (rail length minus
 * thumb size). Arrange places each thumb from the slider's lower and upper values. `WertBei` and
 * `WertFuerVerschiebung` do the reverse, mapping a point or a drag distance onto the same travel.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Mechanik des Bereichsreglers: legt Schiene, farbige Spur und die beiden Griffe aus
/// und rechnet Stellen und Verschiebungen auf der Bahn in Werte um.
/// </summary>
internal sealed class Doppelbahn : FrameworkElement
{
    private readonly RangeSlider _regler;
    private readonly Border _schiene;
    private readonly Border _spur;
    private readonly Thumb _unten;
    private readonly Thumb _oben;

    public Doppelbahn(RangeSlider regler, Border schiene, Border spur, Thumb unten, Thumb oben)
    {
        _regler = regler;
        _schiene = schiene;
        _spur = spur;
        _unten = unten;
        _oben = oben;
        AddVisualChild(schiene);
        AddVisualChild(spur);
        AddVisualChild(unten);
        AddVisualChild(oben);
    }

    private bool Senkrecht => _regler.Orientation == Orientation.Vertical;

    private double Dicke =>
        _regler.FindResource(Themes.ThemeMasse.BereichsreglerDicke, 4.0);

    /// <inheritdoc />
    protected override bool HitTestCore(Point lokal) =>
        new Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal);

    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        _schiene.Measure(verfuegbar);
        _spur.Measure(verfuegbar);
        _unten.Measure(verfuegbar);
        _oben.Measure(verfuegbar);
        // Across the rail, it asks for the larger of the track thickness and the widest thumb;
        // along the rail it asks for 0, so the parent sets the length.
        double querGriff = Senkrecht
            ? Math.Max(_unten.DesiredSize.Width, _oben.DesiredSize.Width)
            : Math.Max(_unten.DesiredSize.Height, _oben.DesiredSize.Height);
        double quer = Math.Max(Dicke, querGriff);
        return Senkrecht ? new Size(quer, 0) : new Size(0, quer);
    }

    /// <summary>Laenge und Griffmass — der Griff gekappt auf die Laenge der Bahn.</summary>
    private (double laenge, double griff) Masse(Size groesse)
    {
        double laenge = Senkrecht ? groesse.Height : groesse.Width;
        double griff = Senkrecht
            ? Math.Max(_unten.DesiredSize.Height, _oben.DesiredSize.Height)
            : Math.Max(_unten.DesiredSize.Width, _oben.DesiredSize.Width);
        // The cap keeps length minus thumb from going below 0: with length 10 and thumb 16, the
        // thumb counts as 10 and the travel is 0.
        return (laenge, Math.Min(griff, laenge));
    }

    /// <summary>Wie weit der Wert in der Bahn liegt — 0 links (bei umgekehrter Richtung rechts).</summary>
    private double Anteil(double wert)
    {
        double spanne = _regler.Maximum - _regler.Minimum;
        // An empty or inverted range maps to 0; with Minimum 0, Maximum 100 and value 25 the share
        // is 0.25, or 0.75 when reversed.
        double links = spanne > 0 ? Math.Clamp((wert - _regler.Minimum) / spanne, 0, 1) : 0;
        return RangeSlider.Umgekehrt(_regler) ? 1 - links : links;
    }

    /// <summary>Der Wert unter einer Stelle der Bahn — die Mitte des Griffs folgt dem Finger.</summary>
    public double WertBei(Point lokal)
    {
        (double laenge, double griff) = Masse(new Size(Bounds.Width, Bounds.Height));
        double x = Senkrecht ? lokal.Y : lokal.X;
        // The offset of half a thumb lets the thumb centre follow the pointer: length 216, thumb
        // 16, x 108 gives (108 − 8) / 200 = 0.5. A NaN position becomes 0 on the next line.
        double anteil = laenge > griff ? (x - griff / 2) / (laenge - griff) : 0;
        anteil = double.IsNaN(anteil) ? 0 : Math.Clamp(anteil, 0, 1);
        if (RangeSlider.Umgekehrt(_regler)) anteil = 1 - anteil;
        return _regler.Minimum + anteil * (_regler.Maximum - _regler.Minimum);
    }

    /// <summary>Wie weit ein Ziehen von (<paramref name="dx"/>, <paramref name="dy"/>) die Werte verschiebt.</summary>
    public double WertFuerVerschiebung(double dx, double dy)
    {
        (double laenge, double griff) = Masse(new Size(Bounds.Width, Bounds.Height));
        double strecke = laenge - griff;
        double spanne = _regler.Maximum - _regler.Minimum;
        double weg = Senkrecht ? dy : dx;
        if (strecke <= 0 || spanne <= 0 || !double.IsFinite(weg)) return 0;
        // A drag maps by the ratio of value span to travel: span 100, travel 200, dx 20 shifts by
        // 10; reversed direction flips the sign.
        double wert = weg * spanne / strecke;
        if (RangeSlider.Umgekehrt(_regler)) wert = -wert;
        return double.IsFinite(wert) ? wert : 0;
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size endgroesse)
    {
        (double laenge, double griff) = Masse(endgroesse);
        double bahn = Math.Max(laenge - griff, 0);
        // These are the leading edges of the thumbs; adding half a thumb gives their centres,
        // where the rail and track begin and end.
        double unten = bahn * Anteil(_regler.LowerValue);
        double oben = bahn * Anteil(_regler.UpperValue);
        double quer = Senkrecht ? endgroesse.Width : endgroesse.Height;
        double dicke = Math.Min(Dicke, quer);
        // This centres the rail across the element: cross size 20 and thickness 4 give an offset
        // of 8.
        double strich = (quer - dicke) / 2;

        Lege(_schiene, griff / 2, Math.Max(laenge - griff, 0), strich, dicke);
        // Min and Abs keep the track's width positive when the upper thumb sits left of the lower
        // one, as in reversed direction.
        Lege(_spur, Math.Min(unten, oben) + griff / 2, Math.Abs(oben - unten), strich, dicke);
        LegeGriff(_unten, unten, quer);
        LegeGriff(_oben, oben, quer);
        // A radius of half the thickness gives both bars fully rounded ends.
        _spur.CornerRadius = _schiene.CornerRadius = new CornerRadius(dicke / 2);
        return endgroesse;
    }

    private void Lege(UIElement kind, double von, double laenge, double quer, double dicke) =>
        kind.Arrange(Senkrecht
            ? new Rect(quer, von, dicke, laenge)
            : new Rect(von, quer, laenge, dicke));

    private void LegeGriff(Thumb griff, double von, double quer)
    {
        Size g = griff.DesiredSize;
        // Each thumb keeps its desired size and is centred across the rail.
        griff.Arrange(Senkrecht
            ? new Rect((quer - g.Width) / 2, von, g.Width, g.Height)
            : new Rect(von, (quer - g.Height) / 2, g.Width, g.Height));
    }
}
