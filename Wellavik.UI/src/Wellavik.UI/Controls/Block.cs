using System.Text;

using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>Die gemeinsame Basis der Absätze, Listen und Tabellen.</summary>
public abstract class Block : WellavikObject
{
    /// <summary>Abhängige Eigenschaft <c>Margin</c> (Vorgabe: 12 unten).</summary>
    public static readonly WellavikProperty<Thickness> MarginProperty =
        WellavikProperty.Register<Block, Thickness>(nameof(Margin),
            new PropertyMetadata<Thickness>(new Thickness(0, 0, 0, 12))
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>Padding</c> (Vorgabe: 0).</summary>
    public static readonly WellavikProperty<Thickness> PaddingProperty =
        WellavikProperty.Register<Block, Thickness>(nameof(Padding),
            new PropertyMetadata<Thickness>(new Thickness(0))
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>Background</c> (null = kein Hintergrund).</summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<Block, Brush?>(nameof(Background),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>BorderBrush</c> (null = kein Rahmen).</summary>
    public static readonly WellavikProperty<Brush?> BorderBrushProperty =
        WellavikProperty.Register<Block, Brush?>(nameof(BorderBrush),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>BorderThickness</c> (Vorgabe: 0, also unsichtbar).</summary>
    public static readonly WellavikProperty<Thickness> BorderThicknessProperty =
        WellavikProperty.Register<Block, Thickness>(nameof(BorderThickness),
            new PropertyMetadata<Thickness>(new Thickness(0))
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>
    /// Abhängige Eigenschaft <c>TextAlignment</c>.
    /// </summary>
    public static readonly WellavikProperty<TextAusrichtung?> TextAlignmentProperty =
        WellavikProperty.Register<Block, TextAusrichtung?>(nameof(TextAlignment),
            new PropertyMetadata<TextAusrichtung?>(default)
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>
    /// Abhängige Eigenschaft <c>LineHeight</c>.
    /// </summary>
    public static readonly WellavikProperty<double> LineHeightProperty =
        WellavikProperty.Register<Block, double>(nameof(LineHeight),
            new PropertyMetadata<double>(double.NaN)
            {
                Validierung = static h => double.IsNaN(h) || (double.IsFinite(h) && h > 0),
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>BreakPageBefore</c>.</summary>
    public static readonly WellavikProperty<bool> BreakPageBeforeProperty =
        WellavikProperty.Register<Block, bool>(nameof(BreakPageBefore),
            new PropertyMetadata<bool>(false)
            {
                Geaendert = static (o, _, _) => ((Block)o).Melde(),
            });

    /// <summary>Die Format-Eigenschaften, deren Änderung gemeldet wird.</summary>
    private static readonly WellavikProperty[] Format =
    [
        TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
        TextElement.FontStyleProperty, TextElement.ForegroundProperty, TextElement.FontStretchProperty,
        TextElement.FontVariationsProperty,
    ];

    /// <summary>Initialisiert den Block.</summary>
    protected Block()
    {
        // The font properties belong to TextElement, so the callbacks in Block's own metadata do
        // not cover them, and each instance subscribes to them here instead. After that, any
        // change to a block's own or font properties goes through Melde and counts once in the
        // document's Stand. Before the block is attached, Dokument is null and those changes are
        // dropped rather than queued. Melde is not virtual, so subscribing from the base
        // constructor never reaches derived-class state that isn't set up yet.
        foreach (var p in Format) Abonniere(p, Melde);
    }

    /// <summary>Der Behälter; null vor der Anfügung.</summary>
    public WellavikObject? Eltern { get; internal set; }

    /// <summary>Das zugehörige Dokument; null vor der Anfügung.</summary>
    public FlowDocument? Dokument => Dokumente.Dokument(this);

    /// <summary>Außenränder.</summary>
    public Thickness Margin { get => GetValue(MarginProperty); set => SetValue(MarginProperty, value); }

    /// <summary>Innenränder zwischen Umrandung und Inhalt.</summary>
    public Thickness Padding { get => GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    /// <summary>Der Hintergrund; null = kein Hintergrund.</summary>
    public Brush? Background { get => GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }

    /// <summary>Der Rahmenpinsel; null = kein Rahmen.</summary>
    public Brush? BorderBrush { get => GetValue(BorderBrushProperty); set => SetValue(BorderBrushProperty, value); }

    /// <summary>Die Rahmenbreite (Vorgabe: 0, also unsichtbar).</summary>
    public Thickness BorderThickness { get => GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }

    /// <summary>Die Ausrichtung; null erbt.</summary>
    public TextAusrichtung? TextAlignment { get => GetValue(TextAlignmentProperty); set => SetValue(TextAlignmentProperty, value); }

    /// <summary>Die Zeilenhöhe (NaN = automatisch).</summary>
    public double LineHeight { get => GetValue(LineHeightProperty); set => SetValue(LineHeightProperty, value); }

    /// <summary>Bricht ab diesem Block eine neue Seite an.</summary>
    public bool BreakPageBefore { get => GetValue(BreakPageBeforeProperty); set => SetValue(BreakPageBeforeProperty, value); }

    /// <summary>Der Textpinsel.</summary>
    public Brush? Foreground { get => GetValue(TextElement.ForegroundProperty); set => SetValue(TextElement.ForegroundProperty, value); }

    /// <summary>Die Schriftfamilie.</summary>
    public string? FontFamily { get => GetValue(TextElement.FontFamilyProperty); set => SetValue(TextElement.FontFamilyProperty, value); }

    /// <summary>Die Schriftgröße in px.</summary>
    public double FontSize { get => GetValue(TextElement.FontSizeProperty); set => SetValue(TextElement.FontSizeProperty, value); }

    /// <summary>Die Schriftstärke als Zahl.</summary>
    public int FontWeight { get => GetValue(TextElement.FontWeightProperty); set => SetValue(TextElement.FontWeightProperty, value); }

    /// <summary>Die Schriftbreite als Zahl.</summary>
    public int FontStretch { get => GetValue(TextElement.FontStretchProperty); set => SetValue(TextElement.FontStretchProperty, value); }

    /// <summary>Die Schriftvariationen.</summary>
    public string? FontVariations { get => GetValue(TextElement.FontVariationsProperty); set => SetValue(TextElement.FontVariationsProperty, value); }

    /// <summary>Der Schriftschnitt.</summary>
    public FontStyle FontStyle { get => GetValue(TextElement.FontStyleProperty); set => SetValue(TextElement.FontStyleProperty, value); }

    /// <summary>Hängt den Klartext des Blocks an.</summary>
    internal abstract void SammleText(StringBuilder text, ref int besucht, int tiefe);

    /// <summary>
    /// Meldet eine Änderung an das zugehörige Dokument.
    /// Ohne Dokument bleibt sie ohne Wirkung.
    /// </summary>
    internal void Melde() => Dokument?.Melde();
}
