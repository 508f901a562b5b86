using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Ein Kind-Element in einem Block stellt die Klasse
/// <see cref="BlockUIContainer"/> dar.
/// </summary>
[ContentProperty(nameof(Child))]
public class BlockUIContainer : Block
{
    /// <summary>
    /// Einen Block ohne Kind erzeugt <see cref="BlockUIContainer"/>.
    /// </summary>
    public BlockUIContainer()
    {
    }

    /// <summary>
    /// Einen Block erzeugt <see cref="BlockUIContainer"/> mit dem
    /// Element <paramref name="child"/> als Kind.
    /// </summary>
    /// <param name="child">Das Element.</param>
    public BlockUIContainer(UIElement child)
    {
        // The child goes through the property setter, so its change callback also runs here and
        // the block reports the change.
        Child = child;
    }

    /// <summary>
    /// Das Kind gibt <see cref="Child"/> an.
    /// </summary>
    public UIElement? Child
    {
        get => GetValue(ChildProperty);
        // A changed Child is reported through the Geaendert callback, which calls Melde of the
        // block.
        set => SetValue(ChildProperty, value);
    }

    /// <summary>
    /// <see cref="ChildProperty"/> gibt das Kind an.
    /// </summary>
    public static readonly WellavikProperty<UIElement?> ChildProperty =
        WellavikProperty.Register<BlockUIContainer, UIElement?>(
            nameof(Child), new PropertyMetadata<UIElement?>(null)
        {
            Geaendert = (o, _, _) => ((Block)o).Melde()
        });

    /// <summary>
    /// Sammelt den Text, siehe <see cref="Block"/>, von
    /// <see cref="BlockUIContainer"/>.
    /// </summary>
    internal override void SammleText(
        StringBuilder text, ref int besucht, int tiefe)
    {
        // The child adds no text of its own. One fixed character and a line break hold its place,
        // so the element still takes up one line in the collected text.
        _ = text.Append("￼\n");
    }
}
