using System.Text;

using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Ein fließendes Dokument aus <see cref="Block"/>-Elementen mit abhängigen Format-Eigenschaften.
/// </summary>
[ContentProperty(nameof(Blocks))]
public class FlowDocument : WellavikObject
{
    /// <summary>Abhängige Eigenschaft <c>PagePadding</c>.</summary>
    public static readonly WellavikProperty<Thickness> PagePaddingProperty =
        WellavikProperty.Register<FlowDocument, Thickness>("PagePadding",
            new PropertyMetadata<Thickness>(new Thickness(16))
            {
                Geaendert = static (o, _, _) => ((FlowDocument)o).Melde(),
            });

    /// <summary>
    /// Erwartete Seitenbreite (NaN = Layoutstandard).
    /// </summary>
    public static readonly WellavikProperty<double> PageWidthProperty =
        WellavikProperty.Register<FlowDocument, double>("PageWidth",
            new PropertyMetadata<double>(double.NaN)
            {
                Validierung = static w => double.IsNaN(w) || (double.IsFinite(w) && w > 0),
                Geaendert = static (o, _, _) => ((FlowDocument)o).Melde(),
            });

    /// <summary>Erwartete Seitenhöhe (NaN = Layoutstandard).</summary>
    public static readonly WellavikProperty<double> PageHeightProperty =
        WellavikProperty.Register<FlowDocument, double>("PageHeight",
            new PropertyMetadata<double>(double.NaN)
            {
                Validierung = static w => double.IsNaN(w) || (double.IsFinite(w) && w > 0),
                Geaendert = static (o, _, _) => ((FlowDocument)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>Background</c> (null = kein Hintergrund).</summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty =
        WellavikProperty.Register<FlowDocument, Brush?>("Background",
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = static (o, _, _) => ((FlowDocument)o).Melde(),
            });

    /// <summary>Abhängige Eigenschaft <c>TextAlignment</c> (Vorgabe vorne).</summary>
    public static readonly WellavikProperty<TextAusrichtung> TextAlignmentProperty =
        WellavikProperty.Register<FlowDocument, TextAusrichtung>("TextAlignment",
            new PropertyMetadata<TextAusrichtung>(TextAusrichtung.Vorne)
            {
                Geaendert = static (o, _, _) => ((FlowDocument)o).Melde(),
            });

    /// <summary>Die Format-Eigenschaften, deren Änderung gemeldet wird.</summary>
    private static readonly WellavikProperty[] Format =
    [
        TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty,
        TextElement.FontStyleProperty, TextElement.ForegroundProperty, TextElement.FontStretchProperty,
        TextElement.FontVariationsProperty,
    ];

    /// <summary>Initialisiert ein neues, leeres Dokument.</summary>
    public FlowDocument()
    {
        // Blocks must exist before the chained constructors call Blocks.Add, and the collection is
        // given this document as its owner.
        Blocks = new BlockCollection(this);
        // Änderungen an den Schrift-Eigenschaften werden gemeldet.
        foreach (var p in Format) Abonniere(p, Melde);
    }

    /// <summary>Initialisiert ein Dokument aus einem Block.</summary>
    public FlowDocument(Block block) : this() => Blocks.Add(block);

    /// <summary>Initialisiert ein Dokument aus mehreren Blöcken.</summary>
    public FlowDocument(params Block[] bloecke) : this()
    {
        // The params array is only null when null is passed explicitly; that case fails before any
        // block is added. An empty array gives an empty document.
        ArgumentNullException.ThrowIfNull(bloecke);
        // Blocks are added in argument order, which is also the order in which Text concatenates
        // them.
        foreach (var block in bloecke) Blocks.Add(block);
    }

    /// <summary>Blöcke des Dokuments (obere Ebene; Container schachteln eigenständig).</summary>
    public BlockCollection Blocks { get; }

    /// <summary>Innenränder der Seite.</summary>
    public Thickness PagePadding
    {
        get => GetValue(PagePaddingProperty);
        set => SetValue(PagePaddingProperty, value);
    }

    /// <summary>Optionale Seitenbreite; NaN erzwingt sie nicht.</summary>
    public double PageWidth
    {
        get => GetValue(PageWidthProperty);
        // Only NaN or a finite value above 0 passes Validierung; 0, negatives and infinity do not.
        set => SetValue(PageWidthProperty, value);
    }

    /// <summary>Optionale Seitenhöhe; NaN erzwingt sie nicht.</summary>
    public double PageHeight
    {
        get => GetValue(PageHeightProperty);
        // Same rule as PageWidth: NaN or a finite value above 0.
        set => SetValue(PageHeightProperty, value);
    }

    /// <summary>Der Hintergrund; null = kein Hintergrund.</summary>
    public Brush? Background
    {
        get => GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    /// <summary>Die Vorgabe-Ausrichtung; Blöcke dürfen eine eigene Ausrichtung setzen.</summary>
    public TextAusrichtung TextAlignment
    {
        get => GetValue(TextAlignmentProperty);
        // This property is not nullable, unlike Block.TextAlignment, so there is always a value
        // for blocks whose own alignment is null.
        set => SetValue(TextAlignmentProperty, value);
    }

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

    /// <summary>Wird ausgelöst, wenn sich Blöcke oder Eigenschaften ändern.</summary>
    public event EventHandler? Geaendert;

    /// <summary>Zählt jede Änderung am Dokumentinhalt.</summary>
    public int Stand { get; private set; }

    /// <summary>
    /// Der gesamte Inhalt als Klartext.
    /// </summary>
    public string Text
    {
        get
        {
            // Text is rebuilt on every read, so its cost grows with the whole content.
            var b = new StringBuilder();
            // One counter is shared by ref across all top-level blocks, so it keeps adding up over
            // the whole document instead of restarting for each block.
            var besucht = 0;
            // Top-level blocks start at depth 0. No separator is inserted here, so any spacing
            // between blocks comes from SammleText. With no blocks, the result is an empty string.
            foreach (var block in Blocks) block.SammleText(b, ref besucht, 0);
            return b.ToString();
        }
    }

    /// <summary>Zählt eine Inhaltsänderung (Block-Eigenschaften tun das über <see cref="Melde"/>).</summary>
    internal void Melde()
    {
        // Stand is incremented before the event is raised, so handlers already see the new value.
        // In the default unchecked context, it wraps to int.MinValue after int.MaxValue changes,
        // so only equality comparisons stay meaningful.
        Stand++;
        // With no handler attached, the change is still counted in Stand. Handlers run
        // synchronously inside whatever setter or collection change triggered Melde.
        Geaendert?.Invoke(this, EventArgs.Empty);
    }
}
