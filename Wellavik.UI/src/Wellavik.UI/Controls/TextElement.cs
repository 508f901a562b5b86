using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Textschrift-Properties als angehängte, über den Baum vererbte Properties. Ohne gesetzten Wert
/// fallen Familie, Größe und Vordergrund auf die Themeschlüssel zurück.
/// </summary>
public sealed class TextElement
{
    /// <summary>
    /// Obergrenze der Schriftgröße in px.
    /// </summary>
    public const double MaxGroesse = 10000;

    private TextElement()
    {
    }

    private static readonly Lazy<Schriftbibliothek> Standard = new(() =>
    {
        var bibliothek = new Schriftbibliothek(134217728L, 10000, 20000);
        bibliothek.DurchsucheSystemschriften();
        // Die mitgelieferten Schriften dahinter.
        Projektschriften.Verbinde(bibliothek);
        return bibliothek;
    });

    public static readonly WellavikProperty<Brush?> ForegroundProperty =
        WellavikProperty.RegisterAttached<TextElement, Brush?>("Foreground",
            new PropertyMetadata<Brush?>(null)
            {
                Inherits = true,
                Geaendert = static (o, _, _) => (o as Visual)?.InvalidateVisual(),
            });

    public static readonly WellavikProperty<string> FontFamilyProperty =
        WellavikProperty.RegisterAttached<TextElement, string>("FontFamily",
            new PropertyMetadata<string>("") { Inherits = true, Validierung = static w => w is not null, Geaendert = Neumessen });

    public static readonly WellavikProperty<double> FontSizeProperty =
        WellavikProperty.RegisterAttached<TextElement, double>("FontSize",
            new PropertyMetadata<double>(double.NaN)
            {
                Inherits = true,
                Validierung = static w => double.IsNaN(w) || w is > 0 and <= MaxGroesse,
                Geaendert = Neumessen,
            });

    /// <summary>
    /// 1–1000, 400 normal.
    /// </summary>
    public static readonly WellavikProperty<int> FontWeightProperty =
        WellavikProperty.RegisterAttached<TextElement, int>("FontWeight",
            new PropertyMetadata<int>(400) { Inherits = true, Validierung = static w => w is >= 1 and <= 1000, Geaendert = Neumessen });

    public static readonly WellavikProperty<FontStyle> FontStyleProperty =
        WellavikProperty.RegisterAttached<TextElement, FontStyle>(nameof(FontStyle),
            new PropertyMetadata<FontStyle>(FontStyle.Normal)
            {
                Inherits = true,
                Validierung = static w => w is FontStyle.Normal or FontStyle.Italic,
                Geaendert = Neumessen,
            });

    /// <summary>
    /// Breitenstufe 1–9, die Stufen von OpenType: 1 sehr kompakt, 5 normal, 9 sehr weit.
    /// </summary>
    public static readonly WellavikProperty<int> FontStretchProperty =
        WellavikProperty.RegisterAttached<TextElement, int>("FontStretch",
            new PropertyMetadata<int>(5)
            {
                Inherits = true,
                Validierung = static w => w is >= 1 and <= 9,
                Geaendert = Neumessen,
            });

    /// <summary>
    /// Variationsliste als Text <c>"wght=450 wdth=87.5"</c>. Eine statische Schrift übergeht sie stillschweigend.
    /// </summary>
    public static readonly WellavikProperty<string> FontVariationsProperty =
        WellavikProperty.RegisterAttached<TextElement, string>("FontVariations",
            new PropertyMetadata<string>("") { Inherits = true, Validierung = static w => w is not null, Geaendert = Neumessen });

    /// <summary>
    /// Die zu verwendende Schriftbibliothek; ohne Wert gilt die Standardbibliothek.
    /// </summary>
    public static readonly WellavikProperty<Schriftbibliothek?> SchriftbibliothekProperty =
        WellavikProperty.RegisterAttached<TextElement, Schriftbibliothek?>(nameof(Schriftbibliothek),
            new PropertyMetadata<Schriftbibliothek?>(null) { Inherits = true, Geaendert = Neumessen });

    /// <summary>Die über die gesamte Lebensdauer verknüpfte Standardbibliothek.</summary>
    public static Schriftbibliothek StandardBibliothek => Standard.Value;

    public static Brush? GetForeground(WellavikObject o) => o.GetValue(ForegroundProperty);
    public static void SetForeground(WellavikObject o, Brush? wert) => o.SetValue(ForegroundProperty, wert);
    public static string GetFontFamily(WellavikObject o) => o.GetValue(FontFamilyProperty);
    public static void SetFontFamily(WellavikObject o, string wert) => o.SetValue(FontFamilyProperty, wert);
    public static double GetFontSize(WellavikObject o) => o.GetValue(FontSizeProperty);
    public static void SetFontSize(WellavikObject o, double wert) => o.SetValue(FontSizeProperty, wert);
    public static int GetFontStretch(WellavikObject o) => o.GetValue(FontStretchProperty);
    public static void SetFontStretch(WellavikObject o, int wert) => o.SetValue(FontStretchProperty, wert);
    public static string GetFontVariations(WellavikObject o) => o.GetValue(FontVariationsProperty);
    public static void SetFontVariations(WellavikObject o, string wert) => o.SetValue(FontVariationsProperty, wert);
    public static Schriftbibliothek? GetSchriftbibliothek(WellavikObject o) => o.GetValue(SchriftbibliothekProperty);
    public static void SetSchriftbibliothek(WellavikObject o, Schriftbibliothek? wert) => o.SetValue(SchriftbibliothekProperty, wert);

    /// <summary>
    /// Löst die Schrift mit den am Element wirksamen Schrift-Properties auf.
    /// </summary>
    public static Schrift LoeseSchrift(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return LoeseSchrift(element, element.GetValue(FontFamilyProperty),
            element.GetValue(FontWeightProperty), element.GetValue(FontStyleProperty),
            element.GetValue(FontStretchProperty), element.GetValue(FontVariationsProperty));
    }

    /// <summary>
    /// Löst die Schrift mit der angegebenen Familie, dem Gewicht und dem Stil auf; Breite und
    /// Schriftvariationen kommen vom Kontext.
    /// </summary>
    public static Schrift LoeseSchrift(FrameworkElement kontext, string familie, int gewicht,
        FontStyle stil)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        return LoeseSchrift(kontext, familie, gewicht, stil,
            kontext.GetValue(FontStretchProperty), kontext.GetValue(FontVariationsProperty));
    }

    /// <summary>
    /// Löst die Schrift am angegebenen Kontext auf; bei einer Variationsschrift wird
    /// <paramref name="variationen"/> angewandt, im Format der Property:
    /// <c>"wght=450 wdth=87.5"</c>.
    /// </summary>
    public static Schrift? LoeseSchrift(FrameworkElement kontext, string familie, int gewicht,
        FontStyle stil, int breite, string variationen)
    {
        ArgumentNullException.ThrowIfNull(kontext);

        var bibliothek = WirksameBibliothek(kontext);

        if (familie is null) familie = "";
        if (familie.Length == 0) familie = kontext.FindResource(Theme.Schriftfamilie, "") ?? "";

        var italic = stil == FontStyle.Italic;
        var schrift = familie.Length > 0 ? bibliothek.Finde(familie, gewicht, breite, italic) : null;
        // Eine unbekannte Familie fällt auf die des Themes zurück.
        schrift ??= bibliothek.Finde(kontext.FindResource(Theme.Schriftfamilie, "") ?? "", gewicht, breite, italic);
        schrift ??= bibliothek.Rueckfall(gewicht, breite, italic);

        if (schrift is not null && schrift.IstVariabel && !string.IsNullOrEmpty(variationen))
            schrift = schrift.Instanz(Schriftvariationen.Lies(variationen));

        return schrift;
    }

    /// <summary>Die am Ausgangspunkt wirksame Bibliothek oder die Standardbibliothek.</summary>
    public static Schriftbibliothek WirksameBibliothek(WellavikObject element)
        => element.GetValue(SchriftbibliothekProperty) ?? StandardBibliothek;

    /// <summary>
    /// Die am Element wirksame Schriftgröße; ohne Wert die des Themes.
    /// </summary>
    public static double WirksameGroesse(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return WirksameGroesse(element, element.GetValue(FontSizeProperty));
    }

    /// <summary>
    /// Ersetzt NaN durch die Themegröße, nicht endliche oder nicht positive Werte durch 14 und
    /// begrenzt das Ergebnis auf <see cref="MaxGroesse"/>.
    /// </summary>
    public static double WirksameGroesse(FrameworkElement kontext, double groesse)
    {
        ArgumentNullException.ThrowIfNull(kontext);
        if (double.IsNaN(groesse)) groesse = kontext.FindResource(Theme.Schriftgroesse, 14.0);
        if (!double.IsFinite(groesse) || groesse <= 0) return 14;
        return Math.Min(groesse, MaxGroesse);
    }

    /// <summary>
    /// Am Element wirksamer Textvordergrund: der explizite Wert, sonst <see cref="Theme.Textfarbe"/>
    /// aus dem Theme, sonst Schwarz.
    /// </summary>
    public static Brush? WirksamerVordergrund(FrameworkElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var wert = element.GetValue(ForegroundProperty);
        if (wert is not null) return wert;
        wert = element.FindResource<Brush?>(Theme.Textfarbe, null);
        wert ??= Schwarz;
        return wert;
    }

    /// <summary>
    /// Eine geänderte Schrift-Property erfordert eine neue Messung.
    /// </summary>
    private static void Neumessen(WellavikObject o, string a, string b) { (o as UIElement)?.InvalidateMeasure(); }
    private static void Neumessen(WellavikObject o, double a, double b) { (o as UIElement)?.InvalidateMeasure(); }
    private static void Neumessen(WellavikObject o, int a, int b) { (o as UIElement)?.InvalidateMeasure(); }
    private static void Neumessen(WellavikObject o, FontStyle a, FontStyle b) { (o as UIElement)?.InvalidateMeasure(); }
    private static void Neumessen(WellavikObject o, Schriftbibliothek? a, Schriftbibliothek? b) { (o as UIElement)?.InvalidateMeasure(); }

    /// <summary>
    /// Letzter Rückfall für den Textvordergrund.
    /// </summary>
    private static readonly SolidColorBrush Schwarz =
        new(Color.FromRgb(0x00, 0x00, 0x00));
}
