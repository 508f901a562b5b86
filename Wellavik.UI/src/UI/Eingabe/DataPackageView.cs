using System.Collections.Generic;
using System.Threading.Tasks;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    ///   Die nur lesbare Sicht, die der Empfänger eines Ziehvorgangs bekommt, gleichlautend zu
    ///   <see cref="Microsoft.Maui.ApplicationModel.DataTransfer.DataPackageView"/>.
    /// </summary>
    public sealed class DataPackageView
    {
        private readonly DataPackage _paket;

        /// <summary>
        /// The view holds the package itself, not a copy, so later changes to its properties or
        /// text show through. GetTextAsync completes at once.
        /// </summary>
        internal DataPackageView( DataPackage paket )
        {
            _paket = paket;
        }

        /// <summary>
        ///   Die Eigenschaften, für den Empfänger nur lesbar.
        /// </summary>
        public IReadOnlyDictionary<string, object?> Properties => _paket.Properties;

        /// <summary>
        ///   Der mitgegebene Text.
        /// </summary>
        public Task<string?> GetTextAsync( ) => Task.FromResult( _paket.Text );
    }
}
