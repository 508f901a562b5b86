using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Einen Listeneintrag stellt die Klasse <see cref="ListItem"/>
/// dar.
/// </summary>
[ContentProperty(nameof(Blocks))]
public class ListItem : WellavikObject
{
    /// <summary>
    /// Einen Listeneintrag erzeugt <see cref="ListItem"/>.
    /// </summary>
    public ListItem()
    {
        // Blocks is created here, and ListItem(Block) chains to this constructor, so the
        // collection exists before its Add.
        Blocks = new(this);
    }

    /// <summary>
    /// <see cref="Blocks"/> gibt die Blöcke im Listeneintrag an.
    /// </summary>
    public BlockCollection Blocks { get; }

    /// <summary>
    /// Einen Listeneintrag mit dem Block <paramref name="block"/>
    /// erzeugt <see cref="ListItem"/>.
    /// </summary>
    /// <param name="block">Der Block.</param>
    public ListItem(Block block)
    : this()
    {
        // Add runs every check of the collection and throws, for example, when the block already
        // has a parent.
        Blocks.Add(block);
    }

    /// <summary>
    /// Der Besitzer gibt <see cref="Eltern"/> an.
    /// </summary>
    public WellavikObject? Eltern { get; internal set; }

    /// <summary>
    /// Die Eltern gibt <see cref="Liste"/> als <see cref="List"/> an.
    /// </summary>
    public List? Liste => Eltern as List;
}
