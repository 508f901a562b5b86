using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente eines Zoomschritts – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.PinchGestureUpdatedEventArgs"/>.
    /// </summary>
    public sealed class PinchGestureUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// A scale of 1 means no change. The default origin is used by Completed and Canceled,
        /// which carry no position.
        /// </summary>
        public PinchGestureUpdatedEventArgs( GestureStatus status, double scale = 1, Wellavik.UI.Media.Point scaleOrigin = default )
        {
            Status = status;
            Scale = scale;
            ScaleOrigin = scaleOrigin;
        }

        /// <summary>
        ///   Der Stand der Geste.
        /// </summary>
        public GestureStatus Status { get; }

        /// <summary>
        ///   Der Maßstab dieses Schritts.
        /// </summary>
        public double Scale { get; }

        /// <summary>
        ///   Der Ursprung des Zooms im Element, in Maßen <c>[0..1]</c>.
        /// </summary>
        public Wellavik.UI.Media.Point ScaleOrigin { get; }
    }
}
