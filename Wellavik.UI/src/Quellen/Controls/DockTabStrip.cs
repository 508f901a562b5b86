using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Reiterleiste eines <see cref="DockTabGroup"/>: ordnet die Reiter der Reihe nach an; was
/// nicht mehr hineinpasst, wird ausgeblendet und als Überlauf gemeldet.
/// </summary>
internal sealed class DockTabStrip : Panel
{
  /// <summary>
  /// Wird beim Anordnen gerufen, sobald sich ändert, ob Reiter nicht mehr in die Leiste passen.
  /// </summary>
  public System.Action<bool>? UeberlaufGeaendert { get; set; }

  protected override Size MeasureOverride(Size verfuegbar)
  {
    double breite = 0;
    double hoehe = 0;
    foreach (UIElement reiter in Children)
    {
      // Tabs are measured with unbounded width so each reports its full width. Which tabs fit is
      // decided only in ArrangeOverride.
      reiter.Measure(new Size(double.PositiveInfinity, verfuegbar.Height));
      breite += reiter.DesiredSize.Width;
      hoehe = System.Math.Max(hoehe, reiter.DesiredSize.Height);
    }

    // Nie breiter als verfügbar melden; bei unbegrenzter Breite die Summe aller Reiter.
    return new(
      double.IsFinite(verfuegbar.Width) ? System.Math.Min(breite, verfuegbar.Width) : breite, hoehe);
  }

  protected override Size ArrangeOverride(Size endgroesse)
  {
    double x = 0;
    bool ueberlauf = false;
    foreach (UIElement reiter in Children)
    {
      double breite = reiter.DesiredSize.Width;
      // The 0.5 allowance absorbs rounding: 300.4 of tabs in a width of 300 still fit. After the
      // first tab overflows, every later tab is hidden, even a narrower one.
      if (ueberlauf || x + breite > endgroesse.Width + 0.5)
      {
        ueberlauf = true;
      }

      var sichtbarkeit = ueberlauf ? Visibility.Hidden : Visibility.Visible;
      if (reiter.Visibility != sichtbarkeit) reiter.Visibility = sichtbarkeit;
      // Hidden tabs are still arranged, at x 0 with their own width.
      reiter.Arrange(new(ueberlauf ? 0 : x, 0, breite, endgroesse.Height));

      if (!ueberlauf) x += breite;
    }

    // The callback fires only when the overflow state flips, not on every arrange.
    if (ueberlauf != _ueberlauf)
    {
      _ueberlauf = ueberlauf;
      UeberlaufGeaendert?.Invoke(ueberlauf);
    }
    return endgroesse;
  }

  private bool _ueberlauf;
}
