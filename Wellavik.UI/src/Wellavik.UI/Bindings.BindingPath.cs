/*
 * Builds typed binding paths that read, write and watch a value on a source, one step at a time.
 * Single stages wrap a WellavikProperty, a pair of delegates, or a property plus a read function.
 * Dann joins two paths into a Kette whose second step works on the value the first step yields.
 * Watching comes in two forms: Abonniere ties a subscription to one fixed source, while the
 * IUmhaengbaresAbo objects from AboVon and NeuesAbo are moved to a new source with Haenge. In a
 * chain, a change in the first step re-reads the middle value and moves the inner subscription
 * onto it before the caller's callback runs.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Wellavik.UI.Bindung {
    /// <summary>
    /// Erzeugt Binding-Pfade. Sie nutzen keine Reflexion und kein Aufraeumen per Finalisierung.
    /// </summary>
    public static class BindingPath {
        // Obergrenze fuer die Kettentiefe. Eine Kette wird beim Erzeugen auf die
        // Obergrenze geprueft, denn ein Abo laeuft spaeter rekursiv ueber die
        // Glieder; unbegrenzt verkettet fuehrte das zum Absturz durch tiefe
        // Rekursion.
        private const int MaxKettenTiefe = 64;

        /// <summary>
        /// Paths that don't implement IMitTiefe count as one link, even if they wrap a longer
        /// chain.
        /// </summary>
        private static int TiefeVon(object pfad) {
            var liste = pfad as IMitTiefe;
            return liste == null ? 1 : liste.Tiefe;
        }

        // Der sichtbare Text eines Pfads fuer Diagnose. Pfade, die den Text fuehren,
        // geben ihn frei; andere werden nicht erraten, sondern nur benannt.
        internal static string TextVon(object pfad) {
            // Example: a chain of stages named "Kunde" and "Name" gives "Kunde.Name", while a path
            // without IPfadText gives only its runtime type name.
            var pfadText = pfad as IPfadText;
            return pfadText == null ? pfad.GetType().Name : pfadText.PfadText;
        }

        /// <summary>
        /// Eine Stufe, deren Lesen eine Funktion ist – die Brueckenstufe fuer Daten, die nicht als
        /// <see cref="WellavikProperty{TWert}"/> beschrieben sind.
        /// </summary>
        public static IBindingPath<TQuelle, TWert> Stufe<TQuelle, TWert>(string name, Func<TQuelle, TWert> lesen, Action<TQuelle, TWert> schreiben = null) {
            // StufenAbo matches the name against PropertyChanged.PropertyName, and PfadText shows
            // it. schreiben may stay null, and TrySet then returns false.
            if (name == null) {
                throw new ArgumentNullException(nameof(name));
            }
            if (lesen == null) {
                throw new ArgumentNullException(nameof(lesen));
            }
            return new EinzelStufe<TQuelle, TWert>(name, lesen, schreiben);
        }

        /// <summary>Eine Stufe zu einer abhaengigen Eigenschaft. Schreiben scheitert bei einer nur lesbaren Eigenschaft.</summary>
        public static IBindingPath<TQuelle, TWert> Eigenschaft<TQuelle, TWert>(WellavikProperty<TWert> eigenschaft) where TQuelle : WellavikObject {
            if (eigenschaft == null) {
                throw new ArgumentNullException(nameof(eigenschaft));
            }
            return new EigenschaftsStufe<TQuelle, TWert>(eigenschaft);
        }

        /// <summary>Eine Stufe zu einer fremden Eigenschaft, deren Wert mit einer Funktion herausgezogen wird. Einseitig.</summary>
        public static IBindingPath<TQuelle, TWert> Eigenschaft<TQuelle, TEigen, TWert>(WellavikProperty<TEigen> eigenschaft, Func<TEigen, TWert> lesen) where TQuelle : WellavikObject {
            if (eigenschaft == null) {
                throw new ArgumentNullException(nameof(eigenschaft));
            }
            if (lesen == null) {
                throw new ArgumentNullException(nameof(lesen));
            }
            return new GelesenStufe<TQuelle, TEigen, TWert>(eigenschaft, lesen);
        }

        // Zwei Stufen hintereinander zu einem Kettenglied verbinden.
        /// <summary>Verkettet zwei Pfadstufen zu einem neuen Pfad; die Kette darf hoechstens
        /// <see cref="MaxKettenTiefe"/> Glieder haben.</summary>
        public static IBindingPath<TQuelle, TWert> Dann<TQuelle, TMitte, TWert>(this IBindingPath<TQuelle, TMitte> erste, IBindingPath<TMitte, TWert> zweite) {
            if (erste == null) { throw new ArgumentNullException(nameof(erste)); }
            if (zweite == null) { throw new ArgumentNullException(nameof(zweite)); }
            // Example: joining a chain of depth 63 with a single stage gives 64 and passes, but
            // one more stage gives 65 and throws. The sum is stored in the new Kette, so later
            // joins need not walk its links.
            var tiefe = TiefeVon(erste) + TiefeVon(zweite);
            if (tiefe > MaxKettenTiefe) { throw new ArgumentException($"Eine Kette darf höchstens {MaxKettenTiefe} Glieder haben.", nameof(zweite)); }
            return new Kette<TQuelle, TMitte, TWert>(erste, zweite, tiefe);
        }

        // Ein Abo auf einem Pfad: haengt sich der Pfad neu um, muss der Aufbau nachziehen.
        private static IUmhaengbaresAbo AboVon<TQuelle, TWert>(IBindingPath<TQuelle, TWert> pfad, Action geaendert) {
            // Paths that manage their own movable subscription supply it. Any other path is
            // wrapped in AboHuelle, which builds a fresh Abonniere subscription whenever Haenge
            // gets a different source.
            return pfad is IUmhaengbarerPfad umhaenger ? umhaenger.NeuesAbo(geaendert) : new AboHuelle<TQuelle, TWert>(pfad, geaendert);
        }

        // Wie vor, aber ohne das Abo der ersten Stufe; bleibt nichts uebrig, null.
        private static IUmhaengbaresAbo RestAboVon<TQuelle, TWert>(IBindingPath<TQuelle, TWert> pfad, Action geaendert) {
            // A chain yields a movable subscription that skips its first step's own notifications.
            // A single stage returns null, and so does any path that isn't IUmhaengbarerPfad.
            return pfad is IUmhaengbarerPfad umhaenger ? umhaenger.NeuesRestAbo(geaendert) : null;
        }

        // Eine Stufe: eine abhaengige Eigenschaft. Die Quelle ist ein WellavikObject,
        // weil nur darauf Lesen, Schreiben und Abo der Eigenschaft existieren.
        private sealed class EigenschaftsStufe<TQuelle, TWert> : IBindingPath<TQuelle, TWert>, IMitTiefe, IPfadText
            where TQuelle : WellavikObject {

            private readonly WellavikProperty<TWert> _eigenschaft;

            public EigenschaftsStufe(WellavikProperty<TWert> eigenschaft) { _eigenschaft = eigenschaft; }

            public int Tiefe { get { return 1; } }
            public string PfadText { get { return _eigenschaft.Name; } }

            public bool TryGet(TQuelle quelle, out TWert wert) {
                // A null source yields false with a default value, so callers can fall back
                // instead of throwing.
                if (quelle == null) {
                    wert = default;
                    return false;
                }
                wert = quelle.GetValue<TWert>(_eigenschaft);
                return true;
            }

            public bool TrySet(TQuelle quelle, TWert wert) {
                // A read-only property is reported as not written rather than attempted.
                if (quelle == null || _eigenschaft.IsReadOnly) {
                    return false;
                }
                quelle.SetValue<TWert>(_eigenschaft, wert);
                return true;
            }

            public IDisposable Abonniere(TQuelle quelle, Action geaendert) {
                // A null source gets the shared do-nothing subscription, so the caller can dispose
                // it like any other.
                return quelle == null ? LeeresAbo.Instanz : quelle.Abonniere(_eigenschaft, geaendert);
            }
        }

        // Eine Stufe: eine Eigenschaft, deren Wert durch eine Funktion gelesen wird.
        // Einseitig: eine Funktion laesst sich nicht zurueckrechnen.
        private sealed class GelesenStufe<TQuelle, TEigen, TWert> : IBindingPath<TQuelle, TWert>, IMitTiefe, IPfadText
            where TQuelle : WellavikObject {

            private readonly WellavikProperty<TEigen> _eigenschaft;
            private readonly Func<TEigen, TWert> _lesen;

            public GelesenStufe(WellavikProperty<TEigen> eigenschaft, Func<TEigen, TWert> lesen) {
                _eigenschaft = eigenschaft;
                _lesen = lesen;
            }

            public int Tiefe { get { return 1; } }
            public string PfadText { get { return _eigenschaft.Name; } }

            public bool TryGet(TQuelle quelle, out TWert wert) {
                if (quelle == null) {
                    wert = default;
                    return false;
                }
                wert = _lesen(quelle.GetValue<TEigen>(_eigenschaft));
                return true;
            }

            /// <summary>
            /// Writing always fails, because the read function has no inverse that could give a
            /// TEigen value to store.
            /// </summary>
            public bool TrySet(TQuelle quelle, TWert wert) { return false; }

            public IDisposable Abonniere(TQuelle quelle, Action geaendert) {
                return quelle == null ? LeeresAbo.Instanz : quelle.Abonniere(_eigenschaft, geaendert);
            }
        }

        // Ein Abo, das nichts haelt.
        private sealed class LeeresAbo : IDisposable {
            /// <summary>
            /// One shared instance is enough because Dispose neither holds nor changes any state.
            /// </summary>
            public static readonly LeeresAbo Instanz = new LeeresAbo();

            public void Dispose() { }
        }

        // Eine Stufe, deren Lesen und Schreiben Funktionen sind; Aenderungen meldet die Quelle
        // ueber INotifyPropertyChanged mit dem Namen der Stufe.
        private sealed class EinzelStufe<TQuelle, TWert> : IBindingPath<TQuelle, TWert>, IMitTiefe, IPfadText, IUmhaengbarerPfad {
            private readonly string _name;
            private readonly Func<TQuelle, TWert> _lesen;
            private readonly Action<TQuelle, TWert> _schreiben;

            public EinzelStufe(string name, Func<TQuelle, TWert> lesen, Action<TQuelle, TWert> schreiben) {
                _name = name;
                _lesen = lesen;
                _schreiben = schreiben;
            }

            /// <summary>
            /// The movable subscription starts unattached and listens only once Haenge gives it a
            /// source.
            /// </summary>
            public IUmhaengbaresAbo NeuesAbo(Action geaendert) { return new StufenAbo(_name, geaendert); }

            /// <summary>
            /// A single stage has nothing beyond its first step, so nothing is left to watch.
            /// </summary>
            public IUmhaengbaresAbo NeuesRestAbo(Action geaendert) { return null; }

            public int Tiefe { get { return 1; } }
            public string PfadText { get { return _name; } }

            public bool TryGet(TQuelle quelle, out TWert wert) {
                if (quelle == null) {
                    wert = default;
                    return false;
                }
                wert = _lesen(quelle);
                return true;
            }

            public bool TrySet(TQuelle quelle, TWert wert) {
                if (quelle == null || _schreiben == null) {
                    return false;
                }
                _schreiben(quelle, wert);
                return true;
            }

            public IDisposable Abonniere(TQuelle quelle, Action geaendert) {
                // Unlike the property stages, a null source still gets a StufenAbo, which then
                // listens to nothing.
                return new StufenAbo(quelle, _name, geaendert);
            }
        }

        // Das Abo einer Funktionsstufe: eine Sammlung meldet jede Aenderung, sonst zaehlt
        // PropertyChanged fuer den Namen der Stufe oder fuer alle Eigenschaften.
        private sealed class StufenAbo : IUmhaengbaresAbo, IDisposable {
            private readonly string _name;
            private readonly Action _geaendert;
            /// <summary>
            /// The handlers are created once, so the -= in Loese removes exactly the delegate that
            /// += added.
            /// </summary>
            private readonly PropertyChangedEventHandler _eigenschaftHandler;
            private readonly NotifyCollectionChangedEventHandler _sammlungHandler;
            private INotifyPropertyChanged _eigenschaften;
            private INotifyCollectionChanged _sammlung;
            private bool _entsorgt;

            public StufenAbo(object quelle, string name, Action geaendert) : this(name, geaendert) {
                Haenge(quelle);
            }

            public StufenAbo(string name, Action geaendert) {
                _name = name;
                _geaendert = geaendert;
                _eigenschaftHandler = EigenschaftGeaendert;
                _sammlungHandler = SammlungGeaendert;
            }

            /// <summary>
            /// Once disposed, the subscription ignores new sources. Otherwise the old source is
            /// detached first, so at most one source is watched at a time.
            /// </summary>
            public void Haenge(object quelle) {
                if (_entsorgt) {
                    return;
                }
                Loese();
                _sammlung = quelle as INotifyCollectionChanged;
                // A collection wins: a source that implements both interfaces is watched only for
                // CollectionChanged, and its PropertyChanged is not heard.
                _eigenschaften = _sammlung == null ? quelle as INotifyPropertyChanged : null;
                if (_eigenschaften != null) {
                    _eigenschaften.PropertyChanged += _eigenschaftHandler;
                }
                if (_sammlung != null) {
                    _sammlung.CollectionChanged += _sammlungHandler;
                }
            }

            public void Dispose() {
                // Handlers are detached before the flag is set. Haenge and Melde both check the
                // flag, so later calls or events after disposal do nothing.
                Loese();
                _entsorgt = true;
            }

            private void Loese() {
                if (_eigenschaften != null) {
                    _eigenschaften.PropertyChanged -= _eigenschaftHandler;
                }
                if (_sammlung != null) {
                    _sammlung.CollectionChanged -= _sammlungHandler;
                }
                _eigenschaften = null;
                _sammlung = null;
            }

            private void EigenschaftGeaendert(object sender, PropertyChangedEventArgs e) {
                // A null or empty PropertyName means all properties may have changed, so it also
                // counts as a change of this stage.
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == _name) {
                    Melde();
                }
            }

            /// <summary>
            /// Every collection change counts, whatever its action or items.
            /// </summary>
            private void SammlungGeaendert(object sender, NotifyCollectionChangedEventArgs e) {
                Melde();
            }

            private void Melde() {
                if (_entsorgt) {
                    return;
                }
                _geaendert();
            }
        }

        // Macht aus dem Abo eines beliebigen Pfads ein umhaengbares Abo.
        private sealed class AboHuelle<TQuelle, TWert> : IUmhaengbaresAbo, IDisposable {
            private readonly IBindingPath<TQuelle, TWert> _pfad;
            private readonly Action _geaendert;
            private object _quelle;
            private IDisposable _abo;

            public AboHuelle(IBindingPath<TQuelle, TWert> pfad, Action geaendert) {
                _pfad = pfad;
                _geaendert = geaendert;
            }

            public void Haenge(object quelle) {
                // Nothing happens when the source is unchanged and either a subscription exists or
                // the source is null. The same non-null source without a subscription is checked
                // again; for example, a second Haenge(x) with an x that isn't TQuelle re-tests the
                // type.
                if (quelle == _quelle && (_abo != null || quelle == null)) {
                    return;
                }
                _abo?.Dispose();
                _abo = null;
                _quelle = quelle;
                // Sources of another type stay unwatched, without an error.
                if (quelle is TQuelle typisiert) {
                    _abo = _pfad.Abonniere(typisiert, _geaendert);
                }
            }

            public void Dispose() {
                _abo?.Dispose();
                _abo = null;
                // Clearing _quelle makes a later Haenge with the same source subscribe afresh.
                _quelle = null;
            }
        }

        // Zwei Stufen hintereinander: die zweite liest auf dem Wert der ersten.
        private sealed class Kette<TQuelle, TMitte, TWert> : IBindingPath<TQuelle, TWert>, IMitTiefe, IPfadText, IUmhaengbarerPfad {
            private readonly IBindingPath<TQuelle, TMitte> _erste;
            private readonly IBindingPath<TMitte, TWert> _zweite;
            private readonly int _tiefe;

            public Kette(IBindingPath<TQuelle, TMitte> erste, IBindingPath<TMitte, TWert> zweite, int tiefe) {
                _erste = erste;
                _zweite = zweite;
                _tiefe = tiefe;
            }

            public IUmhaengbaresAbo NeuesAbo(Action geaendert) {
                // With ganz set to true, the first step's own notifications also move the inner
                // subscription.
                return new UmhaengbaresKettenAbo(_erste, _zweite, geaendert, true);
            }

            public IUmhaengbaresAbo NeuesRestAbo(Action geaendert) {
                return new UmhaengbaresKettenAbo(_erste, _zweite, geaendert, false);
            }

            public int Tiefe { get { return _tiefe; } }
            public string PfadText { get { return TextVon(_erste) + "." + TextVon(_zweite); } }

            public bool TryGet(TQuelle quelle, out TWert wert) {
                // A null middle value ends the read with false, so the second step never gets a
                // null source from here.
                if (_erste.TryGet(quelle, out var mitte) && mitte != null) {
                    return _zweite.TryGet(mitte, out wert);
                }
                wert = default;
                return false;
            }

            public bool TrySet(TQuelle quelle, TWert wert) {
                // Only the second step writes. The first step is just read to find the object to
                // write into, and a failed read or a null middle value returns false.
                return _erste.TryGet(quelle, out var mitte) && mitte != null && _zweite.TrySet(mitte, wert);
            }

            public IDisposable Abonniere(TQuelle quelle, Action geaendert) {
                return new KettenAbo(_erste, _zweite, quelle, geaendert);
            }

            // Ein Kettenabo, das auf eine neue Quelle umgehaengt werden kann. Meldet die erste
            // Stufe, wird das innere Abo auf den neuen Zwischenwert gehaengt.
            private sealed class UmhaengbaresKettenAbo : IUmhaengbaresAbo, IDisposable {
                private readonly IBindingPath<TQuelle, TMitte> _erste;
                private readonly IUmhaengbaresAbo _aussen;
                private readonly IUmhaengbaresAbo _innen;
                private readonly Action _geaendert;
                private object _quelle;

                public UmhaengbaresKettenAbo(IBindingPath<TQuelle, TMitte> erste, IBindingPath<TMitte, TWert> zweite, Action geaendert, bool ganz) {
                    _erste = erste;
                    _geaendert = geaendert;
                    // Changes reported by the first path move the inner subscription before
                    // reporting. Changes from the second path go straight to geaendert.
                    Action umhaengen = Umhaengen;
                    _aussen = ganz ? AboVon(erste, umhaengen) : RestAboVon(erste, umhaengen);
                    _innen = AboVon(zweite, geaendert);
                }

                public void Haenge(object quelle) {
                    // _quelle is set before HaengeInnen, because HaengeInnen reads the middle
                    // value from it.
                    _quelle = quelle;
                    _aussen?.Haenge(quelle);
                    HaengeInnen();
                }

                public void Dispose() {
                    _aussen?.Dispose();
                    _innen.Dispose();
                    _quelle = null;
                }

                private void HaengeInnen() {
                    object mitte = null;
                    // A throwing read counts as no middle value, and the inner subscription is
                    // hung on null. The exception propagates only when Anwendung.Melde returns
                    // false.
                    try {
                        if (_quelle is TQuelle quelle && _erste.TryGet(quelle, out var gelesen)) {
                            mitte = gelesen;
                        }
                    }
                    catch (Exception ausnahme) when (Anwendung.Melde(ausnahme)) {
                    }
                    _innen.Haenge(mitte);
                }

                private void Umhaengen() {
                    // The inner subscription is moved to the new middle value first, so changes on
                    // that value are already heard when the callback runs.
                    HaengeInnen();
                    _geaendert();
                }
            }

            // Ein Kettenabo auf einer festen Quelle.
            private sealed class KettenAbo : IDisposable {
                private readonly IBindingPath<TQuelle, TMitte> _erste;
                private readonly IBindingPath<TMitte, TWert> _zweite;
                private readonly TQuelle _quelle;
                private readonly Action _geaendert;
                private IDisposable _aussen;
                private IDisposable _innen;

                public KettenAbo(IBindingPath<TQuelle, TMitte> erste, IBindingPath<TMitte, TWert> zweite, TQuelle quelle, Action geaendert) {
                    _erste = erste;
                    _zweite = zweite;
                    _quelle = quelle;
                    _geaendert = geaendert;
                    // The outer subscription is made before the inner one. If attaching the inner
                    // one throws, the outer one is disposed and the exception rethrown, so a
                    // failed constructor leaves no handler attached.
                    _aussen = erste.Abonniere(quelle, Umhaengen);
                    try {
                        HaengeInnenAn();
                    }
                    catch {
                        _aussen.Dispose();
                        _aussen = null;
                        throw;
                    }
                }

                public void Dispose() {
                    _aussen?.Dispose();
                    _innen?.Dispose();
                    _aussen = _innen = null;
                }

                private void Umhaengen() {
                    // _aussen is null after Dispose or a failed constructor, and notifications
                    // arriving then are dropped.
                    if (_aussen == null) {
                        return;
                    }
                    try {
                        HaengeInnenAn();
                    }
                    catch (Exception ausnahme) when (Anwendung.Melde(ausnahme)) {
                        // If Melde accepts the exception, the chain goes on without an inner
                        // subscription and the callback still fires.
                        _innen = null;
                    }
                    _geaendert();
                }

                private void HaengeInnenAn() {
                    // The old inner subscription is released and the field cleared before reading,
                    // so a throwing TryGet leaves null rather than a disposed subscription.
                    _innen?.Dispose();
                    _innen = null;
                    // A failed read or a null middle value leaves the chain without an inner
                    // subscription until the first step reports again.
                    _innen = _erste.TryGet(_quelle, out var mitte) && mitte != null ? _zweite.Abonniere(mitte, _geaendert) : null;
                }
            }
        }

        /// <summary>
        /// Within BindingPath, the three stage kinds and Kette implement it, and Dann adds up their
        /// counts.
        /// </summary>
        private interface IMitTiefe {
            int Tiefe { get; }
        }
    }
}
