using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Rechnet mit den Kanälen einer Farbe: ihr Bereich, ihr Wert, das Setzen
/// eines Kanals und der Hexcode.
/// </summary>
internal static class Farbrechnung
{
    /// <summary>
    /// Kleinster und größter Wert eines Kanals: Farbton in Grad, Sättigung
    /// und Wert in Prozent, sonst Bytewerte.
    /// </summary>
    public static (double Min, double Max) Bereich(ColorComponent kanal) => kanal switch
    {
        ColorComponent.Hue => (0, 359),
        ColorComponent.Saturation or ColorComponent.Value => (0, 100),
        _ => (0, 255),
    };

    /// <summary>Der Wert eines Kanals, im Maß von <see cref="Bereich"/>.</summary>
    public static double Lies(Color farbe, HsvColor hsv, ColorComponent kanal) => kanal switch
    {
        ColorComponent.Hue => hsv.H,
        ColorComponent.Saturation => hsv.S * 100,
        ColorComponent.Value => hsv.V * 100,
        ColorComponent.Alpha => farbe.A,
        ColorComponent.Red => farbe.R,
        ColorComponent.Green => farbe.G,
        _ => farbe.B,
    };

    /// <summary>
    /// Setzt einen Kanal, die Gegenrichtung zu <see cref="Lies"/>; der Wert
    /// wird auf den Bereich begrenzt. Gibt die neue Farbe und ihren HSV-Stand.
    /// </summary>
    public static (Color Farbe, HsvColor Hsv) Setze(Color farbe, HsvColor hsv,
        ColorComponent kanal, double wert)
    {
        var (min, max) = Bereich(kanal);
        wert = double.IsFinite(wert) ? Math.Clamp(wert, min, max) : 0;
        switch (kanal)
        {
            case ColorComponent.Hue:
            case ColorComponent.Saturation:
            case ColorComponent.Value:
            {
                var neu = kanal switch
                {
                    ColorComponent.Hue => HsvColor.FromHsv(wert, hsv.S, hsv.V, farbe.A / 255d),
                    ColorComponent.Saturation => HsvColor.FromHsv(hsv.H, wert / 100, hsv.V, farbe.A / 255d),
                    _ => HsvColor.FromHsv(hsv.H, hsv.S, wert / 100, farbe.A / 255d),
                };
                return (neu.ToColor(), neu);
            }
            default:
            {
                var b = (byte)Math.Round(wert, MidpointRounding.AwayFromZero);
                var neu = kanal switch
                {
                    ColorComponent.Alpha => farbe with { A = b },
                    ColorComponent.Red => farbe with { R = b },
                    ColorComponent.Green => farbe with { G = b },
                    _ => farbe with { B = b },
                };
                // Bei Alpha bleibt der HSV-Stand, sonst kommt er aus der neuen Farbe.
                var hsvNeu = kanal == ColorComponent.Alpha
                    ? hsv with { A = b / 255d }
                    : Mitgenommen(neu, hsv);
                return (neu, hsvNeu);
            }
        }
    }

    /// <summary>
    /// Der HSV-Stand einer Farbe. Bei Schwarz bleiben der bisherige Farbton
    /// und die bisherige Sättigung, bei Grau der bisherige Farbton.
    /// </summary>
    public static HsvColor Mitgenommen(Color farbe, HsvColor bisher)
    {
        var frisch = HsvColor.FromColor(farbe);
        if (frisch.V == 0)
        {
            return frisch with { H = bisher.H, S = bisher.S };
        }
        return frisch.S == 0 ? frisch with { H = bisher.H } : frisch;
    }

    /// <summary>
    /// Schreibt '#' und die Farbe in Hexziffern nach <paramref name="ziel"/>,
    /// 6 Stellen ohne Alpha, 8 mit Alpha vorne. Gibt die Länge zurück, oder 0,
    /// wenn das Ziel zu kurz ist.
    /// </summary>
    public static int Hex(Color farbe, Span<char> ziel, bool mitAlpha)
    {
        var laenge = mitAlpha ? 9 : 7;
        if (ziel.Length < laenge)
        {
            return 0;
        }
        ziel[0] = '#';
        var i = 1;
        if (mitAlpha)
        {
            Byte(farbe.A, ziel, ref i);
        }
        Byte(farbe.R, ziel, ref i);
        Byte(farbe.G, ziel, ref i);
        Byte(farbe.B, ziel, ref i);
        return laenge;
    }

    private static void Byte(byte wert, Span<char> ziel, ref int i)
    {
        ziel[i++] = "0123456789ABCDEF"[wert >> 4];
        ziel[i++] = "0123456789ABCDEF"[wert & 0xF];
    }
}
