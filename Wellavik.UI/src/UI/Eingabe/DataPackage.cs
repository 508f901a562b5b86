using System.Collections.Generic;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Die Daten eines Ziehvorgangs – gleichlautend <see cref="Microsoft.Maui.ApplicationModel.DataTransfer.DataPackage"/>.
    /// </summary>
    public sealed class DataPackage
    {
        /// <summary>
        ///   Das Format, unter dem das Paket im Datenobjekt liegt.
        /// </summary>
        public const string Format = "Wellavik.DataPackage";

        /// <summary>
        ///   Die Eigenschaften des Paketes, frei zu füllen.
        /// </summary>
        public Dictionary<string, object?> Properties { get; } = new( );

        /// <summary>
        ///   Der Text, der gezogen werden soll.
        /// </summary>
        public string? Text { get; set; }

        /// <summary>
        ///   Eine nur lesbare Sicht auf das Paket für den Empfänger.
        /// </summary>
        public DataPackageView View => new( this );

        /// <summary>
        /// The package goes in twice: whole under Format, so a receiver in this program gets back
        /// the same object with its properties, and as plain text for receivers that only read
        /// text.
        /// </summary>
        internal DataObject AlsDataObject( )
        {
            DataObject daten = new( );
            daten.SetData( Format, this );

            // Without text no text format is set, so such receivers see nothing to read.
            if( Text is not null )
            {
                daten.SetText( Text );
            }

            return daten;
        }

        /// <summary>
        /// If no package sits under Format, a new one is built from the text alone, and any
        /// properties are lost.
        /// </summary>
        internal static DataPackage Aus( DataObject daten )
        {
            return daten.GetData( Format ) is DataPackage paket
                ? paket
                : new DataPackage { Text = daten.GetText( ) };
        }
    }
}
