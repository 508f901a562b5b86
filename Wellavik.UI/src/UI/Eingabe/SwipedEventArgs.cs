using System;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente einer erkannten Wische – MAUIs <see cref="Microsoft.Maui.Controls.SwipedEventArgs"/>.
    /// </summary>
    public sealed class SwipedEventArgs : EventArgs
    {
        /// <summary>
        /// Direction is always one single value, never a combination. Parameter is the recognizer's
        /// CommandParameter at the moment of release.
        /// </summary>
        public SwipedEventArgs( object? parameter, SwipeDirection direction )
        {
            Parameter = parameter;
            Direction = direction;
        }

        /// <summary>
        ///   Der Parameter der Geste, sofern vorhanden.
        /// </summary>
        public object? Parameter { get; }

        /// <summary>
        ///   Die Richtung, in die das Wischen führte.
        /// </summary>
        public SwipeDirection Direction { get; }
    }
}
