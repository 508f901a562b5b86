/*
 * Contributes a single newline to collected text.
 */
using System.Collections.Generic;
using System.Text;

namespace Wellavik.UI.Controls;

/// <summary>Ein Zeilenumbruch im Text.</summary>
public class LineBreak : Inline
{
    public LineBreak()
    {
    }

    /// <inheritdoc />
    internal override void Sammle(StringBuilder text, List<(int Start, int Laenge, Inline Quelle)> stuecke, ref int besucht)
    {
        // The piece is recorded at the current length before appending, so its start is the
        // newline's offset.
        stuecke.Add((text.Length, 1, this));
        text.Append('\n');
    }
}
