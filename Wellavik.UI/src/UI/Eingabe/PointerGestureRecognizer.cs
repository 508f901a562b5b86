using System;
using System.Windows.Input;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Ereignisargumente eines Zeigerereignisses – MAUIs <see cref="Microsoft.Maui.Controls.PointerEventArgs"/>.
    /// </summary>
    public sealed class PointerGestureEventArgs : EventArgs
    {
        /// <summary>
        /// The recognizer maps only a changed right button to Secondary; every other case reports
        /// Primary.
        /// </summary>
        public PointerGestureEventArgs( Wellavik.UI.Media.Point position, ButtonsMask button )
        {
            Position = position;
            Button = button;
        }

        /// <summary>
        /// Private so callers go through GetPosition. A null relativeTo returns the raw position;
        /// otherwise Gesten.InElement produces the result.
        /// </summary>
        private Wellavik.UI.Media.Point Position { get; }

        /// <summary>
        ///   Die Taste, die zum Ereignis gehört.
        /// </summary>
        public ButtonsMask Button { get; }

        /// <summary>
        ///   Der Ort des Zeigers, bezogen auf <paramref name="relativeTo"/>, sofern angegeben –
        ///   MAUIs <c>GetPosition(IElement?)</c>.
        /// </summary>
        public Wellavik.UI.Media.Point? GetPosition( Visual? relativeTo ) =>
            relativeTo is null ? Position : Gesten.InElement( Position, relativeTo );
    }

    /// <summary>
    ///   Meldet, was der Zeiger über dem Element tut – Betreten, Verlassen, Bewegen, Drücken und
    ///   Loslassen –, gleichlautend zu <see cref="Microsoft.Maui.Controls.PointerGestureRecognizer"/>.
    /// </summary>
    public sealed class PointerGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        ///   Ein Befehl, der läuft, wenn der Zeiger das Element betritt – MAUIs
        ///   <c>PointerEnteredCommand</c>.
        /// </summary>
        public ICommand? PointerEnteredCommand { get; set; }

        /// <summary>
        ///   Der Parameter, den <see cref="PointerEnteredCommand"/> bekommt (MAUIs
        ///   <c>PointerEnteredCommandParameter</c>).
        /// </summary>
        public object? PointerEnteredCommandParameter { get; set; }

        /// <summary>
        ///   Ein Befehl, der läuft, wenn der Zeiger das Element verlässt – MAUIs
        ///   <c>PointerExitedCommand</c>.
        /// </summary>
        public ICommand? PointerExitedCommand { get; set; }

        /// <summary>
        ///   Der Parameter, den <see cref="PointerExitedCommand"/> bekommt (MAUIs
        ///   <c>PointerExitedCommandParameter</c>).
        /// </summary>
        public object? PointerExitedCommandParameter { get; set; }

        /// <summary>
        ///   Ein Befehl, der läuft, wenn sich der Zeiger über dem Element bewegt – MAUIs
        ///   <c>PointerMovedCommand</c>.
        /// </summary>
        public ICommand? PointerMovedCommand { get; set; }

        /// <summary>
        ///   Der Parameter, den <see cref="PointerMovedCommand"/> bekommt (MAUIs <c>PointerMovedCommandParameter</c>).
        /// </summary>
        public object? PointerMovedCommandParameter { get; set; }

        /// <summary>
        ///   Ein Befehl, der läuft, wenn über dem Element eine Taste gedrückt wird – MAUIs
        ///   <c>PointerPressedCommand</c>.
        /// </summary>
        public ICommand? PointerPressedCommand { get; set; }

        /// <summary>
        ///   Der Parameter, den <see cref="PointerPressedCommand"/> bekommt (MAUIs
        ///   <c>PointerPressedCommandParameter</c>).
        /// </summary>
        public object? PointerPressedCommandParameter { get; set; }

        /// <summary>
        ///   Ein Befehl, der läuft, wenn über dem Element eine Taste losgelassen wird
        ///   – MAUIs <c>PointerReleasedCommand</c>.
        /// </summary>
        public ICommand? PointerReleasedCommand { get; set; }

        /// <summary>
        ///   Der Parameter, den <see cref="PointerReleasedCommand"/> bekommt (MAUIs
        ///   <c>PointerReleasedCommandParameter</c>).
        /// </summary>
        public object? PointerReleasedCommandParameter { get; set; }

        /// <summary>
        ///   Meldet, dass der Zeiger das Element betritt.
        /// </summary>
        public event EventHandler<PointerGestureEventArgs>? PointerEntered;

        /// <summary>
        ///   Meldet, dass der Zeiger das Element verlässt.
        /// </summary>
        public event EventHandler<PointerGestureEventArgs>? PointerExited;

        /// <summary>
        ///   Meldet, dass sich der Zeiger über dem Element bewegt.
        /// </summary>
        public event EventHandler<PointerGestureEventArgs>? PointerMoved;

        /// <summary>
        ///   Meldet, dass über dem Element eine Taste gedrückt wird.
        /// </summary>
        public event EventHandler<PointerGestureEventArgs>? PointerPressed;

        /// <summary>
        ///   Meldet, dass über dem Element eine Taste losgelassen wird.
        /// </summary>
        public event EventHandler<PointerGestureEventArgs>? PointerReleased;

        /// <summary>
        /// Bubbling pointer events with handledEventsToo, so events already handled by the element
        /// or a child are still reported. Nothing here marks an event handled, so other handlers
        /// still run.
        /// </summary>
        private protected override void Verbinde( UIElement element )
        {
            element.AddHandler<PointerEventArgs>( UIElement.PointerEnteredEvent, Betreten, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PointerExitedEvent, Verlassen, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PointerMovedEvent, Bewegt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PointerPressedEvent, Gedrueckt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PointerReleasedEvent, Losgelassen, handledEventsToo: true );
        }

        /// <summary>
        /// New delegates remove the old ones because delegates compare equal by target and method.
        /// The recognizer keeps no state between events, so nothing needs resetting.
        /// </summary>
        private protected override void Trenne( UIElement element )
        {
            element.RemoveHandler( UIElement.PointerEnteredEvent, new RoutedEventHandler<PointerEventArgs>( Betreten ) );
            element.RemoveHandler( UIElement.PointerExitedEvent, new RoutedEventHandler<PointerEventArgs>( Verlassen ) );
            element.RemoveHandler( UIElement.PointerMovedEvent, new RoutedEventHandler<PointerEventArgs>( Bewegt ) );
            element.RemoveHandler( UIElement.PointerPressedEvent, new RoutedEventHandler<PointerEventArgs>( Gedrueckt ) );
            element.RemoveHandler( UIElement.PointerReleasedEvent, new RoutedEventHandler<PointerEventArgs>( Losgelassen ) );
        }

        private void Betreten( object? sender, PointerEventArgs e ) =>
            Melde( PointerEntered, e, PointerEnteredCommand, PointerEnteredCommandParameter );

        private void Verlassen( object? sender, PointerEventArgs e ) =>
            Melde( PointerExited, e, PointerExitedCommand, PointerExitedCommandParameter );

        private void Bewegt( object? sender, PointerEventArgs e ) =>
            Melde( PointerMoved, e, PointerMovedCommand, PointerMovedCommandParameter );

        private void Gedrueckt( object? sender, PointerEventArgs e ) =>
            Melde( PointerPressed, e, PointerPressedCommand, PointerPressedCommandParameter );

        private void Losgelassen( object? sender, PointerEventArgs e ) =>
            Melde( PointerReleased, e, PointerReleasedCommand, PointerReleasedCommandParameter );

        /// <summary>
        /// The event is raised first and the command second. The event arguments do not carry the
        /// command parameter. A missing handler or command skips only that part. If a handler
        /// throws, the command does not run.
        /// </summary>
        private void Melde( EventHandler<PointerGestureEventArgs>? ereignis, PointerEventArgs e, ICommand? befehl, object? parameter )
        {
            // Only a change of the right button gives Secondary. The middle button, and events
            // with no changed button such as enter, exit and move, report Primary.
            ButtonsMask taste = e.GeaenderteTaste == ZeigerTasten.Rechts ? ButtonsMask.Secondary : ButtonsMask.Primary;

            ereignis?.Invoke( Element, new PointerGestureEventArgs( e.Position, taste ) );
            Fuehre( befehl, parameter );
        }
    }
}
