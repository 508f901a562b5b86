using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Schlichter Klartext ohne jede Auszeichnung.
    /// </summary>
    public sealed class KlartextSprache : ICodeSprache
    {
        /// <summary>Der eine und einzige, ohne Zustand.</summary>
        public static KlartextSprache Instanz { get; } = new();

        /// <summary>
        /// The constructor is private, so Instanz is the only object of this type.
        /// </summary>
        private KlartextSprache()
        {
        }

        /// <inheritdoc />
        public string Name
        {
            get
            {
                return "Text";
            }
        }

        /// <inheritdoc />
        public int Zerlege(ReadOnlySpan<char> zeile, int zustand, List<CodeAbschnitt> abschnitte)
        {
            // No sections are added, and the incoming state is ignored; every line returns 0.
            return 0;
        }
    }
}
