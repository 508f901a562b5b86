using System;
using System.Collections.ObjectModel;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Hält die Gestenerkenner eines Elements und hängt sie je dort an – gleichlautend zu
    ///   <see cref="Microsoft.Maui.Controls.GestureRecognizerCollection"/>.
    /// </summary>
    internal sealed class Gestenerkennerliste : Collection<GestureRecognizer>
    {
        private readonly UIElement _element;
        private ManipulationModes _gesetzt;

        public Gestenerkennerliste( UIElement element )
        {
            _element = element;
        }

        protected override void InsertItem( int index, GestureRecognizer item )
        {
            ArgumentNullException.ThrowIfNull( item );

            item.Haenge( _element );
            base.InsertItem( index, item );
            Manipulation( );
        }

        protected override void SetItem( int index, GestureRecognizer item )
        {
            ArgumentNullException.ThrowIfNull( item );

            if( ReferenceEquals( this[ index ], item ) )
            {
                return;
            }

            item.Haenge( _element );
            this[ index ].Loese( );
            base.SetItem( index, item );
            Manipulation( );
        }

        protected override void RemoveItem( int index )
        {
            this[ index ].Loese( );
            base.RemoveItem( index );
            Manipulation( );
        }

        protected override void ClearItems( )
        {
            foreach( GestureRecognizer erkenner in this )
            {
                erkenner.Loese( );
            }

            base.ClearItems( );
            Manipulation( );
        }

        /// <summary>
        ///   Was der Bestand fordert, das steht an – was kein Erkenner mehr wünscht, das schaltet die
        ///   Manipulation ab; die von anderer Hand stehen, rührt sie nicht an.
        /// </summary>
        private void Manipulation( )
        {
            ManipulationModes gebraucht = ManipulationModes.None;

            foreach( GestureRecognizer erkenner in this )
            {
                gebraucht |= erkenner.Manipulation;
            }

            ManipulationModes fremd = _element.ManipulationMode & ~_gesetzt;

            _gesetzt = gebraucht & ~fremd;
            _element.ManipulationMode = fremd | _gesetzt;
        }
    }
}
