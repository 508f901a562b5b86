using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente des Ablegens – gleichlautend <see cref="Microsoft.Maui.Controls.DropEventArgs"/>.
    /// </summary>
    public sealed class DropEventArgs : EventArgs
    {
        /// <summary>
        /// Receivers get only the read-only view, so they cannot replace the text through this
        /// type. Handled starts false.
        /// </summary>
        public DropEventArgs( DataPackageView data, Wellavik.UI.Media.Point position )
        {
            Data = data;
            Position = position;
        }

        /// <summary>
        ///   Das gezogene Paket, vom Empfänger nur lesbar.
        /// </summary>
        public DataPackageView Data { get; }

        /// <summary>
        ///   Wer <c>true</c> setzt, hat das Ablegen behandelt.
        /// </summary>
        public bool Handled { get; set; }

        /// <summary>
        /// Private so callers go through GetPosition. A null relativeTo returns it unchanged;
        /// otherwise Gesten.InElement produces the result.
        /// </summary>
        private Wellavik.UI.Media.Point Position { get; }

        /// <summary>
        ///   Der Ort des Zeigers, bezogen auf <paramref name="relativeTo"/>, sofern angegeben –
        ///   MAUIs <c>GetPosition(IElement?)</c>.
        /// </summary>
        public Wellavik.UI.Media.Point? GetPosition( Visual? relativeTo ) =>
            relativeTo is null ? Position : Gesten.InElement( Position, relativeTo );
    }
}
