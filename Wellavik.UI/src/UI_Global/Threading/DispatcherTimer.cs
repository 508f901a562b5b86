using System;
using ComponentModelDefaultEvent = System.ComponentModel.DefaultEventAttribute;

namespace Wellavik.UI.Threading
{
    /// <summary>
    /// Ein wiederkehrender Zeitgeber auf einem <see cref="Dispatcher"/>. Das Ereignis <see cref="Tick"/> wird
    /// alle <see cref="Interval"/> vom Dispatcher ausgeführt.
    /// </summary>
    [ComponentModelDefaultEvent(nameof(Tick))]
    public sealed class DispatcherTimer
    {
        /// <summary>
        /// Zwischengespeicherter Rückruf, der den als Zustand übergebenen Zeitgeber feuern lässt.
        /// </summary>
        internal static readonly Action<object?> FeuereAktion = zustand => ((DispatcherTimer)zustand!).Feuere();

        internal bool Aktiv;
        internal DispatcherTimerPhase Phase;
        internal TimeSpan IntervalWert;
        internal long IntervallMs;
        internal long Faelligkeit;
        internal long Folge;
        internal int HeapStelle = -1;

        /// <summary>Erstellt einen normalpriorisierten Zeitgeber am Dispatcher des aktuellen Threads.</summary>
        public DispatcherTimer() : this(DispatcherPrioritaet.Normal) { }

        /// <summary>Erstellt einen Zeitgeber mit dem angegebenen Vorrang am Dispatcher des aktuellen Threads.</summary>
        public DispatcherTimer(DispatcherPrioritaet prioritaet) : this(AktuellerDispatcher(), prioritaet) { }

        /// <summary>Erstellt einen Zeitgeber am gegebenen Dispatcher.</summary>
        public DispatcherTimer(Dispatcher dispatcher, DispatcherPrioritaet prioritaet = DispatcherPrioritaet.Hintergrund)
        {
            ArgumentNullException.ThrowIfNull(dispatcher);
            if (prioritaet > DispatcherPrioritaet.Eingabe)
            {
                throw new ArgumentOutOfRangeException(nameof(prioritaet), prioritaet, "Unbekannter Vorrang.");
            }
            Dispatcher = dispatcher;
            Prioritaet = prioritaet;
        }

        /// <summary>
        /// Erstellt und startet einen Zeitgeber in einem Aufruf. <paramref name="tick"/> wird beim Start abonniert.
        /// </summary>
        public DispatcherTimer(TimeSpan interval, DispatcherPrioritaet prioritaet, EventHandler tick, Dispatcher dispatcher)
            : this(dispatcher, prioritaet)
        {
            ArgumentNullException.ThrowIfNull(tick);
            Interval = interval;
            Tick += tick;
            Start();
        }

        /// <summary>Der Dispatcher, auf dem der Rückruf ausgeführt wird.</summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>Der Vorrang, mit dem die Ticks in die Warteschlange springen.</summary>
        public DispatcherPrioritaet Prioritaet { get; }

        /// <summary>Anwendereigenes Anhängsel des Zeitgebers.</summary>
        public object? Tag { get; set; }

        /// <summary>
        /// Zeitspanne zwischen den Rückrufen, zwischen null und <c>int.MaxValue</c> Millisekunden.
        /// </summary>
        public TimeSpan Interval
        {
            get => Dispatcher.LiesIntervall(this);
            set
            {
                if (value < TimeSpan.Zero || value > MaxInterval)
                {
                    throw new ArgumentOutOfRangeException(nameof(value), value, $"Das Intervall muss zwischen 0 und {int.MaxValue} Millisekunden liegen.");
                }
                Dispatcher.SetzeIntervall(this, value, (value.Ticks + TimeSpan.TicksPerMillisecond - 1) / TimeSpan.TicksPerMillisecond);
            }
        }

        /// <summary>Höchster einrichtbarer Abstand: <c>int.MaxValue</c> Millisekunden.</summary>
        private static readonly TimeSpan MaxInterval = TimeSpan.FromMilliseconds(int.MaxValue);

        /// <summary>Gibt an, ob der Zeitgeber läuft; derselbe Wert wie der über <see cref="Start"/> und <see cref="Stop"/>.</summary>
        public bool IsEnabled
        {
            get => Dispatcher.LiesAktiv(this);
            set
            {
                if (value) Start(); else Stop();
            }
        }

        /// <summary>Wird alle <see cref="Interval"/> ausgeführt — auf dem Thread des Dispatchers.</summary>
        public event EventHandler? Tick;

        /// <summary>Startet den Zeitgeber.</summary>
        public void Start() => Dispatcher.StarteZeitgeber(this);

        /// <summary>Hält den Zeitgeber an.</summary>
        public void Stop() => Dispatcher.StoppeZeitgeber(this);

        private void Feuere()
        {
            if (Dispatcher.BeginneTick(this))
            {
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }

        private static Dispatcher AktuellerDispatcher()
            => Threading.Dispatcher.Aktuell ?? throw new InvalidOperationException(
                "Kein Dispatcher auf diesem Thread. Erzeuge ihn mit Dispatcher.Erzeuge() oder starte die Anwendung über einen Host.");

        // --- Bequemlichkeitsfassaden ---

        /// <summary>Führt <paramref name="aktion"/> einmalig nach <paramref name="nach"/> aus.</summary>
        public static IDisposable RunOnce(Action aktion, TimeSpan nach,
                                          DispatcherPrioritaet prioritaet = DispatcherPrioritaet.Hintergrund)
        {
            ArgumentNullException.ThrowIfNull(aktion);
            var zeitgeber = new DispatcherTimer(prioritaet) { Interval = nach };
            zeitgeber.Tick += (absender, _) =>
            {
                ((DispatcherTimer)absender!).Stop();
                aktion();
            };
            zeitgeber.Start();
            return new Handle(zeitgeber);
        }

        /// <summary>Führt <paramref name="aktion"/> in festen Abständen aus, bis sie <c>false</c> liefert.</summary>
        public static IDisposable Run(Func<bool> aktion, TimeSpan interval,
                                      DispatcherPrioritaet prioritaet = DispatcherPrioritaet.Hintergrund)
        {
            ArgumentNullException.ThrowIfNull(aktion);
            var zeitgeber = new DispatcherTimer(prioritaet) { Interval = interval };
            zeitgeber.Tick += (absender, _) =>
            {
                if (!aktion())
                {
                    ((DispatcherTimer)absender!).Stop();
                }
            };
            zeitgeber.Start();
            return new Handle(zeitgeber);
        }

        private sealed class Handle : IDisposable
        {
            private DispatcherTimer? _zeitgeber;

            public Handle(DispatcherTimer timer) => _zeitgeber = timer;

            public void Dispose() => _zeitgeber!.Stop();
        }
    }
}
