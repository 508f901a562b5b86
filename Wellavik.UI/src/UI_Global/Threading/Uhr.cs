using System;

namespace Wellavik.UI.Threading
{
    /// <summary>
    /// Die Zeitgrundlage des Dispatchers: eine Uhr in Millisekunden und ein Wecker auf einen Zeitpunkt.
    /// </summary>
    public abstract class Uhr
    {
        /// <summary>Der aktuelle Stand der Uhr in Millisekunden.</summary>
        public abstract long Jetzt { get; }

        /// <summary>
        /// Der Dispatcher möchte zum gegebenen Zeitpunkt geweckt werden. Genau ein Wecker je Dispatcher; der neue
        /// ersetzt den älteren. <see cref="long.MaxValue"/> bestellt den Wecker ab.
        /// </summary>
        protected internal abstract void WeckeUm(long zeitpunkt, Dispatcher dispatcher);

        /// <summary>Der Dispatcher ist am Ende: gibt seinen Wecker frei.</summary>
        protected internal virtual void Loese(Dispatcher dispatcher) { }

        /// <summary>Lässt den Dispatcher seine Fälligkeiten prüfen.</summary>
        protected static void Wecke(Dispatcher dispatcher) => dispatcher?.WeckePruefung();
    }

    /// <summary>
    /// Die Betriebssystemuhr: <see cref="Environment.TickCount64"/> in Millisekunden als <see cref="Uhr.Jetzt"/>,
    /// ein <see cref="System.Threading.Timer"/> je Dispatcher als Wecker.
    /// </summary>
    public sealed class Systemuhr : Uhr
    {
        /// <summary>
        /// Längste Wartezeit in Millisekunden, die <see cref="System.Threading.Timer"/> annimmt.
        /// </summary>
        private const long MaxWarten = uint.MaxValue - 1L;

        /// <summary>Die Instanz der Umgebung.</summary>
        public static Systemuhr Instanz { get; } = new Systemuhr();

        /// <inheritdoc/>
        public override long Jetzt => Environment.TickCount64;

        /// <summary>Weckt den als Zustand übergebenen Dispatcher.</summary>
        private static readonly System.Threading.TimerCallback Rueckruf = zustand => Uhr.Wecke((Dispatcher)zustand!);

        /// <inheritdoc/>
        protected internal override void WeckeUm(long zeitpunkt, Dispatcher dispatcher)
        {
            if (zeitpunkt == long.MaxValue)
            {
                // Abbestellung: ein vorhandener Wecker wird angehalten.
                if (dispatcher.WeckerZustand is System.Threading.Timer alt)
                {
                    alt.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                return;
            }

            if (dispatcher.WeckerZustand is not System.Threading.Timer timer)
            {
                timer = new System.Threading.Timer(Rueckruf, dispatcher, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                dispatcher.WeckerZustand = timer;
            }

            // Die Wartezeit wird auf 0 bis MaxWarten begrenzt.
            long faelligIn = zeitpunkt - Jetzt;
            timer.Change(faelligIn < 0L ? 0L : faelligIn > MaxWarten ? MaxWarten : faelligIn, System.Threading.Timeout.Infinite);
        }

        /// <summary>Gibt den Wecker des Dispatchers frei.</summary>
        protected internal override void Loese(Dispatcher dispatcher)
        {
            if (dispatcher.WeckerZustand is System.Threading.Timer timer)
            {
                timer.Dispose();
            }
            dispatcher.WeckerZustand = null;
        }
    }

    /// <summary>
    /// Eine von Hand vorgestellte Uhr, etwa für Tests. <see cref="Vor(long)"/> rückt die Zeit vor und weckt
    /// jeden Dispatcher, dessen Weckzeit erreicht ist.
    /// </summary>
    public sealed class Handuhr : Uhr
    {
        public override long Jetzt => System.Threading.Volatile.Read(in _jetzt);

        /// <summary>
        /// Rückt die Uhr um <paramref name="ms"/> Millisekunden vor; bei Überlauf bleibt sie auf
        /// <see cref="long.MaxValue"/> stehen.
        /// </summary>
        public void Vor(long ms)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(ms);
            long jetzt;
            lock (_sperre)
            {
                _jetzt = ms > long.MaxValue - _jetzt ? long.MaxValue : _jetzt + ms;
                jetzt = _jetzt;
            }
            while (NimmFaelligen(jetzt) is { } d)
            {
                Uhr.Wecke(d);
            }
        }

        /// <summary>Wie <see cref="Vor(long)"/>, mit einer Zeitspanne statt Millisekunden.</summary>
        public void Vor(TimeSpan dauer)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(dauer, TimeSpan.Zero);
            Vor(dauer.Ticks / TimeSpan.TicksPerMillisecond);
        }

        protected internal override void WeckeUm(long zeitpunkt, Dispatcher dispatcher)
        {
            bool faellig;
            lock (_sperre)
            {
                var i = Suche(dispatcher);
                faellig = zeitpunkt <= _jetzt;
                if (zeitpunkt == long.MaxValue || faellig)
                {
                    if (i >= 0) Entferne(i);
                }
                else if (i >= 0)
                {
                    _zeitpunkt[i] = zeitpunkt;
                }
                else
                {
                    if (_anzahl == _dispatcher.Length)
                    {
                        Array.Resize(ref _dispatcher, _anzahl * 2);
                        Array.Resize(ref _zeitpunkt, _anzahl * 2);
                    }
                    _dispatcher[_anzahl] = dispatcher;
                    _zeitpunkt[_anzahl++] = zeitpunkt;
                }
            }

            // Ein schon erreichter Zeitpunkt weckt sofort.
            if (faellig && zeitpunkt != long.MaxValue)
            {
                Uhr.Wecke(dispatcher);
            }
        }

        /// <summary>Entfernt den Wecker des Dispatchers.</summary>
        protected internal override void Loese(Dispatcher dispatcher)
        {
            lock (_sperre)
            {
                var i = Suche(dispatcher);
                if (i >= 0) Entferne(i);
            }
        }

        /// <summary>Entnimmt einen Dispatcher, dessen Weckzeit erreicht ist.</summary>
        private Dispatcher? NimmFaelligen(long jetzt)
        {
            lock (_sperre)
                for (var kein = 0; kein < _anzahl; kein++)
                    if (_zeitpunkt[kein] <= jetzt) { var d = _dispatcher[kein]; Entferne(kein); return d; }
            return null;
        }

        private int Suche(Dispatcher dispatcher)
        {
            for (var i = 0; i < _anzahl; i++)
                if (ReferenceEquals(_dispatcher[i], dispatcher)) return i;
            return -1;
        }

        private void Entferne(int i)
        {
            _anzahl--;
            _dispatcher[i] = _dispatcher[_anzahl];
            _zeitpunkt[i] = _zeitpunkt[_anzahl];
            _dispatcher[_anzahl] = null!;
        }

        // Je Dispatcher ein Eintrag mit seiner Weckzeit.
        private Dispatcher[] _dispatcher = new Dispatcher[4];
        private long[] _zeitpunkt = new long[4];
        private int _anzahl;
        private readonly System.Threading.Lock _sperre = new();

        private long _jetzt;
    }
}
