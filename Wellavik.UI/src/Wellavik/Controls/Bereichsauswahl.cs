/*
 * Keeps a grid's row selection as a sorted array of half-open row ranges and applies clicks,
 * keyboard actions and row insertions or removals to it under the Single, Multiple and Extended
 * modes. Each public mutator checks the owning thread, most read the current row count through the
 * delegate, and then the mutator runs between Beginne and Schliesse. Inside that bracket the
 * private helpers Nimm, Lass, ErsetzeAlles, Einfuegen and Entfernen edit the ranges and count the
 * rows that were added and removed. Schliesse turns those counts into a single Geaendert event.
 * Aktuell and Anker are row indexes kept beside the ranges, where -1 means none.
 */
namespace Wellavik.UI.Controls;

using System.Collections;
using System.Runtime.ExceptionServices;

using Wellavik.UI.Eingabe;
using Wellavik.UI.Reaktiv;

/// <summary>
/// WPF-kompatible Zeilenauswahl, verdichtet in gewählte Bereiche
/// </summary>
public sealed class Bereichsauswahl
{
   /// <summary>
   /// Read through Lies whenever a mutator needs the row count; the value is never stored.
   /// </summary>
   private readonly Func<int> _anzahl;
   /// <summary>
   /// Limits the number of ranges, not rows; Nimm, Lass and Einfuegen check it before a range is
   /// added.
   /// </summary>
   private readonly int _max;
   private readonly Ansicht _ansicht;
   private readonly int _thread = Environment.CurrentManagedThreadId;
   /// <summary>
   /// Only the first _n entries are used. They are sorted by Von, do not overlap and stay apart by
   /// at least one unselected row, because Nimm and Entfernen merge touching ranges. The binary
   /// searches depend on this order.
   /// </summary>
   private Zeilenbereich[] _b = new Zeilenbereich[4];
   private int _n;
   /// <summary>
   /// Total selected rows, the sum of all range lengths.
   /// </summary>
   private int _gewaehlt;
   /// <summary>
   /// Rows added and removed since Beginne; Schliesse reports these counts and resets them.
   /// </summary>
   private int _hinzu;
   private int _weg;
   private SelectionMode _modus;

   /// <param name="anzahl">
   /// Die aktuelle Anzahl an Zeilen. Jede Operation zieht die Anzahl frisch heran.
   /// </param>
   public Bereichsauswahl(Func<int> anzahl) : this(anzahl, MaxBereiche)
   {
   }

   /// <summary>
   /// maxBereiche must lie between 1 and MaxBereiche and caps the number of ranges, not rows.
   /// </summary>
   public Bereichsauswahl(Func<int> anzahl, int maxBereiche)
   {
      _anzahl = anzahl ?? throw new ArgumentNullException(nameof(anzahl));
      ArgumentOutOfRangeException.ThrowIfLessThan(maxBereiche, 1, nameof(maxBereiche));
      ArgumentOutOfRangeException.ThrowIfGreaterThan(maxBereiche, MaxBereiche, nameof(maxBereiche));
      _max = maxBereiche;
      _ansicht = new Ansicht(this);
   }

   public const int MaxBereiche = 1_000_000;

   public int Aktuell { get; private set; } = -1;

   /// <summary>
   /// Start point for Shift ranges in Extended mode; while it is -1, Shift behaves like a plain or
   /// Ctrl click.
   /// </summary>
   public int Anker { get; private set; } = -1;

   /// <summary>
   /// Raised at most once per operation, and only when some row was actually added or removed.
   /// </summary>
   public event Action<AuswahlAenderung>? Geaendert;

   public SelectionMode Modus
   {
      get => _modus;
      set
      {
         if (value > SelectionMode.Extended) throw new ArgumentOutOfRangeException(nameof(value));
         Pruefe();
         _modus = value;
         switch (value)
         {
            // Single hält nie mehr als eine gewählte Zeile, die erste bleibt.
            case SelectionMode.Single when _gewaehlt > 1:
            {
               Beginne();
               var erste = _b[0].Von;
               ErsetzeAlles(erste, erste + 1);
               Schliesse();
               break;
            }
         }
      }
   }

   /// <summary>
   /// Die Anzahl der <b>gewählten Zeilen</b>.
   /// </summary>
   public int Anzahl
   {
      get => _gewaehlt;
   }

   /// <summary>
   /// Der erste gewählte Index oder <c>-1</c>.
   /// </summary>
   public int Erste
   {
      get => _n == 0 ? -1 : _b[0].Von;
   }

   public IReadOnlyList<Zeilenbereich> Bereiche
   {
      get => _ansicht;
   }

   public bool IstAusgewaehlt(int index)
   {
      // Finds the first range ending after index; the row is selected if that range also starts at
      // or before it. With [2,5),[8,10): index 4 gives k=0 and 2<=4, so true; index 6 gives k=1
      // and 8>6, so false.
      var k = ErsterMitBisUeber(index);
      return k < _n && _b[k].Von <= index;
   }

   public void Klicke(int index, ModifierKeys mod)
   {
      Pruefe();
      // The unsigned compare rejects negative indexes and indexes at or beyond the count in one
      // test.
      if (!Lies(out var anzahl) || (uint)index >= (uint)anzahl) return;

      var strg = (mod & ModifierKeys.Control) != 0;
      var umsch = (mod & ModifierKeys.Shift) != 0;

      Beginne();
      bool geaendert;
      switch (_modus)
      {
         case SelectionMode.Single:
            // In Single, a Ctrl-click on the selected row deselects it and leaves nothing
            // selected; any other click selects only that row.
            geaendert = strg && IstAusgewaehlt(index) ? Lass(index, index + 1) : Setze(index);
            break;
         case SelectionMode.Multiple:
            geaendert = Schalte(index);
            break;
         default:
            // Shift with an anchor selects from the anchor to the clicked row, and adding Ctrl
            // keeps the existing ranges.
            if (umsch && Anker >= 0) geaendert = Bereich(Anker, index, anzahl, strg);
            else if (strg) geaendert = Schalte(index);
            else geaendert = Setze(index);
            break;
      }

      if (!geaendert) return; // Aktuell und Anker bleiben auch stehen
      Aktuell = index;
      // During a Shift extension in Extended mode the anchor stays put, so repeated Shift-clicks
      // all span from the same row.
      if (!umsch || Anker < 0 || _modus != SelectionMode.Extended) Anker = index;
      Schliesse();
   }

   public void Navigiere(int index, ModifierKeys mod)
   {
      Pruefe();
      if (!Lies(out var anzahl) || anzahl == 0) return;

      // Targets outside the rows snap to the nearest end, e.g. 60 with 50 rows becomes 49.
      index = Math.Clamp(index, 0, anzahl - 1);

      var strg = (mod & ModifierKeys.Control) != 0;
      var umsch = (mod & ModifierKeys.Shift) != 0;

      Beginne();
      switch (_modus)
      {
         case SelectionMode.Single:
            if (!Setze(index)) return;
            Anker = index;
            break;
         case SelectionMode.Multiple:
            // Multiple only moves the caret here; the selection changes through Leertaste or
            // clicks.
            if (!umsch) Anker = index;
            break;
         default:
            if (umsch && Anker >= 0)
            {
               if (!Bereich(Anker, index, anzahl, strg)) return;
            }
            else if (!strg)
            {
               if (!Setze(index)) return;
               Anker = index;
            }
            // Mit Strg nur die Einfügemarke, die Auswahl bleibt.
            break;
      }
      Aktuell = index;
      Schliesse();
   }

   public void Leertaste(ModifierKeys mod)
   {
      Pruefe();
      var index = Aktuell;
      // Acts on Aktuell, so with no current row (-1) nothing happens.
      if (!Lies(out var anzahl) || (uint)index >= (uint)anzahl) return;

      var strg = (mod & ModifierKeys.Control) != 0;

      Beginne();
      var geaendert = _modus switch
      {
         SelectionMode.Multiple => Schalte(index),
         SelectionMode.Extended when strg => Schalte(index),
         _ => Setze(index),
      };
      if (!geaendert) return; // der Anker bleibt stehen
      Anker = index;
      Schliesse();
   }

   public void AlleAuswaehlen()
   {
      Pruefe();
      if (_modus == SelectionMode.Single) return;
      if (!Lies(out var anzahl) || anzahl == 0) return;

      Beginne();
      ErsetzeAlles(0, anzahl);
      Schliesse();
   }

   /// <summary>
   /// Aktuell und Anker bleiben stehen.
   /// </summary>
   public void Leere()
   {
      Pruefe();
      Beginne();
      ErsetzeAlles(0, 0);
      Schliesse();
   }

   public void Waehle(int index)
   {
      Pruefe();
      if (!Lies(out var anzahl) || (uint)index >= (uint)anzahl) return;

      Beginne();
      Setze(index);
      Aktuell = index;
      Anker = index;
      Schliesse();
   }

   public void Fuege(int von, int bis)
   {
      Pruefe();
      if (!Lies(out var anzahl)) return;

      von = Math.Max(von, 0);
      // The span is cut to the existing rows, e.g. (-3, 8) with 5 rows becomes [0,5).
      bis = Math.Min(bis, anzahl);
      if (von >= bis) return;

      Beginne();
      switch (_modus)
      {
         case SelectionMode.Single:
            // Single takes only the first row of the span.
            Setze(von);
            break;
         default:
            // Nimm refuses when a new range would exceed the range limit; no event follows.
            if (!Nimm(von, bis)) return;
            break;
      }

      Schliesse();
   }

   public void Entferne(int von, int bis)
   {
      Pruefe();
      von = Math.Max(von, 0);
      // bis needs no clamp here, because Lass only touches existing ranges.
      if (von >= bis) return;

      Beginne();
      if (!Lass(von, bis)) return;
      Schliesse();
   }

   public void SetzeAktuell(int index)
   {
      Pruefe();
      // If the row count cannot be read, Aktuell keeps its value.
      if (Lies(out var anzahl)) Aktuell = (uint)index < (uint)anzahl ? index : -1;
   }

   public void SetzeAnker(int index)
   {
      Pruefe();
      if (Lies(out var anzahl)) Anker = (uint)index < (uint)anzahl ? index : -1;
   }

   public void Verschiebe(int ab, int anzahl)
   {
      // Maps an index through the shift. With a=5 and z=-3 (rows 5 to 7 removed), 9 becomes 6,
      // while 6 lay inside the removed rows and becomes 4, the row before them. On insertion an
      // index pushed past int.MaxValue becomes -1.
      int NachAb(int i, int a, int z)
      {
         if (i < a) return i;
         if (z > 0) return (long)i + z <= int.MaxValue ? i + z : -1;
         if ((long)i - a >= -(long)z) return i + z;
         return a - 1;
      }

      Pruefe();
      if (anzahl == 0) return;

      ab = Math.Max(ab, 0);

      Beginne();
      if (anzahl > 0) Einfuegen(ab, anzahl);
      else Entfernen(ab, -(long)anzahl);
      Aktuell = NachAb(Aktuell, ab, anzahl);
      Anker = NachAb(Anker, ab, anzahl);
      Schliesse();
   }

   public void Begrenze()
   {
      Pruefe();
      if (!Lies(out var anzahl)) return;

      Beginne();
      // Drops selected rows at or beyond the count; Aktuell and Anker fall to count-1, which is -1
      // when there are no rows.
      Lass(anzahl, int.MaxValue);
      if (Aktuell >= anzahl) Aktuell = anzahl - 1;
      if (Anker >= anzahl) Anker = anzahl - 1;
      Schliesse();
   }

   private void Beginne()
   {
      _hinzu = 0;
      _weg = 0;
   }

   private void Schliesse()
   {
      int h = _hinzu, w = _weg;
      // Counters are reset before the handlers run, so they start at zero even when a handler
      // throws.
      if ((h | w) == 0) { _hinzu = 0; _weg = 0; return; }
      _hinzu = 0;
      _weg = 0;
      if (Geaendert is not { } achtung) return;

      var aenderung = new AuswahlAenderung(h, w);

      SignalArgs.Betrete();
      ExceptionDispatchInfo? problem = null;
      try
      {
         // Every handler is called even if an earlier one throws. Exceptions accepted by
         // SignalArgs.MeldeEinmal are swallowed; the first of the others is rethrown with its
         // stack after all handlers have run.
         foreach (var handler in achtung.GetInvocationList())
         {
            try
            {
               ((Action<AuswahlAenderung>)handler)(aenderung);
            }
            catch (Exception ausnahme) when (SignalArgs.MeldeEinmal(ausnahme))
            {
            }
            catch (Exception ausnahme)
            {
               problem ??= ExceptionDispatchInfo.Capture(ausnahme);
            }
         }
      }
      finally
      {
         SignalArgs.Verlasse();
      }

      problem?.Throw();
   }

   /// <returns>
   /// <c>false</c>, wenn die Quelle eine Ausnahme geworfen hat, die üblichen Zusagen an dem Punkt
   /// also nicht mehr beweisbar sind, der Mutator unterbleibt dann.
   /// </returns>
   private bool Lies(out int anzahl)
   {
      try
      {
         // Negative counts become 0. Exceptions the filter does not accept propagate to the
         // caller.
         anzahl = Math.Max(_anzahl(), 0);
         return true;
      }
      catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme))
      {
         anzahl = 0;
         return false;
      }
   }

   private void Pruefe()
   {
      // Compares against the thread that created the instance.
      if (Environment.CurrentManagedThreadId != _thread) throw new InvalidOperationException("Die Bereichsauswahl gehört dem Thread, der sie angelegt hat.");
   }

   private bool Setze(int index)
   {
      // Leaves the ranges untouched when exactly this row is already selected. The counts then
      // stay zero, so no event fires, while callers still move Aktuell and Anker.
      if (_n != 1 || _b[0].Von != index || _b[0].Bis != index + 1) ErsetzeAlles(index, index + 1);
      return true;
   }

   private bool Schalte(int index) => IstAusgewaehlt(index) ? Lass(index, index + 1) : Nimm(index, index + 1);

   private bool Bereich(int a, int b, int anzahl, bool behalten)
   {
      // The anchor may lie past the last row after the count shrank. With anchor 10, index 3 and 6
      // rows, a becomes 5, is swapped with 3, and the range is [3,6).
      a = Math.Min(a, anzahl - 1);
      if (a > b) (a, b) = (b, a);
      if (behalten) return Nimm(a, b + 1);
      ErsetzeAlles(a, b + 1);
      return true;
   }

   /// <summary>
   /// Returns the first range with Bis above wert, or _n. The long parameter lets Nimm pass von-1
   /// without overflow.
   /// </summary>
   private int ErsterMitBisUeber(long wert)
   {
      var lo = 0;
      var hi = _n;
      while (lo < hi)
      {
         var mid = (lo + hi) >>> 1;
         if (_b[mid].Bis > wert) hi = mid;
         else lo = mid + 1;
      }
      return lo;
   }

   private int ErsterMitVonAb(long wert)
   {
      var lo = 0;
      var hi = _n;
      while (lo < hi)
      {
         var mid = (lo + hi) >>> 1;
         if (_b[mid].Von >= wert) hi = mid;
         else lo = mid + 1;
      }
      return lo;
   }

   private long Schnitt(int von, int bis)
   {
      long summe = 0;
      // Counts the selected rows inside [von,bis): with [2,5),[8,10), Schnitt(4,9) is 1+1=2.
      for (var i = ErsterMitBisUeber(von); i < _n && _b[i].Von < bis; i++) summe += Math.Min(_b[i].Bis, bis) - Math.Max(_b[i].Von, von);
      return summe;
   }

   private void ErsetzeAlles(int von, int bis)
   {
      var neu = Math.Max(0L, bis - (long)von);
      var ueberschneidung = neu > 0 ? Schnitt(von, bis) : 0L;
      // With [2,6) selected, ErsetzeAlles(4,8) finds an overlap of 2, so it counts 2 removed and 2
      // added.
      _weg += (int)(_gewaehlt - ueberschneidung);
      _hinzu += (int)(neu - ueberschneidung);

      if (neu > 0)
      {
         _b[0] = new Zeilenbereich(von, bis);
         _n = 1;
      }
      else _n = 0;

      _gewaehlt = (int)neu;
   }

   private bool Nimm(int von, int bis)
   {
      // lo and hi also take in ranges that only touch the span, so they merge. With
      // [0,2),[5,7),[9,12), Nimm(2,5) gives lo=0 and hi=1, merges them into [0,7), and counts
      // 7-4=3 added rows.
      var lo = ErsterMitBisUeber(von - 1L);
      var hi = ErsterMitVonAb(bis + 1L) - 1;
      var anzahl = hi - lo + 1;

      if (anzahl <= 0)
      {
         if (_n >= _max) return false;
         Ersetze(lo, 0, new Zeilenbereich(von, bis), default, 1);
         _gewaehlt += bis - von;
         _hinzu += bis - von;
         return true;
      }

      long alt = 0;
      for (var i = lo; i <= hi; i++) alt += _b[i].Bis - _b[i].Von;

      var neu = new Zeilenbereich(Math.Min(von, _b[lo].Von), Math.Max(bis, _b[hi].Bis));
      var dazu = (int)(neu.Bis - (long)neu.Von - alt);

      Ersetze(lo, anzahl, neu, default, 1);
      _gewaehlt += dazu;
      _hinzu += dazu;
      return true;
   }

   private bool Lass(int von, int bis)
   {
      var lo = ErsterMitBisUeber(von);  // erster Bereich, der die Spanne schneiden könnte
      var hi = ErsterMitVonAb(bis) - 1;   // der letzte Block, der in sie hineinreicht
      var anzahl = hi - lo + 1;            // die von ihr geschnittenen

      if (anzahl <= 0) return true;

      var vorher = _b[lo];
      var nachher = _b[hi];
      var linksRest = vorher.Von < von;
      var rechtsRest = nachher.Bis > bis;
      var reste = (linksRest ? 1 : 0) + (rechtsRest ? 1 : 0);
      // Only splitting one range into two can raise the range count. With [0,10), Lass(3,5) leaves
      // [0,3),[5,10).
      if (_n - anzahl + reste > _max) return false; // übersteigt das limit
      var ueberschneidung = Schnitt(von, bis);

      var linksNeu = new Zeilenbereich(vorher.Von, von);
      var rechtsNeu = new Zeilenbereich(bis, nachher.Bis);
      if (linksRest) Ersetze(lo, anzahl, linksNeu, rechtsNeu, rechtsRest ? 2 : 1);
      else Ersetze(lo, anzahl, rechtsNeu, default, rechtsRest ? 1 : 0);

      _gewaehlt -= (int)ueberschneidung;
      _weg += (int)ueberschneidung;
      return true;
   }

   private void Einfuegen(int ab, int anzahl)
   {
      // Ranges from hi onward shift by anzahl. A range that spans ab is split so the inserted rows
      // stay unselected: [3,8) with 2 rows inserted at 5 becomes [3,5),[7,10).
      var hi = ErsterMitBisUeber(ab); // der erste betroffene Bereich
      if (hi < _n && _b[hi].Von < ab) // teilt ab
      {
         var b = _b[hi];
         if (_n < _max)
         {
            Ersetze(hi, 1, new Zeilenbereich(b.Von, ab), new Zeilenbereich(ab, b.Bis), 2);
            hi++;
         }
         else
         {
            // An der Grenze wächst der Block um den Einschub, statt geteilt zu werden.
            var neu = Math.Min((long)b.Bis + anzahl, int.MaxValue);
            var weg = (int)(neu - b.Bis);
            _b[hi] = b with { Bis = (int)neu };
            _gewaehlt += weg;
            _hinzu += weg;
            hi++;
         }
      }

      Rueck(hi, anzahl);
   }

   private void Entfernen(int ab, long zahl)
   {
      // Everything touched by [ab,end) collapses into one range made of the left remainder and the
      // shifted right remainder. With [2,6),[8,12), removing 6 rows at 4 leaves [2,6) and counts 4
      // rows removed.
      var end = (int)Math.Min(ab + zahl, int.MaxValue);
      var lo = ErsterMitBisUeber(ab);
      var hi = ErsterMitVonAb(end) - 1;
      var anzahl = hi - lo + 1;
      var abzieh = (int)(end - (long)ab);         // die Verschiebung nach unten

      if (anzahl > 0)
      {
         var vorher = _b[lo];
         var nachher = _b[hi];
         var linksRest = vorher.Von < ab;
         var rechtsRest = nachher.Bis > end;
         var ueberschneidung = Schnitt(ab, end);

         var v = linksRest ? vorher.Von : ab;
         var b = rechtsRest ? nachher.Bis - abzieh : ab;
         if (linksRest || rechtsRest) Ersetze(lo, anzahl, new Zeilenbereich(v, b), default, 1);
         else Ersetze(lo, anzahl, default, default, 0);

         _gewaehlt -= (int)ueberschneidung;
         _weg += (int)ueberschneidung;
         Rueck(lo + (linksRest || rechtsRest ? 1 : 0), -abzieh);
      }
      else
      {
         Rueck(lo, -abzieh);
      }

      // The removal closes a gap, which can make neighbours touch, as with [0,3),[5,8) after
      // removing rows 3 and 4. The loop checks the pairs around lo and merges the first touching
      // pair it finds.
      for (var b = Math.Max(lo, 1); b <= lo + 1 && b < _n; b++)
         if (_b[b - 1].Bis == _b[b].Von)
         {
            Ersetze(b - 1, 2, new Zeilenbereich(_b[b - 1].Von, _b[b].Bis), default, 1);
            return;
         }
   }

   private void Rueck(int i, int d)
   {
      // A range whose start would reach int.MaxValue is dropped together with every later range. A
      // range whose end would pass int.MaxValue is cut at that value, and the lost rows count as
      // removed.
      if (d == 0) return;
      for (; i < _n; i++)
      {
         long v = _b[i].Von + (long)d;
         long w = _b[i].Bis + (long)d;
         if (v >= int.MaxValue)
         {
            for (var j = i; j < _n; j++)
            {
               var laenge = _b[j].Bis - _b[j].Von;
               _gewaehlt -= laenge;
               _weg += laenge;
            }
            _n = i;
            return;
         }
         if (w > int.MaxValue)
         {
            var weg = (int)(w - int.MaxValue);
            _gewaehlt -= weg;
            _weg += weg;
            w = int.MaxValue;
         }
         _b[i] = new Zeilenbereich((int)v, (int)w);
      }
   }

   private void Ersetze(int lo, int alt, Zeilenbereich a, Zeilenbereich b, int neu)
   {
      // Replaces alt entries at lo with neu entries (0 to 2) taken from a and b. The array grows
      // by doubling, capped at _max. With _n=5, Ersetze(1,3,x,_,1) moves entry 4 to 2, writes x to
      // 1 and leaves 3 entries.
      var n = _n - alt + neu;
      if (n > _b.Length)
      {
         var puffer = new Zeilenbereich[(int)Math.Min(Math.Max(n, 2L * _b.Length), _max)];
         Array.Copy(_b, puffer, _n);
         _b = puffer;
      }
      var langer = _n - lo - alt;
      if (alt != neu && langer > 0) Array.Copy(_b, lo + alt, _b, lo + neu, langer);
      if (neu > 0) _b[lo] = a;
      if (neu > 1) _b[lo + 1] = b;
      _n = n;
   }

   #region Ansicht

   /// <summary>
   /// Reads the live fields of the selection rather than a copy, so it reflects every later change.
   /// </summary>
   private sealed class Ansicht(Bereichsauswahl auswahl) : IReadOnlyList<Zeilenbereich>
   {
      public Zeilenbereich this[int index]
      {
         get
         {
            if ((uint)index >= (uint)auswahl._n) throw new ArgumentOutOfRangeException(nameof(index));
            return auswahl._b[index];
         }
      }

      public int Count
      {
         get => auswahl._n;
      }

      public IEnumerator<Zeilenbereich> GetEnumerator()
      {
         for (var i = 0; i < auswahl._n; i++) yield return auswahl._b[i];
      }

      IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
   }

   #endregion
}

public readonly record struct DataGridCellInfo(int Zeile, DataGridColumn Spalte);

/// <summary>
/// Ein Bereich gewählter Zeilen: <see cref="Von"/> bis ausschließlich <see cref="Bis"/>.
/// </summary>
public readonly record struct Zeilenbereich(int Von, int Bis);

/// <summary>
/// Eine Änderung der <see cref="Bereichsauswahl"/>: wie viele Zeilen hinzugekommen und wie viele weggefallen sind.
/// </summary>
public readonly record struct AuswahlAenderung(int Hinzugekommen, int Weggefallen);
