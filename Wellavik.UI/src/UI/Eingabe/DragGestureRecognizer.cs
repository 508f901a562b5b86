/*
 * Starts a platform drag-and-drop from the element once a left-button press has moved far enough.
 * Gedrueckt records the pointer id and start point. Bewegt checks the distance, raises
 * DragStarting so handlers can fill the package, passes the package to DragDrop.DoDragDrop and
 * relays its end as DropCompleted. Losgelassen and Trenne forget the recorded press.
 */
using System;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Startet einen Ziehvorgang, sobald der Zeiger mit gedrückter linker Taste ein Stück
    ///   bewegt wird – gleichlautend zu MAUIs <see cref="Microsoft.Maui.Controls.DragGestureRecognizer"/>.
    /// </summary>
    public sealed class DragGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        /// Id of the pointer whose left press may still start a drag, or null when none is tracked;
        /// a null never equals an id, so moves and releases are ignored then.
        /// </summary>
        private uint? _zeiger;
        private Wellavik.UI.Media.Point _start;

        /// <summary>
        ///   Ob vom Element gezogen werden darf (Standard: <c>true</c>).
        /// </summary>
        public bool CanDrag { get; set; } = true;

        /// <summary>
        ///   Meldet, dass das Ziehen beginnt; hier wird das Paket gefüllt (MAUIs
        ///   <c>DragStarting</c>).
        /// </summary>
        public event EventHandler<DragStartingEventArgs>? DragStarting;

        /// <summary>
        ///   Meldet, dass der Ziehvorgang beendet ist, und ob das Paket abgelegt wurde.
        /// </summary>
        public event EventHandler<DropCompletedEventArgs>? DropCompleted;

        private protected override void Verbinde( UIElement element )
        {
            // Preview handlers with handledEventsToo still see presses, moves and releases that
            // another handler has marked handled.
            element.AddHandler<PointerEventArgs>( UIElement.PreviewPointerPressedEvent, Gedrueckt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PreviewPointerMovedEvent, Bewegt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PreviewPointerReleasedEvent, Losgelassen, handledEventsToo: true );
        }

        private protected override void Trenne( UIElement element )
        {
            element.RemoveHandler( UIElement.PreviewPointerPressedEvent, new RoutedEventHandler<PointerEventArgs>( Gedrueckt ) );
            element.RemoveHandler( UIElement.PreviewPointerMovedEvent, new RoutedEventHandler<PointerEventArgs>( Bewegt ) );
            element.RemoveHandler( UIElement.PreviewPointerReleasedEvent, new RoutedEventHandler<PointerEventArgs>( Losgelassen ) );

            // Forgets a pending press, so a move after reattaching cannot start a drag from it.
            _zeiger = null;
        }

        private void Gedrueckt( object? sender, PointerEventArgs e )
        {
            if( e.GeaenderteTaste == ZeigerTasten.Links && CanDrag )
            {
                _zeiger = e.ZeigerId;
                _start = e.Position;
            }
        }

        private void Losgelassen( object? sender, PointerEventArgs e )
        {
            if( _zeiger == e.ZeigerId )
            {
                _zeiger = null;
            }
        }

        private void Bewegt( object? sender, PointerEventArgs e )
        {
            if( _zeiger != e.ZeigerId || Element is not UIElement element )
            {
                return;
            }

            // The drag waits only while both axes stay under 4 units: from a start of (10,10), a
            // move to (13,12) keeps waiting and (14,10) starts the drag.
            if( Math.Abs( e.Position.X - _start.X ) < 4 && Math.Abs( e.Position.Y - _start.Y ) < 4 )
            {
                return;
            }

            // Cleared before DragStarting is raised, so each press starts at most one drag, even
            // if a handler cancels it.
            _zeiger = null;

            DragStartingEventArgs args = new( );
            DragStarting?.Invoke( element, args );

            if( args.Cancel )
            {
                return;
            }

            ZiehVorgang effects = DragDrop.DoDragDrop( element, args.Data.AlsDataObject( ), DragDropEffects.Copy | DragDropEffects.Move, null );

            if( effects is null )
            {
                return;
            }

            // The drop counts as accepted for any result other than None.
            effects.Beendet += ( _, ergebnis ) =>
                DropCompleted?.Invoke( element, new DropCompletedEventArgs( ergebnis != DragDropEffects.None ) );

            e.Handled = true;
        }
    }
}
