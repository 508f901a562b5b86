/*
 * Turns the element's manipulation events into pinch reports. Gestartet opens a gesture, Schritt
 * reports the scale factor of each changing, non-inertial step, and Beendet or a detach ends it.
 * Manipulations from any source other than the element are ignored. Ursprung turns a position in
 * the element into a relative origin.
 */
using System;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Verfolgt das Zusammenziehen und Spreizen der Finger – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.PinchGestureRecognizer"/>.
    /// </summary>
    /// <remarks>
    ///   Jeder laufende Schritt meldet seinen eigenen Maßstab; Schritte ohne Änderung und
    ///   Trägheitsschritte werden nicht gemeldet. Der Ursprung liegt am Element, in Maßen
    ///   <c>[0..1]</c>.
    /// </remarks>
    public sealed class PinchGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        /// True between a start from the element and its end; it gates steps, the end, and the
        /// cancel on detach.
        /// </summary>
        private bool _laeuft;

        /// <summary>
        ///   Meldet die Schritte – zuerst den Start, dann das Zoomen, zum Schluss das Ende oder
        ///   den Abbruch.
        /// </summary>
        public event EventHandler<PinchGestureUpdatedEventArgs>? PinchUpdated;

        private protected override ManipulationModes Bedarf => ManipulationModes.Scale;

        private protected override void Verbinde( UIElement element )
        {
            element.ManipulationStarted += Gestartet;
            element.ManipulationDelta += Schritt;
            element.ManipulationCompleted += Beendet;
        }

        private protected override void Trenne( UIElement element )
        {
            element.ManipulationStarted -= Gestartet;
            element.ManipulationDelta -= Schritt;
            element.ManipulationCompleted -= Beendet;

            if( _laeuft )
            {
                // Trenne runs before Element is cleared, so the sender is still the element; like
                // Completed, this report uses the default scale 1 and the default origin.
                Melde( new PinchGestureUpdatedEventArgs( GestureStatus.Canceled ) );
            }
        }

        private void Gestartet( object? sender, ManipulationStartedEventArgs e )
        {
            if( !ReferenceEquals( e.Source, Element ) )
            {
                return;
            }

            _laeuft = true;
            Melde( new PinchGestureUpdatedEventArgs( GestureStatus.Started, scaleOrigin: Ursprung( e.PositionIn( Element ) ) ) );
        }

        private void Schritt( object? sender, ManipulationDeltaEventArgs e )
        {
            // Each report carries the factor of its own step, not a running product: two steps of
            // 1.1 report 1.1 twice. A step with a factor of exactly 1.0 is skipped.
            if( !_laeuft || e.IsInertial || !ReferenceEquals( e.Source, Element ) || e.Delta.Scale == 1.0 )
            {
                return;
            }

            Melde( new PinchGestureUpdatedEventArgs( GestureStatus.Running, e.Delta.Scale, Ursprung( e.PositionIn( Element ) ) ) );
        }

        private void Beendet( object? sender, ManipulationCompletedEventArgs e )
        {
            if( _laeuft && ReferenceEquals( e.Source, Element ) )
            {
                Melde( new PinchGestureUpdatedEventArgs( GestureStatus.Completed ) );
            }
        }

        /// <summary>
        /// Divides the local point by the element's size and clamps each axis to 0..1, so in bounds
        /// of 200 by 100 the point (50,120) gives (0.25,1). Without a positive width and height, or
        /// with a non-finite coordinate, it returns the centre (0.5,0.5).
        /// </summary>
        private Wellavik.UI.Media.Point Ursprung( Wellavik.UI.Media.Point lokal ) =>
            Element.Bounds is { Width: > 0, Height: > 0 } rahmen &&
            double.IsFinite( lokal.X ) && double.IsFinite( lokal.Y )
                ? new Wellavik.UI.Media.Point( Math.Clamp( lokal.X / rahmen.Width, 0, 1 ), Math.Clamp( lokal.Y / rahmen.Height, 0, 1 ) )
                : new Wellavik.UI.Media.Point( 0.5, 0.5 );

        private void Melde( PinchGestureUpdatedEventArgs args )
        {
            // Cleared before raising, so later steps and a detach no longer report this gesture.
            if( args.Status is GestureStatus.Completed or GestureStatus.Canceled )
            {
                _laeuft = false;
            }

            PinchUpdated?.Invoke( Element, args );
        }
    }
}
