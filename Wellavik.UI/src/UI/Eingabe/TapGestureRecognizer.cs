using System;
using System.Windows.Input;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Meldet ein- oder zweifaches Antippen – aufbauend auf <see cref="UIElement.TappedEvent"/>,
    ///   <see cref="UIElement.DoubleTappedEvent"/> und dem Drücken und Loslassen der rechten Taste.
    ///   Gleichlautend zu MAUIs <see cref="Microsoft.Maui.Controls.TapGestureRecognizer"/>.
    /// </summary>
    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        /// <summary>
        /// Set by a right press and cleared by any other press or by the matching release, so a
        /// right release counts only directly after a right press.
        /// </summary>
        private bool _rechtsGedrueckt;
        private int _anzahl = 1;

        /// <summary>
        ///   Die Zahl der aufeinander folgenden Tipper, Eins (Standard) oder Zwei. MAUIs
        ///   <c>NumberOfTapsRequired</c>.
        /// </summary>
        public int NumberOfTapsRequired
        {
            get => _anzahl;
            // Only 1 or 2 are accepted. Other values throw, and the previous count stays.
            set => _anzahl = value is 1 or 2
                ? value
                : throw new ArgumentException( "Erkannt werden ein oder zwei Tipper.", nameof( value ) );
        }

        /// <summary>
        ///   Welche Taste als Tipper gilt (Standard: die primäre) – MAUIs
        ///   <c>Buttons</c>.
        /// </summary>
        public ButtonsMask Buttons { get; set; } = ButtonsMask.Primary;

        /// <summary>
        ///   Der Befehl, der beim Tippen läuft, sofern er ausführbar ist – MAUIs
        ///   <c>Command</c> des <c>TapGestureRecognizer</c>.
        /// </summary>
        public ICommand? Command { get; set; }

        /// <summary>
        ///   Der Parameter, den der Befehl bekommt (MAUIs <c>CommandParameter</c>); er wird auch
        ///   im Ereignis mitgegeben.
        /// </summary>
        public object? CommandParameter { get; set; }

        /// <summary>
        ///   Meldet das Tippen, mit dem Element als Absender.
        /// </summary>
        public event EventHandler<TappedGestureEventArgs>? Tapped;

        private protected override void Verbinde( UIElement element )
        {
            // Tap events use handledEventsToo: false, so taps already handled by the element or a
            // child are not reported. Pointer events use true, so right presses are always paired.
            element.AddHandler<TappedEventArgs>( UIElement.TappedEvent, Einfach, handledEventsToo: false );
            element.AddHandler<TappedEventArgs>( UIElement.DoubleTappedEvent, Doppelt, handledEventsToo: false );
            element.AddHandler<PointerEventArgs>( UIElement.PointerPressedEvent, Gedrueckt, handledEventsToo: true );
            element.AddHandler<PointerEventArgs>( UIElement.PointerReleasedEvent, Losgelassen, handledEventsToo: true );
        }

        private protected override void Trenne( UIElement element )
        {
            element.RemoveHandler( UIElement.TappedEvent, new RoutedEventHandler<TappedEventArgs>( Einfach ) );
            element.RemoveHandler( UIElement.DoubleTappedEvent, new RoutedEventHandler<TappedEventArgs>( Doppelt ) );
            element.RemoveHandler( UIElement.PointerPressedEvent, new RoutedEventHandler<PointerEventArgs>( Gedrueckt ) );
            element.RemoveHandler( UIElement.PointerReleasedEvent, new RoutedEventHandler<PointerEventArgs>( Losgelassen ) );
        }

        private void Einfach( object? sender, TappedEventArgs e )
        {
            // With two taps required, single taps are ignored here.
            if( NumberOfTapsRequired == 1 )
            {
                Melde( ButtonsMask.Primary, e.Position );
            }
        }

        private void Doppelt( object? sender, TappedEventArgs e )
        {
            // Ein Doppeltipper meldet auf die Primäre – die Anzahl regelt nur, ob das
            // Einzeltippen hier überhaupt gemeldet wird.
            Melde( ButtonsMask.Primary, e.Position );
        }

        private void Gedrueckt( object? sender, PointerEventArgs e )
        {
            // Every press overwrites the flag. A right press followed by a left press means the
            // later right release is not counted.
            _rechtsGedrueckt = e.GeaenderteTaste == ZeigerTasten.Rechts;
        }

        private void Losgelassen( object? sender, PointerEventArgs e )
        {
            if( e.GeaenderteTaste != ZeigerTasten.Rechts || !_rechtsGedrueckt )
            {
                return;
            }

            _rechtsGedrueckt = false;

            // Right-button taps are reported only with one tap required; there is no double right
            // tap.
            if( NumberOfTapsRequired == 1 )
            {
                Melde( ButtonsMask.Secondary, e.Position );
            }
        }

        private void Melde( ButtonsMask taste, Point lage )
        {
            // Buttons is a filter mask: a tap with a button outside it is dropped. Primary |
            // Secondary accepts both.
            if( ( Buttons & taste ) == 0 )
            {
                return;
            }

            // The event goes out before the command runs, and both receive CommandParameter.
            Tapped?.Invoke( Element, new TappedGestureEventArgs( CommandParameter, taste, lage ) );
            Fuehre( Command, CommandParameter );
        }
    }
}
