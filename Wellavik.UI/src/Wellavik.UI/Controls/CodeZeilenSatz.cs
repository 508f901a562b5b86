using System.Runtime.CompilerServices;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine in Stücke (Tabulatoren und Textabschnitte) zerlegte Zeile: ihre Breite, die Caret‑Position vor einer Spalte
/// und die Spalte bei einer Breite.
/// </summary>
internal sealed class CodeZeilenSatz
{
    readonly Stueck[] _stuecke;

    CodeZeilenSatz(Stueck[] stuecke, int laenge, double breite)
    {
        _stuecke = stuecke; Laenge = laenge; Breite = breite;
    }

    /// <summary>Länge in Zeichen.</summary>
    public int Laenge { get; }

    /// <summary>Ganze Breite.</summary>
    public double Breite { get; }

    /// <summary>Die Stücke.</summary>
    public IReadOnlyList<Stueck> Stuecke => _stuecke;

    /// <summary>
    /// Baut den Satz. <paramref name="setze"/> liefert das Layout für einen tabulatorfreien Abschnitt (Anfang, Länge);
    /// ein Tabulator springt zum nächsten Vielfachen von <paramref name="tabBreite"/>.
    /// </summary>
    public static CodeZeilenSatz Setze(ReadOnlySpan<char> zeile, double tabBreite, Func<int, int, TextLayout> setze)
    {
        var ziel = new List<Stueck>();
        var x = 0d;
        var i = 0;
        while (i < zeile.Length)
        {
            if (zeile[i] == '\t')
            {
                // Next tab stop strictly after x; the 1e-9 keeps an x sitting on a stop from
                // rounding down. With tabBreite 32: x 10 gives 32, x 32 gives 64. A non-positive
                // tabBreite gives the tab zero width.
                var weiter = tabBreite > 0 ? (Math.Floor(x / tabBreite + 1e-9) + 1) * tabBreite : x;
                ziel.Add(new Stueck(i, 1, null, x, weiter - x));
                x = weiter;
                i++;
                continue;
            }
            // A text run ends at the next tab or at the line end; setze gets its start and length
            // in line columns.
            var stopp = zeile.Slice(i).IndexOf('\t');
            stopp = stopp < 0 ? zeile.Length : i + stopp;
            var layout = setze(i, stopp - i);
            ziel.Add(new Stueck(i, stopp - i, layout, x, layout.Breite));
            x += layout.Breite;
            i = stopp;
        }
        return new CodeZeilenSatz(ziel.ToArray(), zeile.Length, x);
    }

    /// <summary>Die Breite vor <paramref name="spalte"/>.</summary>
    public double CaretX(int spalte)
    {
        spalte = Math.Clamp(spalte, 0, Laenge);
        foreach (var stueck in _stuecke)
        {
            // A column on a piece boundary belongs to the following piece, so the caret after a
            // tab sits at the next run's start; only the last piece claims the line end.
            if (spalte <= stueck.Anfang + stueck.Laenge && (spalte != stueck.Anfang + stueck.Laenge || stueck.Anfang + stueck.Laenge >= Laenge))
                return stueck.X + (stueck.Layout?.Caret(spalte - stueck.Anfang).X
                                   ?? (spalte > stueck.Anfang ? stueck.Breite : 0));
        }
        return Breite;
    }

    /// <summary>Die Spalte beim Breitenwert <paramref name="x"/>.</summary>
    public int SpalteBei(double x)
    {
        if (x <= 0) return 0;
        foreach (var stueck in _stuecke)
        {
            if (x >= stueck.X + stueck.Breite) continue;
            // Over a tab the nearer edge wins: the left half gives the column before it, the right
            // half the one after.
            if (stueck.Layout is not { } layout) return x - stueck.X < stueck.Breite / 2 ? stueck.Anfang : stueck.Anfang + 1;
            return stueck.Anfang + Math.Clamp(layout.IndexBei(new Media.Point(x - stueck.X, 0)), 0, stueck.Laenge);
        }
        return Laenge;
    }

    /// <summary>Ein Stück: ein Tabulator (Layout ist <see langword="null"/>) oder ein Textabschnitt.</summary>
    internal readonly record struct Stueck(int Anfang, int Laenge, TextLayout? Layout, double X, double Breite);
}
