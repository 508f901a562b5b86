using System.Collections.Generic;
using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Textabschnitt, der weitere Abschnitte (<see cref="Inlines"/>) enthält.
/// </summary>
[ContentProperty(nameof(Inlines))]
public class Span : Inline
{
    public Span() => Inlines = new(this);

    public Span(Inline kind)
        : this()
    {
        Inlines.Add(kind);
    }

    public InlineCollection Inlines { get; }

    /// <inheritdoc />
    internal override void Sammle(StringBuilder text, List<(int Start, int Laenge, Inline Quelle)> stuecke, ref int besucht)
    {
        foreach (Inline mittel in Inlines)
        {
            // Begrenzt die Zahl der besuchten Abschnitte, falls sie sich selbst enthalten.
            if (++besucht > 100_000)
            {
                return;
            }

            mittel.Sammle(text, stuecke, ref besucht);
        }
    }
}
