using System;
using System.Collections.Generic;
using Wellavik.UI.Bindung;

namespace Wellavik.UI;

/// <summary>
/// Eine Bedingung, die den <paramref name="Pfad"/> am Datenkontext des Ziels liest
/// und mit <paramref name="Wert"/> vergleicht.
/// </summary>
/// <typeparam name="TQuelle">Der Typ, den der Datenkontext haben muss, damit die Bedingung erfüllt sein kann.</typeparam>
/// <typeparam name="T">Datentyp des Wertes an diesem Pfad.</typeparam>
/// <param name="Pfad">Pfad, der am Datenkontext gelesen wird.</param>
/// <param name="Wert">Wert, den der Pfad annehmen muss.</param>
public sealed class DatenBedingung<TQuelle, T>(IBindingPath<TQuelle, T> Pfad, T Wert) : Bedingung(FrameworkElement.DataContextProperty)
    where TQuelle : class
{
    /// <summary>Pfad, der am Datenkontext gelesen wird.</summary>
    public IBindingPath<TQuelle, T> Pfad { get; } = Pfad;

    /// <summary>Wert, den der Pfad annehmen muss.</summary>
    public T Wert { get; } = Wert;

    internal override object? WertAlsObjekt => Wert;
    internal override bool Teilbar => false;

    internal override bool IstErfuellt(WellavikObject ziel)
    {
        if (ziel.GetValue<object?>(FrameworkElement.DataContextProperty) is not TQuelle quelle) return false;
        try
        {
            return Pfad.TryGet(quelle, out var wert)
                && EqualityComparer<T>.Default.Equals(wert, Wert);
        }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { return false; }
    }

    internal override IDisposable Abonniere(WellavikObject ziel, Action geaendert) =>
        new DatenAbo(this, ziel, geaendert, meldeKontext: true);

    internal override IDisposable Abonniere(WellavikObject ziel, Action geaendert, bool fuehrend) =>
        new DatenAbo(this, ziel, geaendert, fuehrend);

    /// <summary>
    /// Folgt dem Datenkontext des Ziels und hält dazu ein Abo auf den <see cref="Pfad"/>,
    /// das bei jedem Wechsel des Datenkontextes erneuert wird.
    /// </summary>
    private sealed class DatenAbo : IDisposable
    {
        private readonly DatenBedingung<TQuelle, T> _bedingung;
        private readonly WellavikObject _ziel;
        private readonly Action _geaendert;
        private readonly bool _meldeKontext;
        private IDisposable? _kontextAbo;
        private IDisposable? _pfadAbo;

        public DatenAbo(DatenBedingung<TQuelle, T> bedingung, WellavikObject ziel, Action geaendert, bool meldeKontext)
        {
            _bedingung = bedingung;
            _ziel = ziel;
            _geaendert = geaendert;
            _meldeKontext = meldeKontext;
            _kontextAbo = ziel.Abonniere(FrameworkElement.DataContextProperty, KontextGewechselt);
            try { HaengePfadAn(); }
            catch { Dispose(); throw; }
        }

        public void Dispose()
        {
            _kontextAbo?.Dispose();
            _pfadAbo?.Dispose();
            _kontextAbo = _pfadAbo = null;
        }

        private void KontextGewechselt()
        {
            // Nach Dispose bleibt ein verspäteter Aufruf ohne Wirkung.
            if (_kontextAbo is null) return;
            HaengePfadAn();
            if (_meldeKontext) _geaendert();
        }

        /// <summary>
        /// Holt zum Datenkontext ein frisches Pfadabo und beendet das alte. Ein
        /// Datenkontext ohne passenden Typ (<c>null</c> oder ein anderer Typ) bleibt ohne
        /// Abo — wird ein passender später gesetzt, zieht ihn das Datenkontextabo nach.
        /// </summary>
        private void HaengePfadAn()
        {
            _pfadAbo?.Dispose();
            _pfadAbo = null;
            if (_ziel.GetValue<object?>(FrameworkElement.DataContextProperty) is not TQuelle quelle) return;
            try
            {
                var weiter = new SchwacheWeiterleitung(this);
                _pfadAbo = weiter.Abo = _bedingung.Pfad.Abonniere(quelle, weiter.Rufe);
            }
            catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { }
        }

        private void PfadGeaendert()
        {
            // Nach Dispose kommt keine Meldung mehr durch.
            if (_pfadAbo is null) return;
            _geaendert();
        }

        /// <summary>
        /// Leitet einen <see cref="Pfad"/>-Wechsel über eine schwache Referenz an den
        /// <see cref="DatenAbo"/> weiter; ist dieser eingesammelt, beendet sie das Pfadabo.
        /// </summary>
        private sealed class SchwacheWeiterleitung
        {
            private readonly WeakReference<DatenAbo> _abo;
            public SchwacheWeiterleitung(DatenAbo abo) => _abo = new WeakReference<DatenAbo>(abo);
            public IDisposable? Abo { get; set; }

            public void Rufe()
            {
                if (_abo.TryGetTarget(out var abo)) abo.PfadGeaendert();
                else Abo?.Dispose();
            }
        }
    }
}
