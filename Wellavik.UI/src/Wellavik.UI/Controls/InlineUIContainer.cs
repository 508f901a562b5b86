/*
 * Lets a UIElement take part in a line of inline content: changing Child runs Geaendert through
 * the property metadata, and text gathering represents the whole container as a single character.
 */
using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>
/// Bettet eine <see cref="UIElement"/> innerhalb einer Zeile ein. <see cref="Child"/> ist die Standardeigenschaft im Auszeichnungsdokument.
/// </summary>
[ContentProperty(nameof(Child))]
public class InlineUIContainer : Inline
{
    public InlineUIContainer() { }
    public InlineUIContainer(UIElement child) { Child = child; }

    public static readonly WellavikProperty<UIElement?> ChildProperty =
        WellavikProperty.Register<InlineUIContainer, UIElement?>(nameof(Child),
            new PropertyMetadata<UIElement?>(default) { Geaendert = static (o, _, _) => ((InlineUIContainer)o).Geaendert() });

    public UIElement? Child { get => GetValue(ChildProperty); set => SetValue(ChildProperty, value); }

    internal override void Sammle(StringBuilder text, List<(int Start, int Laenge, Inline Quelle)> stuecke, ref int besucht)
    {
        // The piece starts at the current text length and covers just the U+FFFC object
        // replacement character appended next.
        stuecke.Add((text.Length, 1, this));
        text.Append('\uFFFC');
    }
}
