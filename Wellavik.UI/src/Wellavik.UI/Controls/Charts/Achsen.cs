using Wellavik.UI.Eingabe;
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Wellavik.UI.Controls.Charts
{
    /// <summary>Logarithmische Achse zur Basis 10.</summary>
    public class LogarithmicAxis : Axis
    {
        /// <inheritdoc />
        internal override double Normiert(double wert) { return Math.Log10(wert); }
        /// <inheritdoc />
        internal override double Entnormiert(double wert) { return Math.Pow(10, wert); }
        /// <inheritdoc />
        internal override bool Gueltig(double wert) { return double.IsFinite(wert) && wert > 0; }
        /// <inheritdoc />
        internal override (double Von, double Bis) StandardBereich => (1, 10);
        /// <inheritdoc />
        internal override (double Von, double Bis) Umgebung(double wert) { return (wert / 10, wert * 10); }

        /// <inheritdoc />
        internal override double Schritt(double von, double bis, int hoechstens)
        {
            // Counts the decades spanned and spreads them over at most hoechstens ticks, never
            // less than one decade per step; e.g. 1 to 1e6 with hoechstens 4 gives 6 decades and a
            // step of ceil(1.5) = 2 decades.
            var dekaden = Math.Log10(bis) - Math.Log10(von);
            return Math.Max(1.0, Math.Ceiling(dekaden / Math.Max(1, hoechstens)));
        }

        /// <inheritdoc />
        internal override double Abrunden(double wert, double schritt) { return Math.Pow(10, Math.Floor(Math.Log10(wert) + 1e-9)); }
        /// <inheritdoc />
        internal override double Aufrunden(double wert, double schritt) { return Math.Pow(10, Math.Ceiling(Math.Log10(wert) - 1e-9)); }

        /// <inheritdoc />
        internal override List<double> Teilstriche(double von, double bis, double schritt)
        {
            var ergebnis = new List<double>();
            // Starts at the first whole decade at or above von; the 1e-9 margin keeps exact powers
            // of ten such as 1000 from slipping to the next decade through rounding in Log10.
            for (
                var dekade = Math.Ceiling(Math.Log10(von) - 1e-9);
                dekade <= Math.Log10(bis) + 1e-9 && ergebnis.Count < MaxTicks;
                dekade += schritt)
            {
                ergebnis.Add(Math.Pow(10, dekade));
            }
            return ergebnis;
        }

        /// <inheritdoc />
        private protected override string StandardBeschriftung(double wert)
        {
            return wert.ToString(wert is >= 1e6 or < 0.001 ? "G3" : "#,##0.###", CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Diskrete Achse für Kategorien; der Wert einer Kategorie ist ihr
    /// Index, der Randabstand beträgt eine halbe Kategorie.
    /// </summary>
    public class CategoryAxis : Axis
    {
        /// <summary>Die darzustellenden Kategorien, geordnet nach Index.</summary>
        public IReadOnlyList<string> Labels { get; set; } = Array.Empty<string>();

        /// <summary>Erstellt eine Kategorie-Achse.</summary>
        public CategoryAxis()
        {
            ShowGridLines = false;
        }

        /// <summary>Breite einer Kategorie in Pixeln, abhängig vom Zeichenbereich.</summary>
        public double Bandbreite => Math.Abs(ToPixel(1) - ToPixel(0));

        /// <inheritdoc />
        public override string Beschriftung(double wert)
        {
            if (LabelFormatter is { } f) return f(wert) ?? "";
            var index = (int)Math.Round(wert);
            return index >= 0 && index < Labels.Count ? Labels[index] ?? "" : "";
        }

        /// <inheritdoc />
        internal override void Berechne(double datenVon, double datenBis, bool aufrunden, int hoechstens)
        {
            // Uses the highest data index + 1 when it exceeds the label count; e.g. 3 labels and
            // datenBis 4.2 give 5 categories, range -0.5 to 4.5.
            var anzahl = Math.Max(Labels.Count,
                double.IsFinite(datenBis) ? (int)Math.Round(datenBis) + 1 : 0);
            // At least one category, so an empty axis still has a range.
            anzahl = Math.Clamp(anzahl, 1, 1000000);
            base.Berechne(-0.5, anzahl - 0.5, false, hoechstens);
            // Ticks must be backed by a List<double>; the cast throws otherwise.
            var ticks = (List<double>)Ticks;
            ticks.Clear();
            // Bei zu vielen Kategorien wird nur jede n-te beschriftet,
            // aber nie mehr als MaxTicks Teilstriche erzeugt.
            var schritt = Math.Max(1, (int)Math.Ceiling(anzahl / (double)Math.Max(1, hoechstens)));
            // With 50 categories and hoechstens 10, every 5th index is labelled.
            for (var i = 0; i < anzahl && ticks.Count < MaxTicks; i += schritt)
            {
                // The range from the base call can be narrower than all categories, so only
                // indices inside it get a tick.
                if (i >= ActualMinimum - 1e-9 && i <= ActualMaximum + 1e-9) ticks.Add(i);
            }
        }
    }

    /// <summary>
    /// Achse für Zeitpunkte; Wert und Ticks sind die tägliche Zahl aus
    /// <see cref="ToDouble(DateTime)"/>. Der Zeitabstand wird aus einer
    /// festen Leiter gewählt: Monate, Wochen, Tage, Stunden, Minuten, Sekunden.
    /// </summary>
    public class DateTimeAxis : Axis
    {
        private int _monate;
        private static readonly (TimeSpan Groesse, int Monate)[] Schritte =
        {
            (TimeSpan.FromSeconds(1), 0), (TimeSpan.FromSeconds(5), 0),
            (TimeSpan.FromSeconds(15), 0), (TimeSpan.FromSeconds(30), 0),
            (TimeSpan.FromMinutes(1), 0), (TimeSpan.FromMinutes(5), 0),
            (TimeSpan.FromMinutes(15), 0), (TimeSpan.FromMinutes(30), 0),
            (TimeSpan.FromHours(1), 0), (TimeSpan.FromHours(3), 0),
            (TimeSpan.FromHours(6), 0), (TimeSpan.FromHours(12), 0),
            (TimeSpan.FromDays(1), 0), (TimeSpan.FromDays(2), 0),
            (TimeSpan.FromDays(7), 0), (TimeSpan.FromDays(30), 1),
            (TimeSpan.FromDays(91), 3), (TimeSpan.FromDays(182), 6),
            (TimeSpan.FromDays(365), 12),
        };

        /// <summary>Zeitpunkt als Wert der Achse, als Zahl der Tage seit 1.1.0001.</summary>
        public static double ToDouble(DateTime zeit) => zeit.Ticks / 864000000000.0;
        /// <summary>Wert der Achse als Zeitpunkt.</summary>
        public static DateTime ToDateTime(double wert) =>
            new((long)Math.Clamp(Math.Round(wert * 864000000000.0),
                DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks));

        /// <inheritdoc />
        internal override bool Gueltig(double wert) =>
            double.IsFinite(wert) && wert >= 0 && wert <= ToDouble(DateTime.MaxValue);
        /// <inheritdoc />
        internal override (double Von, double Bis) StandardBereich =>
            (ToDouble(new DateTime(2000, 1, 1)), ToDouble(new DateTime(2000, 1, 2)));
        /// <inheritdoc />
        internal override (double Von, double Bis) Umgebung(double wert) => (wert - 0.5, wert + 0.5);

        /// <inheritdoc />
        internal override double Schritt(double von, double bis, int hoechstens)
        {
            // Kürzester Abstand, der die erlaubte Anzahl nicht überschreitet;
            // ab einem Monat ergibt sich der angezeigte Zeitpunkt aus
            // Jahr/Monat statt aus der (variablen) Monatslänge in Tagen.
            var abstand = (bis - von) / Math.Max(1, hoechstens);
            // The ladder is ascending, so the first entry that is at least the even spacing wins.
            // This also sets _monate, which Teilstriche and StandardBeschriftung read later, so
            // Schritt must run before them.
            foreach (var (groesse, monate) in Schritte)
                if (groesse.TotalDays >= abstand) { _monate = monate; return groesse.TotalDays; }
            // Beyond one year the step is a whole number of years, at least one; _monate stays a
            // multiple of 12.
            _monate = 12 * Math.Max(1, (int)Axis.SchoenerSchritt(abstand / 365));
            return _monate / 12.0 * 365;
        }

        /// <inheritdoc />
        internal override double Abrunden(double wert, double schritt) => wert;
        /// <inheritdoc />
        internal override double Aufrunden(double wert, double schritt) => wert;

        /// <inheritdoc />
        /// <remarks>
        /// Bei Monatsschritten (<see cref="_monate"/> > 0) liegen die Marken
        /// je 1. Januar bzw. je Monat des Schrittes, monatsgenau.
        /// </remarks>
        internal override List<double> Teilstriche(double von, double bis, double schritt)
        {
            // Steps shorter than a month have a fixed length, so the base spacing applies.
            if (_monate == 0) return base.Teilstriche(von, bis, schritt);
            var ergebnis = new List<double>();
            var zeit = ToDateTime(von);
            // Counting from 1 January keeps month ticks on the same months every year; marks
            // before von are skipped below.
            var position = new DateTime(zeit.Year, 1, 1);
            // Ab dem 1. Januar des ersten sichtbaren Jahres, in Schritten
            // von einem oder mehreren Monaten, bis zum Ende des Bereichs.
            while (ergebnis.Count < MaxTicks && position.Year < 9999)
            {
                var wert = ToDouble(position);
                if (wert > bis + 1e-9) break;
                if (wert >= von - 1e-9) ergebnis.Add(wert);
                // AddMonths throws past year 9999, so the loop condition stops before that.
                position = position.AddMonths(_monate);
            }
            return ergebnis;
        }

        /// <inheritdoc />
        private protected override string StandardBeschriftung(double wert)
        {
            var zeit = ToDateTime(wert);
            // The step is in days: at least 1 shows a date, at least 60/86400 (one minute) a short
            // time, anything smaller includes seconds.
            var schritt = Ticks.Count > 1 ? Ticks[1] - Ticks[0] : 1;
            var kultur = CultureInfo.CurrentCulture;
            if (_monate >= 12) return zeit.ToString("yyyy", kultur);
            if (_monate > 0) return zeit.ToString("MMM yyyy", kultur);
            if (schritt >= 1) return zeit.ToString("d", kultur);
            if (schritt >= 60.0 / 86400) return zeit.ToString("t", kultur);
            return zeit.ToString("T", kultur);
        }
    }
}
