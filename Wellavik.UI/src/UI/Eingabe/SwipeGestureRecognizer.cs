using System;
using System.Windows.Input;
using Wellavik.UI.Controls;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Meldet das Wischen – eine Bewegung mit gedrückter linker Taste nach links, rechts, oben
    ///   oder unten – gleichlautend zu MAUIs <see cref="Microsoft.Maui.Controls.SwipeGestureRecognizer"/>.
    /// </summary>
    public sealed class SwipeGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        ///   Die Schwelle, die von Haus aus gilt.
        /// </summary>
        public const double StandardSchwelle = 100;

        /// <summary>
        /// Always finite and greater than 0, as enforced by Threshold.
        /// </summary>
        private double _schwelle = StandardSchwelle;
        /// <summary>
        /// Id of the pointer whose left press waits for its release; null while no swipe is armed.
        /// </summary>
        private uint? _zeiger;
        private Wellavik.UI.Media.Point _start;

        /// <summary>
        ///   Die zugelassenen Wischrichtungen – MAUIs <c>Direction</c>.
        /// </summary>
        public SwipeDirection Direction { get; set; }

        /// <summary>
        ///   Die Strecke, die das Wischen mindestens zurücklegen muss. Der Standard ist
        ///   <see cref="StandardSchwelle"/>.
        /// </summary>
        public double Threshold
        {
            get => _schwelle;
            // NaN, infinities, zero and negative values throw, and the previous threshold stays in
            // place.
            set => _schwelle = double.IsFinite( value ) && value > 0
                ? value
                : throw new ArgumentException( "Die Schwelle ist endlich und > 0.", nameof( value ) );
        }

        /// <summary>
        ///   Der Befehl, der beim Wischen läuft, sofern er ausführbar ist – MAUIs
        ///   <c>Command</c> des <c>SwipeGestureRecognizer</c>.
        /// </summary>
        public ICommand? Command { get; set; }

        /// <summary>
        ///   Der Parameter, den der Befehl bekommt (MAUIs <c>CommandParameter</c>); er wird auch
        ///   im Ereignis mitgegeben.
        /// </summary>
        public object? CommandParameter { get; set; }

        /// <summary>
        ///   Meldet das Wischen, mit dem Element als Absender.
        /// </summary>
        public event EventHandler<SwipedEventArgs>? Swiped;

        private protected override void Verbinde( UIElement element )
        {
            // Only press and release are observed, so only the net displacement counts and the
            // path in between is ignored.
            element.AddHandler<PointerEventArgs>( UIElement.PreviewPointerPressedEvent, Gedrueckt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PreviewPointerReleasedEvent, Losgelassen, handledEventsToo: true );
        }

        private protected override void Trenne( UIElement element )
        {
            element.RemoveHandler( UIElement.PreviewPointerPressedEvent, new RoutedEventHandler<PointerEventArgs>( Gedrueckt ) );
            element.RemoveHandler( UIElement.PreviewPointerReleasedEvent, new RoutedEventHandler<PointerEventArgs>( Losgelassen ) );

            // Clearing _zeiger stops a release after reattaching from using a stale start point.
            _zeiger = null;
        }

        private void Gedrueckt( object? sender, PointerEventArgs e )
        {
            // A press with another button keeps any armed left press.
            if( e.GeaenderteTaste != ZeigerTasten.Links )
            {
                return;
            }

            // A later left press, even from another pointer, replaces the armed one.
            _zeiger = e.ZeigerId;
            _start = e.Position;
        }

        private void Losgelassen( object? sender, PointerEventArgs e )
        {
            if( _zeiger != e.ZeigerId )
            {
                return;
            }

            // Disarmed before any check, so each press yields at most one swipe.
            _zeiger = null;

            double dx = e.Position.X - _start.X;
            double dy = e.Position.Y - _start.Y;

            // A non-finite displacement drops the swipe.
            if( !double.IsFinite( dx ) || !double.IsFinite( dy ) )
            {
                return;
            }

            // The longer axis decides the direction. Ties go horizontal, and a zero displacement
            // counts as Right or Down. For dx=-120 and dy=80 the direction is Left.
            SwipeDirection richtung = Math.Abs( dx ) >= Math.Abs( dy )
                ? dx >= 0 ? SwipeDirection.Right : SwipeDirection.Left
                : dy >= 0 ? SwipeDirection.Down : SwipeDirection.Up;

            // Only the longer axis is compared with the threshold, not the diagonal. With the
            // default threshold of 100, dx=90 and dy=90 is rejected. A Direction that is never set
            // is 0, so no swipe is reported.
            if( Math.Max( Math.Abs( dx ), Math.Abs( dy ) ) < _schwelle || ( Direction & richtung ) == 0 )
            {
                return;
            }

            // The event goes out before the command runs, and both receive CommandParameter.
            Swiped?.Invoke( Element, new SwipedEventArgs( CommandParameter, richtung ) );
            Fuehre( Command, CommandParameter );
        }
    }
}
