using Color = Wellavik.UI.Media.Color;
using Wellavik.UI.Media;

namespace Wellavik.UI.Animation
{
    /// <summary>
    /// Die Interpolationen der üblichen Werttypen. Pinsel gehen über ihre Farbe, Rand über jede Seite.
    /// </summary>
    public static class Interpolationen
    {
        /// <summary>
        /// Zahlen, geradlinig.
        /// </summary>
        public static readonly Interpolation<double> Zahl = static (von, bis, t) => von + (bis - von) * t;

        /// <summary>
        /// Farben, die Farbkanäle nach Deckkraft gewichtet.
        /// </summary>
        public static readonly Interpolation<Color> Farbe = Mische;

        /// <summary>
        /// Pinsel ohne Puffer: jeder Zwischenstand ist ein neuer Farbpinsel.
        /// </summary>
        public static readonly Interpolation<Brush?> Pinsel = static (von, bis, t) => MischePinsel(von, bis, t, null);

        /// <summary>
        /// Mischt zwei Pinsel. Sind beide Farbpinsel oder fehlt einer, wird die Farbe gemischt; ein fehlender gilt als
        /// durchsichtige Form des anderen. Sonst wechselt der Pinsel zur Hälfte. Mit Puffer entsteht kein neuer Pinsel je Schritt.
        /// </summary>
        internal static Brush? MischePinsel(Brush? von, Brush? bis, double t, PinselPuffer? puffer)
        {
            if (von == null && bis == null)
            {
                return null;
            }

            if (t >= 1)
            {
                return bis;
            }

            if (t <= 0)
            {
                return von;
            }

            if (von is not (SolidColorBrush or null) || bis is not (SolidColorBrush or null))
            {
                return t < 0.5 ? von : bis;
            }

            var anfang = (von as SolidColorBrush)?.Color ?? Durchsichtig((bis as SolidColorBrush)?.Color);
            var ziel = (bis as SolidColorBrush)?.Color ?? Durchsichtig(anfang);
            var farbe = Mische(anfang, ziel, t);
            return puffer != null ? puffer.Zwischen(farbe) : new SolidColorBrush(farbe);
        }

        private static Color Durchsichtig(Color? farbe)
        {
            var c = farbe ?? Color.Transparent;
            c.A = 0;
            return c;
        }

        /// <summary>
        /// Mischt zwei Farben. Die Farbkanäle werden nach der Deckkraft gewichtet, damit ein durchsichtiges Ende nicht
        /// seine Farbe in den Übergang trägt.
        /// </summary>
        private static Color Mische(Color a, Color b, double t)
        {
            t = double.IsNaN(t) ? 0d : Math.Clamp(t, 0d, 1d);

            var alpha = a.A + (b.A - a.A) * t;
            byte Kanal(byte x, byte y)
                => (byte)Math.Clamp(Math.Round((x * a.A + (y * b.A - x * a.A) * t) / alpha), 0, 255);

            return alpha <= 0d
                ? Color.Transparent
                : new Color((byte)Math.Round(alpha), Kanal(a.R, b.R), Kanal(a.G, b.G), Kanal(a.B, b.B));
        }

        public static readonly Interpolation<Thickness> Rand = static (von, bis, t)
            => new(
                Zahl(von.Left, bis.Left, t), Zahl(von.Top, bis.Top, t),
                Zahl(von.Right, bis.Right, t), Zahl(von.Bottom, bis.Bottom, t));
    }

    /// <summary>
    /// Puffer für Pinselübergänge: zwei veränderliche Pinsel wechseln sich als Zwischenstand ab, ein dritter hält den Anfang fest.
    /// </summary>
    internal sealed class PinselPuffer
    {
        private readonly SolidColorBrush _a = new(Color.Transparent) { Veraenderlich = true };
        private readonly SolidColorBrush _b = new(Color.Transparent) { Veraenderlich = true };
        private readonly SolidColorBrush _anfang = new(Color.Transparent) { Veraenderlich = true };
        private bool _naechsterIstB;

        public SolidColorBrush Zwischen(Color farbe)
        {
            var zwischen = _naechsterIstB ? _b : _a;
            _naechsterIstB = !_naechsterIstB;
            zwischen.Color = farbe;
            return zwischen;
        }

        public bool Gehoert(Brush? pinsel) => ReferenceEquals(pinsel, _a) || ReferenceEquals(pinsel, _b) || ReferenceEquals(pinsel, _anfang);

        /// <summary>
        /// Hält einen veränderlichen Anfangspinsel fest: ein eigener Pinsel wird in den Anfangspinsel kopiert, ein fremder in einen neuen.
        /// </summary>
        public Brush? FestAnfang(Brush? pinsel)
        {
            return pinsel is SolidColorBrush { Veraenderlich: true } veraendert && !ReferenceEquals(veraendert, _anfang)
                ? (Gehoert(veraendert) ? (_anfang.Color = veraendert.Color, _anfang).Item2 : new SolidColorBrush(veraendert.Color))
                : pinsel;
        }

        /// <summary>
        /// Hält einen veränderlichen Zielpinsel in einer Kopie fest.
        /// </summary>
        public Brush? FestZiel(Brush? pinsel)
        {
            return pinsel is SolidColorBrush { Veraenderlich: true } veraendert
                ? new SolidColorBrush(veraendert.Color)
                : pinsel;
        }

        /// <summary>
        /// Sorgt dafür, dass der nächste Zwischenstand nicht der Pinsel ist, der gerade am Ziel steht.
        /// </summary>
        public void Meide(Brush? aktuell)
        {
            if (ReferenceEquals(aktuell, _a))
            {
                _naechsterIstB = true;
            }
            else if (ReferenceEquals(aktuell, _b))
            {
                _naechsterIstB = false;
            }
        }
    }

    /// <summary>
    /// Beschleunigungen. Sie bilden den Zeitanteil von 0 bis 1 auf den Fortschritt ab.
    /// </summary>
    public static class Beschleunigungen
    {
        /// <summary>
        /// Gleichförmig.
        /// </summary>
        public static readonly Func<double, double> Linear = t => t;

        /// <summary>
        /// Kubisch auslaufend: schnell am Anfang, langsam am Ende.
        /// </summary>
        public static readonly Func<double, double> Ausrollen = t => 1 - (1 - t) * (1 - t) * (1 - t);

        /// <summary>
        /// Eine kubische Bézierkurve wie in CSS. Die Zeitwerte der Stützpunkte werden auf 0 bis 1 beschränkt; der Fortschritt
        /// wird zwischen abgetasteten Punkten der Kurve linear interpoliert.
        /// </summary>
        public static Func<double, double> Bezier(double x1, double y1, double x2, double y2)
        {
            if (!double.IsFinite(x1) || !double.IsFinite(y1) || !double.IsFinite(x2) || !double.IsFinite(y2))
            {
                throw new ArgumentOutOfRangeException(nameof(x1), "Die Stützpunkte müssen endlich sein.");
            }

            x1 = Math.Clamp(x1, 0, 1);
            x2 = Math.Clamp(x2, 0, 1);

            // Die Kurve wird abgetastet; der Fortschritt wird zwischen den Abtastpunkten interpoliert.
            const int segmente = 64;
            var xs = new double[segmente + 1];
            var ys = new double[segmente + 1];
            for (var i = 0; i <= segmente; i++)
            {
                var s = i / (double)segmente;
                var r = 1 - s;
                xs[i] = 3 * r * r * s * x1 + 3 * r * s * s * x2 + s * s * s;
                ys[i] = 3 * r * r * s * y1 + 3 * r * s * s * y2 + s * s * s;
            }

            return t =>
            {
                if (!(t > 0))
                {
                    return 0;
                }

                if (t >= 1)
                {
                    return 1;
                }

                var hoch = 1;
                while (hoch < segmente && xs[hoch] < t)
                {
                    hoch++;
                }

                var dx = xs[hoch] - xs[hoch - 1];
                var r = dx > 0 ? (t - xs[hoch - 1]) / dx : 1;
                return ys[hoch - 1] + (ys[hoch] - ys[hoch - 1]) * r;
            };
        }
    }

    /// <summary>
    /// Ein Übergang: Dauer, Interpolation und Beschleunigung.
    /// </summary>
    public sealed class Uebergang<T>
    {
        public static readonly TimeSpan MaxDauer = TimeSpan.FromMinutes(1);

        public Uebergang(TimeSpan dauer, Interpolation<T> interpolation, Func<double, double>? beschleunigung = null)
        {
            ArgumentNullException.ThrowIfNull(interpolation);
            if (dauer < TimeSpan.Zero || dauer > MaxDauer)
            {
                throw new ArgumentOutOfRangeException(nameof(dauer), dauer, $"Die Dauer muss zwischen 0 und {MaxDauer} liegen.");
            }

            Dauer = dauer;
            Interpolation = interpolation;
            Beschleunigung = beschleunigung ?? Beschleunigungen.Linear;
        }

        public TimeSpan Dauer { get; }

        public Interpolation<T> Interpolation { get; }

        public Func<double, double> Beschleunigung { get; }
    }

    public delegate T Interpolation<T>(T von, T bis, double anteil);
}
