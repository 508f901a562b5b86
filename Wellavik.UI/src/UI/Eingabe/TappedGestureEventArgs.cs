using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente eines erkannten Tippens – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.TappedEventArgs"/>.
    /// </summary>
    public sealed class TappedGestureEventArgs : EventArgs
    {
        /// <summary>
        /// From TapGestureRecognizer, Buttons is always either Primary or Secondary alone.
        /// </summary>
        public TappedGestureEventArgs( object? parameter, ButtonsMask buttons, Wellavik.UI.Media.Point position )
        {
            Parameter = parameter;
            Buttons = buttons;
            Position = position;
        }

        /// <summary>
        ///   Der Parameter der Geste, sofern vorhanden.
        /// </summary>
        public object? Parameter { get; }

        /// <summary>
        ///   Die Taste, mit der getippt wurde.
        /// </summary>
        public ButtonsMask Buttons { get; }

        /// <summary>
        /// Private so callers go through GetPosition. A null relativeTo returns the tap position
        /// unchanged; otherwise Gesten.InElement produces the result.
        /// </summary>
        private Wellavik.UI.Media.Point Position { get; }

        /// <summary>
        ///   Der Ort des Tippens, bezogen auf <paramref name="relativeTo"/>, sofern angegeben –
        ///   MAUIs <c>GetPosition(IElement?)</c>.
        /// </summary>
        public Wellavik.UI.Media.Point? GetPosition( Visual? relativeTo ) =>
            relativeTo is null ? Position : Gesten.InElement( Position, relativeTo );
    }
}
