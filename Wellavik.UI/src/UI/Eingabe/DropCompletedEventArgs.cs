using System;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente zum Ende eines Ziehvorgangs – gleichlautend <see cref="Microsoft.Maui.Controls.DropCompletedEventArgs"/>.
    /// </summary>
    public sealed class DropCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// DragGestureRecognizer sets this to true for any drop effect other than None.
        /// </summary>
        public DropCompletedEventArgs( bool abgelegt )
        {
            Abgelegt = abgelegt;
        }

        /// <summary>
        ///   Ob der Empfänger das Paket angenommen hat.
        /// </summary>
        public bool Abgelegt { get; }
    }
}
