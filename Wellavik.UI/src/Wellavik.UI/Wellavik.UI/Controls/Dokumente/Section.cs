using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine Folge von Blöcken, im Markup &lt;Section&gt;, stellt die
/// Klasse <see cref="Section"/> dar.
/// </summary>
[ContentProperty(nameof(Blocks))]
public class Section : Block
{
    /// <summary>
    /// Einen Abschnitt erzeugt <see cref="Section"/>.
    /// </summary>
    public Section()
    {
        // Section(Block) chains to this constructor, so Blocks exists before the Add.
        Blocks = new(this);
    }

    /// <summary>
    /// <see cref="Blocks"/> gibt die Blöcke des Abschnitts an.
    /// </summary>
    public BlockCollection Blocks { get; }

    /// <summary>
    /// Einen Abschnitt mit dem Block <paramref name="block"/>
    /// erzeugt <see cref="Section"/>.
    /// </summary>
    /// <param name="block">Der Block.</param>
    public Section(Block block)
    : this()
    {
        Blocks.Add(block);
    }

    /// <summary>
    /// Sammelt den Text, siehe <see cref="Block"/>, von
    /// <see cref="Section"/>.
    /// </summary>
    internal override void SammleText(
        StringBuilder text, ref int besucht, int tiefe)
    {
        // At MaxTiefe nothing more is collected. Each child block is visited one level deeper.
        if (tiefe >= BlockCollection.MaxTiefe)
        {
            return;
        }
        foreach (Block block in Blocks)
        {
            block.SammleText(text, ref besucht, tiefe + 1);
        }
    }
}
