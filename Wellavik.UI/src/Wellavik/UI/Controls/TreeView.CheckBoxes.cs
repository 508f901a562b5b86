/*
 * Keeps a check state and an optional lock reason per tree node, and changes checks only through
 * all-or-nothing transactions. Reads and writes go to the attached Baum first and fall back to the
 * control's own dictionaries. A transaction filters the requested nodes and lets a Plan push
 * values to descendants and recompute ancestors. It then raises the rule events in rounds until
 * handlers nominate nothing new, checks locks, writes with a rollback journal and raises
 * CheckStatesChanged. The shared _phase field makes public setters refuse while a transaction
 * plans or writes, and _vorgangTiefe caps transactions nested from change handlers.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

public partial class TreeView
{
    /// <summary>So tief dürfen Hakenvorgänge ineinander verschachtelt werden.</summary>
    public const int MaxVorgangTiefe = 16;

    /// <summary>So viele Runden dürfen die Regeln eines Vorgangs brauchen.</summary>
    public const int MaxRegelRunden = 8;

    /// <summary>
    /// Raised first in every rule round, tunnelling, with the same CheckRegelArgs object that the
    /// bubbling CheckRegelnAnwendenEvent then carries, so nominations, locks and cancellation from
    /// both passes add up.
    /// </summary>
    public static readonly RoutedEvent<CheckRegelArgs> PreviewCheckRegelnAnwendenEvent =
        EventManager.Register<CheckRegelArgs>("PreviewCheckRegelnAnwenden", RoutingStrategy.Tunnel, typeof(TreeView));

    /// <summary>
    /// The bubbling pass of each rule round; FuehreRegeln switches the shared args object to this
    /// event after the preview pass.
    /// </summary>
    public static readonly RoutedEvent<CheckRegelArgs> CheckRegelnAnwendenEvent =
        EventManager.Register<CheckRegelArgs>(nameof(CheckRegelnAnwenden), RoutingStrategy.Bubble, typeof(TreeView));

    /// <summary>
    /// Raised once per successful transaction or lock change, after the phase is back at rest, with
    /// the written check changes and the nodes whose lock was written; handlers may start new
    /// transactions from here.
    /// </summary>
    public static readonly RoutedEvent<CheckStatesChangedArgs> CheckStatesChangedEvent =
        EventManager.Register<CheckStatesChangedArgs>(nameof(CheckStatesChanged), RoutingStrategy.Bubble, typeof(TreeView));

    /// <summary>
    /// When true (the default), each transaction pushes explicit values to descendants and
    /// recomputes ancestors before and between rule rounds; when false only handler nominations
    /// extend the plan.
    /// </summary>
    public static readonly WellavikProperty<bool> StandardRegelAktivProperty =
        WellavikProperty.Register<TreeView, bool>(nameof(StandardRegelAktiv), new PropertyMetadata<bool>(true));

    /// <summary>
    /// Validation rejects negative values. The same number caps both the raw trigger count in
    /// Vorgang and the derived changes in the plan, so zero makes every call with at least one node
    /// a violation. FuehreRegeln reads it once per transaction.
    /// </summary>
    public static readonly WellavikProperty<int> MaxFolgeaenderungenProperty =
        WellavikProperty.Register<TreeView, int>(nameof(MaxFolgeaenderungen), new PropertyMetadata<int>(10_000_000)
        {
            Validierung = m => m >= 0,
        });

    /// <summary>
    /// Values of _phase: Ruhe outside a transaction, Planung while the plan is built and rule
    /// events run, Schreiben while values are written. Public setters and Vorgang refuse to run
    /// unless the phase is Ruhe.
    /// </summary>
    private static class Phase
    {
        public const int Ruhe = 0;
        public const int Planung = 1;
        public const int Schreiben = 2;
    }

    /// <summary>
    /// Fallback lock store for nodes whose lock the Baum does not keep (no Baum, or its
    /// SchreibeSperre returns false). Keys compare by reference, so distinct node objects that are
    /// equal by Equals keep separate entries.
    /// </summary>
    private readonly Dictionary<object, string> _sperren = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Fallback check store, filled by SchreibeHakenRoh under the same rule; both stores are
    /// emptied by VergissMerkzettel when the source changes.
    /// </summary>
    private readonly Dictionary<object, bool?> _haken = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Number of transactions currently inside their try block; it rises only when a transaction
    /// has real targets, so calls that change nothing never count toward MaxVorgangTiefe.
    /// </summary>
    private int _vorgangTiefe;
    private int _phase;
    private bool _tiefeGemeldet;
    /// <summary>
    /// Set after the first report about an unreachable parent; VergissMerkzettel clears it again.
    /// </summary>
    private bool _elternGemeldet;
    /// <summary>
    /// Node-to-parent map over the visible rows, built lazily by ElternVon. Vorgang starts each
    /// transaction without one and restores the enclosing transaction's map afterwards, so rows
    /// changed in between are read fresh.
    /// </summary>
    private Dictionary<object, object?>? _elternKarte;
    /// <summary>
    /// Counts rows walked while building the parent map; PlanSchritte counts nodes walked while
    /// building a PlanSicht.
    /// </summary>
    internal long ElternSchritte;
    internal long PlanSchritte;

    /// <summary>
    /// Wird in jeder Runde eines Hakenvorgangs gemeldet; Handler können Folgeänderungen anmelden, Sperren setzen oder abbrechen.
    /// </summary>
    public event RoutedEventHandler<CheckRegelArgs> CheckRegelnAnwenden
    {
        add => AddHandler(CheckRegelnAnwendenEvent, value);
        remove => RemoveHandler(CheckRegelnAnwendenEvent, value);
    }

    /// <summary>Wird gemeldet, wenn Haken oder Sperren geschrieben wurden.</summary>
    public event RoutedEventHandler<CheckStatesChangedArgs> CheckStatesChanged
    {
        add => AddHandler(CheckStatesChangedEvent, value);
        remove => RemoveHandler(CheckStatesChangedEvent, value);
    }

    /// <summary>
    /// Ob die eingebaute Regel gilt: Haken gehen an die Nachfahren weiter, Vorfahren werden aus ihren Kindern neu berechnet.
    /// </summary>
    public bool StandardRegelAktiv
    {
        get => GetValue(StandardRegelAktivProperty);
        set => SetValue(StandardRegelAktivProperty, value);
    }

    /// <summary>
    /// Die höchste Zahl an Auslösern und an abgeleiteten Folgeänderungen, die ein einziger Vorgang haben darf.
    /// </summary>
    public int MaxFolgeaenderungen
    {
        get => GetValue(MaxFolgeaenderungenProperty);
        set => SetValue(MaxFolgeaenderungenProperty, value);
    }

    /// <summary>Ob vor jeder Zeile ein Kontrollkästchen steht. Wahr, wenn der Baum Haken führt.</summary>
    public bool HatKontrollkaestchen => Baum?.FuehrtHaken ?? false;

    /// <summary>
    /// Der Zustand des Kontrollkästchens, <c>null</c> für grau. Eine Ausnahme aus dem Baum wird gemeldet
    /// (<see cref="Anwendung.MeldeAusnahme"/>) und ergibt <c>false</c>.
    /// </summary>
    public bool? LiesHaken(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        var baum = Baum;
        if (baum != null)
        {
            try
            {
                // A Baum that returns false keeps no state for this node, so the local store
                // answers instead.
                if (baum.LiesHaken(knoten, out bool? zustand))
                {
                    return zustand;
                }
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
                // Only reached when MeldeAusnahme accepted the exception; otherwise the filter is
                // false and the exception propagates unchanged.
                return false;
            }
        }
        // A node never written reads as unchecked; null comes back only when null was stored.
        return _haken.TryGetValue(knoten, out var gemerkt) ? gemerkt : false;
    }

    /// <summary>
    /// Die Sperre des Knotens: die Begründung, die er trägt, sonst <c>null</c>. Wie bei <see cref="LiesHaken(object)"/>
    /// wird eine Ausnahme aus dem Baum gemeldet.
    /// </summary>
    public string? LiesSperre(object knoten)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        var baum = Baum;
        if (baum != null)
        {
            try
            {
                if (baum.LiesSperre(knoten, out string? grund))
                {
                    // A reason that is empty or only whitespace counts as no lock, so callers
                    // never see a blank reason.
                    return string.IsNullOrWhiteSpace(grund) ? null : grund;
                }
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
                return null;
            }
        }
        // Absent from the local store means not locked.
        return _sperren.GetValueOrDefault(knoten);
    }

    /// <summary>
    /// Setzt das Kontrollkästchen des Knotens auf einen Zustand. Das löst die Regeln aus; die ganze Änderung gilt oder keine.
    /// </summary>
    public HakenErgebnis SetzeHaken(object knoten, bool? zustand, bool trotzSperre = false)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        PruefeZugriff();
        // A single-node transaction; nulls and duplicates cannot occur here.
        return Vorgang([knoten], zustand, trotzSperre);
    }

    /// <summary>
    /// Setzt alle Knoten auf einen Zustand; alles in einem Vorgang, die Regeln sehen sie zusammen.
    /// </summary>
    public HakenErgebnis SetzeHakenAlle(IReadOnlyList<object> knoten, bool? zustand, bool trotzSperre = false)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        PruefeZugriff();
        // Copied into a private list so later changes to the caller's list cannot reach the
        // transaction; nulls and duplicates are dropped inside Vorgang.
        var liste = new List<object>(knoten.Count);
        for (int i = 0; i < knoten.Count; i++)
        {
            liste.Add(knoten[i]);
        }
        return Vorgang(liste, zustand, trotzSperre);
    }

    /// <summary>
    /// Setzt oder löst die Sperre des Knotens und meldet das über <see cref="CheckStatesChangedEvent"/>.
    /// </summary>
    public void SetzeSperre(object knoten, string? begruendung)
    {
        ArgumentNullException.ThrowIfNull(knoten);
        PruefeZugriff();
        // null releases the lock; any non-null reason must contain non-whitespace text or an
        // ArgumentException is thrown.
        if (begruendung != null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(begruendung);
        }
        // A lock change during planning or writing is refused and reported, or thrown if the
        // report is not accepted; handlers request locks through CheckRegelArgs instead.
        if (_phase != Phase.Ruhe)
        {
            MeldeWiedereintritt(nameof(SetzeSperre));
            return;
        }
        // Setting the lock the node already has writes nothing and raises no event.
        if (LiesSperre(knoten) == begruendung)
        {
            return;
        }
        try
        {
            // A failing write is reported and ends the call without refreshing rows or raising the
            // event; an unaccepted report lets the exception propagate.
            SchreibeSperreRoh(knoten, begruendung);
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
        {
            return;
        }
        AktualisiereZeilen();
        // No check changes, only the one node in the lock list.
        RaiseEvent(new CheckStatesChangedArgs(CheckStatesChangedEvent, [], [knoten]));
    }

    /// <summary>
    /// Press position and state for starting a drag, used by the reorder handlers of this class.
    /// </summary>
    private readonly Ziehbeginn _ziehbeginn = new();

    /// <summary>
    /// Toggles a node: checked becomes unchecked, while unchecked and grey both become checked.
    /// With mitAuswahl and the node part of a selection of two or more, every selected node is set
    /// to that one value in a single transaction; e.g. a grey node among three selected sets all
    /// three to checked. LetzterVerstoss is cleared first so it only describes this toggle.
    /// </summary>
    internal HakenErgebnis SchalteHaken(object knoten, bool mitAuswahl)
    {
        LetzterVerstoss = null;
        bool? neu = !(LiesHaken(knoten) ?? false);
        if (mitAuswahl && Auswahl.Ausgewaehlt.Count > 1 && Auswahl.IstAusgewaehlt(knoten))
        {
            var knoten2 = new List<object>(Auswahl.Ausgewaehlt.Count);
            foreach (var k in Auswahl.Ausgewaehlt)
            {
                // Null entries of the selection are skipped.
                if (k != null)
                {
                    knoten2.Add(k);
                }
            }
            return Vorgang(knoten2, neu, false);
        }
        return Vorgang([knoten], neu, false);
    }

    /// <summary>Meldet einen Aufruf, der mitten in einen laufenden Vorgang fällt.</summary>
    private void MeldeWiedereintritt(string was)
    {
        var ausnahme = new InvalidOperationException($"{was} während der Planung, der Regeln oder des Schreibens eines Vorgangs: nicht ausgeführt. Folgeänderungen meldet der Handler mit CheckRegelArgs.Setze an, Neues gehört in CheckStatesChanged.");
        // Thrown when MeldeAusnahme does not accept it, so the caller sees the refusal either way.
        if (!Anwendung.MeldeAusnahme(ausnahme))
        {
            throw ausnahme;
        }
    }

    /// <summary>
    /// Entry point of every check transaction. It refuses reentry and excessive nesting, rejects
    /// more triggers than MaxFolgeaenderungen, and reduces the list to targets that really change;
    /// only then does it raise the nesting depth and hand over to Fuehre, restoring phase, parent
    /// map and depth in finally whatever Fuehre does.
    /// </summary>
    private HakenErgebnis Vorgang(List<object> knoten, bool? neu, bool trotzSperre)
    {
        if (_phase != Phase.Ruhe)
        {
            MeldeWiedereintritt(nameof(SetzeHaken));
            // Refused calls return Verstoss without setting LetzterVerstoss.
            return HakenErgebnis.Verstoss;
        }
        if (_vorgangTiefe >= MaxVorgangTiefe)
        {
            // Ein Handler löst in seiner Meldung immer wieder neue Vorgänge aus; gemeldet wird das nur einmal.
            if (!_tiefeGemeldet)
            {
                _tiefeGemeldet = true;
                var ausnahme = new InvalidOperationException($"Kontrollkästchen: Vorgänge sind über {MaxVorgangTiefe} Stufen verschachtelt (ein Handler ändert in der Meldung immer wieder); der Rest entfällt.");
                if (!Anwendung.MeldeAusnahme(ausnahme))
                {
                    throw ausnahme;
                }
            }
            return HakenErgebnis.Verstoss;
        }
        // Counted before nulls and duplicates are removed, so a list holding five references to
        // one node counts as five.
        if (knoten.Count > MaxFolgeaenderungen)
        {
            return Verstoss($"{knoten.Count} Auslöser, erlaubt sind höchstens {MaxFolgeaenderungen}.");
        }
        var ziele = new List<(object Knoten, bool? Alt)>(knoten.Count);
        var gesehen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        bool gesperrt = false;
        foreach (object k in knoten)
        {
            // Nulls and repeated node references are ignored; the first occurrence wins.
            if (k == null || !gesehen.Add(k))
            {
                continue;
            }
            var alt = LiesHaken(k);
            // Nodes already at the target value are dropped silently.
            if (alt == neu)
            {
                continue;
            }
            // A locked node is left out but does not stop the others; trotzSperre lets triggers
            // through their own lock.
            if (!trotzSperre && LiesSperre(k) != null)
            {
                gesperrt = true;
            }
            else
            {
                ziele.Add((k, alt));
            }
        }
        // Nothing to do: Gesperrt when at least one requested node was skipped for its lock,
        // otherwise KeineAenderung. Example: two nodes, one already at the value and one locked,
        // give Gesperrt. No events are raised and the depth is untouched.
        if (ziele.Count == 0)
        {
            return gesperrt ? HakenErgebnis.Gesperrt : HakenErgebnis.KeineAenderung;
        }
        _vorgangTiefe++;
        // The enclosing transaction's parent map is kept aside and this transaction starts without
        // one, so ElternVon rebuilds it from the current rows.
        var alteElternKarte = _elternKarte;
        _elternKarte = null;
        try
        {
            return Fuehre(ziele, neu, trotzSperre);
        }
        finally
        {
            // Reset on every exit, including exceptions, so the next call is not refused as a
            // reentry.
            _phase = Phase.Ruhe;
            _elternKarte = alteElternKarte;
            // Only leaving the outermost transaction allows the nesting report to fire again.
            if (--_vorgangTiefe == 0)
            {
                _tiefeGemeldet = false;
            }
        }
    }

    private HakenErgebnis Fuehre(List<(object Knoten, bool? Alt)> ziele, bool? neu, bool trotzSperre)
    {
        // One args object serves all rounds; it is created with the first target as its node, that
        // node's old value and the requested value.
        var args = new CheckRegelArgs(PreviewCheckRegelnAnwendenEvent, ziele[0].Knoten, ziele[0].Alt, neu);
        try
        {
            return FuehreRegeln(args, ziele, neu, trotzSperre);
        }
        finally
        {
            // Versiegelt die Argumente, auch beim Abbruch, damit spätere Schreiber ins Leere greifen.
            args.Versiegle();
        }
    }

    /// <summary>
    /// Plans, runs the rule rounds and writes. All targets enter the plan as explicit triggers and
    /// the standard rule propagates them; each round then raises both rule events, feeds the
    /// nominated follow-up changes back into the plan and propagates again, until a round adds
    /// nothing. Limits on rounds, derived changes and locks end the transaction through Verstoss
    /// before anything is written.
    /// </summary>
    private HakenErgebnis FuehreRegeln(CheckRegelArgs args, List<(object Knoten, bool? Alt)> ziele, bool? neu, bool trotzSperre)
    {
        var plan = new Plan(this, args);
        foreach (var (knoten, alt) in ziele)
        {
            plan.Ausdruecklich(knoten, alt, neu, ausloeser: true);
        }
        // Read once; a change of the property during the rounds does not affect this transaction.
        int deckel = MaxFolgeaenderungen;
        // From here public setters and nested transactions are refused.
        _phase = Phase.Planung;
        // Propagation runs before the first round, so handlers already see descendants and
        // ancestors in the planned view.
        if (StandardRegelAktiv && !plan.Weitergeben(deckel))
        {
            return Verstoss($"Mehr als {deckel} Folgeänderungen.");
        }
        // Protocol position where the previous round's new-changes view ended; 0 for the first
        // round, so round 1 reports every planned change including the triggers.
        int meldung = 0;
        // Was jeder Knoten zuletzt von den Regeln genannt bekam.
        var aktuell = new Dictionary<object, bool?>(ReferenceEqualityComparer.Instance);
        // Über alle Runden gesammelt: neu gesetzte und neu genannte Knoten.
        var gesetztBisher = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var genanntBisher = new HashSet<object>(ReferenceEqualityComparer.Instance);
        for (int runde = 1; ; runde++)
        {
            // Eight rounds are allowed; needing a ninth is a violation.
            if (runde > MaxRegelRunden)
            {
                return Verstoss($"Die Regeln kommen nach {MaxRegelRunden} Runden nicht zur Ruhe.");
            }
            // Handlers get the round number, a lazy view of every planned change and a lazy view
            // of the changes since the last round.
            args.BeginneRunde(runde, plan.GeplantSicht(), plan.NeueSeit(meldung));
            // Everything the plan records after this point, from nominations and propagation of
            // this round, appears in the next round's new-changes view.
            meldung = plan.ProtokollLaenge;
            int meldungen = Anwendung.Meldungen;
            // Both passes use the same args, so nominations from preview handlers are still
            // present for bubbling handlers; Source is cleared before each raise.
            args.RoutedEvent = PreviewCheckRegelnAnwendenEvent;
            args.Source = null;
            RaiseEvent(args);
            args.RoutedEvent = CheckRegelnAnwendenEvent;
            args.Source = null;
            RaiseEvent(args);
            // Hat ein Handler eine Ausnahme gemeldet, gilt der Vorgang als verworfen.
            if (Anwendung.Meldungen != meldungen)
            {
                return HakenErgebnis.Verstoss;
            }
            // A cancelled transaction writes nothing and reports nothing; LetzterVerstoss stays as
            // it was.
            if (args.Abbrechen)
            {
                return HakenErgebnis.Abgebrochen;
            }
            bool mehr = false;
            var gesetzt = new HashSet<object>(ReferenceEqualityComparer.Instance);
            var genannt = new HashSet<object>(ReferenceEqualityComparer.Instance);
            // Each nomination is checked against locks and classified. It counts as newly named
            // when the node had no earlier nomination or a different one, and as set when it is
            // also new and differs from the value the plan holds now (the stored value for nodes
            // outside the plan).
            foreach (var (knoten, zustand) in args.Folgeaenderungen)
            {
                bool neuGenannt = !aktuell.TryGetValue(knoten, out var vorige) || vorige != zustand;
                aktuell[knoten] = zustand;
                // The stored value, not the planned one; locked nodes are judged against it.
                bool? rawAlt = LiesHaken(knoten);
                bool abweichend = plan.GeplantNeu(knoten, rawAlt) != zustand;
                // Locked, and not released by the rule args: only a trigger under trotzSperre may
                // change. Example: a locked node stored as false and nominated as false is
                // skipped; nominated as true it ends the transaction.
                if (plan.IstGesperrt(knoten) && (!trotzSperre || !plan.IstAusloeser(knoten)))
                {
                    // Eine Nennung, die am gesperrten Knoten nichts ändert, ist erlaubt.
                    if (zustand == rawAlt)
                    {
                        continue;
                    }
                    return Verstoss($"Die Regel ändert den gesperrten Knoten „{knoten}“ ({LiesSperre(knoten)}).");
                }
                // Newly named nodes are excluded from the next upward recomputation, so a rule's
                // own value for an ancestor is not overwritten.
                if (neuGenannt)
                {
                    genannt.Add(knoten);
                }
                // Newly set nodes have their ancestors recomputed, even ancestors that are
                // explicit.
                if (neuGenannt && abweichend)
                {
                    gesetzt.Add(knoten);
                }
                // True when the plan changed: the node was not yet explicit or had another
                // explicit value; that forces one more round.
                if (plan.Ausdruecklich(knoten, rawAlt, zustand))
                {
                    mehr = true;
                }
            }
            // Hat eine Regel Sperren aufgehoben, wird die Weitergabe von vorn berechnet.
            bool neuMitgetragen = args.NimmEntsperrWechsel();
            // Unlocking invalidates earlier propagation, which skipped locked nodes, so all
            // derived changes are dropped and rebuilt from the explicit ones.
            if (neuMitgetragen)
            {
                plan.WeitergabeNeu();
                mehr = true;
            }
            // A round that changed nothing ends the loop; its sets need not be merged.
            if (!mehr)
            {
                break;
            }
            gesetztBisher.UnionWith(gesetzt);
            genanntBisher.UnionWith(genannt);
            if (StandardRegelAktiv)
            {
                // After a rebuild every node named or set in any round must be considered again;
                // otherwise only this round's sets are needed because earlier ones are already
                // reflected in the plan.
                if (!(neuMitgetragen ? plan.Weitergeben(deckel, gesetztBisher, genanntBisher) : plan.Weitergeben(deckel, gesetzt, genannt)))
                {
                    return Verstoss($"Mehr als {deckel} Folgeänderungen.");
                }
            }
            // Checked even without the standard rule, because nominated non-trigger nodes also
            // count as follow-up changes.
            if (plan.Folgeaenderungen > deckel)
            {
                return Verstoss($"Mehr als {deckel} Folgeänderungen.");
            }
        }

        _phase = Phase.Ruhe;
        // Only nodes whose planned value differs from their starting value, in order of first
        // touch; a node nominated back to its old value drops out.
        var aenderungen = plan.Aenderungen();
        foreach (var ae in aenderungen)
        {
            var knoten = ae.Knoten;
            // Every planned change, derived ones included, is checked against locks once more
            // before the first write; a hit rejects the whole transaction.
            if (plan.IstGesperrt(knoten) && (!trotzSperre || !plan.IstAusloeser(knoten)))
            {
                return Verstoss($"Der Plan ändert den gesperrten Knoten „{knoten}“ ({LiesSperre(knoten)}).");
            }
        }
        // Das Tagebuch: je geschriebenem Wert der Stand davor, ob Haken (Art) oder Sperre, zum Zurücknehmen.
        var journal = new List<(object Knoten, bool Art, bool? Haken, string? Grund)>(aenderungen.Count + args.Sperren.Count);
        // Nodes whose lock is actually written, reported in CheckStatesChanged.
        var vorgaben = new List<object>();
        // Writes happen in three passes: locks the rules release, then the planned check values,
        // then new or changed lock reasons. Each write is journaled with the value it replaces
        // just before it happens.
        _phase = Phase.Schreiben;
        try
        {
            foreach (var (knoten, grund) in args.Sperren)
            {
                // Releasing a lock the node does not carry writes and journals nothing.
                if (grund == null && LiesSperre(knoten) is { } alt)
                {
                    journal.Add((knoten, false, null, alt));
                    SchreibeSperreRoh(knoten, null);
                    vorgaben.Add(knoten);
                }
            }
            foreach (var (knoten, alterWert, neuerWert) in aenderungen)
            {
                journal.Add((knoten, true, alterWert, null));
                SchreibeHakenRoh(knoten, neuerWert);
            }
            foreach (var (knoten, grund) in args.Sperren)
            {
                if (grund != null)
                {
                    var alt = LiesSperre(knoten);
                    // A reason equal to the current one is skipped.
                    if (alt != grund)
                    {
                        journal.Add((knoten, false, null, alt));
                        SchreibeSperreRoh(knoten, grund);
                        vorgaben.Add(knoten);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Undo runs before the phase returns to rest and the rows are redrawn; it returns null
            // when every undo write succeeded, else an AggregateException headed by the original
            // exception.
            var rueckname = Zuruecknehmen(journal, ex);
            _phase = Phase.Ruhe;
            AktualisiereZeilen();
            // If the report is accepted the result is Verstoss; otherwise the aggregate is thrown,
            // or the original exception is rethrown with its stack trace kept. No
            // CheckStatesChanged is raised in either case.
            if (Anwendung.MeldeAusnahme(rueckname ?? ex))
            {
                return HakenErgebnis.Verstoss;
            }
            if (rueckname != null)
            {
                throw rueckname;
            }
            ExceptionDispatchInfo.Capture(ex).Throw();
            return HakenErgebnis.Verstoss;
        }
        _phase = Phase.Ruhe;
        AktualisiereZeilen();
        // Example: a rule nominated the only trigger back to its old value and set no lock, so
        // there is nothing to announce.
        if (aenderungen.Count == 0 && vorgaben.Count == 0)
        {
            return HakenErgebnis.KeineAenderung;
        }
        // Raised with the phase at rest, so handlers may start further transactions; those nest
        // and count toward MaxVorgangTiefe.
        RaiseEvent(new CheckStatesChangedArgs(CheckStatesChangedEvent, aenderungen, vorgaben));
        return HakenErgebnis.Geaendert;
    }

    /// <summary>
    /// Replays the journal backwards so a node written several times ends with the value it had
    /// before the first write. Each entry is rewritten only when the current value differs, and a
    /// failing entry does not stop the rest; failures are collected behind the original exception.
    /// </summary>
    private AggregateException? Zuruecknehmen(List<(object Knoten, bool Art, bool? Haken, string? Grund)> journal, Exception urspruenglich)
    {
        List<Exception>? misslungen = null;
        for (int i = journal.Count - 1; i >= 0; i--)
        {
            var (knoten, art, haken, grund) = journal[i];
            try
            {
                if (art)
                {
                    if (LiesHaken(knoten) != haken)
                    {
                        SchreibeHakenRoh(knoten, haken);
                    }
                }
                else if (LiesSperre(knoten) != grund)
                {
                    SchreibeSperreRoh(knoten, grund);
                }
            }
            catch (Exception ex)
            {
                (misslungen ??= [urspruenglich]).Add(ex);
            }
        }
        return misslungen == null
            ? null
            : new AggregateException("Kontrollkästchen: Das Zurücknehmen scheiterte teilweise; die Daten können einen Zwischenstand zeigen.", misslungen);
    }

    /// <summary>Begründung des zuletzt verworfenen Vorgangs.</summary>
    internal string? LetzterVerstoss { get; private set; }

    /// <summary>
    /// Common exit for violations: phase back to rest, reason kept in LetzterVerstoss, an
    /// InvalidOperationException reported or, if the report is not accepted, thrown. Every call
    /// comes before the write phase, so nothing has been written yet.
    /// </summary>
    private HakenErgebnis Verstoss(string grund)
    {
        _phase = Phase.Ruhe;
        LetzterVerstoss = grund;
        var ausnahme = new InvalidOperationException("Kontrollkästchen: " + grund + " Die ganze Änderung wird verworfen.");
        if (!Anwendung.MeldeAusnahme(ausnahme))
        {
            throw ausnahme;
        }
        return HakenErgebnis.Verstoss;
    }

    /// <summary>
    /// The Baum gets the write first; a false answer means it does not keep the value and the local
    /// store takes it. LiesHaken reads in the same order, so the two agree.
    /// </summary>
    private void SchreibeHakenRoh(object knoten, bool? zustand)
    {
        var baum = Baum;
        if (baum != null && baum.SchreibeHaken(knoten, zustand))
        {
            return;
        }
        _haken[knoten] = zustand;
    }

    private void SchreibeSperreRoh(object knoten, string? grund)
    {
        var baum = Baum;
        if (baum != null && baum.SchreibeSperre(knoten, grund))
        {
            return;
        }
        // null removes the local entry instead of storing it, so LiesSperre then reports no lock.
        if (grund == null)
        {
            _sperren.Remove(knoten);
        }
        else
        {
            _sperren[knoten] = grund;
        }
    }

    /// <summary>Zeigt Kontrollkästchen und Sperre der sichtbaren Zeilen nach ihrem Zustand neu.</summary>
    private void AktualisiereZeilen()
    {
        // Only realized row containers are refreshed; without a Panel host nothing happens.
        if (ItemsHost is not Panel kinder)
        {
            return;
        }
        foreach (UIElement kind in kinder.Children)
        {
            if (kind is TreeViewItem z && z.Knoten is { } knoten)
            {
                z.ZeigeHaken(HatKontrollkaestchen, LiesHaken(knoten), LiesSperre(knoten));
            }
        }
    }

    /// <summary>
    /// Der Elternknoten des Knotens: aus dem Baum, wenn er ihn kennt, sonst aus einer einmaligen Karte über die sichtbaren Zeilen.
    /// </summary>
    private object? ElternVon(object knoten)
    {
        var baum = Baum;
        // A Baum that knows parents answers directly and also reaches nodes that are not visible;
        // an accepted exception makes the node count as a root.
        if (baum != null && baum.KenntEltern)
        {
            try
            {
                return baum.Eltern(knoten);
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex))
            {
                return null;
            }
        }
        // Otherwise the map is built once per transaction from the visible rows; a node occupying
        // several rows keeps the parent of its last row.
        if (_elternKarte == null)
        {
            var karte = new Dictionary<object, object?>(_zeilen.Count, ReferenceEqualityComparer.Instance);
            for (int i = 0; i < _zeilen.Count; i++)
            {
                ElternSchritte++;
                karte[_zeilen[i].Knoten] = _zeilen[i].Eltern;
            }
            _elternKarte = karte;
        }
        if (_elternKarte.TryGetValue(knoten, out var eltern))
        {
            return eltern;
        }
        // A node in no visible row, such as one under a collapsed parent reached by downward
        // propagation, has no known parent; this is reported once and the upward recomputation
        // stops there.
        if (!_elternGemeldet)
        {
            _elternGemeldet = true;
            var ausnahme = new InvalidOperationException("Kontrollkästchen: Die Vorfahren eines nicht sichtbaren Knotens sind nicht ermittelbar (Baumdaten.ElternVon fehlt); sie werden nicht neu berechnet.");
            if (!Anwendung.MeldeAusnahme(ausnahme))
            {
                throw ausnahme;
            }
        }
        return null;
    }

    /// <summary>
    /// Die sichtbaren Zeilen als nur lesbare Liste für die Anzeige.
    /// </summary>
    private sealed class Projektion : IList
    {
        private TreeView _baum;

        public Projektion(TreeView baum) => _baum = baum;
        /// <summary>
        /// Each read goes straight to the current rows, so Count and the indexer reflect the latest
        /// rebuild without copying.
        /// </summary>
        public object? this[int index]
        {
            get => _baum._zeilen[index].Knoten;
            set => throw new NotSupportedException();
        }

        public int Count => _baum._zeilen.Count;
        /// <summary>
        /// Not fixed-size although read-only, because the count follows every rebuild of the rows.
        /// </summary>
        public bool IsFixedSize => false;
        public bool IsReadOnly => true;
        public bool IsSynchronized => false;
        public object SyncRoot => this;
        /// <summary>
        /// A linear search by reference through IndexVon; null is never found.
        /// </summary>
        public int IndexOf(object? value) => value == null ? -1 : _baum.IndexVon(value);
        public bool Contains(object? value) => IndexOf(value) >= 0;

        public void CopyTo(Array array, int index)
        {
            for (int i = 0; i < Count; i++)
            {
                array.SetValue(this[i], index + i);
            }
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// All mutators throw; rows change only through the control's own rebuilds.
        /// </summary>
        public int Add(object? value) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, object? value) => throw new NotSupportedException();
        public void Remove(object? value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
    }

    /// <summary>
    /// Beobachtet die Kinderliste eines offenen Knotens und richtet dessen Zweig bei Änderungen neu her. Hält den Baum nur schwach.
    /// </summary>
    private sealed class Abo
    {
        /// <summary>
        /// Weak, so a long-lived child list holding this handler does not keep a discarded control
        /// alive; the first notification after the control is collected unsubscribes.
        /// </summary>
        private readonly WeakReference<TreeView> _baum;
        private readonly object _knoten;
        private INotifyCollectionChanged? _liste;

        public Abo(TreeView baum, object knoten, INotifyCollectionChanged liste)
        {
            _baum = new(baum);
            _knoten = knoten;
            _liste = liste;
            liste.CollectionChanged += Rufe;
        }

        /// <summary>
        /// Repeated calls do nothing after the first, because _liste is null then.
        /// </summary>
        public void Loese()
        {
            if (_liste != null)
            {
                _liste.CollectionChanged -= Rufe;
            }
            _liste = null;
        }

        /// <summary>
        /// Runs on the control's context; skipped when the subscription was released or the control
        /// collected meanwhile.
        /// </summary>
        private void NachreichenAufControl()
        {
            if (_liste != null && _baum.TryGetTarget(out var baum))
            {
                baum.Aktualisiere(_knoten);
            }
        }

        private void Rufe(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (!_baum.TryGetTarget(out var baum))
            {
                Loese();
                return;
            }
            // On the control's thread the branch is rebuilt at once and the current context is
            // remembered for later cross-thread posts.
            if (baum.HatZugriff)
            {
                baum.MerkeKontext();
                baum.Aktualisiere(_knoten);
                return;
            }
            // Die Meldung kam von einem fremden Thread; der Knoten wird auf dem Thread des Controls nachgereicht.
            Anwendung.MeldeAusnahme(new InvalidOperationException($"Eine Kinderliste hat auf Thread {Environment.CurrentManagedThreadId} gemeldet; der Knoten wird auf dem Thread des Controls neu gelesen."));
            // The report's result is ignored, so this path never throws; the rebuild is posted to
            // the last remembered context and dropped when none has been seen.
            try
            {
                baum._kontext?.Post(z => ((Abo)z!).NachreichenAufControl(), this);
            }
            catch (Exception ex)
            {
                Anwendung.MeldeAusnahme(ex);
            }
        }
    }

    /// <summary>
    /// Working state of one transaction: per node the starting value, planned value and whether it
    /// was named explicitly, plus a protocol of value steps for the per-round views and the
    /// bookkeeping for downward and upward propagation. Counts of real changes are maintained
    /// incrementally by Setze.
    /// </summary>
    private sealed class Plan
    {
        /// <summary>
        /// Bounds the descent stack depth and the number of steps climbed per ancestor chain.
        /// </summary>
        private const int MaxStapel = 1024;

        private TreeView _baum;
        private CheckRegelArgs _args;

        public Plan(TreeView baum, CheckRegelArgs args)
        {
            _baum = baum;
            _args = args;
        }

        /// <summary>Jeder Knoten, den der Vorgang berührt: Ausgangszustand, geplanter Zustand und ob er ausdrücklich genannt ist.</summary>
        private readonly Dictionary<object, (bool? Alt, bool? Neu, bool Ausdruecklich)> _knoten = new(ReferenceEqualityComparer.Instance);
        /// <summary>Die Knoten in der Reihenfolge der ersten Berührung.</summary>
        private readonly List<object> _reihe = [];
        /// <summary>Jeder Schritt: der Knoten mit dem geplanten Stand vor dem Schritt und seinem Ausgangszustand.</summary>
        private readonly List<(object Knoten, bool? Vorher, bool? Alt)> _protokoll = [];
        /// <summary>Der zuletzt ausdrücklich verlangte Zustand je Knoten.</summary>
        private readonly Dictionary<object, bool?> _vorgabe = new(ReferenceEqualityComparer.Instance);
        /// <summary>Knoten, deren Wert schon an die Nachfahren weitergegeben ist, mit diesem Wert.</summary>
        private readonly Dictionary<object, bool> _weitergegeben = new(ReferenceEqualityComparer.Instance);
        /// <summary>Nachfahren, die beim Absteigen schon auf an beziehungsweise aus gesetzt wurden.</summary>
        private readonly HashSet<object> _besuchtAn = new(ReferenceEqualityComparer.Instance);
        private readonly HashSet<object> _besuchtAus = new(ReferenceEqualityComparer.Instance);
        /// <summary>Knoten mit einem gesperrten Kind; ihr Zustand wird nach oben neu berechnet.</summary>
        private readonly HashSet<object> _gesperrteEltern = new(ReferenceEqualityComparer.Instance);
        /// <summary>Die ursprünglichen Auslöser des Vorgangs.</summary>
        private readonly HashSet<object> _ausloeser = new(ReferenceEqualityComparer.Instance);
        /// <summary>Die Zahl der geplanten Änderungen, bei jeder Änderung fortgeschrieben.</summary>
        private int _echte;
        /// <summary>Der Anteil der Auslöser daran.</summary>
        private int _ausloeserEchte;

        /// <summary>Anzahl der Einträge im Protokoll.</summary>
        public int ProtokollLaenge => _protokoll.Count;

        /// <summary>
        /// Geplante Änderungen ohne die der Auslöser.
        /// </summary>
        public int Folgeaenderungen => Math.Max(_echte - (_ausloeserEchte), 0);

        /// <summary>Ob der Knoten zu den ursprünglichen Auslösern des Vorgangs gehört.</summary>
        public bool IstAusloeser(object knoten) => _ausloeser.Contains(knoten);

        /// <summary>
        /// Locked means a non-null reason that the rule args have not released.
        /// </summary>
        public bool IstGesperrt(object knoten) => _baum.LiesSperre(knoten) != null && !_args.Entsperrt(knoten);

        /// <summary>
        /// Every plan write goes through here. It appends the node to the order on first touch,
        /// logs a protocol step when the node is new or its planned value changes, and adjusts the
        /// change count by the difference. Example: Alt false set to true gives +1; set back to
        /// false later gives -1, leaving the count as before.
        /// </summary>
        private void Setze(object knoten, bool? alt, bool? neu, bool ausdruecklich)
        {
            bool bekannt = _knoten.TryGetValue(knoten, out var vorher);
            bool zaehlenVorher = bekannt && vorher.Alt != vorher.Neu;
            bool zaehlenDann = alt != neu;
            if (!bekannt)
            {
                _reihe.Add(knoten);
            }
            if (!bekannt || vorher.Neu != neu)
            {
                // The step records the planned value before it (the starting value for a new node)
                // and the starting value.
                _protokoll.Add((knoten, bekannt ? vorher.Neu : alt, bekannt ? vorher.Alt : alt));
            }
            _knoten[knoten] = (alt, neu, ausdruecklich);
            int d = (zaehlenDann ? 1 : 0) - (zaehlenVorher ? 1 : 0);
            _echte += d;
            // Trigger changes are tracked separately so Folgeaenderungen can leave them out.
            if (_ausloeser.Contains(knoten))
            {
                _ausloeserEchte += d;
            }
        }

        /// <summary>
        /// Marks the node explicit with a value and remembers that value as its target for
        /// WeitergabeNeu; a starting value already in the plan is kept. Returns false only when the
        /// node was already explicit with the same value; a node that propagation already set to
        /// that value still returns true, because it becomes explicit.
        /// </summary>
        public bool Ausdruecklich(object knoten, bool? alt, bool? neu, bool ausloeser = false)
        {
            bool bekannt = _knoten.TryGetValue(knoten, out var vorher);
            if (ausloeser)
            {
                _ausloeser.Add(knoten);
            }
            _vorgabe[knoten] = neu;
            if (bekannt && vorher.Ausdruecklich && vorher.Neu == neu)
            {
                return false;
            }
            Setze(knoten, bekannt ? vorher.Alt : alt, neu, ausdruecklich: true);
            return true;
        }

        /// <summary>
        /// Applies a derived value. A node already in the plan is updated and keeps its explicit
        /// flag; an unplanned node already at the value is left out; a new change is refused with
        /// false once the follow-up count reaches the cap. Only false stops propagation.
        /// </summary>
        private bool Abgeleitet(object knoten, bool? jetzt, bool? neu, int deckel)
        {
            if (_knoten.TryGetValue(knoten, out var vorher))
            {
                if (vorher.Neu != neu)
                {
                    Setze(knoten, vorher.Alt, neu, vorher.Ausdruecklich);
                }
                return true;
            }
            if (jetzt == neu)
            {
                return true;
            }
            if (Folgeaenderungen >= deckel)
            {
                return false;
            }
            Setze(knoten, jetzt, neu, ausdruecklich: false);
            return true;
        }

        public bool? GeplantNeu(object knoten, bool? jetzt) => _knoten.TryGetValue(knoten, out var vorher) ? vorher.Neu : jetzt;

        /// <summary>Verwirft alle abgeleiteten Änderungen und stellt die ausdrücklichen auf ihre Vorgabe zurück.</summary>
        public void WeitergabeNeu()
        {
            // The propagated values and visited sets are reset so the next Weitergeben starts from
            // scratch.
            _weitergegeben.Clear();
            _besuchtAn.Clear();
            _besuchtAus.Clear();
            _gesperrteEltern.Clear();
            int weiter = 0;
            for (int i = 0; i < _reihe.Count; i++)
            {
                var knoten = _reihe[i];
                var (alt, neu, ausdruecklich) = _knoten[knoten];
                // Explicit nodes are compacted to the front in their original order and reset to
                // their remembered target if an upward recomputation had overwritten them.
                if (ausdruecklich)
                {
                    _reihe[weiter++] = knoten;
                    if (_vorgabe.TryGetValue(knoten, out var vorgabe) && neu != vorgabe)
                    {
                        Setze(knoten, alt, vorgabe, true);
                    }
                    continue;
                }
                // A removed derived node leaves a protocol step from its planned value, so the
                // next new-changes view reports it falling back to its starting value.
                _protokoll.Add((knoten, neu, alt));
                if (neu != alt)
                {
                    _echte--;
                }
                _knoten.Remove(knoten);
            }
            // Drops the tail left behind by the removed derived nodes.
            _reihe.RemoveRange(weiter, _reihe.Count - weiter);
        }

        /// <summary>Zählt einen Schritt beim Aufbau der Planansicht.</summary>
        internal void Zaehle() => _baum.PlanSchritte++;

        /// <summary>
        /// Gibt den Wert jedes ausdrücklich genannten Knotens an seine Nachfahren weiter und berechnet danach die Vorfahren
        /// aus ihren Kindern neu. <c>false</c>, wenn der Deckel der Folgeänderungen erreicht ist.
        /// </summary>
        public bool Weitergeben(int deckel, HashSet<object>? gesetzt = null, HashSet<object>? genannt = null)
        {
            // Only nodes present at the start are walked; nodes appended during descent are
            // derived and never explicit.
            int ende = _reihe.Count;
            for (int e = 0; e < ende; e++)
            {
                var knoten = _reihe[e];
                var (_, neu, ausdruecklich) = _knoten[knoten];
                // Grey explicit values are not pushed down, and locked explicit nodes only when
                // they are triggers.
                if (!ausdruecklich || neu is not bool n || IstGesperrt(knoten) && !_ausloeser.Contains(knoten))
                {
                    continue;
                }
                // A node already pushed with this value is not walked again; a later round that
                // flips it pushes the new value.
                if (_weitergegeben.TryGetValue(knoten, out bool schon) && schon == n)
                {
                    continue;
                }
                _weitergegeben[knoten] = n;
                if (!Absteigen(knoten, n, deckel))
                {
                    return false;
                }
            }
            return NachOben(deckel, gesetzt, genannt);
        }

        /// <summary>Setzt alle Nachfahren des Knotens auf den Wert; ausdrücklich genannte und gesperrte bleiben unberührt.</summary>
        private bool Absteigen(object start, bool wert, int deckel)
        {
            // Visited sets are kept per value across calls until WeitergabeNeu, so each node is
            // set to checked at most once and to unchecked at most once.
            var besucht = wert ? _besuchtAn : _besuchtAus;
            // Each stack entry is a parent with the index of its next child and its child count,
            // giving a depth-first walk without recursion.
            var stapel = new Stack<(object Knoten, int Naechstes, int Anzahl)>();
            stapel.Push((start, 0, _baum.Anzahl(start)));
            while (stapel.Count > 0)
            {
                var (knoten, naechstes, anzahl) = stapel.Pop();
                if (naechstes >= anzahl)
                {
                    continue;
                }
                stapel.Push((knoten, naechstes + 1, anzahl));
                var kind = _baum.Kind(knoten, naechstes);
                if (kind == null)
                {
                    continue;
                }
                // Explicit children keep their own value, and their subtrees are not entered from
                // here.
                if (_knoten.TryGetValue(kind, out var vorherigeKind) && vorherigeKind.Ausdruecklich)
                {
                    continue;
                }
                // A locked child stops the descent below it, and its parent is queued for forced
                // upward recomputation.
                if (IstGesperrt(kind))
                {
                    _gesperrteEltern.Add(knoten);
                    continue;
                }
                // Children already visited for this value, or met while the stack holds MaxStapel
                // levels, are skipped.
                if (!besucht.Add(kind) || stapel.Count >= MaxStapel)
                {
                    continue;
                }
                // The child's stored value is its starting value; false means the follow-up cap
                // was hit.
                if (!Abgeleitet(kind, _baum.LiesHaken(kind), wert, deckel))
                {
                    return false;
                }
                stapel.Push((kind, 0, _baum.Anzahl(kind)));
            }
            return true;
        }

        /// <summary>
        /// Berechnet die Vorfahren der ausdrücklich genannten Knoten, der Eltern gesperrter Knoten und der neu gesetzten Knoten
        /// aus ihren Kindern neu, die tiefsten zuerst: alle an ergibt an, alle aus ergibt aus, sonst grau.
        /// </summary>
        private bool NachOben(int deckel, HashSet<object>? gesetzt, HashSet<object>? genannt)
        {
            // Each ancestor to recompute with its depth counted from the top of its chain;
            // neuBerechnen holds ancestors recomputed even when explicit.
            var vorfahren = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            var neuBerechnen = new HashSet<object>(ReferenceEqualityComparer.Instance);
            for (int e = 0; e < _reihe.Count; e++)
            {
                if (_knoten[_reihe[e]].Ausdruecklich)
                {
                    // Ancestors of explicit nodes are recomputed unless they are explicit
                    // themselves.
                    TrageVorfahrenEin(_baum.ElternVon(_reihe[e]), wennAusdruecklich: false);
                }
            }
            foreach (var gesperrtesElternteil in _gesperrteEltern)
            {
                TrageVorfahrenEin(gesperrtesElternteil, wennAusdruecklich: true);
            }
            if (gesetzt != null)
            {
                foreach (var knoten in gesetzt)
                {
                    TrageVorfahrenEin(_baum.ElternVon(knoten), wennAusdruecklich: true);
                }
            }
            var nachVorn = new List<(int Tiefe, object Knoten)>(vorfahren.Count);
            foreach (var (knoten, tiefe) in vorfahren)
            {
                nachVorn.Add((tiefe, knoten));
            }
            // Deepest first, so each parent is computed after its children's planned values are
            // known.
            nachVorn.Sort((a, e) => e.Tiefe.CompareTo(a.Tiefe));
            foreach (var (_, knoten) in nachVorn)
            {
                // A node a rule named this round keeps the rule's value.
                if (genannt != null && genannt.Contains(knoten))
                {
                    continue;
                }
                if (_knoten.TryGetValue(knoten, out var vorher) && vorher.Ausdruecklich && !neuBerechnen.Contains(knoten))
                {
                    continue;
                }
                if (IstGesperrt(knoten))
                {
                    continue;
                }
                // Leaves have nothing to derive from.
                int anzahl = _baum.Anzahl(knoten);
                if (anzahl == 0)
                {
                    continue;
                }
                bool auf = false, zu = false;
                // Each child contributes its planned value, or its stored one when unplanned; a
                // grey child makes the parent grey, mixed children do too, and the scan stops once
                // both states are seen. Children the Baum returns as null are ignored, so if all
                // are null the parent becomes unchecked.
                for (int k = 0; k < anzahl && !(auf && zu); k++)
                {
                    var kind = _baum.Kind(knoten, k);
                    if (kind == null)
                    {
                        continue;
                    }
                    var hak = _knoten.TryGetValue(kind, out var k2) ? k2.Neu : _baum.LiesHaken(kind);
                    if (hak == true)
                    {
                        auf = true;
                    }
                    else if (hak == false)
                    {
                        zu = true;
                    }
                    else
                    {
                        auf = zu = true;
                    }
                }
                // Example: children checked, checked, unchecked set both flags and give grey;
                // children checked, checked give checked.
                bool? neu = auf && zu ? null : auf;
                // The starting value comes from the plan when known, so recomputing a planned node
                // keeps its original value.
                var @alt = _knoten.TryGetValue(knoten, out var k3) ? k3.Alt : _baum.LiesHaken(knoten);
                if (!Abgeleitet(knoten, @alt, neu, deckel))
                {
                    return false;
                }
            }
            return true;

            // Trägt den Knoten und seine noch unbekannten Vorfahren mit ihrer Tiefe ein, von oben gezählt.
            void TrageVorfahrenEin(object? von, bool wennAusdruecklich)
            {
                // Climbs from the given node until a root, a node already entered, or MaxStapel
                // steps. Depths continue from the known node where the climb stopped, else start
                // at 0. Example: C explicit with parent B and root A gives A=0, B=1; a later chain
                // starting at F, whose parent is A, gives F=1.
                var nachOben = new List<object>();
                var schritt = von;
                while (schritt != null && nachOben.Count < MaxStapel && !vorfahren.ContainsKey(schritt))
                {
                    nachOben.Add(schritt);
                    schritt = _baum.ElternVon(schritt);
                }
                int an = 0;
                if (nachOben.Count > 0 && _baum.ElternVon(nachOben[^1]) is { } oberster && vorfahren.TryGetValue(oberster, out int obenTiefe))
                {
                    an = obenTiefe + 1;
                }
                for (int e = nachOben.Count - 1; e >= 0; e--)
                {
                    vorfahren[nachOben[e]] = an;
                    an++;
                }
                if (wennAusdruecklich)
                {
                    // For forced recomputation the node and its ancestors are marked too; the
                    // climb stops at the first node already marked.
                    var kette = von;
                    while (kette != null && neuBerechnen.Add(kette))
                    {
                        kette = _baum.ElternVon(kette);
                    }
                }
            }
        }

        /// <summary>
        /// Die geplanten Änderungen als Sicht, erst beim Lesen aufgebaut.
        /// </summary>
        public IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> GeplantSicht() => new PlanSicht(this);

        /// <summary>
        /// Die Änderungen seit der Stelle im Protokoll, je Knoten einmal, mit dem jetzt geplanten Zustand.
        /// </summary>
        public IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)> NeueSeit(int stelle) => new NeueSicht(this, stelle);

        /// <summary>Alle geplanten Änderungen in der Reihenfolge der ersten Berührung.</summary>
        public List<(object Knoten, bool? Alt, bool? Neu)> Aenderungen()
        {
            // Same content as a PlanSicht, built eagerly for the write phase.
            var liste = new List<(object Knoten, bool? Alt, bool? Neu)>(_echte);
            foreach (var knoten in _reihe)
            {
                var (alt, neu, _) = _knoten[knoten];
                if (alt != neu)
                {
                    liste.Add((knoten, alt, neu));
                }
            }
            return liste;
        }

        /// <summary>
        /// Lazy snapshot of the plan: built on the first read, then cached, so later plan changes
        /// do not show in a view that has been read.
        /// </summary>
        private sealed class PlanSicht(TreeView.Plan plan) : IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)>
        {
            private List<(object Knoten, bool? Alt, bool? Neu)>? _liste;
            private List<(object Knoten, bool? Alt, bool? Neu)> Liste
            {
                get
                {
                    if (_liste != null)
                    {
                        return _liste;
                    }
                    var liste = new List<(object Knoten, bool? Alt, bool? Neu)>(plan._echte);
                    foreach (var knoten in plan._reihe)
                    {
                        plan.Zaehle();
                        var (alt, neu, _) = plan._knoten[knoten];
                        if (alt != neu)
                        {
                            liste.Add((knoten, alt, neu));
                        }
                    }
                    return _liste = liste;
                }
            }
            public int Count => Liste.Count;
            public (object Knoten, bool? Alt, bool? Neu) this[int index] => Liste[index];
            public IEnumerator<(object Knoten, bool? Alt, bool? Neu)> GetEnumerator() => Liste.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }

        /// <summary>
        /// Changes since a protocol position, each node once, cached after the first read. The
        /// first step after the position gives the node's planned value at that point; the node is
        /// listed only if its current planned value (its starting value if it left the plan)
        /// differs. Example: a node derived to true and dropped by WeitergabeNeu within the span is
        /// not listed.
        /// </summary>
        private sealed class NeueSicht(TreeView.Plan plan, int stelle) : IReadOnlyList<(object Knoten, bool? Alt, bool? Neu)>
        {
            private List<(object Knoten, bool? Alt, bool? Neu)>? _liste;
            private List<(object Knoten, bool? Alt, bool? Neu)> Liste
            {
                get
                {
                    if (_liste != null)
                    {
                        return _liste;
                    }
                    var besucht = new HashSet<object>(ReferenceEqualityComparer.Instance);
                    var liste = new List<(object Knoten, bool? Alt, bool? Neu)>();
                    for (int i = stelle; i < plan._protokoll.Count; i++)
                    {
                        var (knoten, vorher, alt) = plan._protokoll[i];
                        if (!besucht.Add(knoten))
                        {
                            continue;
                        }
                        var neu = plan._knoten.TryGetValue(knoten, out var zelle) ? zelle.Neu : alt;
                        if (vorher != neu)
                        {
                            liste.Add((knoten, alt, neu));
                        }
                    }
                    return _liste = liste;
                }
            }
            public int Count => Liste.Count;
            public (object Knoten, bool? Alt, bool? Neu) this[int index] => Liste[index];
            public IEnumerator<(object Knoten, bool? Alt, bool? Neu)> GetEnumerator() => Liste.GetEnumerator();
            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

}
