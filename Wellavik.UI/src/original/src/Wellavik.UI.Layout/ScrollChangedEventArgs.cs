using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Teilt bei einem <see cref="ScrollViewer.ScrollChanged"/> die alte und die neue Lage mit - den Versatz im Dokument, die
/// Ausdehnung des Inhalts und den sichtbaren Ausschnitt -, mit Deltas für Versatz, Ausdehnung und Ausschnitt.
/// </summary>
public sealed class ScrollChangedEventArgs : RoutedEventArgs
{
    /// <summary>
    /// Only this layer can build these arguments, and the routed event is always
    /// ScrollViewer.ScrollChangedEvent.
    /// </summary>
    internal ScrollChangedEventArgs()
        : base(ScrollViewer.ScrollChangedEvent)
    {
    }

    /// <summary>Setzt Lage und Änderung auf einmal. Beide im gleichen Bezugssystem.</summary>
    internal void Setze(Point versatz, Size extent, Size viewport, Point alterVersatz, Size alterExtent, Size alterViewport)
    {
        // Every property is overwritten on each call, so nothing from an earlier call survives. No
        // value is checked, and a NaN in either set carries into the changes.
        HorizontalOffset = versatz.X;
        VerticalOffset = versatz.Y;
        ExtentWidth = extent.Width;
        ExtentHeight = extent.Height;
        ViewportWidth = viewport.Width;
        ViewportHeight = viewport.Height;

        // Each change is new minus old. An offset of 120 after 80 gives HorizontalChange 40. An
        // extent width of 450 after 500 gives ExtentWidthChange -50. Zero means that part did not
        // move.
        HorizontalChange = versatz.X - alterVersatz.X;
        VerticalChange = versatz.Y - alterVersatz.Y;
        ExtentWidthChange = extent.Width - alterExtent.Width;
        ExtentHeightChange = extent.Height - alterExtent.Height;
        ViewportWidthChange = viewport.Width - alterViewport.Width;
        ViewportHeightChange = viewport.Height - alterViewport.Height;
    }

    /// <summary>Der Blick auf das Dokument, links nach rechts — in geräteunabhängigen Einheiten.</summary>
    public double HorizontalOffset { get; private set; }

    /// <summary>Der Blick auf das Dokument, oben nach unten — in geräteunabhängigen Einheiten.</summary>
    public double VerticalOffset { get; private set; }

    /// <summary>Die Breite des Inhalts im Strom (nicht der sichtbare Ausschnitt).</summary>
    public double ExtentWidth { get; private set; }

    /// <summary>Die Höhe des Inhalts im Strom (nicht der sichtbare Ausschnitt).</summary>
    public double ExtentHeight { get; private set; }

    /// <summary>Die Breite des sichtbaren Ausschnitts.</summary>
    public double ViewportWidth { get; private set; }

    /// <summary>Die Höhe des sichtbaren Ausschnitts.</summary>
    public double ViewportHeight { get; private set; }

    /// <summary>Die Verschiebung des Versatzes - wie weit der Ausschnitt seitlich wanderte.</summary>
    public double HorizontalChange { get; private set; }

    /// <summary>Die Verschiebung des Versatzes nach unten.</summary>
    public double VerticalChange { get; private set; }

    /// <summary>Die Änderung der Breite des Inhalts.</summary>
    public double ExtentWidthChange { get; private set; }

    /// <summary>Die Änderung der Höhe des Inhalts.</summary>
    public double ExtentHeightChange { get; private set; }

    /// <summary>Die Änderung der Ausschnittbreite.</summary>
    public double ViewportWidthChange { get; private set; }

    /// <summary>Die Änderung der Ausschnitthöhe.</summary>
    public double ViewportHeightChange { get; private set; }
}
