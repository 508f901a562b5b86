using System;
using System.Collections.Generic;
using System.Threading;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Bindung {
    /// <summary>Der aus dem Setzen der Bindung entstandene Ausdruck.</summary>
    internal sealed class BindungsAusdruck<TQuelle, TWert> : IDisposable, IBindungInfo, IVorfahrBindung where TQuelle : class {
        private readonly WellavikObject _ziel;
        private readonly WellavikProperty<TWert> _eigenschaft;
        private readonly Binding<TQuelle, TWert> _bindung;
        private TQuelle _quelle;
        private IDisposable _quellAbo;
        private IDisposable _kontextAbo;
        private IDisposable _zielAbo;
        // Gesetzt, solange der Ausdruck selbst das Ziel schreibt; die Meldung des Ziels
        // wird dann nicht zur Quelle zurueckgeschrieben.
        private bool _schreibtZiel;
        /// <summary>
        /// Holds an exception that MeldeFremd could not hand to the application. When the target
        /// write is the synchronous echo of TrySet, that exception passes up through TrySet, and
        /// SchreibeQuelle uses this field to recognise it as not its own.
        /// </summary>
        private Exception _fremd;
        /// <summary>
        /// Set during TrySet, so the synchronous echo into SchreibeZiel leaves validation errors
        /// alone. SchreibeQuelle sets or clears them itself afterwards.
        /// </summary>
        private bool _schreibtQuelle;
        private bool _beendet;
        /// <summary>
        /// 1 while a posted Nachreichen is pending, otherwise 0. It is only changed through
        /// Interlocked.
        /// </summary>
        private int _ausstehend;
        // Der Kontext beim Erzeugen des Ausdrucks wird festgehalten, damit Quellmeldungen
        // aus einem fremden Thread dorthin nachgereicht werden koennen.
        private readonly SynchronizationContext _kontext = SynchronizationContext.Current;

        public BindungsAusdruck(WellavikObject ziel, WellavikProperty<TWert> eigenschaft, Binding<TQuelle, TWert> bindung) {
            _ziel = ziel;
            _eigenschaft = eigenschaft;
            _bindung = bindung;
        }

        public BindingMode Modus { get { return _bindung.Mode; } }
        public bool HatQuelle { get { return _bindung.Source != null; } }

        /// <summary>Den sichtbaren Pfadtext; ein Pfad, der keinen bekennt, wird nicht erraten, sondern mit seiner Art benannt.</summary>
        public string PfadText { get { return BindingPath.TextVon(_bindung.Pfad); } }

        public bool HatFallback { get { return _bindung.HatFallback; } }

        public bool HatTargetNull { get { return _bindung.HatTargetNull; } }

        public bool HatValidierung { get { return _bindung.Validierung != null || _bindung.ValidatesOnExceptions; } }

        public void Starte() {
            // AncestorLevel and Source exclude each other. The element remembers the expression so
            // it can be asked to search again via SucheNeu.
            if (_bindung.AncestorLevel > 0) {
                if (_bindung.Source != null) {
                    throw new InvalidOperationException("Eine Bindung hat entweder Source oder AncestorLevel, nicht beides.");
                }
                var element = _ziel as FrameworkElement;
                if (element == null) {
                    throw new InvalidOperationException("AncestorLevel gibt es nur an einem FrameworkElement, nicht an " + _ziel.GetType().Name + ".");
                }
                element.MerkeVorfahrBindung(this);
            } else if (_bindung.Source == null) {
                // Without Source the DataContext is the source, and every change of it attaches
                // the source anew.
                _kontextAbo = _ziel.Abonniere<object>(FrameworkElement.DataContextProperty, (_, __, ___) => HaengeQuelleAn());
            }
            if (_bindung.Mode == BindingMode.TwoWay || _bindung.Mode == BindingMode.OneWayToSource) {
                // The target is only watched in the modes that write back to the source.
                _zielAbo = _ziel.Abonniere<TWert>(_eigenschaft, (_, __, neu) => SchreibeQuelle(neu));
            }
            // Runs after the subscriptions are in place, so the first value is written with them
            // already active.
            HaengeQuelleAn();
        }

        public void Dispose() {
            // Only touches the target on its own thread and only once; a second Dispose finds
            // _beendet already set.
            if (!_beendet && _ziel.HatZugriff && (_bindung.Validierung != null || _bindung.ValidatesOnExceptions)) {
                // Ein beendeter Ausdruck nimmt seine Validierungsfehler zurueck.
                Validation.Setze(_ziel, null);
            }
            if (_bindung.AncestorLevel > 0 && _ziel is FrameworkElement element && _ziel.HatZugriff) {
                element.VergissVorfahrBindung(this);
            }
            // Set before the subscriptions are released, so callbacks arriving in between find the
            // expression ended and do nothing.
            _beendet = true;
            _quellAbo?.Dispose();
            _kontextAbo?.Dispose();
            _zielAbo?.Dispose();
            _quellAbo = _kontextAbo = _zielAbo = null;
            _quelle = null;
        }

        private void HaengeQuelleAn() {
            if (_beendet) {
                return;
            }
            // The old subscription goes first, so a previous source can no longer report into the
            // new state.
            _quellAbo?.Dispose();
            _quellAbo = null;
            _quelle = _bindung.Source
                // Mit AncestorLevel: der Vorfahr vom angegebenen Rang, nach oben durch
                // die visuelle Ahnenkette gelaufen.
                ?? (_bindung.AncestorLevel > 0 ? SucheVorfahr() : _ziel.GetValue<object>(FrameworkElement.DataContextProperty) as TQuelle);
            if (_quelle != null && (_bindung.Mode == BindingMode.OneWay || _bindung.Mode == BindingMode.TwoWay)) {
                try {
                    // The source only holds the forwarder, not the expression. The forwarder gets
                    // its own subscription so it can release it once the expression is collected.
                    var weiterleitung = new SchwacheWeiterleitung(this);
                    _quellAbo = weiterleitung.Abo = _bindung.Pfad.Abonniere(_quelle, weiterleitung.Rufe);
                }
                catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) {
                    // Ein Pfad, der sich nicht abonnieren laesst, bleibt ohne Abo;
                    // das Ziel wird trotzdem geschrieben.
                }
            }
            // OneWayToSource never reads the source; it pushes the current target value instead.
            if (_bindung.Mode == BindingMode.OneWayToSource) {
                SchreibeQuelle(_ziel.GetValue<TWert>(_eigenschaft));
            } else {
                SchreibeZiel();
            }
        }

        /// <summary>Sucht die Quelle neu, etwa nachdem der logische Vorfahr umgehaengt wurde.</summary>
        public void SucheNeu() { HaengeQuelleAn(); }

        /// <summary>Ist der Ausdruck beendet?</summary>
        public bool Beendet { get { return _beendet; } }

        /// <summary>Den Vorfahr im gemerkten Rang suchen: vom Ziel nach oben, und nur ein Vorfahr vom Typ der Quelle zaehlt.</summary>
        private TQuelle SucheVorfahr() {
            if (!(_ziel is Visual visual)) {
                return null;
            }
            int gezaehlt = 0;
            // Die Obergrenze faengt einen versehentlichen Zyklus in der Kette ab.
            int gangGrenze = 0;
            // Only instances of TQuelle are counted. AncestorLevel 2 returns the second matching
            // ancestor, skipping any non-matching ones. After 1024 steps the search gives up and
            // returns null.
            for (Visual kandidat = visual.RoutenEltern; kandidat != null && gangGrenze < 1024; kandidat = kandidat.RoutenEltern, gangGrenze++) {
                if (kandidat is TQuelle gefunden && ++gezaehlt == _bindung.AncestorLevel) {
                    return gefunden;
                }
            }
            return null;
        }

        private void QuelleGeaendert() {
            if (_ziel.HatZugriff) {
                SchreibeZiel();
                return;
            }

            // Aus einem fremden Thread wird hoechstens eine Meldung zugleich an den
            // Kontext des Ziels nachgereicht.
            if (Interlocked.Exchange(ref _ausstehend, 1) != 0) {
                return;
            }

            var kontext = _kontext;
            if (kontext != null) {
                if (!Dispatcher.TryPost(kontext, static zustand => ((BindungsAusdruck<TQuelle, TWert>)zustand).Nachreichen(), this)) {
                    // A failed post resets the flag, so a later report can try again.
                    Interlocked.Exchange(ref _ausstehend, 0);
                }
                return;
            }

            Interlocked.Exchange(ref _ausstehend, 0);
            InvalidOperationException ausnahme = new InvalidOperationException($"Die Quelle hat auf Thread {Environment.CurrentManagedThreadId} gemeldet; der Thread des Ziels hat keinen Dispatcher, das Ziel bleibt unverändert.");
            // Throws only if the application does not take the exception.
            if (!Anwendung.Melde(ausnahme))
            {
                throw ausnahme;
            }
        }

        private void Nachreichen() {
            // Reset before writing, so a report arriving during the write posts again instead of
            // being lost.
            Interlocked.Exchange(ref _ausstehend, 0);
            SchreibeZiel();
        }

        private void SchreibeZiel() {
            if (_beendet) {
                return;
            }

            TWert wert = default;
            var gelesen = false;
            try {
                gelesen = _quelle != null && _bindung.Pfad.TryGet(_quelle, out wert);
            }
            catch (Exception ausnahme) when (MeldeFremd(ausnahme)) { }
            if (!gelesen) {
                // An unreadable path or a missing source yields the fallback, or the property's
                // default. A read null becomes TargetNullValue.
                wert = _bindung.HatFallback ? _bindung.FallbackValue : _eigenschaft.StandardFuer(_ziel);
            }
            else if (wert == null && _bindung.HatTargetNull) {
                wert = _bindung.TargetNullValue;
            }

            // Suppresses the echo through _zielAbo into SchreibeQuelle.
            _schreibtZiel = true;
            var geschrieben = false;
            try {
                _ziel.SetValue<TWert>(_eigenschaft, wert);
                geschrieben = true;
            }
            catch (Exception ausnahme) when (MeldeFremd(ausnahme)) { }
            finally {
                _schreibtZiel = false;
            }

            // Validierungsfehler werden zurueckgenommen, sobald ein gelesener Wert ins Ziel
            // geschrieben wurde, solange nicht gerade die Quelle geschrieben wird.
            if (geschrieben && gelesen && !_schreibtQuelle && (_bindung.Validierung != null || _bindung.ValidatesOnExceptions)) {
                Validation.Setze(_ziel, null);
            }
        }

        private bool MeldeFremd(Exception ausnahme) {
            var gemeldet = Anwendung.MeldeAusnahme(ausnahme);
            if (!gemeldet) {
                _fremd = ausnahme;
            }
            return gemeldet;
        }

        private void SchreibeQuelle(TWert wert) {
            // A write the expression itself makes to the target is not written back.
            if (_beendet || _schreibtZiel || _quelle == null) {
                return;
            }

            var validierung = _bindung.Validierung;
            if (validierung != null) {
                string fehler;
                try {
                    // The validator returns null for a valid value and an error text otherwise. If
                    // it throws and the application takes the exception, its message becomes the
                    // error.
                    fehler = validierung(wert);
                }
                catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) {
                    Validation.Setze(_ziel, ausnahme.Message);
                    return;
                }
                if (fehler != null) {
                    Validation.Setze(_ziel, fehler);
                    return;
                }
            }

            var geschrieben = false;
            string fehlertext = null;
            try {
                // The reverse of TargetNullValue: that value reaches the source as default.
                if (_bindung.HatTargetNull && EqualityComparer<TWert>.Default.Equals(wert, _bindung.TargetNullValue)) {
                    wert = default;
                }
                _schreibtQuelle = true;
                _bindung.Pfad.TrySet(_quelle, wert);
                geschrieben = true;
            }
            catch (Exception ausnahme) when (_bindung.ValidatesOnExceptions && !ReferenceEquals(ausnahme, _fremd)) {
                // Nur der ausdruckseigene Fehler wird als Validierungsfehler gezeigt;
                // ein beim Nachschreiben des Ziels durchgereichter Fehler geht weiter
                // zur Anwendung und wird dem gebundenen Feld nicht angelastet.
                fehlertext = ausnahme.Message;
            }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) {
            }
            finally {
                _schreibtQuelle = false;
                // Cleared so the stored exception can only match within this one write.
                _fremd = null;
            }

            if (fehlertext != null) {
                Validation.Setze(_ziel, fehlertext);
            } else if (geschrieben && (_bindung.Validierung != null || _bindung.ValidatesOnExceptions)) {
                Validation.Setze(_ziel, null);
            }
        }

        // Leitet Quellmeldungen an den Ausdruck weiter und haelt ihn dabei nur schwach;
        // ist der Ausdruck eingesammelt, loest sich das Abo selbst.
        private sealed class SchwacheWeiterleitung {
            private readonly WeakReference<BindungsAusdruck<TQuelle, TWert>> _ausdruck;
            public SchwacheWeiterleitung(BindungsAusdruck<TQuelle, TWert> ausdruck) { _ausdruck = new WeakReference<BindungsAusdruck<TQuelle, TWert>>(ausdruck); }

            public IDisposable Abo { get; set; }

            public void Rufe() {
                // Once the expression is collected, the next report ends the subscription.
                if (_ausdruck.TryGetTarget(out var ausdruck)) { ausdruck.QuelleGeaendert(); } else { Abo?.Dispose(); }
            }
        }
    }
}
