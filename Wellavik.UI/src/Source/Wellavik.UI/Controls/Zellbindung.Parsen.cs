using System.Globalization;
using System.Numerics;

namespace Wellavik.UI.Controls;

// Das Lesen eines eingegebenen Textes in den Typ der Zelle: je Typfamilie ein Weg, der nur für seinen Typ
// (auch aufgehoben) zuständig ist.
internal sealed partial class Zellbindung<TZeile, TWert>
{
    /// <summary>Liest eine ganze Zahl vom Typ <typeparamref name="T"/>; nicht zuständig für andere Typen.</summary>
    private static int Ganzzahl<T>(ReadOnlySpan<char> text, IFormatProvider? kultur, out TWert wert) where T : struct, IBinaryInteger<T>
    {
        if (!Ist<T>())
        {
            wert = default!;
            return NichtZustaendig;
        }
        var ok = T.TryParse(text, NumberStyles.Integer | NumberStyles.AllowThousands, kultur, out var zahl);
        return Ergebnis(ok, zahl, out wert);
    }

    /// <summary>Liest eine Kommazahl vom Typ <typeparamref name="T"/> im Stil <paramref name="stil"/>; nicht zuständig
    /// für andere Typen.</summary>
    private static int Kommazahl<T>(ReadOnlySpan<char> text, NumberStyles stil, IFormatProvider? kultur, out TWert wert) where T : struct, INumberBase<T>
    {
        if (!Ist<T>())
        {
            wert = default!;
            return NichtZustaendig;
        }
        var ok = T.TryParse(text, stil, kultur, out var zahl);
        return Ergebnis(ok, zahl, out wert);
    }

    /// <summary>Liest jeden anderen lesbaren Typ <typeparamref name="T"/>; nicht zuständig für andere Typen.</summary>
    private static int Sonst<T>(ReadOnlySpan<char> text, IFormatProvider? kultur, out TWert wert) where T : struct, ISpanParsable<T>
    {
        if (!Ist<T>())
        {
            wert = default!;
            return NichtZustaendig;
        }
        var ok = T.TryParse(text, kultur, out var gelesen);
        return Ergebnis(ok, gelesen, out wert);
    }

    /// <summary>Der Satz zu einer ganzen Zahl, die nicht passt: ihr Wertebereich.</summary>
    private static string Bereich<T>() where T : struct, IBinaryInteger<T>, IMinMaxValue<T>
        => " ist keine ganze Zahl zwischen " + T.MinValue.ToString(null, CultureInfo.CurrentCulture)
           + " und " + T.MaxValue.ToString(null, CultureInfo.CurrentCulture) + ".";
}
