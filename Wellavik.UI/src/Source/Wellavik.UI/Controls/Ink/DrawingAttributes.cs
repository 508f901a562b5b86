using System;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Die Vorgabe, mit der die Striche gezeichnet werden: Farbe, Spitze, Stärke. Ändern
/// nimmt Einfluss auf die NÄCHSTEN Striche, nicht auf schon gezogene.
/// </summary>
public sealed class DrawingAttributes
{
    /// <summary>Schwarz, mittlere Stärke.</summary>
    public DrawingAttributes()
    {
        Color = Media.Color.FromRgb(0, 0, 0);
    }

    /// <summary>
    /// Die Farbe des Striches.
    /// </summary>
    public Media.Color Color { get; set; }

    /// <summary>
    /// Both axes start at 2 DIP. The setters are the only other way these change, so they always
    /// stay inside the clamped range.
    /// </summary>
    private double _breite = 2, _hoehe = 2;

    /// <summary>
    /// Die Stärke des Striches in der x-Achse (DIP).
    /// </summary>
    public double Width
    {
        get => _breite;
        // A non-finite value (NaN or infinity) falls back to the default 2. Finite values are
        // clamped to 0.1 to MaxGroesse, so 0 becomes 0.1 and 5000 becomes 1000.
        set => _breite = double.IsFinite(value) ? Math.Clamp(value, 0.1, MaxGroesse) : 2;
    }

    /// <summary>
    /// Die Stärke in der y-Achse (für die ELLIPSE, die der Stift ist).
    /// </summary>
    public double Height
    {
        get => _hoehe;
        // Same rule as Width: a non-finite value gives 2, and finite values are clamped to 0.1 to
        // MaxGroesse.
        set => _hoehe = double.IsFinite(value) ? Math.Clamp(value, 0.1, MaxGroesse) : 2;
    }

    /// <summary>Die obere Grenze der Stärke - schützt Ram gegen einen falschen Wert.</summary>
    public const double MaxGroesse = 1000;

    /// <summary>
    /// Die Spitze des Stiftes - rundes oder eckiges Schreiben.
    /// </summary>
    public StylusTip StylusTip { get; set; }

    /// <summary>
    /// Wie der Marker zeichnen: halbtransparent. <c>true</c> zeichnet den Strich
    /// mit halber Deckung als Markierung,
    /// <c>false</c> zeichnet ihn kräftig in <c>Color</c>.
    /// </summary>
    public bool IsHighlighter { get; set; }

    /// <summary>
    /// Den Druck ignorieren - jeder Strich in voller Stärke.
    /// </summary>
    public bool IgnorePressure { get; set; }

    /// <summary>
    /// Die Striche auf Kurve anpassen - runde Bögen gezogener Linien.
    /// </summary>
    public bool FitToCurve { get; set; }

    /// <summary>
    /// Eine unabhängige Kopie.
    /// </summary>
    public DrawingAttributes Clone() => (DrawingAttributes)MemberwiseClone();
}
