using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Reaktiv;

namespace Wellavik.UI;

/// <summary>Ein an ein Element angebrachter <see cref="Style"/>: hält die Abonnements der Trigger-Bedingungen
/// und schreibt die Stilwerte je nach aktiven Triggern.</summary>
internal sealed class StilZustand
{
    public const int MaxTiefe = 16;

    private readonly FrameworkElement _ziel;
    private readonly Vorrang _basis;
    private readonly Vorrang _oben;
    private readonly bool[] _aktiv;
    private IDisposable[] _abos = Array.Empty<IDisposable>();
    private int _tiefe;

    public StilZustand(FrameworkElement ziel, Style stil, Vorrang basis, Vorrang oben)
    {
        _ziel = ziel;
        Stil = stil;
        _basis = basis;
        _oben = oben;
        _aktiv = new bool[stil.AlleTrigger.Length];
    }

    /// <summary>Der angebrachte <see cref="Style"/>.</summary>
    public Style Stil { get; }

    /// <summary>Abonniert beim ersten Mal die Trigger-Bedingungen und schreibt alle Stilwerte
    /// in die Vorrangstufen des Ziels.</summary>
    public void Wende()
    {
        // Subscribes lazily and only when the style has triggers. The full write that follows
        // covers changes made while subscribing.
        if (_abos.Length == 0 && _aktiv.Length != 0) Abonniere();
        Schreibe(Stil.Werte);
    }

    /// <summary>Widerruft die Trigger-Abonnements und nimmt die Stilwerte heraus,
    /// die der <c>nachfolger</c> nicht mehr setzt.</summary>
    public void Loese(Style? nachfolger)
    {
        // Subscriptions end before values are removed, so BedingungGeaendert returns early and
        // clearing cannot trigger a rewrite.
        foreach (IDisposable it in _abos) it.Dispose();
        _abos = Array.Empty<IDisposable>();
        SignalArgs.Betrete();
        try
        {
            ExceptionDispatchInfo? info = null;
            foreach (Stilwert wert in Stil.Werte)
            {
                // Properties the successor sets are left in place, so they are overwritten rather
                // than first cleared.
                if (nachfolger?.Setzt(wert.Property) == true) continue;
                try { wert.Entferne(_ziel, _basis, _oben); }
                catch (Exception e) when (SignalArgs.MeldeEinmal(e)) { }
                catch (Exception e) { info ??= ExceptionDispatchInfo.Capture(e); }
            }
            info?.Throw();
        }
        finally { SignalArgs.Verlasse(); }
    }

    /// <summary>Abonniert die Bedingungen aller Trigger; jede Eigenschaft wird nur einmal abonniert.</summary>
    private void Abonniere()
    {
        List<WellavikProperty> gesehen = new();
        List<IDisposable> neu = new();
        bool warMitDatenkontext = false;
        bool erstesAllgemeineAngemeldet = false;
        // Gibt es eine Datenbedingung, folgt deren Abo schon dem Datenkontext;
        // ein eigenes Abo auf den Datenkontext entfällt dann.
        foreach (Trigger t in Stil.AlleTrigger)
            foreach (Bedingung b in t.Bedingungen)
                if (!b.Teilbar) warMitDatenkontext = true;
        try
        {
            foreach (Trigger t in Stil.AlleTrigger)
                foreach (Bedingung b in t.Bedingungen)
                {
                    if (b.Teilbar)
                    {
                        // DataContext is skipped when a non-shareable condition exists, because
                        // the leading subscription below already reports its change.
                        if (warMitDatenkontext && ReferenceEquals(b.Property, FrameworkElement.DataContextProperty)) continue;
                        if (gesehen.Contains(b.Property)) continue;
                        gesehen.Add(b.Property);
                        neu.Add(b.Abonniere(_ziel, BedingungGeaendert));
                    }
                    else
                    {
                        // Nur das erste dieser Abos meldet auch einen Wechsel des Datenkontextes.
                        neu.Add(b.Abonniere(_ziel, BedingungGeaendert, fuehrend: !erstesAllgemeineAngemeldet));
                        erstesAllgemeineAngemeldet = true;
                    }
                }
        }
        catch
        {
            // A failed subscription undoes those already made, so _abos ends up either complete or
            // empty.
            foreach (IDisposable a in neu) a.Dispose();
            throw;
        }
        // Assigned only after all subscriptions succeed. Callbacks fired while subscribing find
        // _abos empty and are ignored.
        _abos = neu.ToArray();
    }

    /// <summary>Schreibt die Stilwerte mit Triggern neu; lösen die Trigger einander zu tief aus,
    /// wird das gemeldet und die weitere Auswertung abgebrochen.</summary>
    private void BedingungGeaendert()
    {
        // Ignores callbacks after Loese and before Abonniere has finished.
        if (_abos.Length == 0) return;
        // Cuts off chains in which writes fire further conditions once 16 evaluations are nested.
        if (_tiefe >= MaxTiefe)
        {
            var ausnahme = new InvalidOperationException(
                $"Die Trigger des Styles für {Stil.TargetType.Name} lösen einander über {MaxTiefe} Stufen aus; die weitere Auswertung entfällt.");
            if (!SignalArgs.MeldeEinmal(ausnahme)) throw ausnahme;
            return;
        }
        _tiefe++;
        try
        {
            // Only values with triggers are rewritten, since base-only values do not depend on
            // trigger state.
            Schreibe(Stil.MitTrigger);
        }
        finally { _tiefe--; }
    }

    /// <summary>Wertet alle Trigger aus und wendet dann die angegebenen Stilwerte an; nicht gemeldete
    /// Ausnahmen werden gesammelt und die erste nach dem Durchlauf geworfen.</summary>
    private void Schreibe(Stilwert[] werte)
    {
        Trigger[] trigger = Stil.AlleTrigger;
        SignalArgs.Betrete();
        try
        {
            ExceptionDispatchInfo? info = null;
            // All triggers are evaluated before any value is written, so every Stilwert sees the
            // same state. A failing trigger counts as inactive.
            for (int i = 0; i < trigger.Length; i++)
            {
                try { _aktiv[i] = trigger[i].IstAktiv(_ziel); }
                catch (Exception e) when (SignalArgs.MeldeEinmal(e)) { _aktiv[i] = false; }
                catch (Exception e) { _aktiv[i] = false; info ??= ExceptionDispatchInfo.Capture(e); }
            }
            foreach (Stilwert wert in werte)
            {
                try { wert.Wende(_ziel, _aktiv, _basis, _oben); }
                catch (Exception e) when (SignalArgs.MeldeEinmal(e)) { }
                catch (Exception e) { info ??= ExceptionDispatchInfo.Capture(e); }
            }
            info?.Throw();
        }
        finally { SignalArgs.Verlasse(); }
    }
}
