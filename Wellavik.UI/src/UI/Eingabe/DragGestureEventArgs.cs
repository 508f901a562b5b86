using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente während eines Ziehvorgangs, gleichlautend <see cref="Microsoft.Maui.Controls.DragEventArgs"/>.
    /// </summary>
    public sealed class DragGestureEventArgs : EventArgs
    {
        /// <summary>
        /// The accepted operation starts as Copy. The position is stored exactly as the caller
        /// passes it.
        /// </summary>
        public DragGestureEventArgs( DataPackage data, Wellavik.UI.Media.Point position )
        {
            Data = data;
            AcceptedOperation = DataPackageOperation.Copy;
            Position = position;
        }

        /// <summary>
        ///   Das Paket, das gezogen wird.
        /// </summary>
        public DataPackage Data { get; }

        /// <summary>
        ///   Die Handlung, die der Empfänger annimmt (Standard: Kopieren).
        /// </summary>
        public DataPackageOperation AcceptedOperation { get; set; }

        /// <summary>
        /// Private so callers go through GetPosition. With a null relativeTo the stored position
        /// comes back unchanged; otherwise Gesten.InElement produces the result.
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
