using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using System;
namespace Wellavik.UI.Controls.Charts
{
    /// <summary>
    /// Wiederverwendbare Animationssteuerung: ein einziger Teilnehmer des
    /// zentralen <see cref="EingabeVerwaltung"/>-Takts, der ohne Eigentümer
    /// oder mit reduzierter Bewegung sofort fertig meldet. Der Fortschritt
    /// läuft kubisch-ausklingend (ease-out).
    /// </summary>
    internal sealed class Animationslauf : ITaktTeilnehmer
    {
        /// <summary>Dauer eines Animationslaufs.</summary>
        public static readonly TimeSpan Dauer = TimeSpan.FromMilliseconds(400);
        private readonly FrameworkElement _besitzer;
        private readonly Action _schritt;
        private long? _beginn;
        private bool _laeuft;
        private EingabeVerwaltung _verwaltung;

        /// <summary>Erstellt eine Animation für den angegebenen Eigentümer.</summary>
        public Animationslauf(FrameworkElement besitzer, Action schritt)
        {
            _besitzer = besitzer;
            _schritt = schritt;
            Fortschritt = 1;
        }

        /// <summary>Aktueller Fortschritt zwischen 0 und 1.</summary>
        public double Fortschritt { get; private set; }

        /// <summary>
        /// Startet die Animation; ohne eigentümergebundenen Takt oder mit
        /// <see cref="Wellavik.UI.Animation.Bewegung.GetReduziert"/> entfällt
        /// sie per Definition.
        /// </summary>
        public void Starte()
        {
            var uhr = EingabeVerwaltung.Von(_besitzer);
            _beginn = null;
            if (uhr is null || Wellavik.UI.Animation.Bewegung.GetReduziert(_besitzer))
            {
                Fortschritt = 1; return;
            }
            Fortschritt = 0;
            if (_laeuft) return;
            _laeuft = true;
            _verwaltung = uhr;
            uhr.MeldeAnimation(this);
        }

        bool ITaktTeilnehmer.Takt(long zeit)
        {
            if (!_laeuft) return false;
            if (!ReferenceEquals(EingabeVerwaltung.Von(_besitzer), _verwaltung)
                || _beginn is { } b && zeit < b)
            {
                Fortschritt = 1;
                _laeuft = false;
                _verwaltung = null;
                _schritt();
                return false;
            }
            var beginn = _beginn ??= zeit;
            var anteil = Math.Clamp((zeit - beginn) / Dauer.TotalMilliseconds, 0, 1);
            Fortschritt = 1 - Math.Pow(1 - anteil, 3);
            _schritt();
            if (anteil < 1) return true;
            _laeuft = false;
            _verwaltung = null;
            return false;
        }
    }
}
