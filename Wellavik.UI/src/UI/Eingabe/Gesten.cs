using System;
using System.Windows.Input;
using Wellavik.UI.Ereignisse;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Erkennt Gesten auf einem <see cref="UIElement"/> und meldet sie – gleichlautend zu MAUIs
    ///   <see cref="Microsoft.Maui.Controls.TapGestureRecognizer"/>,
    ///   <see cref="Microsoft.Maui.Controls.PanGestureRecognizer"/>,
    ///   <see cref="Microsoft.Maui.Controls.PinchGestureRecognizer"/>,
    ///   <see cref="Microsoft.Maui.Controls.SwipeGestureRecognizer"/>,
    ///   <see cref="Microsoft.Maui.Controls.PointerGestureRecognizer"/> sowie
    ///   <see cref="Microsoft.Maui.Controls.DragGestureRecognizer"/>.
    /// </summary>
    public abstract class GestureRecognizer
    {
        /// <summary>
        ///   Verkabelt die Erkennung mit dem Element.
        /// </summary>
        /// <param name="element">
        ///   Das Element, auf dem der Erkenner liegt.
        /// </param>
        private protected abstract void Verbinde(UIElement element);

        /// <summary>
        ///   Löst die Erkennung vom Element.
        /// </summary>
        /// <param name="element">
        ///   Das Element, von dem abgehängt wird.
        /// </param>
        private protected abstract void Trenne(UIElement element);

        /// <summary>
        /// A private protected constructor means only types in this assembly can derive, so every
        /// recognizer kind is defined here.
        /// </summary>
        private protected GestureRecognizer()
        {
        }

        /// <summary>
        ///   Das Element, an dem der Erkenner hängt. Wird die Erkennung gekappt, liegt es
        ///   wieder auf <c>null</c>.
        /// </summary>
        public UIElement Element { get; private set; }

        // -------------------------------------------------------------------------------------
        //   Die Manipulationsarten, die der jeweilige Erkenner braucht, um seine Geste zu sehen.
        //   Von Haus aus braucht ein Erkenner keine.
        // -------------------------------------------------------------------------------------
        private protected virtual ManipulationModes Bedarf => ManipulationModes.None;

        /// <summary>
        /// Gives internal code read access to Bedarf while the override itself stays private
        /// protected.
        /// </summary>
        internal ManipulationModes Manipulation => Bedarf;

        /// <summary>
        ///   Hängt den Erkenner an ein Element. An mehr als eines geht er nicht.
        /// </summary>
        /// <param name="element">
        ///   Das Element.
        /// </param>
        internal void Haenge(UIElement element)
        {
            // A recognizer attaches to one element only; a second call throws, even for the same
            // element.
            if( Element is not null )
            {
                throw new InvalidOperationException( "Der Gestenerkenner hängt schon an einem Element." );
            }

            // Element is set before Verbinde, so it is already valid while handlers are being
            // wired.
            Element = element;
            Verbinde( element );
        }

        /// <summary>
        ///   Kappt die Erkennung, sofern der Erkenner an einem Element hängt.
        /// </summary>
        internal void Loese()
        {
            // Detaching a recognizer that is not attached does nothing. Trenne runs before Element
            // is cleared, so a Canceled report raised there still carries the element as sender.
            UIElement element = Element;

            if( element is null )
            {
                return;
            }

            Trenne( element );
            Element = null;
        }

        /// <summary>
        ///   Führt einen Befehl aus, sofern es ihn gibt und er ausführbar ist.
        /// </summary>
        /// <param name="befehl">
        ///   Der Befehl.
        /// </param>
        /// <param name="parameter">
        ///   Der Parameter.
        /// </param>
        private protected static void Fuehre( ICommand? befehl, object? parameter )
        {
            // A null command, or one whose CanExecute returns false, is skipped without error.
            if( befehl is not null && befehl.CanExecute( parameter ) )
            {
                befehl.Execute( parameter );
            }
        }
    }
}
