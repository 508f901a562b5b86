using System;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente eines Schwenkschritts – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.PanUpdatedEventArgs"/>.
    /// </summary>
    public sealed class PanUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Totals default to 0. PanGestureRecognizer gives every step of one pan the same GestureId
        /// and a new one on each Started.
        /// </summary>
        public PanUpdatedEventArgs( GestureStatus type, int gestureId, double totalX = 0, double totalY = 0 )
        {
            StatusType = type;
            GestureId = gestureId;
            TotalX = totalX;
            TotalY = totalY;
        }

        /// <summary>
        ///   Der Stand der Geste.
        /// </summary>
        public GestureStatus StatusType { get; }

        /// <summary>
        ///   Die Kennung der Geste.
        /// </summary>
        public int GestureId { get; }

        /// <summary>
        ///   Die waagrechte Versetzung seit dem Start.
        /// </summary>
        public double TotalX { get; }

        /// <summary>
        ///   Die senkrechte Versetzung seit dem Start.
        /// </summary>
        public double TotalY { get; }
    }
}
