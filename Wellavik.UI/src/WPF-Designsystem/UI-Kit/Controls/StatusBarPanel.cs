using Wellavik.UI;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ordnet die Einträge einer Statusleiste von links nach rechts an
/// </summary>
/// <remarks>
/// Freie Breite geht zu gleichen Teilen an Einträge mit <see cref="StatusBarItem.Spring"/>, alle anderen bekommen ihre Wunschbreite.
/// Trenner bekommen ihren Stil von der besitzenden <see cref="StatusBar"/>.
/// </remarks>
public sealed class StatusBarPanel : Panel
{
    /// <summary>
    /// Spring items share the free width equally; only a StatusBarItem with Spring set counts as
    /// one.
    /// </summary>
    private static bool IstFeder(UIElement kind)
        => kind is StatusBarItem { Spring: true };
    protected override Size MeasureOverride(Size verfuegbar)
    {
        StatusBar? leist = ItemsControl.GetItemsOwner(this) as StatusBar;
        double breite = 0, hoehe = 0;
        int federer = 0;
        using KinderStand kinder = NimmKinderStand();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement kind)
                continue;
            // der Trennerstil hängt am Ort, der Trenner weiß nichts von der Leiste
            if (kind is Separator trenn)
                leist?.Trennerstil(trenn);
            // unendlich in X, das Element liefert sich selbst seine Wunschbreite
            kind.Measure(new Size(double.PositiveInfinity, verfuegbar.Height));
            // Collapsed children are still measured and their separators styled before they are
            // skipped.
            if (kind.Visibility == Visibility.Collapsed)
                continue;          // ausgeblendet nimmt keinen Platz ein
            hoehe = System.Math.Max(hoehe, kind.DesiredSize.Height);
            if (IstFeder(kind))
            {
                federer++;
                continue;
            }
            breite += kind.DesiredSize.Width;
        }
        // When fixed items overflow, each is re-measured left to right with the width still left:
        // with 100 available and items of 60 and 50, the second gets 40 and any later ones get 0.
        if (double.IsFinite(verfuegbar.Width) && breite > verfuegbar.Width)
        {
            // Restbreite von links nach rechts einräumen, kein negativer Platz beim Messen
            double rest = verfuegbar.Width;
            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is UIElement kind
                    && kind.Visibility != Visibility.Collapsed && !IstFeder(kind))
                {
                    double breiteK = kind.DesiredSize.Width;
                    if (breiteK > rest)
                        kind.Measure(new Size(System.Math.Max(rest, 0), verfuegbar.Height));
                    rest -= System.Math.Min(breiteK, System.Math.Max(rest, 0));
                }
            }
            breite = verfuegbar.Width;
        }
        // With a finite width and at least one spring, the panel claims the whole width so the
        // springs can fill it.
        double wunsch = double.IsFinite(verfuegbar.Width) && federer > 0
            ? System.Math.Max(breite, verfuegbar.Width) : breite;
        if (!double.IsFinite(verfuegbar.Width) && federer > 0)   // unbegrenzt zählen nur die Wunschbreiten
            for (int i = 0; i < kinder.Length; i++)
                if (kinder[i] is UIElement kind && IstFeder(kind)
                    && kind.Visibility != Visibility.Collapsed)
                    wunsch += kind.DesiredSize.Width;
        return new Size(double.IsFinite(verfuegbar.Width) ? System.Math.Min(wunsch, verfuegbar.Width) : wunsch, hoehe);
    }
    protected override Size ArrangeOverride(Size endgroesse)
    {
        double festeSumme = 0;
        int federer = 0;
        using KinderStand kinder = NimmKinderStand();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement kind || kind.Visibility == Visibility.Collapsed)
                continue;
            if (IstFeder(kind)) federer++;
            else festeSumme += kind.DesiredSize.Width;
        }
        // Springs split what the fixed items leave, never below zero: 300 wide with 120 fixed and
        // 3 springs gives 60 each.
        double federbreite = federer > 0 ? System.Math.Max(0, endgroesse.Width - festeSumme) / federer : 0;
        double versatz = 0;
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement kind)
                continue;
            if (kind.Visibility == Visibility.Collapsed)
            {
                kind.Arrange(default);          // nullbreites Feld, der nächste Eintrag rückt an die Stelle
                continue;
            }
            // Fixed items get the DesiredSize of their last Measure, including any re-measure on
            // overflow.
            double breite = IstFeder(kind) ? federbreite : kind.DesiredSize.Width;
            kind.Arrange(new Rect(versatz, 0, breite, endgroesse.Height));
            versatz += breite;
        }
        return endgroesse;
    }
}
