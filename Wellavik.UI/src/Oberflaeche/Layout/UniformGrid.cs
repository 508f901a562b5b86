using System;
using System.Globalization;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Teilt die Kinder auf ein Gitter gleich großer Zellen aus <see cref="Rows"/> Zeilen und <see cref="Columns"/> Spalten auf.
/// </summary>
[AblageVorgabe("Rows=\"2\" Columns=\"2\"")]
public class UniformGrid : Panel
{
    /// <summary>Höchstzahl der Zellen; ein größeres Raster wird auf diese Zahl begrenzt.</summary>
    public const int MaxZellen = 1000000;

    /// <summary>Höchstzahl an Zeilen oder Spalten je Gitter.</summary>
    public const int MaxZeilenUndSpalten = 100000;

    /// <summary>Die Zahl der Zeilen des Gitters; 0 lässt sie aus der Spaltenzahl und der Zahl der sichtbaren Kinder folgen.</summary>
    public int Rows
    {
        get => this.GetValue(RowsProperty);
        set => this.SetValue(RowsProperty, value);
    }

    /// <summary>Die Zahl der Spalten des Gitters; 0 lässt sie aus der Zeilenzahl und der Zahl der sichtbaren Kinder folgen; sind beide 0, wird das Gitter möglichst quadratisch.</summary>
    public int Columns
    {
        get => this.GetValue(ColumnsProperty);
        set => this.SetValue(ColumnsProperty, value);
    }

    /// <summary>Index der Spalte, in der das erste Kind liegt; ein Wert ab <see cref="Columns"/> gilt als 0.</summary>
    public int FirstColumn
    {
        get => this.GetValue(FirstColumnProperty);
        set => this.SetValue(FirstColumnProperty, value);
    }

    /// <summary>Misst jedes Kind mit der Größe einer Zelle; das Gitter richtet seine Zellen nach dem größten Kind.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        // Measure and arrange each run Berechne, so each recounts the visible children at its own
        // time.
        Berechne(out int zeilen, out int spalten, out int _, out _);
        // An infinite available size stays infinite after the division, so children are then
        // measured without a limit.
        Size zelle = new(Teile(verfuegbar.Width, spalten), Teile(verfuegbar.Height, zeilen));
        double breiteMax = 0, hoeheMax = 0;
        using KinderStand kinder = NimmKinderStand();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is UIElement ct)
            {
                ct.Measure(zelle);
                Size wunsch = ct.DesiredSize;
                breiteMax = Math.Max(breiteMax, wunsch.Width);
                hoeheMax = Math.Max(hoeheMax, wunsch.Height);
            }
        }
        // jede Zelle so groß wie das größte Kind
        return new Size(Mal(breiteMax, spalten), Mal(hoeheMax, zeilen));
    }

    /// <summary>Legt die sichtbaren Kinder zeilenweise in gleich große Zellen; ausgeblendete Kinder bekommen keinen Platz. Wurde das Raster begrenzt, wird das einmal gemeldet.</summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Berechne(out int zeilen, out int spalten, out int erste, out bool gedeckelt);
        double breite = Teile(endgroesse.Width, spalten);
        double hoehe = Teile(endgroesse.Height, zeilen);
        // das erste sichtbare Kind liegt in der Spalte erste der ersten Zeile,
        // die weiteren folgen zeilenweise
        long zeile = erste;
        using (KinderStand kinder = NimmKinderStand())
        {
            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is not UIElement ct)
                {
                    continue;
                }
                // Collapsed children do not advance the index, which matches the count of visible
                // children in Berechne.
                if (ct.Visibility == Visibility.Collapsed)
                {
                    // bekommt keinen Platz
                    ct.Arrange(new Rect());
                    continue;
                }
                // zeile is a running cell index, not a row number. Index 7 in 3 columns lands in
                // column 1 of row 2.
                long spalte = zeile % spalten;
                long reihe = zeile / spalten;
                ct.Arrange(new Rect(Mal(breite, spalte),
                                        Mal(hoehe, reihe),
                                        breite,
                                        hoehe));
                zeile++;
            }
        }
        // The report is raised once while the grid stays capped. Leaving the capped state rearms
        // it, and so does any change of Rows, Columns or FirstColumn.
        if (!gedeckelt)
        {
            _gemeldet = false;
        }
        else if (!_gemeldet)
        {
            _gemeldet = true;
            Anwendung.Melde(new InvalidOperationException(
                $"Das Raster hätte mehr als {MaxZellen.ToString(CultureInfo.InvariantCulture)} Zellen " +
                $"(Rows × Columns); die Zeilen werden begrenzt."));
        }
        return endgroesse;
    }

    /// <summary>Bestimmt Zeilen- und Spaltenzahl, die Spalte des ersten Kindes und ob das Raster auf <see cref="MaxZellen"/> Zellen begrenzt wurde.</summary>
    private void Berechne(out int zeilen, out int spalten, out int erste, out bool gedeckelt)
    {
        // 64-Bit-Rechnung, damit große Zahlen nicht überlaufen
        long zeilenzahl = Rows;
        long spaltenzahl = Columns;
        // With Columns at 0 this comparison is always true, so FirstColumn only takes effect when
        // Columns is set. A value at or past the column count counts as 0.
        long startrahmen = FirstColumn >= spaltenzahl ? 0 : FirstColumn;
        if (zeilenzahl == 0 || spaltenzahl == 0)
        {
            // eine fehlende Zahl folgt aus der anderen und der Zahl der sichtbaren Kinder
            long kinderzahl = 0;
            using (KinderStand kinder = NimmKinderStand())
            {
                for (int i = 0; i < kinder.Length; i++)
                {
                    if (kinder[i] is UIElement ct && ct.Visibility != Visibility.Collapsed)
                    {
                        kinderzahl++;
                    }
                }
            }
            // mindestens eine Zelle
            if (kinderzahl == 0) kinderzahl = 1;
            if (zeilenzahl == 0)
            {
                if (spaltenzahl > 0)
                {
                    // Ceiling division that also reserves the empty cells before the first child.
                    // For example, 5 children with FirstColumn 2 in 3 columns give (5 + 2 + 2) / 3
                    // = 3 rows.
                    zeilenzahl = (kinderzahl + startrahmen + (spaltenzahl - 1)) / spaltenzahl;
                }
                else
                {
                    // beides 0: ein möglichst quadratisches Gitter
                    zeilenzahl = (long)Math.Sqrt(kinderzahl);
                    if (zeilenzahl * zeilenzahl < kinderzahl)
                    {
                        zeilenzahl++;
                    }
                    spaltenzahl = zeilenzahl;
                }
            }
            else
            {
                // Ceiling division: 7 children in 3 rows give (7 + 2) / 3 = 3 columns.
                spaltenzahl = (kinderzahl + (zeilenzahl - 1)) / zeilenzahl;
            }
        }
        gedeckelt = zeilenzahl * spaltenzahl > MaxZellen;
        if (gedeckelt)
        {
            // zu groß: die Zeilen so begrenzen, dass höchstens MaxZellen Zellen bleiben
            spaltenzahl = Math.Min(spaltenzahl, MaxZellen);
            // The column count stays and only the rows shrink. 100000 columns leave 1000000 /
            // 100000 = 10 rows, and 2000000 visible children in a square grid give 1415 × 1415,
            // cut to 706 rows.
            zeilenzahl = Math.Max(1, MaxZellen / spaltenzahl);
        }
        // Both counts are at least 1 and their product is at most MaxZellen here, so both casts
        // fit in int.
        zeilen = (int)zeilenzahl;
        spalten = (int)spaltenzahl;
        erste = startrahmen < spalten ? (int)startrahmen : 0;
    }

    /// <summary>Teilt <paramref name="platz"/> durch die <paramref name="anzahl"/> der Zellen.</summary>
    private static double Teile(double platz, int anzahl) => platz / anzahl;

    /// <summary>Multipliziert <paramref name="wert"/> mit <paramref name="anzahl"/>; ein unendliches Ergebnis wird zu <see cref="double.MaxValue"/>.</summary>
    private static double Mal(double wert, long anzahl)
    {
        double ergebnis = wert * anzahl;
        // IsFinite is also false for NaN, so a NaN product becomes double.MaxValue as well.
        return double.IsFinite(ergebnis) ? ergebnis : double.MaxValue;
    }

    /// <summary>Legt eine abhängige Eigenschaft für eine Zahl des Gitters (0 bis <paramref name="hoechstens"/>) an; eine Änderung setzt die Meldung zurück und misst das Gitter neu.</summary>
    private static WellavikProperty<int> Zahl(string name, int hoechstens) =>
        WellavikProperty.Register<UniformGrid, int>(
            name,
            new PropertyMetadata<int>(0)
            {
                Validierung = wert => wert >= 0 && wert <= hoechstens,
                Geaendert = (o, _, _) =>
                {
                    UniformGrid gitter = (UniformGrid)o;
                    // Resetting here lets a change that still leaves the grid capped be reported
                    // again.
                    gitter._gemeldet = false;
                    gitter.InvalidateMeasure();   // Messung und Anordnung laufen neu
                }
            });

    private bool _gemeldet;

    /// <summary>Legt ein UniformGrid an, in dem Zeilen und Spalten noch nicht gesetzt sind.</summary>
    public UniformGrid() { }

    /// <summary>Wie <see cref="Rows"/>; 0 bis <see cref="MaxZeilenUndSpalten"/>.</summary>
    public static readonly WellavikProperty<int> RowsProperty = Zahl(
        nameof(Rows), MaxZeilenUndSpalten);

    /// <summary>Wie <see cref="Columns"/>; 0 bis <see cref="MaxZeilenUndSpalten"/>.</summary>
    public static readonly WellavikProperty<int> ColumnsProperty = Zahl(
        nameof(Columns), MaxZeilenUndSpalten);

    /// <summary>Wie <see cref="FirstColumn"/>; 0 bis <see cref="int.MaxValue"/>.</summary>
    public static readonly WellavikProperty<int> FirstColumnProperty = Zahl(
        nameof(FirstColumn), int.MaxValue);
}
