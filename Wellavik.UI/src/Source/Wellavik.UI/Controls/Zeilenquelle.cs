using System.Collections;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Zeilenbestand, aus dem ein Blatt seine Zeilen liest. Ändert der Bestand sich, meldet die
/// Quelle es mit <see cref="Geaendert"/>.
/// </summary>
public abstract class Zeilenquelle
{
    public const int MaxLokalSortieren = 10_000_000;
    /// <summary>Die Länge des Bestands; was davon geladen ist, sagt <see cref="Zustand"/>.</summary>
    public abstract int Anzahl { get; }
    /// <summary>
    /// Der Zustand der Zeile am Ort &#x2013; und bei <see cref="ZeilenZustand.Geladen"/> die Zeile selbst.
    /// </summary>
    public abstract ZeilenZustand Zustand(int index, out object? zeile);
    /// <summary>
    /// Fordert die Zeilen von <paramref name="von"/> bis <paramref name="bis"/> an.
    /// </summary>
    public virtual void Fordere(int von, int bis) { }

    /// <summary>
    /// Anstoß, die Zeile am Ort <em>neu</em> zu lesen.
    /// </summary>
    public virtual void Wiederhole(int index) { }

    public virtual bool LokalSortierbar => false;

    public event Action<ZeilenAenderung>? Geaendert;

    /// <summary>
    /// Null means the source offers no sorting or filtering.
    /// </summary>
    public virtual ISortierbareQuelle? Sortierbar => null;
    public virtual IFilterbareQuelle? Filterbar => null;

    protected void MeldeAenderung(ZeilenAenderung aenderung)
    {
        // Copying the event to a local keeps an unsubscribe on another thread from emptying it
        // between the null check and the loop.
        var saemtliche = Geaendert;
        if (saemtliche == null) { return; }
        // Each subscriber is called on its own, so one that throws doesn't keep the later ones
        // from hearing about the change.
        foreach (var abo in saemtliche.GetInvocationList().Cast<Action<ZeilenAenderung>>())
        {
            try { abo(aenderung); }
            catch (Exception ausnahme) { MeldeSicher(ausnahme); }
        }
    }
    private protected static void MeldeSicher(Exception fehler)
    {
        // Reporting runs inside the notification loop and must never throw back into it, so a
        // failure here is dropped.
        try { Anwendung.Melde(fehler); }
        catch (Exception) { }
    }

    public virtual void Trenne() { }

    internal virtual void Neugelesen() { }

    /// <summary>Eine Quelle über eine bestehende Liste.</summary>
    public static Zeilenquelle Aus(IList liste) => new Listenquelle(liste);

    /// <summary>
    /// Eine seitenweise gelesene Quelle mit Seiten der wählbaren Größe.
    /// </summary>
    public static Zeilenquelle Aus<T>(IVirtualDataSource<T> quelle, int seitenGroesse = 100, int maxSeiten = 64) => new Seitenquelle<T>(quelle, seitenGroesse, maxSeiten);

    /// <summary>
    /// Ordnet die Zeilen einer Quelle nach einem Vergleich auf ihren Zeilen.
    /// </summary>
    public static SortierteQuelle Sortiert(Zeilenquelle basis, Comparison<object> vergleich, Sortierlauf? lauf = null) => new(basis, vergleich, lauf);
}
