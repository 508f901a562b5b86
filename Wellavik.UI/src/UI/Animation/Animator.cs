using System.Runtime.ExceptionServices;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Reaktiv;
using Color = Wellavik.UI.Media.Color;

namespace Wellavik.UI.Animation
{
    /// <summary>
    /// Übergang und Animation an den Steuerelementen.
    /// </summary>
    public static class Animator
    {
        /// <summary>
        /// Animiert die Eigenschaft vom aktuellen Wert zum Ziel.
        /// </summary>
        public static void Animiere<T>(this UIElement ziel, WellavikProperty<T> eigenschaft, T bis, Uebergang<T> uebergang, Vorrang stufe = Vorrang.Animation)
        {
            ArgumentNullException.ThrowIfNull(ziel);
            ArgumentNullException.ThrowIfNull(eigenschaft);
            Starte(ziel, eigenschaft, ziel.GetValue(eigenschaft), bis, uebergang, stufe, false);
        }

        /// <summary>
        /// Setzt zuerst den Anfangswert und animiert dann zum Ziel.
        /// </summary>
        public static void Animiere<T>(this UIElement ziel, WellavikProperty<T> eigenschaft, T von, T bis, Uebergang<T> uebergang, Vorrang stufe = Vorrang.Animation)
        {
            ArgumentNullException.ThrowIfNull(ziel);
            ArgumentNullException.ThrowIfNull(eigenschaft);
            Starte(ziel, eigenschaft, von, bis, uebergang, stufe, true);
        }

        /// <summary>
        /// Stoppt alle Läufe dieser Eigenschaft und leert dabei die Animationsstufe, so dass der Wert die tiefere Stufe wieder zeigt.
        /// Liefert, ob ein Lauf gestoppt wurde.
        /// </summary>
        public static bool Stoppe(this UIElement ziel, WellavikProperty eigenschaft)
        {
            ArgumentNullException.ThrowIfNull(ziel);
            ArgumentNullException.ThrowIfNull(eigenschaft);
            ziel.PruefeZugriff();

            var entfernt = false;
            if (ziel.AnimationenOderNull is { } laeufe)
                for (var i = laeufe.Count - 1; i >= 0; i--)
                {
                    if (!ReferenceEquals(laeufe[i].Eigenschaft, eigenschaft))
                    {
                        continue;
                    }

                    var lauf = laeufe[i];
                    laeufe.RemoveAt(i);
                    lauf.Beende(true);
                    entfernt = true;
                }

            return entfernt;
        }

        /// <summary>
        /// Ob an dieser Eigenschaft ein Lauf läuft.
        /// </summary>
        public static bool LaeuftAnimation(this UIElement ziel, WellavikProperty eigenschaft)
        {
            ArgumentNullException.ThrowIfNull(ziel);
            if (ziel.AnimationenOderNull is not { } laeufe) return false;
            foreach (var lauf in laeufe)
            {
                if (ReferenceEquals(lauf.Eigenschaft, eigenschaft))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Beendet die Läufe eines ausgehängten Teilbaums. Die erste Ausnahme, die dabei noch nicht gemeldet war, wird nach dem
        /// ganzen Durchgang weitergeworfen.
        /// </summary>
        internal static void MeldeTeilbaumAb(Visual teil, EingabeVerwaltung? verwaltung)
        {
            if (verwaltung is not { BrauchtTakt: true })
                return;

            SignalArgs.Betrete();
            try
            {
                ExceptionDispatchInfo? fehler = null;
                Raeume(teil, 0, ref fehler);
                if (fehler != null)
                {
                    SignalArgs.MerkeUnbehandelt(fehler.SourceException);
                    fehler.Throw();
                }
            }
            finally
            {
                SignalArgs.Verlasse();
            }
        }

        /// <summary>
        /// Beendet die Läufe am Element und steigt in seine Kinder ab.
        /// </summary>
        private static void Raeume(Visual v, int tiefe, ref ExceptionDispatchInfo? fehler)
        {
            if (v is UIElement element)
            {
                if (element.AnimationenOderNull is { Count: > 0 } laeufe)
                    for (var i = laeufe.Count - 1; i >= 0; i--)
                    {
                        if (i >= laeufe.Count)
                        {
                            // Ein Beenden kann die Liste verkürzt haben.
                            continue;
                        }

                        var lauf = laeufe[i];
                        laeufe.RemoveAt(i);
                        try
                        {
                            lauf.Beende(true);
                        }
                        catch (Exception sturz)
                        {
                            // Die übrigen Läufe werden trotzdem beendet; nur die erste noch nicht gemeldete Ausnahme wird gemerkt.
                            if (!SignalArgs.MeldeEinmal(sturz) && fehler == null)
                            {
                                fehler = ExceptionDispatchInfo.Capture(sturz);
                            }
                        }
                    }
            }

            if (tiefe >= 1024)
                return;   // Sehr tiefe Bäume werden nicht weiter durchlaufen.
            for (var i = 0; i < v.VisualChildrenCount; i++)
                if (v.TryGetVisualChild(i, out var kind))
                    Raeume(kind, tiefe + 1, ref fehler);
        }

        /// <summary>
        /// Der gemeinsame Weg beider Animiere: ein laufender Lauf derselben Verwaltung wird umgestellt, sonst wird ein ruhender
        /// Lauf geweckt oder ein neuer angelegt. Ohne Verwaltung oder Dauer springt der Wert sofort.
        /// </summary>
        private static void Starte<T>(UIElement ziel, WellavikProperty<T> eigenschaft, T von, T bis, Uebergang<T> uebergang, Vorrang stufe, bool setzeAnfang)
        {
            ArgumentNullException.ThrowIfNull(uebergang);
            ziel.PruefeZugriff();

            if (eigenschaft.IsReadOnly)
            {
                throw new ArgumentException($"{eigenschaft} ist nur lesbar und kann nicht animiert werden.", nameof(eigenschaft));
            }

            if (stufe is < Vorrang.Theme or > Vorrang.Lokal)
            {
                throw new ArgumentOutOfRangeException(nameof(stufe), stufe, "Animierbar sind die Stufen Theme bis Lokal.");
            }

            var verwaltung = EingabeVerwaltung.Von(ziel);
            var mitVerwaltung = verwaltung != null && uebergang.Dauer != TimeSpan.Zero;

            var laeufe = ziel.Animationen;
            // Andere Läufe auf derselben Eigenschaft und Stufe werden beendet; einer derselben Verwaltung wird umgestellt.
            Lauf<T>? umzustellen = null;
            for (var i = laeufe.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(laeufe[i].Eigenschaft, eigenschaft) || laeufe[i].Stufe != stufe)
                {
                    continue;
                }

                if (mitVerwaltung && laeufe[i] is Lauf<T> vorhanden && ReferenceEquals(vorhanden.Verwaltung, verwaltung))
                {
                    umzustellen = vorhanden;
                    continue;
                }

                laeufe[i].Beende(false);
                laeufe.RemoveAt(i);
            }

            if (umzustellen != null)
            {
                if (!setzeAnfang)
                {
                    // Läuft er schon zum selben Ziel, bleibt alles, wie es ist.
                    if (Gleich(umzustellen.Bis, bis))
                    {
                        return;
                    }

                    if (stufe != Vorrang.Animation && Gleich(von, bis))
                    {
                        umzustellen.Beende(false);
                        laeufe.Remove(umzustellen);
                    }
                    else
                    {
                        umzustellen.Neu(von, bis, uebergang);
                        return;
                    }
                }
                else
                {
                    ziel.SetValue(eigenschaft, von, stufe);
                    umzustellen.Neu(von, bis, uebergang);
                    return;
                }
            }

            if (!mitVerwaltung)
            {
                if (stufe == Vorrang.Animation)
                {
                    // Ohne Takt kann kein Lauf laufen: die Animationsstufe wird geleert.
                    ziel.ClearValue(eigenschaft, stufe);
                }
                else
                {
                    ziel.SetValue(eigenschaft, bis, stufe);
                }

                return;
            }

            if (!setzeAnfang && Gleich(von, bis))
            {
                // Der Wert steht schon am Ziel.
                if (stufe != Vorrang.Animation)
                {
                    ziel.SetValue(eigenschaft, bis, stufe);
                }

                return;
            }

            if (setzeAnfang)
            {
                ziel.SetValue(eigenschaft, von, stufe);
            }

            // Ein ruhender Lauf derselben Eigenschaft und Stufe wird wiederverwendet.
            Lauf<T>? lauf = null;
            var ruhende = ziel.Ruhende;
            if (ruhende != null)
            {
                for (var i = ruhende.Count - 1; i >= 0; i--)
                {
                    if (ruhende[i] is Lauf<T> passend && ReferenceEquals(passend.Eigenschaft, eigenschaft) && passend.Stufe == stufe)
                    {
                        ruhende.RemoveAt(i);
                        lauf = passend;
                        break;
                    }
                }
            }

            if (lauf == null)
            {
                lauf = new Lauf<T>(ziel, eigenschaft, von, bis, uebergang, stufe, verwaltung!);
            }
            else
            {
                lauf.Neu(von, bis, uebergang, verwaltung);
            }

            laeufe.Add(lauf);
            verwaltung!.MeldeAnimation(lauf);
        }

        /// <summary>
        /// Farbpinsel gelten als gleich, wenn ihre Farben gleich sind; alles andere vergleicht der Standardvergleich.
        /// </summary>
        private static bool Gleich<T>(T a, T b)
        {
            if (a is SolidColorBrush { } pinselA && b is SolidColorBrush pinselB)
            {
                return pinselA.Color == pinselB.Color;
            }

            return EqualityComparer<T>.Default.Equals(a, b);
        }

        /// <summary>
        /// Der Lauf einer animierten Eigenschaft. Er übersetzt die seit dem ersten Takt vergangene Zeit durch Beschleunigung und
        /// Interpolation in den Wert der Eigenschaft.
        /// </summary>
        internal abstract class Lauf : ITaktTeilnehmer
        {
            /// <summary>
            /// Wie viele fertige Läufe höchstens am Ziel zur Wiederverwendung liegen bleiben.
            /// </summary>
            private const int MaxRuhende = 8;

            protected readonly UIElement Ziel;
            private bool _beendet;
            private long _start = -1;
            private int _durchgang;

            protected Lauf(UIElement ziel, WellavikProperty eigenschaft, Vorrang stufe, EingabeVerwaltung verwaltung)
            {
                Ziel = ziel;
                Eigenschaft = eigenschaft;
                Stufe = stufe;
                Verwaltung = verwaltung;
            }

            public WellavikProperty Eigenschaft { get; }

            public Vorrang Stufe { get; }

            /// <summary>
            /// Die Verwaltung, deren Takt den Lauf treibt; ein ruhender Lauf hat keine.
            /// </summary>
            public EingabeVerwaltung? Verwaltung { get; private set; }

            /// <summary>
            /// Ein Takt des Laufs. Der erste Takt legt den Start fest. Liefert, ob der Lauf weiter getaktet werden will.
            /// </summary>
            public bool Takt(long zeit)
            {
                if (_beendet)
                {
                    return false;
                }

                if (_start < 0 || zeit < _start)
                {
                    _start = zeit;
                }

                bool fertig;
                var durchgang = _durchgang;
                try
                {
                    fertig = Schritt(zeit - _start);
                }
                catch
                {
                    // Ein Schritt, der wirft, beendet den Lauf.
                    Raeume();
                    Beende(true);
                    throw;
                }

                if (fertig)
                {
                    // Wurde der Lauf während des Schritts neu begonnen oder beendet, gilt dessen Stand.
                    if (durchgang != _durchgang || _beendet)
                    {
                        return !_beendet;
                    }

                    Raeume();
                    Lege();
                }

                return !fertig;
            }

            /// <summary>
            /// Beginnt den Lauf mit der angegebenen Verwaltung von vorn.
            /// </summary>
            protected void Beginne(EingabeVerwaltung? verwaltung)
            {
                Verwaltung = verwaltung;
                _beendet = false;
                _start = -1;
                _durchgang++;
            }

            /// <summary>
            /// Beendet den Lauf und meldet ihn vom Takt ab; auf Wunsch wird die Animationsstufe geleert.
            /// </summary>
            public void Beende(bool entferneStufe)
            {
                _beendet = true;
                Verwaltung?.EntferneTaktTeilnehmer(this);
                if (entferneStufe && Stufe == Vorrang.Animation)
                {
                    // Die Animationsstufe ist flüchtig; die darunter liegenden Stufen behalten ihren Wert.
                    Ziel.ClearValue(Eigenschaft, Stufe);
                }
            }

            /// <summary>
            /// Nimmt den Lauf aus den Animationen des Ziels.
            /// </summary>
            private void Raeume()
            {
                _beendet = true;
                Ziel.Animationen.Remove(this);
            }

            /// <summary>
            /// Legt den fertigen Lauf ruhend ans Ziel, damit ein späterer Lauf derselben Eigenschaft ihn wiederverwendet.
            /// </summary>
            private void Lege()
            {
                Verwaltung = null;
                Vergiss();
                var ruhende = Ziel.Ruhende ??= [];
                if (ruhende.Count >= MaxRuhende)
                {
                    // Die Höchstzahl hält den Bestand der ruhenden Läufe klein; der älteste geht.
                    ruhende.RemoveAt(0);
                }
                ruhende.Add(this);
            }

            /// <summary>
            /// Setzt den Wert zur vergangenen Zeit in Millisekunden und liefert, ob der Lauf am Ziel ist.
            /// </summary>
            protected abstract bool Schritt(long vergangen);

            /// <summary>
            /// Vergisst die Werte eines ruhenden Laufs.
            /// </summary>
            protected abstract void Vergiss();
        }

        /// <summary>
        /// Der Lauf von einem Anfangs- zu einem Zielwert, übersetzt durch die Interpolation des Übergangs.
        /// </summary>
        private sealed class Lauf<T> : Lauf
        {
            private readonly WellavikProperty<T> _eigenschaft;
            private T _von;
            private T _bis;
            private Uebergang<T> _uebergang;
            private double _dauer;
            private PinselPuffer? _puffer;

            public Lauf(UIElement ziel, WellavikProperty<T> eigenschaft, T von, T bis, Uebergang<T> uebergang, Vorrang stufe, EingabeVerwaltung verwaltung)
                : base(ziel, eigenschaft, stufe, verwaltung)
            {
                _eigenschaft = eigenschaft;
                _von = von;
                _bis = bis;
                _uebergang = uebergang;
                Uebernimm();
            }

            public T Bis => _bis;

            /// <summary>
            /// Stellt den Lauf auf neue Werte und einen neuen Übergang um und beginnt ihn mit derselben Verwaltung von vorn.
            /// </summary>
            public void Neu(T von, T bis, Uebergang<T> uebergang) => Neu(von, bis, uebergang, Verwaltung);

            /// <summary>
            /// Stellt den Lauf auf neue Werte und einen neuen Übergang um und beginnt ihn mit der angegebenen Verwaltung von vorn.
            /// </summary>
            public void Neu(T von, T bis, Uebergang<T> uebergang, EingabeVerwaltung? verwaltung)
            {
                _von = von;
                _bis = bis;
                _uebergang = uebergang;
                Uebernimm();
                Beginne(verwaltung);
            }

            protected override void Vergiss()
            {
                _von = default!;
                _bis = default!;
            }

            private void Uebernimm()
            {
                _dauer = _uebergang.Dauer.TotalMilliseconds;
                // Pinselübergänge mischen in einen Puffer, statt je Schritt einen neuen Pinsel anzulegen; veränderliche Pinsel werden vorher festgehalten.
                if (_uebergang.Interpolation is Interpolation<Brush> pinsel && ReferenceEquals(pinsel, Interpolationen.Pinsel))
                {
                    _puffer ??= new PinselPuffer();
                    _von = (T)(object?)_puffer.FestAnfang((Brush)(object?)_von);
                    _bis = (T)(object?)_puffer.FestZiel((Brush)(object?)_bis);
                }
                else
                {
                    _puffer = null;
                }
            }

            protected override bool Schritt(long vergangen)
            {
                var anteil = Math.Clamp(vergangen / _dauer, 0d, 1d);
                if (anteil >= 1d)
                {
                    if (Stufe == Vorrang.Animation)
                    {
                        Ziel.ClearValue(_eigenschaft, Stufe);
                    }
                    else
                    {
                        Ziel.SetValue(_eigenschaft, _bis, Stufe);
                    }

                    return true;
                }

                var fortschritt = _uebergang.Beschleunigung(anteil);
                // Liefert die Beschleunigung keine endliche Zahl, springt der Wert ans Ende.
                var schritt = double.IsFinite(fortschritt) ? fortschritt : 1d;
                if (_puffer != null)
                {
                    // Der nächste Zwischenstand darf nicht der Pinsel sein, der gerade am Ziel steht.
                    _puffer.Meide((Brush?)(object?)Ziel.GetValue(_eigenschaft));
                    Ziel.SetValue(_eigenschaft, (T)(object?)Interpolationen.MischePinsel((Brush?)(object?)_von, (Brush?)(object?)_bis, schritt, _puffer), Stufe);
                }
                else
                {
                    Ziel.SetValue(_eigenschaft, _uebergang.Interpolation(_von, _bis, schritt), Stufe);
                }

                return false;
            }
        }
    }
}
