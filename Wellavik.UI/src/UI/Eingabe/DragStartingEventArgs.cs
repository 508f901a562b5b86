using System;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente zum Start eines Ziehvorgangs – gleichlautend <see cref="Microsoft.Maui.Controls.DragStartingEventArgs"/>.
    /// </summary>
    public sealed class DragStartingEventArgs : EventArgs
    {
        /// <summary>
        ///   Wer <c>true</c> setzt, bricht das Ziehen ab.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        ///   Das Paket, das gezogen wird.
        /// </summary>
        public DataPackage Data { get; } = new( );
    }
}
