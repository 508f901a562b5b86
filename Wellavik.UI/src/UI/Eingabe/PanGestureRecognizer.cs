/*
 * Turns the element's manipulation events into pan reports. Gestartet opens a gesture with a new
 * id and a zero total, Schritt stores the cumulative translation of each non-inertial step, and
 * Beendet or a detach closes the gesture. All three handlers ignore manipulations whose source is
 * not the element itself.
 */
using System;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Verfolgt das Ziehen des Fingers – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.PanGestureRecognizer"/>.
    /// </summary>
    /// <remarks>
    ///   Die Schritte melden die kumulative Versetzung seit dem Start; Trägheitsschritte werden
    ///   nicht gemeldet.
    /// </remarks>
    public sealed class PanGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        /// Incremented at each start, so all reports of one gesture share an id and the next
        /// gesture gets a new one.
        /// </summary>
        private int _geste;
        private bool _laeuft;
        private Wellavik.UI.Media.Point _summe;

        /// <summary>
        ///   Meldet die Schritte – zuerst den Start, dann das Schwenken, zum Schluss das Ende oder
        ///   den Abbruch.
        /// </summary>
        public event EventHandler<PanUpdatedEventArgs>? PanUpdated;

        /// <summary>
        /// Gestenerkennerliste ORs this into the element's ManipulationMode while the recognizer is
        /// in its list.
        /// </summary>
        private protected override ManipulationModes Bedarf =>
            ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Maus;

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

            // Trenne runs before Loese sets Element to null, so this Canceled report still names
            // the element as sender and carries the last total.
            if( _laeuft )
            {
                Melde( GestureStatus.Canceled );
            }
        }

        private void Gestartet( object? sender, ManipulationStartedEventArgs e )
        {
            if( !ReferenceEquals( e.Source, Element ) )
            {
                return;
            }

            _laeuft = true;
            _summe = new Wellavik.UI.Media.Point( );
            _geste++;
            Melde( GestureStatus.Started );
        }

        private void Schritt( object? sender, ManipulationDeltaEventArgs e )
        {
            if( !_laeuft || e.IsInertial || !ReferenceEquals( e.Source, Element ) )
            {
                return;
            }

            _summe = e.Cumulative.Translation;
            Melde( GestureStatus.Running );
        }

        private void Beendet( object? sender, ManipulationCompletedEventArgs e )
        {
            if( !_laeuft || !ReferenceEquals( e.Source, Element ) )
            {
                return;
            }

            // The total comes from the last non-inertial step, not from this event: after steps
            // with cumulative (10,0) and (25,5), Completed carries 25 and 5.
            Melde( GestureStatus.Completed );
        }

        private void Melde( GestureStatus stand )
        {
            // Cleared before raising, so later steps and a detach no longer report this gesture.
            if( stand is GestureStatus.Completed or GestureStatus.Canceled )
            {
                _laeuft = false;
            }

            PanUpdated?.Invoke( Element, new PanUpdatedEventArgs( stand, _geste, _summe.X, _summe.Y ) );
        }
    }
}
