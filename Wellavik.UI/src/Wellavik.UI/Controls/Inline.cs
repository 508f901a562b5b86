/*
 * Base for text pieces placed under a TextBlock or paragraph. Each piece knows its parent through
 * Eltern and finds its container by walking up past other pieces, at most 64 steps. Subclasses
 * implement Sammle to append their text and record where it landed. Font, decoration and baseline
 * changes report InlinesGeaendert to the container, while foreground and background changes only
 * repaint a TextBlock. Effective decorations and alignment come from walking the same parent
 * chain.
 */
using System.Collections.Generic;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Basis der Textabschnitte (<see cref="Run"/>, <see cref="Span"/>, <see cref="LineBreak"/>) in einem
/// <see cref="TextBlock"/> oder einem Absatz.
/// </summary>
public abstract class Inline : WellavikObject
{
    /// <summary>
    /// Caps every walk up the parent chain, so a cyclic or very deep chain ends instead of looping.
    /// </summary>
    private const int MaxTiefe = 64;

    /// <summary>Hängt den Text dieses Abschnitts an <paramref name="text"/> an und vermerkt ihn in <paramref name="stuecke"/>.</summary>
    internal abstract void Sammle(System.Text.StringBuilder text, List<(int Start, int Laenge, Inline Quelle)> stuecke, ref int besucht);

    protected Inline()
    {
        // Every font property in Format is hooked to Geaendert; Foreground is hooked only to
        // Neuzeichnen.
        foreach (WellavikProperty zeichenFormat in Format)
        {
            Abonniere(zeichenFormat, () => Geaendert());
        }

        Abonniere(TextElement.ForegroundProperty, Neuzeichnen);
    }

    public TextDecorations TextDecorations
    {
        get => GetValue<TextDecorations>(TextDecorationsProperty);
        set => SetValue<TextDecorations>(TextDecorationsProperty, value);
    }

    public Brush? Background
    {
        get => GetValue<Brush?>(BackgroundProperty);
        set => SetValue<Brush?>(BackgroundProperty, value);
    }

    public BaselineAlignment BaselineAlignment
    {
        get => GetValue<BaselineAlignment>(BaselineAlignmentProperty);
        set => SetValue<BaselineAlignment>(BaselineAlignmentProperty, value);
    }

    /// <summary>
    /// Lets other types in the assembly trigger the protected Geaendert.
    /// </summary>
    internal void MeldeGeaendert() => Geaendert();

    /// <summary>Die eigenen Dekorationen, vereint mit denen aller übergeordneten Abschnitte.</summary>
    public TextDecorations WirksameDekorationen
    {
        get
        {
            TextDecorations wirksam = TextDecorations;
            int schritte = 0;
            for (WellavikObject? eltern = Eltern; eltern is Inline inline && schritte < MaxTiefe; eltern = inline.Eltern, schritte++)
            {
                // Flags are OR-ed, so an own value of None under an Underline parent still yields
                // Underline, and a child cannot remove a parent's decoration.
                wirksam |= inline.TextDecorations;
            }

            return wirksam;
        }
    }

    /// <summary>Die Ausrichtung des nächsten Abschnitts (dieser oder ein übergeordneter), die nicht <see cref="BaselineAlignment.Baseline"/> ist.</summary>
    public BaselineAlignment WirksameLage
    {
        get
        {
            int schritte = 0;
            // Starts at this piece itself and allows MaxTiefe + 1 steps, so this piece and up to
            // 64 ancestors are checked. Example: a Run left at Baseline inside a Span set to
            // Subscript yields Subscript.
            for (WellavikObject? element = this; element is Inline inline && schritte <= MaxTiefe; element = inline.Eltern, schritte++)
            {
                if (inline.BaselineAlignment != BaselineAlignment.Baseline)
                {
                    return inline.BaselineAlignment;
                }
            }

            return Wellavik.UI.Controls.BaselineAlignment.Baseline;
        }
    }

    /// <summary>Der Absatz, der diesen Abschnitt enthält, sonst <c>null</c>.</summary>
    public Paragraph? Absatz => Wurzel as Paragraph;

    /// <summary>
    /// Has only an internal setter; every parent walk in this class starts from this value.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }

    public Brush? Foreground
    {
        get => GetValue<Brush?>(TextElement.ForegroundProperty);
        set => SetValue<Brush?>(TextElement.ForegroundProperty, value);
    }

    public string? FontFamily
    {
        get => GetValue<string?>(TextElement.FontFamilyProperty);
        set => SetValue<string?>(TextElement.FontFamilyProperty, value);
    }

    public double FontSize
    {
        get => GetValue<double>(TextElement.FontSizeProperty);
        set => SetValue<double>(TextElement.FontSizeProperty, value);
    }

    public int FontWeight
    {
        get => GetValue<int>(TextElement.FontWeightProperty);
        set => SetValue<int>(TextElement.FontWeightProperty, value);
    }

    public int FontStretch
    {
        get => GetValue<int>(TextElement.FontStretchProperty);
        set => SetValue<int>(TextElement.FontStretchProperty, value);
    }

    public string? FontVariations
    {
        get => GetValue<string?>(TextElement.FontVariationsProperty);
        set => SetValue<string?>(TextElement.FontVariationsProperty, value);
    }

    public FontStyle FontStyle
    {
        get => GetValue<FontStyle>(TextElement.FontStyleProperty);
        set => SetValue<FontStyle>(TextElement.FontStyleProperty, value);
    }

    /// <summary>Der TextBlock, der diesen Abschnitt enthält, sonst <c>null</c>.</summary>
    public TextBlock? TextBlock => Wurzel as TextBlock;

    /// <summary>Meldet dem enthaltenden TextBlock oder Absatz, dass sich der Text geändert hat.</summary>
    protected void Geaendert()
    {
        WellavikObject? wurzel = Wurzel;
        // Detached pieces, or pieces whose container is neither type, report nothing.
        if (wurzel is TextBlock tafel)
        {
            tafel.InlinesGeaendert();
        }
        else if (wurzel is Paragraph absatz)
        {
            absatz.InlinesGeaendert();
        }
    }

    private void Neuzeichnen()
    {
        WellavikObject? wurzel = Wurzel;
        if (wurzel is TextBlock tafel)
        {
            // A TextBlock only repaints, while a Paragraph receives the same InlinesGeaendert call
            // as a text change.
            tafel.InvalidateVisual();
        }
        else if (wurzel is Paragraph absatz)
        {
            absatz.InlinesGeaendert();
        }
    }

    /// <summary>Das erste übergeordnete Objekt, das kein Abschnitt ist.</summary>
    private WellavikObject? Wurzel
    {
        get
        {
            WellavikObject? wurzel = Eltern;
            int schritte = 0;
            // If 64 steps still end on an Inline, that Inline is returned. It matches neither
            // TextBlock nor Paragraph, so Geaendert, Neuzeichnen, TextBlock and Absatz then see no
            // container.
            while (wurzel is Inline inline && schritte < MaxTiefe)
            {
                wurzel = inline.Eltern;
                schritte++;
            }

            return wurzel;
        }
    }

    /// <summary>
    /// Validation rejects any value with a bit of 0xF8 set, which leaves only the lowest three bits
    /// usable; a change is reported through Geaendert.
    /// </summary>
    public static readonly WellavikProperty<TextDecorations> TextDecorationsProperty = WellavikProperty.Register<Inline, TextDecorations>(nameof(TextDecorations), new PropertyMetadata<TextDecorations>(Wellavik.UI.Controls.TextDecorations.None)
    {
        Validierung = d => ((int)d & 0xF8) == 0,
        Geaendert = (o, _, _) => ((Inline)o).Geaendert()
    });

    /// <summary>
    /// Background uses the repaint path, like Foreground, not Geaendert.
    /// </summary>
    public static readonly WellavikProperty<Brush?> BackgroundProperty = WellavikProperty.Register<Inline, Brush?>(nameof(Background), new PropertyMetadata<Brush?>(null)
    {
        Geaendert = (o, _, _) => ((Inline)o).Neuzeichnen()
    });

    /// <summary>
    /// Validation accepts only values ordered at or below Subscript; a change is reported through
    /// Geaendert.
    /// </summary>
    public static readonly WellavikProperty<BaselineAlignment> BaselineAlignmentProperty = WellavikProperty.Register<Inline, BaselineAlignment>(nameof(BaselineAlignment), new PropertyMetadata<BaselineAlignment>(Wellavik.UI.Controls.BaselineAlignment.Baseline)
    {
        Validierung = ausrichtung => ausrichtung <= BaselineAlignment.Subscript,
        Geaendert = (o, _, _) => ((Inline)o).Geaendert()
    });

    /// <summary>Die Schrifteigenschaften, deren Änderung den Text neu setzen lässt.</summary>
    private static readonly WellavikProperty[] Format = [TextElement.FontFamilyProperty, TextElement.FontSizeProperty, TextElement.FontWeightProperty, TextElement.FontStyleProperty, TextElement.FontStretchProperty, TextElement.FontVariationsProperty];
}
