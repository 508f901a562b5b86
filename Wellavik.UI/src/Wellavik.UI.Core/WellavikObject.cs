using System.Runtime.ExceptionServices;

namespace Wellavik.UI;

/// <summary>Grundtyp jedes Wellavik-Objekts: hält Eigenschaften in der Wertstapel-Ordnung und gehört genau einem Thread.</summary>
public class WellavikObject
{
    /// <summary>Die Obergrenze der Tiefe des Vererbungsbaums.</summary>
    public const int MaxBaumTiefe = 1024;

    /// <summary>Die Tiefe für unmittelbare Aufrufe von außen: Ausnahmen gehen an den Aufrufer.</summary>
    private const int Aufrufer = -1;

    // ─── Thread-Eigentum ───────────────────────────────────────────────────────
    // Der Thread, der das Objekt anlegt, ist sein Besitzer: nur er lässt Eigenschaften ändern oder etwas anbinden.
    // Abfragen sind von jedem Thread erlaubt.

    /// <summary>Die verwaltete Thread-Kennung des Besitzers.</summary>
    private readonly int _thread = Environment.CurrentManagedThreadId;

    /// <summary>Die Einträge der Eigenschaften, nach ihrer Index-Position geordnet.</summary>
    private Wertspeicher[] _eintraege = [];

    /// <summary>Der Thread, dem dieses Objekt gehört.</summary>
    internal int BesitzerThread => _thread;

    /// <summary>Ob der aufrufende Thread das Objekt ändern darf.</summary>
    public bool HatZugriff => Environment.CurrentManagedThreadId == _thread;

    /// <summary>Weist den Aufruf ab, wenn er nicht vom Besitzer-Thread kommt.</summary>
    public void PruefeZugriff()
    {
        if (Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException($"Dieses Objekt gehört Thread {_thread}; Thread {Environment.CurrentManagedThreadId} darf es nicht ändern.");
        }
    }

    /// <summary>Der wirksame Wert der Eigenschaft; ohne Eintrag der Standardwert für diesen Objekttyp.</summary>
    public T GetValue<T>(WellavikProperty<T> eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        var eintrag = Finde(eigenschaft);
        return eintrag is not null ? eintrag.Wirksam : eigenschaft.StandardFuer(this);
    }

    /// <summary>Setzt den lokalen Wert der Eigenschaft.</summary>
    public void SetValue<T>(WellavikProperty<T> eigenschaft, T wert) => SetValue(eigenschaft, wert, Vorrang.Lokal);

    /// <summary>Setzt den Wert auf der angegebenen Stufe.</summary>
    /// <param name="eigenschaft">Die zu setzende, schreibbare Eigenschaft.</param>
    /// <param name="wert">Der neue Wert; die Validierung der Eigenschaft prüft ihn.</param>
    /// <param name="stufe">Die Ziel-Stufe; zulässig sind „Theme“ bis „Lokal“, andere lösen eine Ausnahme aus.</param>
    public void SetValue<T>(WellavikProperty<T> eigenschaft, T wert, Vorrang stufe)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        PruefeZugriff();
        PruefeSetzbar(stufe);
        PruefeSchreibbar(eigenschaft);
        SetzeGeprueft(eigenschaft, wert, stufe);
    }

    /// <summary>Setzt über den Schreibschlüssel den lokalen Wert einer schreibgeschützten Eigenschaft.</summary>
    public void SetValue<T>(WellavikPropertyKey<T> schluessel, T wert)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        PruefeZugriff();
        // The key path skips PruefeSchreibbar and PruefeSetzbar and always writes the local level.
        SetzeGeprueft(schluessel.Property, wert, Vorrang.Lokal);
    }

    /// <summary>Nimmt über den Schreibschlüssel den lokalen Wert zurück; geerbt oder vom Standardwert geht es weiter.</summary>
    public void ClearValue<T>(WellavikPropertyKey<T> schluessel)
    {
        ArgumentNullException.ThrowIfNull(schluessel);
        PruefeZugriff();
        schluessel.Property.LoescheStufe(this, Vorrang.Lokal, Aufrufer);
    }

    private void SetzeGeprueft<T>(WellavikProperty<T> eigenschaft, T wert, Vorrang stufe)
    {
        var pruefung = eigenschaft.Metadata.Validierung;
        // Validation runs before Hole, so a rejected value never creates an entry.
        if (pruefung is not null && !pruefung(wert))
            throw new ArgumentException($"Der Wert „{wert}“ ist für {eigenschaft} ungültig.", nameof(wert));
        SetzeStufe(eigenschaft, wert, stufe, Aufrufer);
    }

    /// <summary>Lässt den wirksamen Wert der Eigenschaft erneut durch ihre Begrenzung laufen und meldet eine Änderung; ohne Eintrag geschieht nichts.</summary>
    public void CoerceValue<T>(WellavikProperty<T> eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        PruefeZugriff();
        var eintrag = Finde(eigenschaft);
        // BegrenzeNeu reports a change only if the coerced value differs, and then it supplies the
        // previous value.
        if (eintrag is not null && eintrag.BegrenzeNeu(this, out var alt))
            Melde(eintrag, alt, Aufrufer);
    }

    /// <summary>Nimmt den lokalen Wert zurück.</summary>
    public void ClearValue(WellavikProperty eigenschaft) => ClearValue(eigenschaft, Vorrang.Lokal);

    /// <summary>Nimmt den Wert der angegebenen Stufe zurück; ohne weitere Werte gilt der Standardwert.</summary>
    /// <param name="eigenschaft">Die freizugebende, schreibbare Eigenschaft.</param>
    /// <param name="stufe">Die zu entfernende Stufe; zulässig sind „Theme“ bis „Lokal“, andere lösen eine Ausnahme aus.</param>
    public void ClearValue(WellavikProperty eigenschaft, Vorrang stufe)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        PruefeZugriff();
        PruefeSetzbar(stufe);
        PruefeSchreibbar(eigenschaft);
        eigenschaft.LoescheStufe(this, stufe, Aufrufer);
    }

    /// <summary>Ob auf der Stufe „Lokal“ ein Wert liegt.</summary>
    public bool HasLocalValue(WellavikProperty eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        // A missing entry gives null, which compares unequal to true.
        return Finde(eigenschaft)?.Hat(Vorrang.Lokal) == true;
    }

    /// <summary>Liest den lokalen Wert, falls auf <see cref="Vorrang.Lokal"/> einer liegt; sonst false und ein leerer Wert. Geerbte, Theme- und Standardwerte zählen nicht; den wirksamen Wert liefert <see cref="GetValue{T}(WellavikProperty{T})"/>.</summary>
    public bool TryReadLocalValue<T>(WellavikProperty<T> eigenschaft, out T wert)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        var eintrag = Finde(eigenschaft);
        if (eintrag is not null && eintrag.Hat(Vorrang.Lokal))
        {
            wert = eintrag.Lies(Vorrang.Lokal);
            return true;
        }
        // For reference types this is null, despite the non-nullable signature.
        wert = default!;
        return false;
    }

    /// <summary>Beobachtet jede wirksame Wertänderung der Eigenschaft (entspricht WPFs <c>DependencyPropertyDescriptor.AddValueChanged</c>).</summary>
    /// <param name="eigenschaft">Die zu beobachtende Eigenschaft.</param>
    /// <param name="beobachter">Erhält das Objekt, den alten und den neuen Wert.</param>
    /// <returns>Die Abmeldung.</returns>
    /// <exception cref="InvalidOperationException">Der aufrufende Thread ist nicht der Besitzer.</exception>
    /// <exception cref="ArgumentNullException">Eigenschaft oder Beobachter ist leer.</exception>
    public IDisposable Abonniere<T>(WellavikProperty<T> eigenschaft, Action<WellavikObject, T, T> beobachter)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        ArgumentNullException.ThrowIfNull(beobachter);
        PruefeZugriff();
        var eintrag = Hole(eigenschaft);
        // Subscribing creates an entry even if the property has no value yet.
        eintrag.Beobachter += beobachter;
        return new Abmeldung<T>(this, eintrag, beobachter);
    }

    /// <summary>Beobachtet Änderungen der Eigenschaft, ohne die Werte zu übergeben.</summary>
    public IDisposable Abonniere(WellavikProperty eigenschaft, Action geaendert)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        ArgumentNullException.ThrowIfNull(geaendert);
        return eigenschaft.Abonniere(this, geaendert);
    }

    /// <summary>Bindet die Eigenschaft an eine Datenquelle; eine bestehende Bindung wird ersetzt.</summary>
    public void SetBinding<TQuelle, TWert>(WellavikProperty<TWert> eigenschaft, Wellavik.UI.Bindung.Binding<TQuelle, TWert> binding) where TQuelle : class
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        ArgumentNullException.ThrowIfNull(binding);
        PruefeZugriff();
        PruefeSchreibbar(eigenschaft);
        var eintrag = Hole(eigenschaft);
        // The old binding is disposed before the new one exists. If Starte fails, the property is
        // left unbound rather than restored.
        eintrag.Bindung?.Dispose();
        var endpunkt = new Wellavik.UI.Bindung.BindungsAusdruck<TQuelle, TWert>(this, eigenschaft, binding);
        eintrag.Bindung = endpunkt;
        try
        {
            endpunkt.Starte();
        }
        catch
        {
            // Ein fehlgeschlagener Start lässt die Eigenschaft ohne Bindung zurück.
            if (ReferenceEquals(eintrag.Bindung, endpunkt))
                eintrag.Bindung = null;
            endpunkt.Dispose();
            throw;
        }
    }

    /// <summary>Löst die Bindung der Eigenschaft und nimmt ihren lokalen Wert zurück.</summary>
    public void ClearBinding(WellavikProperty eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        PruefeZugriff();
        if (Finde(eigenschaft) is { Bindung: { } endpunkt } eintrag)
        {
            // The reference is detached before Dispose, so the entry never keeps a disposed
            // endpoint, even if Dispose throws.
            eintrag.Bindung = null;
            endpunkt.Dispose();
            // Depth 0 instead of Aufrufer sends errors from this clear through Anwendung.Melde
            // rather than straight to the caller.
            eigenschaft.LoescheStufe(this, Vorrang.Lokal, 0);
        }
    }

    /// <summary>Die Angaben zur Bindung, falls hier eine aktive Bindung liegt.</summary>
    internal Wellavik.UI.Bindung.IBindungInfo? BindungInfo(WellavikProperty eigenschaft) =>
        Finde(eigenschaft)?.Bindung as Wellavik.UI.Bindung.IBindungInfo;

    /// <summary>Ob diese Eigenschaft hier eine aktive Bindung hat.</summary>
    public bool HasBinding(WellavikProperty eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(eigenschaft);
        return Finde(eigenschaft)?.Bindung is not null;
    }

    /// <summary>Der Elternknoten der Vererbung; <see langword="null"/> am Wurzelknoten.</summary>
    public WellavikObject? VererbungsEltern { get; private set; }

    /// <summary>Setzt den Elternknoten der Vererbung und übernimmt die vererbbaren Werte; der Baum muss zyklenfrei sein und darf höchstens <see cref="MaxBaumTiefe"/> Ebenen tief werden.</summary>
    /// <exception cref="InvalidOperationException">Der aufrufende Thread ist nicht der Besitzer, oder das Objekt würde von sich selbst erben.</exception>
    /// <exception cref="ArgumentException">Der Baum würde zu tief.</exception>
    protected internal void SetzeVererbungsEltern(WellavikObject? eltern)
    {
        PruefeZugriff();
        var wurzelabstand = 0;
        for (WellavikObject? knoten = eltern; knoten is not null; knoten = knoten.VererbungsEltern)
        {
            // Meeting this object among the new ancestors would close a cycle. The walk ends only
            // because the existing tree has no cycles.
            if (ReferenceEquals(knoten, this))
                throw new InvalidOperationException("Ein Objekt kann nicht von sich selbst oder einem seiner Nachkommen erben.");
            wurzelabstand++;
        }
        // The number of ancestors plus the levels of this subtree, counting this object, must stay
        // within the limit. For example, 3 ancestors plus a subtree 2 levels high gives 5.
        if (wurzelabstand + Hoehe(this, 1) > MaxBaumTiefe)
            throw new ArgumentException($"Der Baum wäre tiefer als {MaxBaumTiefe} Ebenen.", nameof(eltern));
        // The parent is committed before the values are taken over. A failing property does not
        // undo it, and the remaining properties are still processed.
        VererbungsEltern = eltern;
        ExceptionDispatchInfo? fehler = null;
        foreach (var eigenschaft in WellavikProperty.Vererbbare)
        {
            try
            {
                eigenschaft.UebernimmVon(eltern, this, 0);
            }
            catch (Exception e)
            {
                fehler ??= ExceptionDispatchInfo.Capture(e);
            }
        }
        // Only the first error is rethrown, with its original stack, after every inheritable
        // property has been tried.
        fehler?.Throw();
    }

    /// <summary>Die Baumhöhe unter dem Knoten, an der Obergrenze abgebrochen.</summary>
    private static int Hoehe(WellavikObject knoten, int ebene)
    {
        var hoechste = ebene;
        // Recursion stops at the limit, so stack depth stays bounded. The result never exceeds
        // MaxBaumTiefe, which is all the depth check needs.
        if (ebene >= MaxBaumTiefe)
            return hoechste;
        for (var i = 0; i < knoten.VererbungsKinderAnzahl; i++)
            hoechste = Math.Max(hoechste, Hoehe(knoten.VererbungsKind(i), ebene + 1));
        return hoechste;
    }

    /// <summary>Die Zahl der Kinder im Vererbungsbaum.</summary>
    protected internal virtual int VererbungsKinderAnzahl => 0;

    /// <summary>Eine Momentaufnahme der Kinder; ohne gültigen Stand werden die Kinder einzeln abgefragt.</summary>
    internal virtual KinderStand NimmVererbungsStand() => default;

    internal virtual void GibVererbungsStand(WellavikObject[] feld, long nummer, long vorherige)
    {
    }

    /// <summary>Liefert das Kind an der angegebenen Position.</summary>
    protected internal virtual WellavikObject VererbungsKind(int index)
        => throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>Der Eintrag der Eigenschaft, ohne einen anzulegen.</summary>
    internal Wertspeicher<T>? Finde<T>(WellavikProperty<T> eigenschaft)
    {
        // Any thread may query, so the array is read once with Volatile.Read. Hole never changes
        // an array that has been published. It builds a new one and publishes it with
        // Volatile.Write, so a reader sees either the old array or the complete new one.
        var eintraege = Volatile.Read(ref _eintraege);
        var position = Suche(eintraege, eigenschaft.Index);
        return position < 0 ? null : (Wertspeicher<T>)eintraege[position];
    }

    /// <inheritdoc cref="Finde{T}"/>
    internal Wertspeicher? Finde(WellavikProperty eigenschaft)
    {
        var eintraege = Volatile.Read(ref _eintraege);
        var position = Suche(eintraege, eigenschaft.Index);
        return position < 0 ? null : eintraege[position];
    }

    /// <summary>Den Eintrag der Eigenschaft holen, ihn bei Bedarf an der richtigen Stelle der nach der Index-Position geordneten Liste anlegen. Liest und schreibt nur der Besitzer-Thread.</summary>
    internal Wertspeicher<T> Hole<T>(WellavikProperty<T> eigenschaft)
    {
        // A plain read is enough here because only the owner thread replaces _eintraege.
        var eintraege = _eintraege;
        var position = Suche(eintraege, eigenschaft.Index);
        if (position >= 0)
            return (Wertspeicher<T>)eintraege[position];
        // The complement turns the miss back into the insertion point. For example, -3 becomes 2,
        // so the new entry goes between 5 and 9 and the list stays sorted.
        position = ~position;
        var eintrag = (Wertspeicher<T>)eigenschaft.NeuerSpeicher(this);
        var neu = new Wertspeicher[eintraege.Length + 1];
        Array.Copy(eintraege, 0, neu, 0, position);
        neu[position] = eintrag;
        Array.Copy(eintraege, position, neu, position + 1, eintraege.Length - position);
        Volatile.Write(ref _eintraege, neu);
        return eintrag;
    }

    internal void SetzeStufe<T>(WellavikProperty<T> eigenschaft, T wert, Vorrang stufe, int tiefe)
    {
        var eintrag = Hole(eigenschaft);
        T alt = default!;
        bool geaendert;
        try
        {
            geaendert = eintrag.Setze(this, stufe, wert, out alt);
        }
        catch (Exception e) when (tiefe >= 0 && Anwendung.Melde(e))
        {
            // Bei weitergereichten Werten wird der Fehler gemeldet und der Wert verworfen.
            return;
        }
        if (geaendert)
            Melde(eintrag, alt, tiefe);
    }

    internal void LoescheStufe<T>(WellavikProperty<T> eigenschaft, Vorrang stufe, int tiefe)
    {
        var eintrag = Finde(eigenschaft);
        if (eintrag is null)
            return;
        T alt = default!;
        bool geaendert;
        try
        {
            geaendert = eintrag.Loesche(this, stufe, out alt);
        }
        catch (Exception e) when (tiefe >= 0 && Anwendung.Melde(e))
        {
            return;
        }
        if (geaendert)
            Melde(eintrag, alt, tiefe);
    }

    private void Melde<T>(Wertspeicher<T> eintrag, T alt, int tiefe)
    {
        // Betrete and Verlasse are paired through finally, so every entry is matched even when a
        // handler throws.
        Wellavik.UI.Reaktiv.SignalArgs.Betrete();
        try
        {
            MeldeInnen(eintrag, alt, tiefe);
        }
        finally
        {
            Wellavik.UI.Reaktiv.SignalArgs.Verlasse();
        }
    }

    private void MeldeInnen<T>(Wertspeicher<T> eintrag, T alt, int tiefe)
    {
        var eigenschaft = eintrag.Eigenschaft;
        var neu = eintrag.Wirksam;
        ExceptionDispatchInfo? fehler = null;
        try
        {
            // The metadata callback runs before the object's observers. If it throws, the
            // observers miss this change, but the push to children still runs.
            eigenschaft.Metadata.Geaendert?.Invoke(this, alt, neu);
            eintrag.Beobachter?.Invoke(this, alt, neu);
        }
        catch (Exception e)
        {
            if (!Wellavik.UI.Reaktiv.SignalArgs.MeldeEinmal(e))
                fehler = ExceptionDispatchInfo.Capture(e);
        }
        // Vererbbare Werte gehen an die Kinder weiter; Fehler einzelner Kinder halten die übrigen nicht auf.
        if (eigenschaft.Inherits && tiefe + 1 < MaxBaumTiefe)
        {
            // Disposing the snapshot releases it after the loop. Without a valid snapshot, the
            // live child list is read by index.
            using var stand = NimmVererbungsStand();
            var gueltig = stand.Gueltig;
            var anzahl = gueltig ? stand.Length : VererbungsKinderAnzahl;
            for (var i = 0; i < anzahl; i++)
            {
                WellavikObject? kind;
                try
                {
                    kind = gueltig ? stand[i] : VererbungsKind(i);
                }
                catch (Exception e)
                {
                    if (!Wellavik.UI.Reaktiv.SignalArgs.MeldeEinmal(e) && fehler is null)
                        fehler = ExceptionDispatchInfo.Capture(e);
                    continue;
                }
                // Nur Kinder, die noch an diesem Knoten hängen, übernehmen den Wert.
                if (kind is null || !ReferenceEquals(kind.VererbungsEltern, this))
                    continue;
                try
                {
                    // If this node no longer has a value, the child's inherited level is removed
                    // rather than set.
                    if (eintrag.HatWert)
                        kind.SetzeStufe(eigenschaft, eintrag.Wirksam, Vorrang.Geerbt, tiefe + 1);
                    else
                        kind.LoescheStufe(eigenschaft, Vorrang.Geerbt, tiefe + 1);
                }
                catch (Exception e)
                {
                    fehler ??= ExceptionDispatchInfo.Capture(e);
                }
            }
        }
        // The first captured error is thrown only after all children have been processed.
        fehler?.Throw();
    }

    /// <summary>Binäre Suche in der nach der Index-Position geordneten Liste; bei fehlendem Schlüssel das bitweise Komplement der Einfügestelle.</summary>
    private static int Suche(Wertspeicher[] eintraege, int index)
    {
        var lo = 0;
        var hi = eintraege.Length - 1;
        while (lo <= hi)
        {
            // lo and hi are both non-negative inside the loop. The unsigned shift keeps the
            // midpoint correct even if lo + hi passes int.MaxValue.
            var mitte = (lo + hi) >>> 1;
            var gefunden = eintraege[mitte].Index;
            if (gefunden == index)
                return mitte;
            if (gefunden < index)
                lo = mitte + 1;
            else
                hi = mitte - 1;
        }
        // A negative result marks a miss. With stored indices [2, 5, 9], searching for 7 ends with
        // lo = 2 and returns ~2 = -3.
        return ~lo;
    }

    private static void PruefeSetzbar(Vorrang stufe)
    {
        if (stufe is < Vorrang.Theme or > Vorrang.Lokal)
            throw new ArgumentOutOfRangeException(nameof(stufe), stufe, "Setzbar sind die Stufen Theme bis Lokal; „Geerbt“ verwaltet der Baum.");
    }

    private static void PruefeSchreibbar(WellavikProperty eigenschaft)
    {
        if (eigenschaft.IsReadOnly)
            throw new InvalidOperationException($"{eigenschaft} ist nur lesbar; schreiben kann nur der Besitzer des Schlüssels.");
    }

    /// <summary>Die Anmeldung eines Beobachters: löst die Registrierung wieder, der Wert bleibt erhalten.</summary>
    private sealed class Abmeldung<T>(WellavikObject besitzer, Wertspeicher<T> eintrag, Action<WellavikObject, T, T> beobachter) : IDisposable
    {
        private Wertspeicher<T>? _eintrag = eintrag;

        public void Dispose()
        {
            if (_eintrag is null)
                return;
            // A dispose from a foreign thread throws before anything changes, so the subscription
            // stays active.
            besitzer.PruefeZugriff();
            _eintrag.Beobachter -= beobachter;
            // Clearing the field makes a second Dispose do nothing.
            _eintrag = null;
        }
    }
}
