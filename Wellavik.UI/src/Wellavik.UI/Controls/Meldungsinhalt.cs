/*
 * Places a message's icon and text side by side or, when the theme's centred flag is set, with the
 * icon centred above the text, always 16 units apart. Both passes pick the two parts with Teile,
 * and ArrangeOverride reuses the sizes from the measure pass.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Inhalt des Meldungsfensters: links die Iconzelle, rechts der Text —
/// oder (<see cref="ThemeMasse.DialogTextMittig"/>) Icon über dem mittigen
/// Text, mit festem Abstand dazwischen.
/// </summary>
internal sealed class Meldungsinhalt : Panel
{
    private const double Luecke = 16;

    public Meldungsinhalt() => Abonniere(ThemeProperty, InvalidateMeasure);

    private bool Mittig => FindResource(ThemeMasse.DialogTextMittig, false);

    /// <summary>
    /// The last UIElement child becomes the text and the one before it the icon. Earlier children
    /// are ignored, and a single child yields a text with no icon.
    /// </summary>
    private static (UIElement Icon, UIElement Text) Teile(in KinderStand stand)
    {
        UIElement icon = null, text = null;
        for (int i = 0; i < stand.Length; i++)
            if (stand[i] is UIElement e)
            {
                if (text != null) icon = text;
                text = e; // letztes Kind: Text, das davor: Icon
            }
        return (icon, text);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        using var stand = NimmKinderStand();
        (UIElement icon, UIElement text) = Teile(in stand);
        double kasten = 0, hoehe = 0;
        if (icon != null)
        {
            // The icon is measured unconstrained; the text then gets whatever space is left.
            icon.Measure(Size.Unendlich);
            kasten = icon.DesiredSize.Width;
            hoehe = icon.DesiredSize.Height;
        }
        if (text == null) return new Size(kasten, hoehe);
        if (icon == null)
        {
            text.Measure(verfuegbar);
            return text.DesiredSize;
        }
        if (Mittig)
        {
            // Stacked: the text keeps the full width but loses the icon height and the gap,
            // floored at 0.
            text.Measure(new Size(verfuegbar.Width, Math.Max(0, verfuegbar.Height - hoehe - Luecke)));
            Size messe = text.DesiredSize;
            return new Size(Math.Max(kasten, messe.Width), hoehe + Luecke + messe.Height);
        }
        // Side by side: a 32-wide icon in 400 available width leaves 352 for the text.
        text.Measure(new Size(Math.Max(0, verfuegbar.Width - kasten - Luecke), verfuegbar.Height));
        Size nachbar = text.DesiredSize;
        return new Size(kasten + Luecke + nachbar.Width, Math.Max(hoehe, nachbar.Height));
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        using var stand = NimmKinderStand();
        (UIElement icon, UIElement text) = Teile(in stand);
        double kasten = icon?.DesiredSize.Width ?? 0,
            hoehe = icon?.DesiredSize.Height ?? 0;
        if (icon == null)
            text?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        else if (Mittig)
        {
            // Centres the icon horizontally, pinned to the left edge when it is wider than the
            // panel.
            icon.Arrange(new Rect(Math.Max(0, (endgroesse.Width - kasten) / 2), 0, kasten, hoehe));
            text?.Arrange(new Rect(0, hoehe + Luecke, endgroesse.Width, Math.Max(0, endgroesse.Height - hoehe - Luecke)));
        }
        else
        {
            icon.Arrange(new Rect(0, 0, kasten, hoehe));
            text?.Arrange(new Rect(kasten + Luecke, 0, Math.Max(0, endgroesse.Width - kasten - Luecke), endgroesse.Height));
        }
        return endgroesse;
    }
}
