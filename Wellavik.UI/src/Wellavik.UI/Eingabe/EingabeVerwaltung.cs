/*
 * Routes the input of one element tree: pointer, wheel, key, text, composition, back and external
 * drop events go in through Verarbeite and leave as preview-then-main routed events on the chosen
 * target. Up to 16 pointers live in fixed slots. Each slot holds the hovered element, the
 * capturing element and the last event, and the slot index doubles as a bit in each element's
 * ZeigerUeberMaske, so enter and exit fire once per pointer. Focus, Tab and arrow navigation, the
 * cursor, tick participants and drag operations share this state. Most public members first call
 * Wurzel.PruefeZugriff. Handler exceptions are gathered in a Fehler value so every step still
 * runs, and the first one is rethrown at the end. Event-argument objects are pooled and reused,
 * and a fresh one is made when a reused instance is still mid-raise (its Source is set).
 */
using System;
using System.Collections.Generic;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Reaktiv;

namespace Wellavik.UI.Eingabe
{
    /// <summary>
    /// Verwaltet Zeiger, Fokus, Tastatur und Mauszeiger genau eines Renderbaums.
    /// </summary>
    public sealed class EingabeVerwaltung
    {
        /// <summary>
        /// Keep this at 16 or below: Bit(i) turns a slot index into a bit of a ushort, and 1
        /// &lt;&lt; 16 cast to ushort is 0, so a 17th slot would have no hover bit.
        /// </summary>
        public const int MaxZeiger = 16;
        /// <summary>
        /// Default for TabDeckel, the cap on how many visuals one focus scan pops from the stack.
        /// </summary>
        public const int MaxTabElemente = 100_000;

        /// <summary>Begrenzt die Zahl der beim Sammeln von Tabstopps geprueften Elemente.</summary>
        internal int TabDeckel { get; set; } = MaxTabElemente;

        /// <summary>
        /// Slots are found by linear search on Id among occupied entries. A default entry means the
        /// slot is free.
        /// </summary>
        private readonly Zeiger[] _zeiger = new Zeiger[MaxZeiger];
        /// <summary>
        /// Used as a stack together with _argsBelegt, so a handler that triggers another pointer
        /// raise during dispatch gets its own instance instead of overwriting the one in flight.
        /// </summary>
        private readonly List<PointerEventArgs> _argsVorrat = new();
        /// <summary>
        /// Pool of ancestor lists for hover changes, handed out and returned in stack order through
        /// HoleKette and GibKette, with _kettenBelegt as the depth.
        /// </summary>
        private readonly List<List<UIElement>> _kettenVorrat = new();
        /// <summary>
        /// Reused wheel arguments. LoeseRadAus creates a fresh instance while this one still has a
        /// Source, i.e. during a nested wheel raise.
        /// </summary>
        private PointerWheelEventArgs _radArgs;
        private readonly List<ITaktTeilnehmer> _teilnehmer = new();
        /// <summary>
        /// Bumped on every focus change. WechsleFokus compares it after raising LostFocus to see
        /// whether a handler already moved focus elsewhere.
        /// </summary>
        private int _fokusWechsel;
        private Wellavik.UI.Ereignisse.RoutedEventArgs _verlorenArgs;
        private Wellavik.UI.Ereignisse.RoutedEventArgs _erhaltenArgs;
        private KeyEventArgs _tastenArgs;
        private TextInputEventArgs _textArgs;
        private TextCompositionEventArgs _kompositionArgs;
        /// <summary>
        /// Shared buffer for SammleTabStopps and SammleFokussierbare. Callers clear it in finally
        /// before anything that could re-enter navigation.
        /// </summary>
        private readonly List<TabStopp> _tabStopps = new();
        /// <summary>
        /// Explicit depth-first stack, so deep trees need no recursion.
        /// </summary>
        private readonly List<Visual> _stapel = new();
        private int _argsBelegt;
        private int _kettenBelegt;
        private IDateiauswahl _dateiauswahl;
        private IPipette _pipette;
        private IHostSystemansichten _hostSystemansichten;
        /// <summary>
        /// Created on the first MeldeSystemansicht and set back to null by TrenneSystemansichten.
        /// </summary>
        private List<Wellavik.UI.Controls.NativeControlHost> _systemansichten;
        private IDruckdienst _druckdienst;
        private IZwischenablage _zwischenablage;
        /// <summary>
        /// Holds the kind of the pointer being hit-tested while VerarbeiteZeiger calls
        /// TrefferSicher, and is reset to Maus in finally afterward. ThreadStatic gives each thread
        /// its own copy.
        /// </summary>
        [ThreadStatic]
        internal static ZeigerArt TrefferArt;
        /// <summary>
        /// The drag this manager started. While it is set, non-wheel events of its pointer id
        /// bypass normal pointer handling.
        /// </summary>
        private ZiehVorgang _zug;
        /// <summary>
        /// A drag coming from outside the window, created on the first drop event and used by
        /// VerarbeiteAblage.
        /// </summary>
        private ZiehVorgang _aussen;
        private IHostZiehen _ziehenHinaus;

        /// <summary>
        /// Recomputed by AktualisiereCursor, which raises CursorGeaendert only when the reference
        /// changes.
        /// </summary>
        public Cursor Cursor { get; private set; } = Cursors.Arrow;

        /// <summary>
        /// Binds exactly one manager to a root. The root must be on the owning thread, parentless
        /// and not yet bound, otherwise an exception leaves both unchanged.
        /// </summary>
        public EingabeVerwaltung(UIElement wurzel)
        {
            ArgumentNullException.ThrowIfNull(wurzel);
            wurzel.PruefeZugriff();
            // Von finds a manager by walking to the topmost visual, so only a parentless root can
            // be reached that way.
            if (wurzel.VisualParent != null)
                throw new ArgumentException("Die Wurzel darf keinen Elternteil haben.", nameof(wurzel));
            if (wurzel.EingabeVerwaltung != null)
                throw new InvalidOperationException("Die Wurzel hat schon eine Eingabeverwaltung.");
            Wurzel = wurzel;
            // Back-link read by Von.
            wurzel.EingabeVerwaltung = this;
        }

        public UIElement Wurzel { get; }
        /// <summary>
        /// Set only by WechsleFokus. Null means no element has focus.
        /// </summary>
        public UIElement Fokus { get; private set; }
        /// <summary>
        /// True after Tab or arrow navigation, false after a pointer press, so handlers can tell
        /// how focus arrived.
        /// </summary>
        public bool FokusDurchTastatur { get; private set; }

        /// <summary>
        /// This and the other service properties check thread access only on set; reading needs no
        /// access check.
        /// </summary>
        public IDateiauswahl Dateiauswahl
        {
            get => _dateiauswahl;
            set { Wurzel.PruefeZugriff(); _dateiauswahl = value; }
        }

        public IPipette Pipette
        {
            get => _pipette;
            set { Wurzel.PruefeZugriff(); _pipette = value; }
        }

        public IHostSystemansichten Systemansichten
        {
            get => _hostSystemansichten;
            set { Wurzel.PruefeZugriff(); _hostSystemansichten = value; }
        }

        /// <summary>Meldet ein Element an, das beim naechsten Bild neu positioniert werden muss.</summary>
        internal void MeldeSystemansicht(Wellavik.UI.Controls.NativeControlHost element)
        {
            // Contains keeps each element listed once, so it is followed once per frame however
            // often it reports.
            _systemansichten ??= new List<Wellavik.UI.Controls.NativeControlHost>();
            if (!_systemansichten.Contains(element)) _systemansichten.Add(element);
        }

        /// <summary>Fuehrt alle gemeldeten Systemansichten dem gerade nach oben kommenden Bild nach.</summary>
        public void FuehreSystemansichtenNach()
        {
            var liste = _systemansichten;
            if (liste is null || liste.Count <= 0)
                return;
            // Walks backward so RemoveAt(i) only shifts entries already visited. For [A, B, C]
            // where B returns false, B is dropped and A is still reached at index 0.
            for (int i = liste.Count - 1; i >= 0; i--)
            {
                if (!liste[i].Nachfuehren(this))
                    liste.RemoveAt(i);
            }
        }

        /// <summary>Trennt alle gemeldeten Systemansichten des Fensters.</summary>
        public void TrenneSystemansichten()
        {
            var liste = _systemansichten;
            if (liste is null)
                return;
            // The field is cleared before the loop. A MeldeSystemansicht call from inside Trenne
            // then starts a new list instead of changing the one being enumerated, which foreach
            // would reject.
            _systemansichten = null;
            foreach (var element in liste)
                element.Trenne();
        }

        public IDruckdienst Druckdienst
        {
            get => _druckdienst;
            set { Wurzel.PruefeZugriff(); _druckdienst = value; }
        }

        public IZwischenablage Zwischenablage
        {
            get => _zwischenablage;
            set { Wurzel.PruefeZugriff(); _zwischenablage = value; }
        }

        /// <summary>
        /// default(TexteingabeZustand) means no text input is active. Every focus change resets it
        /// to that.
        /// </summary>
        public TexteingabeZustand Texteingabe { get; private set; }
        public event Action<TexteingabeZustand> TexteingabeGeaendert;

        /// <summary>
        /// True while at least one participant is registered. Takt returns it so the host knows
        /// whether another frame is needed.
        /// </summary>
        public bool BrauchtTakt => _teilnehmer.Count > 0;

        /// <summary>Wird aufgerufen, wenn ein neuer Taktteilnehmer angemeldet wird.</summary>
        public event Action TaktAngefordert;

        /// <summary>
        /// Treibt alle aktiven Animationen, ruft jeden Teilnehmer höchstens einmal auf und
        /// entfernt Teilnehmer, die ihre Arbeit beendet haben.
        /// </summary>
        /// <returns>True, wenn weiterhin ein Bild fällig ist.</returns>
        public bool Takt(long zeit)
        {
            // Walks participants from the end, calling each with the same time value and dropping
            // those that return false or throw.
            Wurzel.PruefeZugriff();
            SignalArgs.Betrete();
            try
            {
                var fehler = new Fehler();
                for (int i = _teilnehmer.Count - 1; i >= 0; i--)
                {
                    // A participant may remove others through EntferneTaktTeilnehmer during its
                    // call, so the index can point past the shrunken list and must be skipped.
                    if (i >= _teilnehmer.Count)
                        continue;
                    var teilnehmer = _teilnehmer[i];
                    bool weiter = false;
                    // A throwing participant keeps weiter false and is removed like a finished
                    // one. The other participants still run.
                    try { weiter = teilnehmer.Takt(zeit); }
                    catch (Exception e)
                    {
                        // Exceptions for which SignalArgs.MeldeEinmal returns false are kept, and
                        // only the first is rethrown after the loop.
                        if (!SignalArgs.MeldeEinmal(e))
                            fehler.Merke(e);
                    }
                    if (!weiter)
                    {
                        // Removed by searching rather than by index i, because the call may have
                        // reordered the list. If the participant already removed itself, nothing
                        // happens.
                        int neu = _teilnehmer.LastIndexOf(teilnehmer);
                        if (neu >= 0) _teilnehmer.RemoveAt(neu);
                    }
                }
                fehler.Wirf();
                // Counts whatever is registered after the loop, including participants added
                // during it.
                return BrauchtTakt;
            }
            finally
            {
                SignalArgs.Verlasse();
            }
        }

        public void MeldeAnimation(ITaktTeilnehmer teilnehmer)
        {
            ArgumentNullException.ThrowIfNull(teilnehmer);
            Wurzel.PruefeZugriff();
            // A participant registered twice still runs once per tick, and TaktAngefordert fires
            // only for a new registration.
            if (_teilnehmer.Contains(teilnehmer))
                return;
            _teilnehmer.Add(teilnehmer);
            TaktAngefordert?.Invoke();
        }

        public bool EntferneTaktTeilnehmer(ITaktTeilnehmer teilnehmer)
        {
            ArgumentNullException.ThrowIfNull(teilnehmer);
            Wurzel.PruefeZugriff();
            // Returns false when the participant was not registered.
            int index = _teilnehmer.LastIndexOf(teilnehmer);
            if (index < 0)
                return false;
            _teilnehmer.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Only the focused element may publish a text input state; calls from any other element
        /// are ignored.
        /// </summary>
        public void MeldeTexteingabe(UIElement quelle, bool imeErlaubt, Rect caretLokal,
            Tastaturart tastatur = Tastaturart.Text, Eingabeaktion aktion = Eingabeaktion.Standard,
            bool mehrzeilig = false, bool kennwort = false)
        {
            ArgumentNullException.ThrowIfNull(quelle);
            Wurzel.PruefeZugriff();
            if (!ReferenceEquals(quelle, Fokus)) return;
            // Composes each visual's LokalZuEltern from the source upward, at most 1024 levels,
            // into one matrix that maps caret coordinates into root coordinates.
            Matrix umrechnung = Matrix.Identity;
            int tiefe = 0;
            for (Visual sicht = quelle; sicht != null && tiefe < 1024; sicht = sicht.VisualParent, tiefe++)
                umrechnung *= sicht.LokalZuEltern;
            // Both caret corners are transformed separately because a rotation or mirror can swap
            // them. Min and Abs then rebuild a positive rectangle, e.g. oben (50,20) and unten
            // (40,35) give Rect(40, 20, 10, 15).
            Point oben = umrechnung.Transform(new Point(caretLokal.X, caretLokal.Y));
            Point unten = umrechnung.Transform(new Point(caretLokal.Right, caretLokal.Bottom));
            // Any non-finite corner, e.g. from a singular transform, yields the empty default
            // rectangle instead of NaN bounds.
            Rect bildschirm = !double.IsFinite(oben.X) || !double.IsFinite(oben.Y)
                || !double.IsFinite(unten.X) || !double.IsFinite(unten.Y)
                ? default
                : new Rect(Math.Min(oben.X, unten.X), Math.Min(oben.Y, unten.Y),
                    Math.Abs(unten.X - oben.X), Math.Abs(unten.Y - oben.Y));
            // The uint cast sends negative enum values out of range too: (Tastaturart)(-1) becomes
            // 4294967295, which exceeds Telefon and falls back to Text. The same applies to aktion
            // with Weiter as the upper bound.
            if ((uint)tastatur > (uint)Tastaturart.Telefon) tastatur = Tastaturart.Text;
            if ((uint)aktion > (uint)Eingabeaktion.Weiter) aktion = Eingabeaktion.Standard;
            SetzeTexteingabe(new TexteingabeZustand(true, imeErlaubt, bildschirm, tastatur, aktion, mehrzeilig, kennwort));
        }

        public void BeendeTexteingabe(UIElement quelle)
        {
            ArgumentNullException.ThrowIfNull(quelle);
            Wurzel.PruefeZugriff();
            // Only the focused element may end text input, so a stale call from a previously
            // focused element leaves the new owner's state alone.
            if (ReferenceEquals(quelle, Fokus))
                SetzeTexteingabe(default);
        }

        private void SetzeTexteingabe(TexteingabeZustand zustand)
        {
            // Equal states raise no event, so repeated reports with the same caret do not notify
            // the host.
            if (zustand == Texteingabe) return;
            Texteingabe = zustand;
            SignalArgs.Betrete();
            // Handler exceptions for which SignalArgs.MeldeEinmal returns true are swallowed; any
            // other exception propagates after Verlasse.
            try { TexteingabeGeaendert?.Invoke(zustand); }
            catch (Exception fehler) when (SignalArgs.MeldeEinmal(fehler)) { }
            finally { SignalArgs.Verlasse(); }
        }

        /// <summary>Liefert die Eingabeverwaltung des Fensters, in dem das Element steht.</summary>
        public static EingabeVerwaltung Von(Visual element)
        {
            // Walks up to the topmost visual, at most 1024 steps. Returns null when that visual is
            // not a UIElement or has no manager.
            ArgumentNullException.ThrowIfNull(element);
            Visual wurzel = element;
            for (int tiefe = 0; wurzel.VisualParent is { } eltern && tiefe < 1024; tiefe++)
                wurzel = eltern;
            return (wurzel as UIElement)?.EingabeVerwaltung;
        }

        /// <summary>
        /// Both lookups return null for a pointer id without an occupied slot.
        /// </summary>
        public UIElement ZeigerUeber(uint zeigerId)
            => Finde(zeigerId) is { } i ? _zeiger[i].Ueber : null;
        public UIElement Fang(uint zeigerId)
            => Finde(zeigerId) is { } i ? _zeiger[i].Fang : null;

        /// <summary>
        /// Trifft, filtert und verteilt ein Zeige-, Rad- oder Tastaturereignis in der Baum-Reihenfolge.
        /// </summary>
        public bool Verarbeite(in EingabeEreignis e)
        {
            Wurzel.PruefeZugriff();
            // Events that are neither pointer events nor one of the listed kinds return false
            // without entering the signal scope or touching any state.
            if (!e.IstZeiger && e.Art is not
                (EingabeArt.ZeigerRad or EingabeArt.TasteGedrueckt or EingabeArt.TasteLosgelassen
                    or EingabeArt.Zurueck
                    or EingabeArt.Text or EingabeArt.KompositionBeginn or EingabeArt.KompositionAenderung or EingabeArt.KompositionEnde
                    or EingabeArt.AblageDarueber or EingabeArt.AblageVerlassen or EingabeArt.AblageAbgelegt))
                return false;
            SignalArgs.Betrete();
            try
            {
                // The default branch takes every pointer event, and ZeigerRad as well.
                return e.Art switch
                {
                    EingabeArt.TasteGedrueckt or EingabeArt.TasteLosgelassen => VerarbeiteTaste(in e),
                    EingabeArt.Text => VerarbeiteText(in e),
                    EingabeArt.KompositionBeginn or EingabeArt.KompositionAenderung or EingabeArt.KompositionEnde => VerarbeiteKomposition(in e),
                    EingabeArt.Zurueck => VerarbeiteZurueck(),
                    EingabeArt.AblageDarueber or EingabeArt.AblageVerlassen or EingabeArt.AblageAbgelegt => VerarbeiteAblage(in e),
                    _ => VerarbeiteZeiger(in e),
                };
            }
            finally { SignalArgs.Verlasse(); }
        }

        /// <summary>Setzt den Fokus nur, wenn das Ziel fokussierbar, verbunden und sichtbar ist.</summary>
        public bool Fokussiere(UIElement element)
        {
            Wurzel.PruefeZugriff();
            // Null passes the check and clears focus, because FokusZiel(null) yields null.
            if (element != null && !KannFokus(element))
                return false;
            // This extra increment lets a nested change abort the outer one. Say a LostFocus
            // handler calls Fokussiere(null): Fokus is already null there, so the inner
            // WechsleFokus returns at its first check without counting. Only this bump makes the
            // outer change see a new counter and leave focus empty.
            _fokusWechsel++;
            SignalArgs.Betrete();
            try
            {
                var fehler = new Fehler();
                // Succeeds only if focus ends on exactly the requested element, not on an ancestor
                // FokusZiel fell back to.
                bool erfolg = WechsleFokus(element, ref fehler);
                fehler.Wirf();
                return erfolg;
            }
            finally { SignalArgs.Verlasse(); }
        }

        /// <summary>Wandert nach TabulatorIndex, dann in Baum-Reihenfolge durch alle Tabstopps.</summary>
        public bool BewegeFokus(bool rueckwaerts, bool umlauf = true)
        {
            Wurzel.PruefeZugriff();
            // Set before the search, so it stays true even when no stop is found.
            FokusDurchTastatur = true;
            UIElement ziel;
            try
            {
                SammleTabStopps();
                int anzahl = _tabStopps.Count;
                if (anzahl == 0)
                    return false;
                int aktuell = -1;
                // Finds the position of the current focus. When focus is not a tab stop, aktuell
                // stays -1.
                for (int i = 0; i < anzahl; i++)
                {
                    if (ReferenceEquals(_tabStopps[i].Element, Fokus))
                        aktuell = i;
                }
                // Without wrap-around, the first stop going backward or the last going forward
                // ends navigation with false.
                if (!umlauf && aktuell >= 0 && (rueckwaerts ? aktuell == 0 : aktuell == anzahl - 1))
                    return false;
                // Adding anzahl - 1 instead of subtracting 1 keeps the modulo non-negative. With 5
                // stops, backward from 0 gives (0 + 4) % 5 = 4 and forward from 4 gives 0. Without
                // a current stop, forward picks the first and backward the last.
                int naechster = aktuell < 0
                    ? rueckwaerts ? anzahl - 1 : 0
                    : (aktuell + (rueckwaerts ? anzahl - 1 : 1)) % anzahl;
                ziel = _tabStopps[naechster].Element;
            }
            finally
            {
                // Cleared before Fokussiere runs handlers that could start another navigation,
                // which needs the shared buffer.
                _tabStopps.Clear();
            }
            // Fokussiere checks KannFokus again, so a stop that became unfocusable returns false.
            return Fokussiere(ziel);
        }

        /// <summary>Bewegt den Fokus innerhalb des naechsten Vorfahren mit Richtungsnavigation.</summary>
        public bool BewegeFokusRichtung(bool vor)
        {
            Wurzel.PruefeZugriff();
            UIElement fokus = Fokus;
            if (fokus is null)
                return false;
            UIElement bereich = null;
            KeyboardNavigationMode modus = KeyboardNavigationMode.None;
            int tiefe = 0;
            // The nearest ancestor whose DirectionalNavigation is not None sets both the search
            // area and the edge behaviour.
            for (Visual sicht = fokus.VisualParent; sicht != null && tiefe < 1024; sicht = sicht.VisualParent, tiefe++)
            {
                if (sicht is not UIElement element)
                    continue;
                modus = element.GetValue(KeyboardNavigation.DirectionalNavigationProperty);
                if (modus != KeyboardNavigationMode.None)
                {
                    bereich = element;
                    break;
                }
            }
            if (bereich is null)
                return false;

            FokusDurchTastatur = true;
            UIElement ziel = null;
            bool amRand = false;
            try
            {
                // Collects focusable elements of that area in tree order, ignoring TabIndex and
                // IsTabStop. The area element itself is not included.
                SammleFokussierbare(bereich);
                int aktuell = -1;
                for (int i = 0; i < _tabStopps.Count; i++)
                {
                    if (ReferenceEquals(_tabStopps[i].Element, fokus))
                        aktuell = i;
                }
                int anzahl = _tabStopps.Count;
                int schritt = aktuell + (vor ? 1 : -1);
                // A focus that is not among the collected elements, e.g. inside a disabled branch,
                // makes arrow keys do nothing.
                if (aktuell < 0 || anzahl == 0)
                    return false;
                // Past either end, only Cycle wraps: with 3 elements, step 3 becomes 0 and step -1
                // becomes 2. Any other mode marks the edge.
                if (schritt < 0 || schritt >= anzahl)
                {
                    if (modus == KeyboardNavigationMode.Cycle)
                        schritt = (schritt + anzahl) % anzahl;
                    else
                        amRand = true;
                }
                if (!amRand)
                    ziel = _tabStopps[schritt].Element;
            }
            finally
            {
                _tabStopps.Clear();
            }
            if (amRand)
            {
                // At an edge, Continue passes on to Tab order in the same direction (rueckwaerts =
                // !vor). Every other mode stops there.
                return modus == KeyboardNavigationMode.Continue
                    && BewegeFokus(!vor, true);
            }
            if (ziel is null || ReferenceEquals(ziel, fokus))
                return false;
            // The flag is restored when focus did not move.
            bool durchTastatur = FokusDurchTastatur;
            FokusDurchTastatur = true;
            if (Fokussiere(ziel))
                return true;
            FokusDurchTastatur = durchTastatur;
            return false;
        }

        /// <summary>
        /// Pre-order depth-first scan from the area. Children are pushed in reverse so child 0 pops
        /// first and the list follows tree order.
        /// </summary>
        private void SammleFokussierbare(UIElement bereich)
        {
            _tabStopps.Clear();
            _stapel.Clear();
            _stapel.Add(bereich);
            // Counts pops, not results. After TabDeckel visuals the scan stops and the rest of the
            // tree is left out.
            for (int geprueft = 0; _stapel.Count > 0 && geprueft < TabDeckel; geprueft++)
            {
                Visual sicht = _stapel[_stapel.Count - 1];
                _stapel.RemoveAt(_stapel.Count - 1);
                // Skipping with continue also skips pushing the children, so a hidden visual or
                // disabled element hides its whole subtree. Plain Visuals pass through to their
                // children.
                if (sicht.Visibility != Visibility.Visible)
                    continue;
                if (sicht is UIElement element)
                {
                    if (!element.IsEnabled)
                        continue;
                    if (element.Focusable && !ReferenceEquals(element, bereich))
                        _tabStopps.Add(new TabStopp(element, 0, _tabStopps.Count));
                }
                for (int i = sicht.VisualChildrenCount - 1; i >= 0; i--)
                {
                    if (sicht.TryGetVisualChild(i, out Visual kind))
                        _stapel.Add(kind);
                }
            }
            _stapel.Clear();
        }

        /// <summary>
        /// Moves focus away only while element still holds it, to the nearest focusable visual at
        /// or above ab.
        /// </summary>
        internal void GibFokusAb(UIElement element, Visual ab)
        {
            if (!ReferenceEquals(Fokus, element))
                return;
            SignalArgs.Betrete();
            try
            {
                var fehler = new Fehler();
                GibFokusAb(element, ab, ref fehler);
                fehler.Wirf();
            }
            finally { SignalArgs.Verlasse(); }
        }

        private void GibFokusAb(UIElement element, Visual ab, ref Fehler fehler)
        {
            if (!ReferenceEquals(Fokus, element))
                return;
            WechsleFokus(FokusZiel(ab), ref fehler);
        }

        /// <summary>
        /// Order: clear Fokus, unset IsFocused and raise LostFocus on the old element. Then resolve
        /// the target, set Fokus, reset text input, and set IsFocused, remember the element and
        /// raise GotFocus on the new one. Each step has its own try, so one failing handler does
        /// not skip the rest.
        /// </summary>
        private bool WechsleFokus(UIElement wunsch, ref Fehler fehler)
        {
            UIElement alt = Fokus;
            if (ReferenceEquals(alt, wunsch))
                return true;
            int wechsel = ++_fokusWechsel;
            // Cleared before LostFocus so its handlers already see no focused element.
            Fokus = null;
            if (alt != null)
            {
                try { alt.IsFocused = false; }
                catch (Exception e) { fehler.Merke(e); }
                try { LoeseFokusEreignis(alt, UIElement.LostFocusEvent, ref _verlorenArgs); }
                catch (Exception e) { fehler.Merke(e); }
                // A handler changed focus itself. Its outcome stands, and the result reports
                // whether it matches the request.
                if (wechsel != _fokusWechsel)
                    return ReferenceEquals(Fokus, wunsch);
            }
            // Resolved after LostFocus, so a target made unfocusable by a handler falls back to
            // its nearest focusable ancestor. The return value is then false.
            UIElement neu = FokusZiel(wunsch);
            Fokus = neu;
            Automation.AutomationBeobachtung.Geaendert(Wurzel);
            // Every focus change ends text input. The new element must call MeldeTexteingabe
            // again, which only works now that it is Fokus.
            try { SetzeTexteingabe(default); }
            catch (Exception e) { fehler.Merke(e); }
            if (neu != null)
            {
                try { neu.IsFocused = true; }
                catch (Exception e) { fehler.Merke(e); }
                try { FocusManager.Merke(neu); }
                catch (Exception e) { fehler.Merke(e); }
                try { LoeseFokusEreignis(neu, UIElement.GotFocusEvent, ref _erhaltenArgs); }
                catch (Exception e) { fehler.Merke(e); }
            }
            return ReferenceEquals(Fokus, wunsch);
        }

        private static void LoeseFokusEreignis(UIElement element, Ereignisse.RoutedEvent ereignis,
            ref Ereignisse.RoutedEventArgs vorrat)
        {
            // The cached arguments are replaced by a fresh instance while they still carry a
            // Source from an outer raise of the same kind. The fresh instance is not stored.
            var args = vorrat ??= new Ereignisse.RoutedEventArgs(ereignis);
            if (args.Source != null) args = new Ereignisse.RoutedEventArgs(ereignis);
            try
            {
                args.Source = null;
                args.Handled = false;
                element.RaiseEvent(args);
            }
            finally { args.Source = null; }
        }

        /// <summary>
        /// Includes ab itself and walks at most 1024 levels. Null when nothing on the path can take
        /// focus.
        /// </summary>
        private UIElement FokusZiel(Visual ab)
        {
            int tiefe = 0;
            for (Visual sicht = ab; sicht != null && tiefe < 1024; sicht = sicht.VisualParent, tiefe++)
            {
                if (sicht is UIElement element && KannFokus(element))
                    return element;
            }
            return null;
        }

        private bool VerarbeiteTaste(in EingabeEreignis e)
        {
            ZiehVorgang zug = _zug;
            // Escape during the manager's own drag cancels it and consumes the key before any key
            // event is raised.
            if (zug != null && e.Art == EingabeArt.TasteGedrueckt && e.Key == Key.Escape)
            {
                zug.Abbrechen();
                return true;
            }
            // Without focus, keys go to the window content if the root is a Fensterwurzel,
            // otherwise to the root.
            UIElement ziel = Fokus ?? (Wurzel as Fensterwurzel)?.Inhalt ?? Wurzel;
            bool runter = e.Art == EingabeArt.TasteGedrueckt;
            var args = _tastenArgs ??= new KeyEventArgs(UIElement.PreviewKeyDownEvent);
            if (args.Source != null) args = new KeyEventArgs(UIElement.PreviewKeyDownEvent);
            bool gehoert;
            try
            {
                args.Source = null;
                args.Key = e.Key;
                args.Modifikatoren = e.Modifikatoren;
                args.Wiederholung = e.Wiederholung;
                args.Zeit = e.Zeit;
                args.Handled = false;
                // Preview and main share one argument object, and Handled is not reset in between,
                // so handling the preview also counts for the main event and for the result.
                args.RoutedEvent = runter ? UIElement.PreviewKeyDownEvent : UIElement.PreviewKeyUpEvent;
                ziel.RaiseEvent(args);
                args.RoutedEvent = runter ? UIElement.KeyDownEvent : UIElement.KeyUpEvent;
                args.Source = null;
                ziel.RaiseEvent(args);
                gehoert = args.Handled;
            }
            finally { args.Source = null; }
            args.Source = null;
            // An unhandled Tab press without Alt or Ctrl navigates in Tab order, backward when
            // Shift is held.
            if (!gehoert && runter && e.Key == Key.Tab
                && (e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Control)) == 0)
            {
                gehoert = BewegeFokus((e.Modifikatoren & ModifierKeys.Shift) != 0);
            }
            // Arrow navigation needs an unhandled press with no modifier at all.
            if (!gehoert && runter && e.Modifikatoren == ModifierKeys.None
                && e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
            {
                // For a FrameworkElement the key is first passed through
                // Schreibrichtung.Waagrecht. The resulting Right or Down moves forward, Left or Up
                // backward.
                bool vor = (ziel is FrameworkElement fe ? Schreibrichtung.Waagrecht(fe, e.Key) : e.Key) is Key.Right or Key.Down;
                gehoert = BewegeFokusRichtung(vor);
            }
            return gehoert;
        }

        private bool VerarbeiteZurueck()
        {
            UIElement ziel = Fokus ?? (Wurzel as Fensterwurzel)?.Inhalt ?? Wurzel;
            // Uses a fresh argument object on every call, with no pooling.
            var args = new Ereignisse.RoutedEventArgs(UIElement.PreviewZurueckEvent);
            ziel.RaiseEvent(args);
            args.RoutedEvent = UIElement.ZurueckEvent;
            args.Source = null;
            ziel.RaiseEvent(args);
            return args.Handled;
        }

        private bool VerarbeiteText(in EingabeEreignis e)
        {
            // Unlike key events, text has no window-content fallback: without focus it goes to the
            // root.
            UIElement ziel = Fokus ?? Wurzel;
            var args = _textArgs ??= new TextInputEventArgs(UIElement.PreviewTextInputEvent);
            if (args.Source != null) args = new TextInputEventArgs(UIElement.PreviewTextInputEvent);
            try
            {
                args.Source = null;
                args.Zeichen = e.Zeichen;
                args.Modifikatoren = e.Modifikatoren;
                args.Zeit = e.Zeit;
                args.Handled = false;
                args.RoutedEvent = UIElement.PreviewTextInputEvent;
                ziel.RaiseEvent(args);
                args.RoutedEvent = UIElement.TextInputEvent;
                args.Source = null;
                ziel.RaiseEvent(args);
                return args.Handled;
            }
            finally { args.Source = null; }
        }

        private bool VerarbeiteKomposition(in EingabeEreignis e)
        {
            UIElement ziel = Fokus ?? Wurzel;
            var args = _kompositionArgs ??= new TextCompositionEventArgs(UIElement.PreviewTextCompositionEvent);
            if (args.Source != null) args = new TextCompositionEventArgs(UIElement.PreviewTextCompositionEvent);
            bool gehoert;
            try
            {
                args.Source = null;
                // Maps the three composition event kinds onto KompositionsArt. Anything else
                // reaching here is treated as Ende.
                args.Art = e.Art switch { EingabeArt.KompositionBeginn => KompositionsArt.Beginn, EingabeArt.KompositionAenderung => KompositionsArt.Aenderung, _ => KompositionsArt.Ende };
                args.Text = e.KompositionsText;
                args.Cursor = e.KompositionsCursor;
                args.Zeit = e.Zeit;
                args.Handled = false;
                args.RoutedEvent = UIElement.PreviewTextCompositionEvent;
                ziel.RaiseEvent(args);
                args.RoutedEvent = UIElement.TextCompositionEvent;
                args.Source = null;
                ziel.RaiseEvent(args);
                gehoert = args.Handled;
            }
            finally
            {
                args.Source = null;
                // Clears the text so the cached arguments do not keep the last composition string.
                args.Text = "";
            }
            // Only an unhandled composition end is replayed as text input.
            if (gehoert || e.Art != EingabeArt.KompositionEnde)
                return gehoert;
            // Replays one Rune at a time, keeping surrogate pairs together. "ab" becomes two
            // VerarbeiteText calls, and the result is true if any was handled.
            foreach (var zeichen in e.KompositionsText.EnumerateRunes())
            {
                var textEingabe = EingabeEreignis.Text(zeichen, ModifierKeys.None, e.Zeit);
                gehoert |= VerarbeiteText(in textEingabe);
            }
            return gehoert;
        }

        /// <summary>
        /// Focusable, enabled, and visible along the whole path up to this root.
        /// </summary>
        private bool KannFokus(UIElement element)
            => element.Focusable && element.IsEnabled && IstSichtbarImBaum(element);

        /// <summary>
        /// Same pre-order scan as SammleFokussierbare but from the root, keeping only Focusable
        /// elements with IsTabStop.
        /// </summary>
        private void SammleTabStopps()
        {
            _tabStopps.Clear();
            _stapel.Clear();
            _stapel.Add(Wurzel);
            for (int geprueft = 0; _stapel.Count > 0 && geprueft < TabDeckel; geprueft++)
            {
                Visual sicht = _stapel[_stapel.Count - 1];
                _stapel.RemoveAt(_stapel.Count - 1);
                if (sicht.Visibility != Visibility.Visible)
                    continue;
                if (sicht is UIElement element)
                {
                    if (!element.IsEnabled)
                        continue;
                    if (element.Focusable && element.IsTabStop)
                        _tabStopps.Add(new TabStopp(element, element.TabIndex, _tabStopps.Count));
                }
                for (int i = sicht.VisualChildrenCount - 1; i >= 0; i--)
                {
                    if (sicht.TryGetVisualChild(i, out Visual kind))
                        _stapel.Add(kind);
                }
            }
            _stapel.Clear();
            // List.Sort is not stable, so discovery order breaks ties. Elements A(0), B(2), C(0)
            // in tree order sort to A, C, B.
            _tabStopps.Sort((a, b) => a.TabIndex == b.TabIndex
                ? a.Reihenfolge.CompareTo(b.Reihenfolge) : a.TabIndex.CompareTo(b.TabIndex));
        }

        private void FokussiereVorfahr(UIElement ziel, ref Fehler fehler)
        {
            // A press focuses the nearest focusable element at or above the target. If none
            // exists, focus stays where it was.
            UIElement element = FokusZiel(ziel);
            if (element != null)
                WechsleFokus(element, ref fehler);
        }

        private bool VerarbeiteZeiger(in EingabeEreignis e)
        {
            ZiehVorgang zug = _zug;
            // Every non-wheel event of the dragging pointer goes to the drag. The wheel still
            // scrolls normally.
            if (zug != null && zug.ZeigerId == e.ZeigerId && e.Art != EingabeArt.ZeigerRad)
                return VerarbeiteZiehen(zug, in e);

            var fehler = new Fehler();
            int? vorhanden = Finde(e.ZeigerId);
            // A press for an id that is already tracked may mean an earlier release or cancel was
            // missed. The stale slot is then cleared, with capture-lost and exit events, and a new
            // one is taken.
            if (e.Art == EingabeArt.ZeigerGedrueckt && vorhanden is { } alte && IstVerwaist(alte, in e))
            {
                Raeume(alte, ref fehler);
                vorhanden = null;
            }
            if (vorhanden is not { } zeigerIndex)
            {
                // Fails when all 16 slots are busy or when a cancel or leave arrives for an
                // untracked id. The event is then ignored with false.
                zeigerIndex = Belege(in e);
                if (zeigerIndex < 0)
                {
                    fehler.Wirf();
                    return false;
                }
            }
            uint id = e.ZeigerId;
            // Stored before any dispatch, so enter, exit and capture-lost raised from this event
            // carry its position.
            _zeiger[zeigerIndex].LetztesEreignis = e;
            // Lifting touch or pen ends the pointer. A mouse release does not, since the mouse
            // keeps hovering.
            bool enden = e.Art is EingabeArt.ZeigerAbgebrochen or EingabeArt.ZeigerVerlassen
                || e.Art == EingabeArt.ZeigerLosgelassen && e.ZeigerArt != ZeigerArt.Maus;
            UIElement treffer = null;
            // Cancel and leave carry no usable position, so there is no hit test and the hit stays
            // null.
            if (e.Art is not (EingabeArt.ZeigerAbgebrochen or EingabeArt.ZeigerVerlassen))
            {
                TrefferArt = e.ZeigerArt;
                try { treffer = TrefferSicher(e.Position, ref fehler); }
                finally { TrefferArt = ZeigerArt.Maus; }
            }
            // Capture overrides the hit: a captured pointer always targets its capturer.
            UIElement ziel = _zeiger[zeigerIndex].Fang ?? treffer;

            // Wheel input only routes events. It changes neither hover, focus nor capture, and
            // skips the cursor update.
            if (e.Art == EingabeArt.ZeigerRad)
            {
                bool radGehoert = false;
                try
                {
                    if (ziel != null)
                        radGehoert = LoeseRadAus(ziel, in e);
                }
                catch (Exception e2) { fehler.Merke(e2); }
                fehler.Wirf();
                return radGehoert;
            }

            // On release, hover is updated only after dispatch (see below), so release handlers
            // still see the pre-release hover.
            if (e.Art != EingabeArt.ZeigerLosgelassen)
                WechsleUeber(zeigerIndex, Hover(zeigerIndex, treffer), ref fehler);

            // Ein Fokus durch Zeiger-Druecken gilt nicht als Tastaturfokus.
            if (e.Art == EingabeArt.ZeigerGedrueckt)
                FokusDurchTastatur = false;
            if (e.Art == EingabeArt.ZeigerGedrueckt && ziel != null)
                FokussiereVorfahr(ziel, ref fehler);

            // Cancel and leave map to no events. They only run the cleanup below.
            var (vorschau, haupt) = e.Art switch
            {
                EingabeArt.ZeigerGedrueckt => (UIElement.PreviewPointerPressedEvent, UIElement.PointerPressedEvent),
                EingabeArt.ZeigerBewegt => (UIElement.PreviewPointerMovedEvent, UIElement.PointerMovedEvent),
                EingabeArt.ZeigerLosgelassen => (UIElement.PreviewPointerReleasedEvent, UIElement.PointerReleasedEvent),
                _ => ((Ereignisse.RoutedEvent<PointerEventArgs>)null,
                      (Ereignisse.RoutedEvent<PointerEventArgs>)null)
            };
            bool gehoert = false;
            try
            {
                if (vorschau != null && ziel != null)
                    gehoert = LoeseZeigerAus(ziel, vorschau, haupt, in e);
            }
            catch (Exception fehler2) { fehler.Merke(fehler2); }

            // Reads as (release && no buttons left) || cancel. Releasing the left button while the
            // right is still down keeps the capture.
            if (e.Art == EingabeArt.ZeigerLosgelassen && e.Tasten == 0 || e.Art == EingabeArt.ZeigerAbgebrochen)
            {
                // A handler may have freed or reused the slot during dispatch, so ownership is
                // checked again before touching it.
                if (Gehoert(zeigerIndex, id))
                    GibFrei(zeigerIndex, ref fehler);
            }
            if (e.Art == EingabeArt.ZeigerLosgelassen && Gehoert(zeigerIndex, id))
                WechsleUeber(zeigerIndex, enden ? null : Hover(zeigerIndex, TrefferSicher(e.Position, ref fehler)), ref fehler);
            if (enden && e.ZeigerArt != ZeigerArt.Maus && Gehoert(zeigerIndex, id)
                && _zeiger[zeigerIndex].Fang == null)
            {
                // The slot of an ended touch or pen pointer is freed unless a handler captured it
                // again. Mouse slots stay allocated.
                _zeiger[zeigerIndex] = default;
            }
            try { AktualisiereCursor(); }
            catch (Exception fehler2) { fehler.Merke(fehler2); }
            fehler.Wirf();
            return gehoert;
        }

        /// <summary>Setzt alle belegten Zeiger zurück.</summary>
        public void SetzeZurueck()
        {
            Wurzel.PruefeZugriff();
            SignalArgs.Betrete();
            try
            {
                var fehler = new Fehler();
                for (int i = 0; i < MaxZeiger; i++)
                {
                    if (_zeiger[i].Belegt)
                        Raeume(i, ref fehler);
                }
                fehler.Wirf();
            }
            finally { SignalArgs.Verlasse(); }
        }

        internal bool Fange(UIElement element, uint zeigerId)
        {
            // Capture is refused for disabled elements, elements not visible in this tree, and
            // pointer ids without a slot.
            if (!element.IsEnabled || !IstSichtbarImBaum(element))
                return false;
            int i = Finde(zeigerId) ?? -1;
            if (i < 0)
                return false;
            UIElement alt = _zeiger[i].Fang;
            if (ReferenceEquals(alt, element))
                return true;
            // The new capturer is stored before the old one gets capture-lost, so that handler
            // already sees the new owner. Exceptions from it propagate directly.
            _zeiger[i].Fang = element;
            if (alt != null)
                LoeseRandAus(alt, UIElement.PointerCaptureLostEvent, i);
            return true;
        }

        internal void GibFrei(UIElement element, uint zeigerId)
        {
            // Only the current capturer can release its capture. Any other element's call does
            // nothing.
            if (Finde(zeigerId) is { } i && ReferenceEquals(_zeiger[i].Fang, element))
            {
                _zeiger[i].Fang = null;
                LoeseRandAus(element, UIElement.PointerCaptureLostEvent, i);
            }
        }

        /// <summary>
        /// Cleans up after subtree teil leaves the tree below eltern. eltern, or else teil's
        /// parent, is where focus and hover fall back to.
        /// </summary>
        internal void TeilbaumVerliertEingabe(Visual teil, Visual eltern)
        {
            SignalArgs.Betrete();
            try
            {
                var fehler = new Fehler();
                if (Fokus is { } fokus && IstImTeilbaum(fokus, teil))
                    GibFokusAb(fokus, eltern ?? teil.VisualParent, ref fehler);
                for (int i = 0; i < MaxZeiger; i++)
                {
                    if (!_zeiger[i].Belegt)
                        continue;
                    if (_zeiger[i].Fang is { } fang && IstImTeilbaum(fang, teil))
                    {
                        _zeiger[i].Fang = null;
                        LoeseRandAusSicher(fang, UIElement.PointerCaptureLostEvent, i, ref fehler);
                    }
                    if (_zeiger[i].Ueber is { } ueber && IstImTeilbaum(ueber, teil))
                    {
                        // Hover falls back to the nearest UIElement at or above the parent. Exit
                        // is raised for each element from the old hover up to and including teil,
                        // innermost first. Ancestors above teil stay entered and get no new enter.
                        _zeiger[i].Ueber = NaechstesElement(eltern ?? teil.VisualParent);
                        var kette = HoleKette();
                        try
                        {
                            for (Visual sicht = ueber; sicht != null && kette.Count < 1024; sicht = sicht.VisualParent)
                            {
                                if (sicht is UIElement element)
                                    kette.Add(element);
                                if (ReferenceEquals(sicht, teil))
                                    break;
                            }
                            for (int k = 0; k < kette.Count; k++)
                                VerlasseSicher(kette[k], i, ref fehler);
                        }
                        finally { GibKette(); }
                    }
                }
                fehler.Wirf();
            }
            finally { SignalArgs.Verlasse(); }
        }

        private UIElement TrefferSicher(Point position, ref Fehler fehler)
        {
            // A throwing hit test is recorded in fehler and counts as no hit, so dispatch
            // continues.
            try { return Treffer(position); }
            catch (Exception e)
            {
                fehler.Merke(e);
                return null;
            }
        }

        private UIElement Treffer(Point position)
        {
            int tiefe = 0;
            // From the visual hit by HitTest upward, the first enabled UIElement wins. A hit on a
            // disabled element lands on an enabled ancestor.
            for (Visual sicht = Wurzel.HitTest(position); sicht != null && tiefe < 1024; sicht = sicht.VisualParent, tiefe++)
            {
                if (sicht is UIElement element && element.IsEnabled)
                    return element;
            }
            return null;
        }

        private UIElement Hover(int i, UIElement treffer)
        {
            UIElement fang = _zeiger[i].Fang;
            // A captured pointer hovers its capturer only while the hit lies inside the capturer's
            // subtree, and nothing otherwise. For a slider holding capture, a hit on its thumb
            // gives the slider, and a hit on a neighbouring button gives null.
            return fang == null ? treffer
                : treffer != null && IstImTeilbaum(treffer, fang) ? fang : null;
        }

        private bool IstVerwaist(int i, in EingabeEreignis e)
        {
            var gemerkt = _zeiger[i].LetztesEreignis;
            // A press with a different pointer kind than the slot's last event always restarts the
            // slot.
            if (gemerkt.ZeigerArt != e.ZeigerArt)
                return true;
            if (e.ZeigerArt == ZeigerArt.Maus || gemerkt.Tasten == 0)
                return (gemerkt.Tasten & e.GeaenderteTaste) != 0;
            return true;
        }

        private bool Gehoert(int i, uint id) => _zeiger[i].Belegt && _zeiger[i].Id == id;

        private void Raeume(int i, ref Fehler fehler)
        {
            GibFrei(i, ref fehler);
            WechsleUeber(i, null, ref fehler);
            // Capture-lost first, then exits, then the slot is zeroed so Finde no longer matches
            // it.
            _zeiger[i] = default;
        }

        private void WechsleUeber(int i, UIElement neu, ref Fehler fehler)
        {
            UIElement alt = _zeiger[i].Ueber;
            if (ReferenceEquals(alt, neu))
                return;
            // A new hover outside this root, e.g. an element detached during dispatch, counts as
            // null. If nothing was hovered either, nothing changes.
            if (neu != null && !IstImTeilbaum(neu, Wurzel))
            {
                neu = null;
                if (alt == null)
                    return;
            }
            _zeiger[i].Ueber = neu;
            // Exits run from the old hover up to, but not including, the common ancestor,
            // innermost first. Enters run from below that ancestor down to the new hover,
            // outermost first. From Button in Panel A to TextBox in Panel B under one Grid: exits
            // Button and A, then enters B and TextBox.
            Visual vorfahr = GemeinsamerVorfahr(alt, neu);
            var kette = HoleKette();
            try
            {
                SammleKette(kette, alt, vorfahr);
                for (int k = 0; k < kette.Count; k++)
                {
                    UIElement element = kette[k];
                    // The current hover is read again on each step because a handler may have
                    // moved it through a nested change. Elements that still contain the current
                    // hover keep their state.
                    if (_zeiger[i].Ueber == null || !IstImTeilbaum(_zeiger[i].Ueber, element))
                        VerlasseSicher(element, i, ref fehler);
                }
                kette.Clear();
                SammleKette(kette, neu, vorfahr);
                ushort maske = Bit(i);
                for (int k = kette.Count - 1; k >= 0; k--)
                {
                    UIElement element = kette[k];
                    // The bit test skips elements already marked for this pointer, so nested or
                    // repeated changes never raise a second enter.
                    if (_zeiger[i].Ueber == null || !IstImTeilbaum(_zeiger[i].Ueber, element)
                        || (element.ZeigerUeberMaske & maske) != 0)
                        continue;
                    try { element.ZeigerUeberMaske |= maske; }
                    catch (Exception e) { fehler.Merke(e); }
                    LoeseRandAusSicher(element, UIElement.PointerEnteredEvent, i, ref fehler);
                }
            }
            finally { GibKette(); }
        }

        /// <summary>
        /// Slot i maps to bit i, for slots 0 to 15.
        /// </summary>
        private static ushort Bit(int i) => (ushort)(1 << i);

        private static void SammleKette(List<UIElement> kette, Visual von, Visual bis)
        {
            // Stops before bis, and when bis is null runs to the top. At most 1024 UIElements are
            // collected.
            for (Visual sicht = von; sicht != null && !ReferenceEquals(sicht, bis)
                && kette.Count < 1024; sicht = sicht.VisualParent)
            {
                if (sicht is UIElement element)
                    kette.Add(element);
            }
        }

        /// <summary>
        /// Grows the pool only when every list is taken. Each call must be matched by GibKette in
        /// finally, in stack order.
        /// </summary>
        private List<UIElement> HoleKette()
        {
            if (_kettenBelegt == _kettenVorrat.Count)
                _kettenVorrat.Add(new List<UIElement>());
            var liste = _kettenVorrat[_kettenBelegt++];
            liste.Clear();
            return liste;
        }

        private void GibKette() => _kettenVorrat[--_kettenBelegt].Clear();

        private void VerlasseSicher(UIElement element, int i, ref Fehler fehler)
        {
            ushort maske = Bit(i);
            // No exit for an element whose bit is already clear. The bit is cleared before
            // raising, so a re-entrant call for the same pair stops here.
            if ((element.ZeigerUeberMaske & maske) == 0)
                return;
            try { element.ZeigerUeberMaske &= (ushort)~maske; }
            catch (Exception e) { fehler.Merke(e); }
            LoeseRandAusSicher(element, UIElement.PointerExitedEvent, i, ref fehler);
        }

        private void LoeseRandAusSicher(UIElement element, Ereignisse.RoutedEvent<PointerEventArgs> ereignis,
            int i, ref Fehler fehler)
        {
            try { LoeseRandAus(element, ereignis, i); }
            catch (Exception e) { fehler.Merke(e); }
        }

        private void GibFrei(int i, ref Fehler fehler)
        {
            // Fang is cleared before capture-lost is raised, so the handler already sees no
            // capture.
            UIElement fang = _zeiger[i].Fang;
            if (fang == null)
                return;
            _zeiger[i].Fang = null;
            LoeseRandAusSicher(fang, UIElement.PointerCaptureLostEvent, i, ref fehler);
        }

        private bool LoeseZeigerAus(UIElement ziel, Ereignisse.RoutedEvent<PointerEventArgs> vorschau,
            Ereignisse.RoutedEvent<PointerEventArgs> haupt, in EingabeEreignis e)
        {
            // Pooled arguments carry Handled from the preview raise into the main raise and into
            // the result.
            var args = HoleArgs(vorschau);
            try
            {
                args.Uebernimm(in e);
                ziel.RaiseEvent(args);
                args.RoutedEvent = haupt;
                args.Source = null;
                ziel.RaiseEvent(args);
                return args.Handled;
            }
            finally { GibArgs(); }
        }

        private bool LoeseRadAus(UIElement ziel, in EingabeEreignis e)
        {
            var args = _radArgs ??= new PointerWheelEventArgs(UIElement.PreviewPointerWheelChangedEvent);
            if (args.Source != null)
                args = new PointerWheelEventArgs(UIElement.PreviewPointerWheelChangedEvent);
            try
            {
                // Uebernimm fills the pointer data, and the wheel deltas are copied on top.
                args.Uebernimm(in e);
                args.RadX = e.RadX;
                args.RadY = e.RadY;
                args.Handled = false;
                args.RoutedEvent = UIElement.PreviewPointerWheelChangedEvent;
                ziel.RaiseEvent(args);
                args.RoutedEvent = UIElement.PointerWheelChangedEvent;
                args.Source = null;
                ziel.RaiseEvent(args);
                return args.Handled;
            }
            finally { args.Source = null; }
        }

        /// <summary>
        /// Enter, exit and capture-lost are raised once on the element, with no preview. They carry
        /// the slot's last stored event.
        /// </summary>
        private void LoeseRandAus(UIElement element, Ereignisse.RoutedEvent<PointerEventArgs> ereignis, int i)
        {
            var args = HoleArgs(ereignis);
            try
            {
                args.Uebernimm(_zeiger[i].LetztesEreignis);
                element.RaiseEvent(args);
            }
            finally { GibArgs(); }
        }

        /// <summary>
        /// Grows the pool only when all instances are in use. GibArgs just lowers the counter, so
        /// takes and releases must nest strictly.
        /// </summary>
        private PointerEventArgs HoleArgs(Ereignisse.RoutedEvent ereignis)
        {
            if (_argsBelegt == _argsVorrat.Count)
                _argsVorrat.Add(new PointerEventArgs(ereignis));
            var args = _argsVorrat[_argsBelegt++];
            args.RoutedEvent = ereignis;
            args.Source = null;
            args.Handled = false;
            return args;
        }

        private void GibArgs() => _argsBelegt--;

        /// <summary>
        /// Returns the first occupied slot with the id, or null if none.
        /// </summary>
        private int? Finde(uint zeigerId)
        {
            for (int i = 0; i < MaxZeiger; i++)
            {
                if (_zeiger[i].Belegt && _zeiger[i].Id == zeigerId)
                    return i;
            }
            return null;
        }

        private int Belege(in EingabeEreignis e)
        {
            // Cancel and leave never create a slot for an unknown pointer.
            if (e.Art is EingabeArt.ZeigerAbgebrochen or EingabeArt.ZeigerVerlassen)
                return -1;
            for (int i = 0; i < MaxZeiger; i++)
            {
                if (_zeiger[i].Belegt)
                    continue;
                _zeiger[i] = new Zeiger { Belegt = true, Id = e.ZeigerId, LetztesEreignis = e };
                return i;
            }
            // With all 16 slots busy, the new pointer is dropped and the caller returns false.
            return -1;
        }

        /// <summary>
        /// Nearest UIElement at or above v, within 1024 levels.
        /// </summary>
        private static UIElement NaechstesElement(Visual v)
        {
            int tiefe = 0;
            for (; v != null && tiefe < 1024; v = v.VisualParent, tiefe++)
            {
                if (v is UIElement e)
                    return e;
            }
            return null;
        }

        /// <summary>
        /// Inclusive: an element counts as inside its own subtree. Null never is.
        /// </summary>
        private static bool IstImTeilbaum(Visual element, Visual teil)
        {
            int tiefe = 0;
            for (Visual v = element; v != null && tiefe < 1024; v = v.VisualParent, tiefe++)
            {
                if (ReferenceEquals(v, teil))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Every visual up to Wurzel must be Visible. A path that never reaches Wurzel, such as a
        /// detached element, returns false.
        /// </summary>
        private bool IstSichtbarImBaum(Visual element)
        {
            int tiefe = 0;
            for (Visual v = element; v != null && tiefe < 1024; v = v.VisualParent, tiefe++)
            {
                if (v.Visibility != Visibility.Visible)
                    return false;
                if (ReferenceEquals(v, Wurzel))
                    return true;
            }
            return false;
        }

        private static Visual GemeinsamerVorfahr(Visual a, Visual b)
        {
            // Lifts the deeper node to the other's depth, then moves both up until they meet.
            // Depths 5 and 3 lift a by 2 first. A null side has depth 0, which lifts the other to
            // null, so the result is null.
            int ea = Tiefe(a), eb = Tiefe(b);
            while (ea > eb) { a = a.VisualParent; ea--; }
            while (eb > ea) { b = b.VisualParent; eb--; }
            while (!ReferenceEquals(a, b))
            {
                a = a.VisualParent;
                b = b.VisualParent;
            }
            return a;
        }

        /// <summary>
        /// Counts v itself, so a root has depth 1 and null has depth 0. Capped at 1024.
        /// </summary>
        private static int Tiefe(Visual v)
        {
            int n = 0;
            for (; v != null && n < 1024; v = v.VisualParent)
                n++;
            return n;
        }

        public event Action<Cursor> CursorGeaendert;

        /// <summary>
        /// Ermittelt den Mauszeiger; ein laufender Ziehvorgang und erzwungene Cursor von Vorfahren haben Vorrang, ohne Treffer gilt der Pfeil.
        /// </summary>
        public void AktualisiereCursor()
        {
            Wurzel.PruefeZugriff();
            UIElement hoverZiel = null;
            // The lowest slot whose last event is not touch decides, with capture winning over
            // hover. Touch never sets a cursor.
            for (int i = 0; i < MaxZeiger; i++)
            {
                if (_zeiger[i].Belegt && _zeiger[i].LetztesEreignis.ZeigerArt != ZeigerArt.Touch)
                {
                    hoverZiel = _zeiger[i].Fang ?? _zeiger[i].Ueber;
                    break;
                }
            }
            Cursor erstes = null, erzwungenes = null;
            int tiefe = 0;
            for (Visual sicht = hoverZiel; sicht != null && tiefe < 1024; sicht = sicht.VisualParent, tiefe++)
            {
                if (sicht is not UIElement element)
                    continue;
                // The walk continues upward after a forcing element, so the outermost forcing
                // ancestor wins. Forcing elements do not set erstes.
                if (element.ForceCursor && element.Cursor is { } erzwungen)
                {
                    erzwungenes = erzwungen;
                    continue;
                }
                // The nearest non-forcing element with its own Cursor or StandardCursor sets
                // erstes.
                erstes ??= element.Cursor ?? element.StandardCursor;
            }
            Cursor vorher = _zug?.Zeiger;
            // Priority: the drag's cursor, then a forced cursor, then the nearest element's, then
            // Arrow.
            Cursor neu = vorher ?? erzwungenes ?? erstes ?? Cursors.Arrow;
            if (ReferenceEquals(neu, Cursor))
                return;
            Cursor = neu;
            SignalArgs.Betrete();
            try { CursorGeaendert?.Invoke(neu); }
            catch (Exception fehler) when (SignalArgs.MeldeEinmal(fehler)) { }
            finally { SignalArgs.Verlasse(); }
        }

        /// <summary>Wirkung des fremden Ziehvorgangs, während sich der Zeiger über dem Fenster befindet.</summary>
        public DragDropEffects AblageWirkung => _aussen?.Wirkung ?? DragDropEffects.None;
        /// <summary>Ergebnis der letzten fremden Ablage; None, wenn keine Nutzdaten akzeptiert wurden.</summary>
        public DragDropEffects AblageErgebnis { get; private set; }

        /// <summary>Dienst des Hosts für Ablagen von diesem Fenster in andere Fenster oder Anwendungen.</summary>
        public IHostZiehen ZiehenHinaus
        {
            // Read by VerarbeiteZiehen when the own drag leaves the window content.
            get => _ziehenHinaus;
            set { Wurzel.PruefeZugriff(); _ziehenHinaus = value; }
        }

        private bool VerarbeiteAblage(in EingabeEreignis e)
        {
            ZiehVorgang eigener = _zug;
            // While the own drag is still inside the window, external drop events are ignored.
            if (eigener != null && !eigener.Draussen)
                return false;
            if (e.Art == EingabeArt.AblageVerlassen)
            {
                // Leaving cancels the external drag and resets the last result to None.
                _aussen?.Abbrechen();
                AblageErgebnis = DragDropEffects.None;
                return false;
            }
            ZiehVorgang zug = _aussen;
            // The external drag is created lazily with empty data when none is supplied and
            // pointer id uint.MaxValue. Later events only replace its data when they carry some.
            if (zug is null)
                _aussen = zug = new ZiehVorgang(this, null, e.Daten ?? new DataObject(),
                    e.Erlaubt, uint.MaxValue, null);
            else if (e.Daten is { } daten)
                zug.Daten = daten;
            if (e.Art == EingabeArt.AblageDarueber)
            {
                zug.Bewege(e.Position, e.Modifikatoren);
                // Hover reports whether the element under the position would accept anything.
                return zug.Wirkung != DragDropEffects.None;
            }
            zug.Lasse(e.Position, e.Modifikatoren);
            // A drop stores the outcome, and the result is true only if an effect was applied.
            AblageErgebnis = zug.Ergebnis;
            return zug.Ergebnis != DragDropEffects.None;
        }

        /// <summary>Der eigene, noch laufende Ziehvorgang, sonst null.</summary>
        public ZiehVorgang Ziehvorgang => _zug;

        /// <summary>Startet einen Ziehvorgang für den ersten Zeiger mit gedrückter Taste.</summary>
        internal ZiehVorgang BeginneZiehen(UIElement quelle, DataObject daten,
            DragDropEffects erlaubt, UIElement abbild)
        {
            // Only one own drag at a time. A second request returns null.
            if (_zug != null) return null;
            for (int i = 0; i < MaxZeiger; i++)
            {
                // The lowest slot with a pressed button becomes the dragging pointer. If no button
                // is pressed, the method returns null.
                if (_zeiger[i].Belegt && _zeiger[i].LetztesEreignis.Tasten != 0)
                {
                    var e = _zeiger[i].LetztesEreignis;
                    var fehler = new Fehler();
                    // Der Ziehvorgang uebernimmt den Zeiger; ein bestehender Fang wird vorher freigegeben.
                    if (_zeiger[i].Fang != null)
                        GibFrei(i, ref fehler);
                    var zug = new ZiehVorgang(this, quelle, daten, erlaubt, e.ZeigerId, abbild);
                    _zug = zug;
                    // The drag starts at the pointer's last known position, so targets get a first
                    // hover before any move.
                    try { zug.Bewege(e.Position, e.Modifikatoren); }
                    catch (Exception fehler2) { fehler.Merke(fehler2); }
                    fehler.Wirf();
                    return zug;
                }
            }
            return null;
        }

        internal void ZiehenBeendet(ZiehVorgang zug)
        {
            // Clears whichever field holds this drag, then refreshes the cursor so the drag cursor
            // no longer applies.
            if (ReferenceEquals(_zug, zug)) _zug = null;
            if (ReferenceEquals(_aussen, zug)) _aussen = null;
            AktualisiereCursor();
        }

        /// <summary>Liefert das unter der Lage getroffene Element für einen Ziehvorgang.</summary>
        internal UIElement TrefferFuerZiehen(Point lage)
        {
            // Unlike pointer dispatch, an exception from the hit test reaches the caller.
            var fehler = new Fehler();
            UIElement ziel = TrefferSicher(lage, ref fehler);
            fehler.Wirf();
            return ziel;
        }

        private bool VerarbeiteZiehen(ZiehVorgang zug, in EingabeEreignis e)
        {
            // The slot still records the event, so later enter, exit and capture-lost events see
            // current data.
            if (Finde(e.ZeigerId) is { } i)
                _zeiger[i].LetztesEreignis = e;
            // Once handed to the host, the drag consumes its pointer's events here without acting
            // on them.
            if (zug.Draussen)
                return true;
            switch (e.Art)
            {
                case EingabeArt.ZeigerBewegt:
                    // Positions inside the root's size move the drag locally. Outside, the drag is
                    // handed to the host service, and it keeps moving locally if that fails.
                    var inhalt = new Rect(0, 0, Wurzel.Bounds.Width, Wurzel.Bounds.Height);
                    if (inhalt.Contains(e.Position) || !zug.Uebergib(ZiehenHinaus))
                        zug.Bewege(e.Position, e.Modifikatoren);
                    break;
                case EingabeArt.ZeigerLosgelassen:
                    zug.Lasse(e.Position, e.Modifikatoren);
                    if (Finde(e.ZeigerId) is { } losIndex)
                    {
                        var fehler = new Fehler();
                        bool beruehrt = e.ZeigerArt != ZeigerArt.Maus;
                        // After the drop, hover is updated as for a normal release: touch or pen
                        // leave everything, a mouse re-hit-tests.
                        WechsleUeber(losIndex, beruehrt ? null : Hover(losIndex,
                            TrefferSicher(e.Position, ref fehler)), ref fehler);
                        if (beruehrt && Gehoert(losIndex, e.ZeigerId) && _zeiger[losIndex].Fang == null)
                            _zeiger[losIndex] = default;
                        fehler.Wirf();
                    }
                    break;
                case EingabeArt.ZeigerVerlassen:
                    // Leaving the window tries to hand the drag over and cancels it otherwise.
                    if (!zug.Uebergib(ZiehenHinaus))
                        zug.Abbrechen();
                    break;
                case EingabeArt.ZeigerAbgebrochen:
                    zug.Abbrechen();
                    break;
            }
            // Every event of the dragging pointer counts as handled, including kinds with no case
            // here, such as a press.
            return true;
        }

        /// <summary>
        /// Keeps only the first exception and drops later ones. Passed by ref so all helpers of one
        /// operation share a single record.
        /// </summary>
        private struct Fehler
        {
            private System.Runtime.ExceptionServices.ExceptionDispatchInfo _erste;
            private bool _gemeldet;

            public void Merke(Exception e)
            {
                if (_erste != null) return;
                _erste = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e);
                // Remembers whether SignalArgs.IstGemeldet reported the exception, so Wirf calls
                // MerkeUnbehandelt before rethrowing.
                _gemeldet = SignalArgs.IstGemeldet(e);
            }

            public readonly void Wirf()
            {
                if (_erste is null)
                    return;
                if (_gemeldet)
                    SignalArgs.MerkeUnbehandelt(_erste.SourceException);
                // ExceptionDispatchInfo.Throw rethrows with the original stack trace intact.
                _erste.Throw();
            }
        }

        /// <summary>
        /// Reihenfolge is the discovery index and breaks TabIndex ties in tree order.
        /// </summary>
        private readonly record struct TabStopp(UIElement Element, int TabIndex, int Reihenfolge);

        /// <summary>
        /// The all-default value is a free slot. LetztesEreignis feeds enter, exit and capture-lost
        /// events, as well as stale-press checks.
        /// </summary>
        private struct Zeiger
        {
            public bool Belegt;
            public uint Id;
            public UIElement Ueber;
            public UIElement Fang;
            public EingabeEreignis LetztesEreignis;
        }
    }
}
