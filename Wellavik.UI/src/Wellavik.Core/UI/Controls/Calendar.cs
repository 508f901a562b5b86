/*
 * Month-view calendar control: it builds up to twelve month blocks of 42 day buttons each from
 * template parts, plus a grid of month/year buttons for the year and decade views, and redraws
 * everything in Aktualisiere when display properties, the selection, the blackout list or the
 * format change. Pointer and key handlers move a cursor day (_current), a range anchor and a drag
 * preview, and turn them into calls on SelectedDates. SelectedDates reports back through
 * IKalenderBesitzer, so SelectedDate and the display bounds are re-synced. Nothing is shown until
 * OnApplyTemplate has run, and focus requests made before layout wait for ArrangeOverride.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Monatsansicht mit Mehrfachauswahl, Bereichen, Sperrtagen und Wochennummern.
    /// </summary>
    [DefaultEvent(nameof(SelectedDatesChanged))]
    public partial class Calendar : Control, IKalenderBesitzer
    {
        /// <summary>Beschriftungen für die Wochennummern 1 bis 53.</summary>
        private static readonly string[] Zahlen = ErzeugeZahlen();

        /// <summary>Alle Monatsblöcke, erster zuerst; ein Eintrag je gezeigtem Monat.</summary>
        private Monatsblock[] _bloecke = Array.Empty<Monatsblock>();
        /// <summary>
        /// Reused by AktualisiereTitel for every block's title, so titles are formatted without a
        /// new buffer on each refresh; its 64 chars are all the room Titeltext gets there.
        /// </summary>
        private readonly char[] _titelPuffer = new char[64];
        /// <summary>
        /// _monateSpalten and _monateZeilen hold the requested grid of months: 1 to 12 each, with a
        /// product of at most 12 (see SetzeMonate). Anzahl reports their product before the
        /// template is applied.
        /// </summary>
        private int _monateSpalten = 1;
        private int _monateZeilen = 1;

        /// <summary>
        /// _monate holds the MaxMonateGesamt month/year buttons created in PART_Monate, or null
        /// when that part is missing; every reader checks for null.
        /// </summary>
        private CalendarButton[]? _monate;
        private Kalenderraster? _monateFlaeche;
        private Panel? _monatePanel;
        private UIElement? _ersterMonat;
        private Button? _heuteKnopf;
        private Panel? _heuteEltern;
        private Zelltext? _heuteText;
        /// <summary>
        /// _current is the keyboard cursor day. It is separate from DisplayDate, which only picks
        /// the first shown month, and several writes pass it through
        /// Kalenderregeln.KoerziereAnzeige with the start and end bounds.
        /// </summary>
        private DateTime _current;
        /// <summary>
        /// _anker is the fixed end of a range selection. _hoverStart and _hoverEnd span the drag
        /// preview drawn by AktualisiereTage until ZeigerHoch commits it.
        /// </summary>
        private DateTime? _anker;
        private DateTime? _hoverStart;
        private DateTime? _hoverEnd;
        /// <summary>
        /// _fokusAufTag records whether a day or month button of this calendar holds focus.
        /// OnApplyTemplate copies it into _fokusAusstehend, so focus comes back after the template
        /// is rebuilt.
        /// </summary>
        private bool _fokusAufTag;
        /// <summary>
        /// _fokusAusstehend and _fokusAnfrage are deferred focus requests; ArrangeOverride clears
        /// both and then focuses the target.
        /// </summary>
        private bool _fokusAusstehend;
        private bool _fokusAnfrage;
        /// <summary>
        /// Counts Aktualisiere calls and is exposed through Aufbauten.
        /// </summary>
        private int _aufbauten;
        /// <summary>
        /// _ziehen and _zeigerId describe a drag in progress; move and release events from any
        /// other pointer id are ignored while it runs.
        /// </summary>
        private bool _ziehen;
        private uint _zeigerId;
        /// <summary>
        /// Modifier state from the last pointer or key press. TagGeklickt reads it to tell plain,
        /// Ctrl and Shift clicks apart and then resets it.
        /// </summary>
        private ModifierKeys _tasten;
        private Func<DateTime, bool>? _sperrFunk;
        /// <summary>
        /// Today as read at the last refresh; PruefeHeute compares against it to detect a day
        /// change.
        /// </summary>
        private DateTime _heute;
        /// <summary>
        /// Makes OnRender register with Tageswechsel only once.
        /// </summary>
        private bool _angemeldet;

        /// <summary>
        /// Cap on IstGesperrt calls per block and refresh. A block has 42 cells, so each dated cell
        /// can still be checked once.
        /// </summary>
        public const int MaxPrueferAufrufe = 42;

        /// <summary>
        /// Builds the invariant strings "1" to "53". AktualisiereTage indexes them with Day - 1 (0
        /// to 30) and AktualisiereWochennummern with the week number - 1, so no number text is
        /// allocated per refresh.
        /// </summary>
        private static string[] ErzeugeZahlen()
        {
            var z = new string[53];
            for (int i = 0; i < z.Length; i++)
                z[i] = (i + 1).ToString(CultureInfo.InvariantCulture);
            return z;
        }
        /// <summary>
        /// _anzeigeArgs and _modusArgs are reused for each DisplayDateChanged and
        /// DisplayModeChanged raise, unless a raise of the same event is already running (see
        /// AnzeigeGeaendert).
        /// </summary>
        private readonly CalendarDateChangedEventArgs _anzeigeArgs =
            new CalendarDateChangedEventArgs(DisplayDateChangedEvent, null, null);
        private readonly CalendarModeChangedEventArgs _modusArgs =
            new CalendarModeChangedEventArgs(DisplayModeChangedEvent,
                CalendarMode.Month, CalendarMode.Month);

        /// <summary>
        /// The calendar itself is made non-focusable. The class handlers for GotFocus and LostFocus
        /// pass the event source to FokusWechsel, which keeps the cursor day and _fokusAufTag in
        /// step with the focused button.
        /// </summary>
        static Calendar()
        {
            FocusableProperty.OverrideMetadata(typeof(Calendar), false);
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Calendar), GotFocusEvent,
                new RoutedEventHandler<RoutedEventArgs>((s, e) => ((Calendar)s!).FokusWechsel(e.Source, true)), true);
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(Calendar), LostFocusEvent,
                new RoutedEventHandler<RoutedEventArgs>((s, e) => ((Calendar)s!).FokusWechsel(e.Source, false)), true);
        }

        /// <summary>
        /// The selection and blackout collections are cross-linked, each getting a reference to the
        /// other, and both receive this control through Anmelden. Through that link their changes
        /// reach GewaehltGeaendert and SperrenGeaendert.
        /// </summary>
        public Calendar()
        {
            Automation.Rolle = AutomationRolle.Kalender;
            Automation.LiveSetting = AutomationLiveSetting.Polite;

            SelectedDates = new SelectedDatesCollection();
            BlackoutDates = new CalendarBlackoutDatesCollection();
            SelectedDates.Sperren = BlackoutDates;
            BlackoutDates.Gewaehlte = SelectedDates;
            SelectedDates.Anmelden(this);
            BlackoutDates.Anmelden(this);

            // The cursor is set before DisplayDate, so the change handler AnzeigeGeaendert already
            // has a cursor to keep or replace.
            _current = Kalenderdienst.Heute;
            SetValue(DisplayDateProperty, _current);

            // Drag selection is built from the press, move, release and capture-loss handlers.
            // Keys arrive through the preview key-down event, and TasteHoch only clears the saved
            // modifiers.
            AddHandler(PointerPressedEvent, new RoutedEventHandler<PointerEventArgs>(ZeigerRunter), true);
            AddHandler(PointerMovedEvent,   new RoutedEventHandler<PointerEventArgs>(ZeigerBewegt), true);
            AddHandler(PointerReleasedEvent, new RoutedEventHandler<PointerEventArgs>(ZeigerHoch), true);
            AddHandler(PointerCaptureLostEvent, new RoutedEventHandler<PointerEventArgs>(ZeigerVerloren), true);
            AddHandler(PreviewKeyDownEvent, new RoutedEventHandler<KeyEventArgs>(TasteRunter), false);
            AddHandler(KeyUpEvent, new RoutedEventHandler<KeyEventArgs>(TasteHoch), true);
            AddHandler(PointerWheelChangedEvent, new RoutedEventHandler<PointerWheelEventArgs>(RadGedreht), false);
            Kalenderformat.AktuellGeaendert += FormatGeaendert;
        }

        #region Abhängigkeitseigenschaften

        /// <summary>
        /// Every assigned DisplayDate is coerced by Kalenderregeln.KoerziereAnzeige with the
        /// current start and end. AnzeigeGeaendert then redraws and raises DisplayDateChanged.
        /// </summary>
        public static readonly WellavikProperty<DateTime> DisplayDateProperty =
            WellavikProperty.Register<Calendar, DateTime>(nameof(DisplayDate),
                new PropertyMetadata<DateTime>(DateTime.MinValue)
                {
                    Begrenzung = (o, w) => Kalenderregeln.KoerziereAnzeige(w,
                        ((Calendar)o).DisplayDateStart, ((Calendar)o).DisplayDateEnd),
                    Geaendert = (o, alt, neu) => ((Calendar)o).AnzeigeGeaendert(alt, neu),
                });

        /// <summary>
        /// The start is coerced against the earliest selected day (SelectedDates.Kleinster), so it
        /// depends on the selection; GewaehltGeaendert re-coerces it after every selection change.
        /// </summary>
        public static readonly WellavikProperty<DateTime?> DisplayDateStartProperty =
            WellavikProperty.Register<Calendar, DateTime?>("DisplayDateStart",
                new PropertyMetadata<DateTime?>(null)
                {
                    Begrenzung = (o, w) => Kalenderregeln.KoerziereStart(
                        w, ((Calendar)o).SelectedDates.Kleinster()),
                    Geaendert = (o, _, _) => ((Calendar)o).GrenzeGeaendert(),
                });

        /// <summary>
        /// The end is coerced with the current start and the latest selected day. GrenzeGeaendert
        /// re-coerces start, end and DisplayDate in that order, because each one reads the values
        /// before it.
        /// </summary>
        public static readonly WellavikProperty<DateTime?> DisplayDateEndProperty =
            WellavikProperty.Register<Calendar, DateTime?>("DisplayDateEnd",
                new PropertyMetadata<DateTime?>(null)
                {
                    Begrenzung = (o, w) => Kalenderregeln.KoerziereEnde(
                        w, ((Calendar)o).DisplayDateStart,
                        ((Calendar)o).SelectedDates.Groesster()),
                    Geaendert = (o, _, _) => ((Calendar)o).GrenzeGeaendert(),
                });

        /// <summary>
        /// Values whose integer is above 2 fail validation. TitelGeklickt climbs a level by adding
        /// 1 and VerarbeiteJahrestaste relies on the same order, so Month &lt; Year &lt; Decade is
        /// assumed.
        /// </summary>
        public static readonly WellavikProperty<CalendarMode> DisplayModeProperty =
            WellavikProperty.Register<Calendar, CalendarMode>(nameof(DisplayMode),
                new PropertyMetadata<CalendarMode>(CalendarMode.Month)
                {
                    Validierung = w => (int)w <= 2,
                    Geaendert = (o, alt, neu) => ((Calendar)o).ModusGeaendert(alt, neu),
                });

        /// <summary>
        /// The coercion lets ErzwungeneAuswahlart override any assigned value; AuswahlartGeaendert
        /// then empties the selection.
        /// </summary>
        public static readonly WellavikProperty<CalendarSelectionMode> SelectionModeProperty =
            WellavikProperty.Register<Calendar, CalendarSelectionMode>(nameof(SelectionMode),
                new PropertyMetadata<CalendarSelectionMode>(CalendarSelectionMode.SingleDate)
                {
                    Validierung = w => (int)w <= 3,
                    Begrenzung = (o, w) => ((Calendar)o).ErzwungeneAuswahlart ?? w,
                    Geaendert = (o, _, neu) => ((Calendar)o).AuswahlartGeaendert(neu),
                });

        /// <summary>
        /// Coerced to the date part, so a time of day never reaches the selection sync in
        /// SelectedDateGeaendert.
        /// </summary>
        public static readonly WellavikProperty<DateTime?> SelectedDateProperty =
            WellavikProperty.Register<Calendar, DateTime?>("SelectedDate",
                new PropertyMetadata<DateTime?>(null)
                {
                    Begrenzung = (_, w) => w?.Date,
                    Geaendert = (o, alt, neu) => ((Calendar)o).SelectedDateGeaendert(alt, neu),
                });

        /// <remarks>
        /// Der Nullwert bedeutet "nicht belegt": gelesen wird dann der erste
        /// Wochentag des aktuellen <see cref="Kalenderformat"/>.
        /// </remarks>
        public static readonly WellavikProperty<DayOfWeek?> FirstDayOfWeekProperty =
            WellavikProperty.Register<Calendar, DayOfWeek?>("FirstDayOfWeek",
                new PropertyMetadata<DayOfWeek?>(null)
                {
                    Validierung = w => w == null || Enum.IsDefined(typeof(DayOfWeek), w),
                    Geaendert = (o, _, _) => ((Calendar)o).Aktualisiere(),
                });

        public static readonly WellavikProperty<bool> IsTodayHighlightedProperty =
            WellavikProperty.Register<Calendar, bool>(nameof(IsTodayHighlighted),
                new PropertyMetadata<bool>(true)
                {
                    Geaendert = (o, _, _) => ((Calendar)o).Aktualisiere(),
                });

        public static readonly WellavikProperty<bool> ShowWeekNumbersProperty =
            WellavikProperty.Register<Calendar, bool>(nameof(ShowWeekNumbers),
                new PropertyMetadata<bool>(false)
                {
                    Geaendert = (o, _, _) => ((Calendar)o).Aktualisiere(),
                });

        /// <summary>
        /// Eigenes Kalenderformat; ohne Belegung gilt das prozessweite Standardformat.
        /// </summary>
        public static readonly WellavikProperty<Kalenderformat?> KalenderformatProperty =
            WellavikProperty.Register<Calendar, Kalenderformat?>(nameof(Kalenderformat),
                new PropertyMetadata<Kalenderformat?>(null)
                {
                    Geaendert = (o, _, _) => ((Calendar)o).Aktualisiere(),
                });

        /// <summary>
        /// Caller predicate for extra blocked days. AktualisiereTage calls it only for shown cells
        /// and stores the results per cell, which PrueferGesperrt and BereichGesperrt later read.
        /// </summary>
        public static readonly WellavikProperty<Func<DateTime, bool>?> IstGesperrtProperty =
            WellavikProperty.Register<Calendar, Func<DateTime, bool>?>(nameof(IstGesperrt),
                new PropertyMetadata<Func<DateTime, bool>?>(null)
                {
                    Geaendert = (o, _, _) => ((Calendar)o).Aktualisiere(),
                });

        #endregion

        #region Eigenschaften

        public DateTime DisplayDate
        {
            get => GetValue(DisplayDateProperty);
            set => SetValue(DisplayDateProperty, value);
        }

        public DateTime? DisplayDateStart
        {
            get => GetValue(DisplayDateStartProperty);
            set => SetValue(DisplayDateStartProperty, value);
        }

        public DateTime? DisplayDateEnd
        {
            get => GetValue(DisplayDateEndProperty);
            set => SetValue(DisplayDateEndProperty, value);
        }

        public CalendarMode DisplayMode
        {
            get => GetValue(DisplayModeProperty);
            set => SetValue(DisplayModeProperty, value);
        }

        public virtual CalendarSelectionMode SelectionMode
        {
            get => GetValue(SelectionModeProperty);
            set => SetValue(SelectionModeProperty, value);
        }

        /// <summary>
        /// A non-null value is checked before SetValue: with SelectionMode None, or for a day
        /// IstWaehlbar rejects against BlackoutDates, it throws and nothing changes. Null is always
        /// passed through, and SelectedDateGeaendert then clears the collection.
        /// </summary>
        public DateTime? SelectedDate
        {
            get => GetValue(SelectedDateProperty);
            set
            {
                if (value is { } tag)
                {
                    if (SelectionMode == CalendarSelectionMode.None)
                        throw new InvalidOperationException("Der Kalender erlaubt keine Auswahl (SelectionMode = None).");
                    if (!Kalenderregeln.IstWaehlbar(tag, BlackoutDates))
                        throw new ArgumentOutOfRangeException(nameof(value), "Der Tag ist gesperrt.");
                }
                SetValue(SelectedDateProperty, value);
            }
        }

        /// <summary>
        /// Reads the stored nullable value and falls back to the effective Format's first weekday.
        /// The setter always stores a concrete value, so after one assignment the format no longer
        /// decides.
        /// </summary>
        public DayOfWeek FirstDayOfWeek
        {
            get => GetValue(FirstDayOfWeekProperty) ?? Format.ErsterWochentag;
            set => SetValue(FirstDayOfWeekProperty, (DayOfWeek?)value);
        }

        public bool IsTodayHighlighted
        {
            get => GetValue(IsTodayHighlightedProperty);
            set => SetValue(IsTodayHighlightedProperty, value);
        }

        public bool ShowWeekNumbers
        {
            get => GetValue(ShowWeekNumbersProperty);
            set => SetValue(ShowWeekNumbersProperty, value);
        }

        public Kalenderformat? Kalenderformat
        {
            get => GetValue(KalenderformatProperty);
            set => SetValue(KalenderformatProperty, value);
        }

        public Func<DateTime, bool>? IstGesperrt
        {
            get => GetValue(IstGesperrtProperty);
            set => SetValue(IstGesperrtProperty, value);
        }

        public SelectedDatesCollection SelectedDates { get; }

        public CalendarBlackoutDatesCollection BlackoutDates { get; }

        /// <summary>Das wirksame Format: das eigene oder das aktuelle Standardformat.</summary>
        internal Kalenderformat Format => Kalenderformat ?? Kalenderformat.Aktuell;

        /// <summary>Titel der ganzen Sicht, bei mehreren Monaten vom ersten bis zum letzten.</summary>
        internal string Zeitraum()
        {
            // 160 chars on the stack hold the first title, the separator and the title of block
            // Anzahl - 1.
            Span<char> puffer = stackalloc char[160];
            int n = Titeltext(Format, DisplayDate, DisplayMode, puffer);
            // The range suffix is added only in month mode with more than one month, when the last
            // month exists (ErsterMonat gives null past year 9999), and when n + 3 < 160 leaves
            // room for the three separator chars.
            if (DisplayMode == CalendarMode.Month && Anzahl > 1
                && ErsterMonat(DisplayDate, Anzahl - 1) is { } letzter
                && n > 0 && n + 3 < puffer.Length)
            {
                puffer[n++] = ' ';
                puffer[n++] = '–';
                puffer[n++] = ' ';
                n += Titeltext(Format, letzter, CalendarMode.Month, puffer[n..]);
            }
            return new string(puffer[..n]);
        }

        protected override AutomationPeer OnCreateAutomationPeer()
            => new CalendarAutomationPeer(this);

        #endregion

        #region Ereignisse

        public static readonly RoutedEvent<SelectionChangedEventArgs> SelectedDatesChangedEvent =
            EventManager.Register<SelectionChangedEventArgs>(nameof(SelectedDatesChanged),
                RoutingStrategy.Bubble, typeof(Calendar));

        public static readonly RoutedEvent<CalendarDateChangedEventArgs> DisplayDateChangedEvent =
            EventManager.Register<CalendarDateChangedEventArgs>(nameof(DisplayDateChanged),
                RoutingStrategy.Bubble, typeof(Calendar));

        public static readonly RoutedEvent<CalendarModeChangedEventArgs> DisplayModeChangedEvent =
            EventManager.Register<CalendarModeChangedEventArgs>(nameof(DisplayModeChanged),
                RoutingStrategy.Bubble, typeof(Calendar));

        public event RoutedEventHandler<SelectionChangedEventArgs> SelectedDatesChanged
        {
            add => AddHandler(SelectedDatesChangedEvent, value, false);
            remove => RemoveHandler(SelectedDatesChangedEvent, value);
        }

        public event RoutedEventHandler<CalendarDateChangedEventArgs> DisplayDateChanged
        {
            add => AddHandler(DisplayDateChangedEvent, value, false);
            remove => RemoveHandler(DisplayDateChangedEvent, value);
        }

        public event RoutedEventHandler<CalendarModeChangedEventArgs> DisplayModeChanged
        {
            add => AddHandler(DisplayModeChangedEvent, value, false);
            remove => RemoveHandler(DisplayModeChangedEvent, value);
        }

        #endregion

        #region Zustand

        // Wächter gegen die Rückwirkung zwischen SelectedDate und der Sammlung.
        private bool _gleiche;

        /// <summary>
        /// Besides capping the number of blocks and month buttons, this 12 is the months-per-year
        /// factor in every year-month offset (JahrMonat, Finde, MonatSichtbar, ZielAnzeige,
        /// MonatDesCursors).
        /// </summary>
        internal const int MaxMonateGesamt = 12;

        // Die zwischengespeicherten Ereignisargumente sind gerade in Benutzung.
        private bool _anzeigeBenutzt;
        private bool _modusBenutzt;

        internal int Aufbauten => _aufbauten;

        internal DateTime AktuellesDatum => _current;

        /// <summary>
        /// Before OnApplyTemplate there are no blocks, so the requested grid size is reported.
        /// Afterwards the real block count is reported, which is 1 when PART_Raster is missing,
        /// however many months were requested.
        /// </summary>
        internal int Anzahl => _bloecke.Length == 0
            ? _monateSpalten * _monateZeilen
            : _bloecke.Length;

        internal ReadOnlySpan<CalendarDayButton> Tagesknoepfe =>
            _bloecke.Length == 0 ? ReadOnlySpan<CalendarDayButton>.Empty : _bloecke[0].Tage;

        /// <summary>Die Tage eines Blocks.</summary>
        internal ReadOnlySpan<CalendarDayButton> TagesknoepfeVon(int block) =>
            (uint)block < (uint)_bloecke.Length ? _bloecke[block].Tage : ReadOnlySpan<CalendarDayButton>.Empty;

        /// <summary>
        /// A null _monate converts to an empty span.
        /// </summary>
        internal ReadOnlySpan<CalendarButton> Monatsknoepfe => _monate;
        /// <summary>
        /// In year and decade mode this is the month-button area. In month mode it is block 0's
        /// grid, or null before the template is applied.
        /// </summary>
        internal UIElement? Tabelle =>
            DisplayMode != CalendarMode.Month ? _monateFlaeche
                : _bloecke.Length == 0 ? null : (UIElement)_bloecke[0].Gitter!;

        /// <summary>Kopf der Spalte <paramref name="spalte"/> im Monat <paramref name="block"/>.</summary>
        internal UIElement? Kopf(int block, int spalte)
        {
            // The uint casts turn negative indexes into huge values, so one comparison rejects
            // both negative and too large indexes.
            if ((uint)block >= (uint)_bloecke.Length)
                return null;
            var k = _bloecke[block].Koepfe;
            return k != null && (uint)spalte < (uint)k.Length ? k[spalte] : null;
        }

        #endregion

        #region Vorlage

        /// <summary>
        /// Old parts are detached first, so their Click handlers and owner links can no longer
        /// reach this control.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            LoeseTeile();
            // Block 0 lives directly in this control's template; further blocks get their own
            // Kalendermonat hosts in BaueWeitere.
            var erster = new Monatsblock(0);
            BaueMonatsteile(erster,
                GetTemplateChild<Panel>("PART_Tage"),
                GetTemplateChild<Panel>("PART_Wochentage"),
                GetTemplateChild<Kalendergitter>("PART_Gitter"),
                GetTemplateChild<Button>("PART_Titel"),
                GetTemplateChild<Button>("PART_Zurueck"),
                GetTemplateChild<Button>("PART_Vor"));
            _monateFlaeche = GetTemplateChild<Kalenderraster>("PART_Monate");
            if (_monateFlaeche != null)
            {
                _monateFlaeche.Besitzer = this;
                // The same MaxMonateGesamt buttons serve the months in year mode and the years in
                // decade mode; each one receives its index i.
                var monate = new CalendarButton[MaxMonateGesamt];
                for (int i = 0; i < monate.Length; i++)
                {
                    monate[i] = new CalendarButton(this, i, new Zelltext
                    {
                        HorizontalAlignment = UI.HorizontalAlignment.Center,
                        VerticalAlignment = UI.VerticalAlignment.Center,
                    });
                    _monateFlaeche.Children.Add(monate[i]);
                }
                _monate = monate;
            }
            _monatePanel = GetTemplateChild<Panel>("PART_Raster");
            _ersterMonat = GetTemplateChild<UIElement>("PART_Monat");
            _heuteKnopf = GetTemplateChild<Button>("PART_Heute");
            if (_heuteKnopf != null)
            {
                _heuteText = new Zelltext();
                _heuteKnopf.Content = _heuteText;
                _heuteKnopf.Click += HeuteGeklickt;
                // The today button is taken out of its parent at once, and that parent is
                // remembered. AktualisiereHeute puts the button back only while HeuteZeileSichtbar
                // is true, which this class never returns.
                _heuteEltern = _heuteKnopf.VisualParent as Panel;
                _heuteEltern?.Children.Remove(_heuteKnopf);
                MerkeKnopf(_heuteKnopf, Knopfart.Heute, 0);
            }
            // Block 0 must be the only entry before BaueWeitere, which keeps _bloecke[0] and
            // rebuilds the rest.
            _bloecke = [erster];
            BaueWeitere();
            // If a button of ours had focus before the template changed, focus is requested again
            // for the next arrange.
            _fokusAusstehend = _fokusAufTag;
            Aktualisiere();
        }

        /// <summary>
        /// Detaches blocks, hosts, month buttons, the month area and the today button, then resets
        /// every part field. A new template lacking some part therefore leaves that field null
        /// instead of stale.
        /// </summary>
        private void LoeseTeile()
        {
            for (int i = 0; i < _bloecke.Length; i++)
            {
                LoeseBlock(_bloecke[i]);
                _bloecke[i].Host?.Loese();
            }
            var monate = _monate;
            if (monate != null)
                for (int i = 0; i < monate.Length; i++)
                    monate[i].Loese();
            if (_monateFlaeche != null)
                _monateFlaeche.Besitzer = null;
            if (_heuteKnopf != null)
            {
                if (_heuteKnopf is Kalenderknopf k)
                    k.Besitzer = null;
                _heuteKnopf.Click -= HeuteGeklickt;
            }
            _bloecke = Array.Empty<Monatsblock>();
            _monate = null;
            _monateFlaeche = null;
            _monatePanel = null;
            _ersterMonat = null;
            _heuteKnopf = null;
            _heuteText = null;
            _heuteEltern = null;
        }

        /// <summary>
        /// Clears the owner on the header buttons and the grid, removes the click handlers and
        /// nulls all block parts. The block object itself stays, so BaueMonatsteile can fill it
        /// again.
        /// </summary>
        private void LoeseBlock(Monatsblock b)
        {
            if (b.Tage is { } tage)
                for (int i = 0; i < tage.Length; i++)
                    tage[i].Loese();
            if (b.Koepfe is { } koepfe)
                for (int i = 0; i < koepfe.Length; i++)
                    koepfe[i].Loese();
            if (b.Zurueck is Kalenderknopf zurueck) zurueck.Besitzer = null;
            if (b.Vor is Kalenderknopf vor) vor.Besitzer = null;
            if (b.TitelKnopf is Kalenderknopf titel) titel.Besitzer = null;
            if (b.Gitter != null) b.Gitter.Besitzer = null;
            if (b.Zurueck != null) b.Zurueck.Click -= ZurueckGeklickt;
            if (b.Vor != null) b.Vor.Click -= VorGeklickt;
            if (b.TitelKnopf != null) b.TitelKnopf.Click -= TitelGeklickt;
            b.Tage = null;
            b.Zeilen = null;
            b.Nummern = null;
            b.NummernKopf = null;
            b.Koepfe = null;
            b.Wochentage = null;
            b.Titel = null;
            b.Gitter = null;
            b.TitelKnopf = null;
            b.Zurueck = null;
            b.Vor = null;
        }

        /// <summary>
        /// Hängt die Tage, die Wochentagsköpfe und die Navigation an <paramref name="b"/>.
        /// </summary>
        private void BaueMonatsteile(Monatsblock b, Panel? tage, Panel? wochentage,
            Kalendergitter? gitter, Button? titelKnopf, Button? zurueck, Button? vor)
        {
            b.Gitter = gitter;
            if (gitter != null)
            {
                gitter.Besitzer = this;
                gitter.Block = b.Index;
            }
            if (tage != null)
            {
                // Six rows of seven give 42 cells, enough for any month layout. The cell index is
                // row * 7 + column; for example, row 2, column 3 is 2 * 7 + 3 = 17.
                var knoepfe = new CalendarDayButton[42];
                var zeilen = new Kalenderzeile[6];
                var nummern = new Zelltext[6];
                for (int z = 0; z < zeilen.Length; z++)
                {
                    var zeile = zeilen[z] = new Kalenderzeile(z);
                    // Each row starts with its week-number text, which stays collapsed until
                    // ShowWeekNumbers makes AktualisiereWochennummern show it.
                    var wochennummer = nummern[z] = new Zelltext
                    {
                        HorizontalAlignment = UI.HorizontalAlignment.Center,
                        VerticalAlignment = UI.VerticalAlignment.Center,
                        Visibility = UI.Visibility.Collapsed,
                    };
                    wochennummer.SetValue(TextElement.FontSizeProperty, 12d);
                    zeile.Children.Add(wochennummer);
                    for (int s = 0; s < 7; s++)
                    {
                        int i = z * 7 + s;
                        knoepfe[i] = new CalendarDayButton(this, b.Index, i, new Zelltext
                        {
                            HorizontalAlignment = UI.HorizontalAlignment.Center,
                            VerticalAlignment = UI.VerticalAlignment.Center,
                        });
                        zeile.Children.Add(knoepfe[i]);
                    }
                    tage.Children.Add(zeile);
                }
                b.Tage = knoepfe;
                b.Zeilen = zeilen;
                b.Nummern = nummern;
            }
            if (wochentage != null)
            {
                // NummernKopf is added first, ahead of the weekday headers, in the same place that
                // the week-number text takes in each row.
                b.NummernKopf = new Zelltext
                {
                    TextAlignment = TextAusrichtung.Right,
                    HorizontalAlignment = UI.HorizontalAlignment.Stretch,
                    VerticalAlignment = UI.VerticalAlignment.Center,
                    Visibility = UI.Visibility.Collapsed,
                };
                wochentage.Children.Add(b.NummernKopf);
                var k = new Zelltext[7];
                var koepfe = new Kalenderkopf[7];
                for (int s = 0; s < k.Length; s++)
                {
                    k[s] = new Zelltext
                    {
                        TextAlignment = TextAusrichtung.Right,
                        HorizontalAlignment = UI.HorizontalAlignment.Stretch,
                        VerticalAlignment = UI.VerticalAlignment.Center,
                    };
                    // The seven headers are fixed by column; AktualisiereKopf fills in their text
                    // according to FirstDayOfWeek.
                    koepfe[s] = new Kalenderkopf(this, s, k[s]);
                    wochentage.Children.Add(koepfe[s]);
                }
                b.Wochentage = k;
                b.Koepfe = koepfe;
            }
            b.TitelKnopf = titelKnopf;
            if (titelKnopf != null)
            {
                b.Titel = new Zelltext();
                titelKnopf.Content = b.Titel;
                titelKnopf.Click += TitelGeklickt;
            }
            b.Zurueck = zurueck;
            if (zurueck != null) zurueck.Click += ZurueckGeklickt;
            b.Vor = vor;
            if (vor != null) vor.Click += VorGeklickt;
            // Only buttons of type Kalenderknopf receive owner, kind and block. Plain buttons are
            // recognized later by reference in IstMeinKnopf.
            MerkeKnopf(zurueck, Knopfart.Zurueck, b.Index);
            MerkeKnopf(vor, Knopfart.Vor, b.Index);
            MerkeKnopf(titelKnopf, Knopfart.Titel, b.Index);
        }

        private void MerkeKnopf(Button? knopf, Knopfart art, int block)
        {
            if (knopf is Kalenderknopf k)
            {
                k.Besitzer = this;
                k.Art = art;
                k.Block = block;
            }
        }

        /// <summary>Erzeugt je weiteren gezeigten Monat einen Block.</summary>
        private void BaueWeitere()
        {
            // Nothing can be added before OnApplyTemplate has put block 0 in place.
            if (_bloecke.Length == 0)
                return;

            // Every block after the first is torn down and removed from PART_Raster, then rebuilt
            // from scratch for the new count.
            for (int i = 1; i < _bloecke.Length; i++)
            {
                var alt = _bloecke[i];
                LoeseBlock(alt);
                var host = alt.Host;
                if (host != null)
                {
                    host.Loese();
                    _monatePanel?.Children.Remove(host);
                }
            }
            // ohne PART_Raster gibt es keinen Platz für weitere Monate
            int n = _monatePanel != null
                ? Math.Clamp(_monateSpalten * _monateZeilen, 1, MaxMonateGesamt) : 1;
            // Example: 3 columns and 2 rows with PART_Raster present give n = 6, that is block 0
            // from the template plus five new Kalendermonat hosts with indexes 1 to 5.
            var bloecke = new Monatsblock[n];
            bloecke[0] = _bloecke[0];
            for (int i = 1; i < n; i++)
            {
                var host = new Kalendermonat(this, i);
                bloecke[i] = new Monatsblock(i) { Host = host };
                _monatePanel!.Children.Add(host);
            }
            _bloecke = bloecke;
            // Only a UniformGrid raster receives the column and row counts.
            if (_monatePanel is UniformGrid raster)
            {
                raster.Columns = Math.Max(1, _monateSpalten);
                raster.Rows = Math.Max(1, _monateZeilen);
            }
            // Ränder nur mit mehreren Monaten
            var abstand = n > 1 ? new Thickness(6) : default;
            // Block 0's element gets the same margin as the hosts so all months line up; with a
            // single month the margin goes back to zero.
            if (_ersterMonat is FrameworkElement erster && erster.Margin != abstand)
                erster.Margin = abstand;
            for (int i = 1; i < n; i++)
            {
                var m = bloecke[i].Host;
                m!.Margin = abstand;
                // ApplyTemplate is called on each new host right away. Its parts are bound in
                // MonatsvorlageAngewendet, and until then the block has no day buttons, which
                // Aktualisiere skips.
                m.ApplyTemplate();
            }
        }

        /// <summary>
        /// Wird von einem weiteren Monat aufgerufen, dem eine Vorlage angewendet wurde:
        /// bindet dessen Teile neu ein.
        /// </summary>
        internal void MonatsvorlageAngewendet(Kalendermonat host)
        {
            // The search starts at 1 because block 0's parts come from this control's own
            // template. A host no longer in _bloecke is ignored.
            for (int i = 1; i < _bloecke.Length; i++)
            {
                var b = _bloecke[i];
                if (!ReferenceEquals(b.Host, host))
                    continue;
                LoeseBlock(b);
                BaueMonatsteile(b,
                    host.Teil<Panel>("PART_Tage"),
                    host.Teil<Panel>("PART_Wochentage"),
                    host.Teil<Kalendergitter>("PART_Gitter"),
                    host.Teil<Button>("PART_Titel"),
                    host.Teil<Button>("PART_Zurueck"),
                    host.Teil<Button>("PART_Vor"));
                // A full refresh fills the re-templated block's new buttons.
                Aktualisiere();
                return;
            }
        }

        /// <summary>
        /// Blättert so, dass <paramref name="tag"/> sichtbar wird, und setzt
        /// <see cref="_current"/> dorthin.
        /// </summary>
        internal void ZeigeDatum(DateTime tag, bool fokussieren = false)
        {
            // Focus is read before anything changes, because scrolling changes what the buttons
            // show. If a day or month button had focus, or focus was asked for, it is put back on
            // the cursor afterwards.
            bool holen = fokussieren || FokusImGitter();
            _current = Kalenderregeln.KoerziereAnzeige(tag, DisplayDateStart, DisplayDateEnd);
            // When the cursor month is out of view in month mode, DisplayDate is changed and its
            // change handler redraws; otherwise a plain refresh is enough.
            if (DisplayMode == CalendarMode.Month && !MonatSichtbar(_current))
                SetValue(DisplayDateProperty, ZielAnzeige(_current));
            else
                Aktualisiere();
            if (holen)
                FokussiereAktuellen();
        }

        /// <summary>
        /// Setzt die Anzahl der Monate nebeneinander und untereinander.
        /// </summary>
        internal void SetzeMonate(int spalten, int zeilen)
        {
            // Each count is clamped to 1..12, then the larger one shrinks until the product fits.
            // Example: 5 × 4 = 20 becomes 4 × 4 = 16, and then, since neither count is larger, the
            // rows shrink to give 4 × 3 = 12.
            spalten = Math.Clamp(spalten, 1, MaxMonateGesamt);
            zeilen = Math.Clamp(zeilen, 1, MaxMonateGesamt);
            while (spalten * zeilen > MaxMonateGesamt)
                if (spalten > zeilen)
                    spalten--;
                else
                    zeilen--;
            if (spalten == _monateSpalten && zeilen == _monateZeilen)
                return;
            // Focus is checked before BaueWeitere removes hosts and their buttons; it is restored
            // after the next arrange.
            bool fokusImGitter = FokusImGitter();
            _monateSpalten = spalten;
            _monateZeilen = zeilen;
            BaueWeitere();
            // If the cursor month falls outside a smaller window, ZielAnzeige moves DisplayDate so
            // the cursor stays visible.
            if (DisplayMode == CalendarMode.Month && _bloecke.Length != 0 && !MonatSichtbar(_current))
                SetValue(DisplayDateProperty, ZielAnzeige(_current));
            if (fokusImGitter)
                _fokusAusstehend = true;
            Aktualisiere();
        }

        /// <summary>Monate nebeneinander.</summary>
        internal int SpaltenAnzahl => _monateSpalten;

        /// <summary>Monate untereinander.</summary>
        internal int ZeilenAnzahl => _monateZeilen;

        /// <summary>
        /// Holt einen Tastaturfokus nach, der vor dem Anordnen ausstand.
        /// </summary>
        protected override Size ArrangeOverride(Size endgroesse)
        {
            // Focus is set after layout, so the target button has already been arranged. Both
            // flags are cleared first, so each request is used once.
            var s = base.ArrangeOverride(endgroesse);
            if (_fokusAusstehend || _fokusAnfrage)
            {
                _fokusAusstehend = _fokusAnfrage = false;
                FokussiereAktuellen();
            }
            return s;
        }

        /// <summary>
        /// Ein Klick auf einen Kopfknopf zählt nur, wenn der Knopf diesem
        /// Steuerelement gehört und die erwartete Art trägt.
        /// </summary>
        private bool IstMeinKnopf(object? sender, Knopfart art)
        {
            // A Kalenderknopf must belong to this control and carry the requested kind. LoeseBlock
            // clears that owner, so a detached button's click does nothing.
            if (sender is Kalenderknopf k)
                return k.Besitzer == this && k.Art == art;
            // Plain buttons are matched by reference, and only against block 0's header buttons
            // and the today button.
            if (_bloecke.Length == 0)
                return false;
            var erster = _bloecke[0];
            return art switch
            {
                Knopfart.Zurueck => ReferenceEquals(sender, erster.Zurueck),
                Knopfart.Vor => ReferenceEquals(sender, erster.Vor),
                Knopfart.Titel => ReferenceEquals(sender, erster.TitelKnopf),
                Knopfart.Heute => ReferenceEquals(sender, _heuteKnopf),
                _ => false,
            };
        }

        private void ZurueckGeklickt(object? sender, RoutedEventArgs e)
        {
            if (IstMeinKnopf(sender, Knopfart.Zurueck))
                Blaettere(-1);
        }

        private void VorGeklickt(object? sender, RoutedEventArgs e)
        {
            if (IstMeinKnopf(sender, Knopfart.Vor))
                Blaettere(1);
        }

        private void HeuteGeklickt(object? sender, RoutedEventArgs e)
        {
            if (IstMeinKnopf(sender, Knopfart.Heute))
                HeuteZeileGeklickt();
        }

        private void TitelGeklickt(object? sender, RoutedEventArgs e)
        {
            if (!IstMeinKnopf(sender, Knopfart.Titel))
                return;
            // Steps up one level, from Month to Year to Decade; a click in decade mode changes
            // nothing.
            var modus = DisplayMode;
            if (modus < CalendarMode.Decade)
                DisplayMode = modus + 1;
        }
        #endregion

        #region Anzeige und Navigation

        /// <summary>
        /// Maps a date to a running month number. 2024-03 gives 2024 * 12 + 3 = 24291; December
        /// 2023 gives 24288 and January 2024 gives 24289, so consecutive months differ by one
        /// across year ends too.
        /// </summary>
        private static int JahrMonat(DateTime d) => d.Year * MaxMonateGesamt + d.Month;

        /// <summary>Erster Tag des Monats <paramref name="block"/> in der Anzeige.</summary>
        internal static DateTime? ErsterMonat(DateTime anzeige, int block)
        {
            // The time of day is dropped and the Kind kept. Block 0 is this first day; later
            // blocks add months and yield null once year 9999 is passed.
            var erster = new DateTime(anzeige.Year, anzeige.Month, 1, 0, 0, 0, anzeige.Kind);
            return block == 0 ? erster : AddMonate(erster, block);
        }

        /// <summary>
        /// Blockindex und Zellenposition eines sichtbaren Datums; false außerhalb.
        /// Ein Tag eines Nachbarmonats zählt nur im ersten bzw. letzten Block.
        /// </summary>
        private bool Finde(DateTime tag, DateTime anzeige, out int block, out int zelle)
        {
            // Both outputs stay -1 when the day is not found.
            zelle = block = -1;
            int n = Anzahl;
            // b is the day's month offset from the first shown month. Example with the display at
            // March and 2 blocks: 27 February gives b = -1 and 2 May gives b = 2. Both stay
            // candidates, because they can appear as neighbor-month cells.
            int b = (tag.Year - anzeige.Year) * MaxMonateGesamt + tag.Month - anzeige.Month;
            if (b < -1 || b > n)
                return false;
            // Clamping maps -1 to block 0 and n to block n - 1, the only blocks whose grids can
            // show such neighbor days.
            int i = Math.Clamp(b, 0, n - 1);
            var erster = ErsterMonat(anzeige, i);
            if (erster is not { } e)
                return false;
            var raster = Monatsraster.Fuer(e, FirstDayOfWeek);
            int pos = raster.Zelle(tag);
            if (pos < 0)
                return false;
            // A neighbor-month cell counts only where AktualisiereTage shows it, meaning leading
            // days in block 0 and trailing days in the last block. Otherwise a day could be found
            // twice or in a cell that is left blank.
            if (!raster.ImMonat(pos) && !(raster.VorMonat(pos) ? i == 0 : i == n - 1))
                return false;
            block = i;
            zelle = pos;
            return true;
        }

        /// <summary>Liegt das Datum im Monat eines gezeigten Blocks?</summary>
        private bool MonatSichtbar(DateTime tag)
        {
            // Example: display November 2024 with 3 blocks. January 2025 gives d = 12 + 1 - 11 =
            // 2, which lies inside 0..2.
            int d = (tag.Year - DisplayDate.Year) * MaxMonateGesamt + tag.Month - DisplayDate.Month;
            return d >= 0 && d < Anzahl;
        }

        /// <summary>
        /// Erster Monat der Anzeige, die das Datum zeigt: der Monat selbst, die
        /// bisherige Anzeige, wenn er darin liegt, sonst so, dass er der letzte Block ist.
        /// </summary>
        private DateTime ZielAnzeige(DateTime tag)
        {
            // Example with the display at January and 3 blocks: a February day gives b = 1, so the
            // display stays at January. A May day gives b = 4, and the result is May minus 2
            // months, which is March, so May becomes the last block. A day before January starts
            // the display at its own month.
            var monat = new DateTime(tag.Year, tag.Month, 1, 0, 0, 0, tag.Kind);
            int b = (tag.Year - DisplayDate.Year) * MaxMonateGesamt + tag.Month - DisplayDate.Month;
            if (b < 0 || Anzahl <= 1)
                return monat;
            if (b < Anzahl)
                return new DateTime(DisplayDate.Year, DisplayDate.Month, 1, 0, 0, 0, DisplayDate.Kind);
            // If going back overflows below year 1, the day's own month is used.
            return AddMonate(monat, -(Anzahl - 1)) ?? monat;
        }

        /// <summary>
        /// Zieht die ganze Sicht dem Zustand nach: Ebene, Blätterknöpfe, Heute-Knopf,
        /// Titel, Wochentagsköpfe, Tage mit Auswahl und Sperren, Wochennummern und
        /// im Jahr- und Jahrzehntmodus die Monats- bzw. Jahresknöpfe.
        /// </summary>
        internal void Aktualisiere()
        {
            // The properties are read once into locals, so every block of one pass sees the same
            // values.
            _aufbauten++;
            var format = Format;
            var anzeige = DisplayDate;
            var modus = DisplayMode;
            var start = DisplayDateStart;
            var ende = DisplayDateEnd;
            // _heute is refreshed even before the template, so PruefeHeute compares against the
            // latest value.
            _heute = HeuteTag;
            // Vor dem Anwenden der Vorlage gibt es nichts zu zeigen.
            if (_bloecke.Length == 0)
                return;

            ZeigeEbene(modus);
            AktualisiereNavigation(anzeige, modus, start, ende);
            AktualisiereHeute(format, _heute);
            var erster = FirstDayOfWeek;
            for (int i = 0; i < _bloecke.Length; i++)
            {
                var b = _bloecke[i];
                // HatMonat is false past the last representable month; AktualisiereTage then
                // blanks the whole block.
                var monat = ErsterMonat(anzeige, i);
                b.HatMonat = monat.HasValue;
                b.Monat = monat.GetValueOrDefault();
                // Outside month mode only block 0 gets a title, built from DisplayDate itself as a
                // year or decade, and no day buttons are touched.
                if (modus != CalendarMode.Month)
                {
                    if (i == 0)
                        AktualisiereTitel(format, anzeige, modus, b);
                    continue;
                }
                AktualisiereTitel(format, b.Monat, modus, b);
                AktualisiereKopf(format, b, erster);
                // A block whose host has no template yet has no day buttons, but its title and
                // headers are still set.
                if (b.Tage == null)
                    continue;
                var raster = Monatsraster.Fuer(b.Monat, erster);
                AktualisiereTage(b, raster, i == 0, i == _bloecke.Length - 1, start, ende);
                AktualisiereWochennummern(format, b, raster);
            }
            if (modus == CalendarMode.Month)
                AktualisiereTabStop();
            else
                AktualisiereJahre(format, anzeige, modus, start, ende);
        }

        /// <summary>
        /// Setzt die Tagesknöpfe eines Blocks. Tage der Nachbarmonate zeigt nur der erste
        /// bzw. letzte Block, Tage außerhalb von Anfang und Ende bleiben leer.
        /// </summary>
        private void AktualisiereTage(Monatsblock b, Monatsraster raster, bool ersterBlock, bool letzterBlock,
            DateTime? start, DateTime? ende)
        {
            // A block without a month clears every cell and its blocked flag.
            if (!b.HatMonat)
            {
                for (int z = 0; z < b.Tage.Length; z++)
                {
                    b.Gesperrt[z] = false;
                    b.Tage[z].Setze(null, null, false, false, false, false, false);
                }
                return;
            }
            var pruefer = IstGesperrt;
            bool hervorheben = IsTodayHighlighted;
            DateTime? hoverVon = null, hoverBis = null;
            // The drag preview is normalized, so dragging backwards marks the same span: a start
            // on the 10th and an end on the 4th mark the 4th to the 10th.
            if (_hoverStart is { } hs && _hoverEnd is { } he)
            {
                hoverVon = hs <= he ? hs : he;
                hoverBis = hs <= he ? he : hs;
            }
            // aufrufe counts IstGesperrt calls for this block only; cells beyond MaxPrueferAufrufe
            // calls count as not blocked by the predicate.
            int aufrufe = 0;
            for (int z = 0; z < b.Tage.Length; z++)
            {
                var knopf = b.Tage[z];
                DateTime? datum = raster.Tag(z);
                bool imMonat = raster.ImMonat(z);
                // A cell is left blank when it shows a neighbor month in a block that must not
                // show it (leading days need the first block, trailing days the last), or when its
                // date lies before DisplayDateStart or after DisplayDateEnd.
                if (!imMonat && !(raster.VorMonat(z) ? ersterBlock : letzterBlock)
                    || datum is { } d0 && (start is { } s && d0 < s.Date || ende is { } e && d0 > e.Date))
                    datum = null;
                if (datum is not { } tag)
                {
                    b.Gesperrt[z] = false;
                    knopf.Setze(null, null, false, false, false, false, false);
                    continue;
                }
                bool geprueft = false;
                // A throwing predicate is reported through MeldeSicher and counts as not blocked,
                // so one failing date does not stop the refresh.
                if (pruefer != null && aufrufe++ < MaxPrueferAufrufe)
                {
                    try { geprueft = pruefer(tag); }
                    catch (Exception ex) { MeldeSicher(ex); }
                }
                // The predicate result is stored per cell; PrueferGesperrt and BereichGesperrt
                // read these flags instead of calling IstGesperrt again.
                b.Gesperrt[z] = geprueft;
                // The arguments after the date are: the day text from Zahlen, the today highlight,
                // selected, outside the month, blocked by the predicate or BlackoutDates, inside
                // the drag preview, and bold via IstFett.
                knopf.Setze(tag, Zahlen[tag.Day - 1],
                    hervorheben && tag == _heute,
                    SelectedDates.EnthaeltTag(tag),
                    !imMonat,
                    geprueft || BlackoutDates.Contains(tag),
                    hoverVon is { } von && tag >= von && tag <= hoverBis!.Value,
                    IstFett(tag));
            }
        }

        /// <summary>Der Titel des Monats im Block <paramref name="block"/>, je nach Modus.</summary>
        internal string Monatstitel(int block)
        {
            // Empty when the block lies past year 9999 or when the title does not fit into 64
            // chars.
            if (ErsterMonat(DisplayDate, block) is not { } monat)
                return "";
            Span<char> puffer = stackalloc char[64];
            int n = Titeltext(Format, monat, DisplayMode, puffer);
            return n > 0 ? new string(puffer[..n]) : "";
        }

        /// <summary>Beschriftet die Wochentagsköpfe und den Kopf der Wochennummern.</summary>
        private void AktualisiereKopf(Kalenderformat format, Monatsblock b, DayOfWeek erster)
        {
            if (b.Wochentage != null)
            {
                // Theme resources choose the name form: a length of 1 or less uses
                // WochentageBuchstabe, 3 or more uses WochentageKurz, and 2 (the default) uses
                // WochentageKnapp. A second resource switches on upper case.
                int laenge = FindResource(ThemeMasse.KalenderWochentagLaenge, 2);
                bool gross = FindResource(ThemeMasse.KalenderWochentagGross, false);
                var namen = laenge <= 1 ? format.WochentageBuchstabe
                          : laenge >= 3 ? format.WochentageKurz : format.WochentageKnapp;
                Span<char> puffer = stackalloc char[16];
                for (int w = 0; w < b.Wochentage.Length; w++)
                {
                    // namen is indexed by DayOfWeek value and rotated by the first weekday. With
                    // Monday (1) first, column 0 gets namen[1] and column 6 gets namen[(1 + 6) %
                    // 7] = namen[0].
                    var name = namen[((int)erster + w) % 7].AsSpan();
                    // ToUpperInvariant returns -1 when the 16-char buffer is too small; in that
                    // case, as for an empty name, the original span is shown.
                    int n = gross ? name.ToUpperInvariant(puffer) : -1;
                    b.Wochentage[w].SetzeText(n > 0 ? puffer[..n] : name);
                }
            }
            // The week column header gets text only when week numbers are shown and the theme
            // resource asks for it; otherwise it is set empty.
            if (b.NummernKopf != null)
                b.NummernKopf.SetzeText(ShowWeekNumbers && FindResource(ThemeMasse.KalenderWochenKopf, false)
                    ? format.WocheKurz.AsSpan() : default);
        }

        /// <summary>
        /// A theme or resource change can alter the resources read in AktualisiereKopf, so only the
        /// weekday headers are redrawn, not the whole view.
        /// </summary>
        protected override void OnThemeChanged(Theme alt, Theme neu)
        {
            base.OnThemeChanged(alt, neu);
            AktualisiereKopfNachThemewechsel();
        }

        protected override void OnRessourcenGeaendert()
        {
            base.OnRessourcenGeaendert();
            AktualisiereKopfNachThemewechsel();
        }

        /// <summary>
        /// Zieht die Wochentagsköpfe nach einem Theme- oder Ressourcenwechsel nach.
        /// </summary>
        private void AktualisiereKopfNachThemewechsel()
        {
            // In year and decade mode the day grids are hidden. A switch back runs ModusGeaendert,
            // whose Aktualisiere rebuilds the headers.
            if (DisplayMode != CalendarMode.Month)
                return;
            var format = Format;
            var erster = FirstDayOfWeek;
            for (int i = 0; i < _bloecke.Length; i++)
                if (_bloecke[i].Wochentage != null)
                    AktualisiereKopf(format, _bloecke[i], erster);
        }

        private void AktualisiereWochennummern(Kalenderformat format, Monatsblock b, Monatsraster raster)
        {
            if (b.Nummern == null)
                return;
            bool sichtbar = ShowWeekNumbers;
            var sicht = sichtbar ? UI.Visibility.Visible : UI.Visibility.Collapsed;
            if (b.NummernKopf != null && b.NummernKopf.Visibility != sicht)
                b.NummernKopf.Visibility = sicht;
            var knoepfe = b.Tage!;
            for (int z = 0; z < b.Nummern.Length; z++)
            {
                if (b.Nummern[z].Visibility != sicht)
                    b.Nummern[z].Visibility = sicht;
                if (sichtbar)
                {
                    // A row gets a number only if at least one of its seven buttons shows a date,
                    // so rows left blank stay empty. Numbers outside 1 to 53, including the 0 used
                    // for empty rows, show no text.
                    bool gefuellt = false;
                    for (int s = 0; s < 7 && !gefuellt; s++)
                        gefuellt = knoepfe[z * 7 + s].HatDatum;
                    int nummer = gefuellt ? raster.Wochennummer(z, format) : 0;
                    b.Nummern[z].SetzeText(nummer is >= 1 and <= 53
                        ? Zahlen[nummer - 1].AsSpan() : default);
                }
            }
        }

        /// <summary>Schaltet zwischen Tages- und Monats-/Jahresebene um.</summary>
        private void ZeigeEbene(CalendarMode modus)
        {
            // Month mode shows block 0's grid and every further host and hides the month-button
            // area; the other modes do the reverse.
            var tage = modus == CalendarMode.Month ? UI.Visibility.Visible : UI.Visibility.Hidden;
            var monate = modus == CalendarMode.Month ? UI.Visibility.Hidden : UI.Visibility.Visible;
            if (_bloecke.Length != 0 && _bloecke[0].Gitter is { } g
                && g.Visibility != tage)
                g.Visibility = tage;
            for (int i = 1; i < _bloecke.Length; i++)
            {
                if (_bloecke[i].Host is { } h && h.Visibility != tage)
                    h.Visibility = tage;
            }
            if (_monateFlaeche is { } m && m.Visibility != monate)
                m.Visibility = monate;
        }

        /// <summary>
        /// Titeltext: Monat-Jahr, Jahr oder Jahrzehnt, je nach Modus.
        /// </summary>
        private void AktualisiereTitel(Kalenderformat format, DateTime monat, CalendarMode modus, Monatsblock b)
        {
            if (b.Titel is not { } titel)
                return;
            // A result of 0 clears the title.
            int n = Titeltext(format, monat, modus, _titelPuffer);
            titel.SetzeText(n > 0 ? _titelPuffer.AsSpan(0, n) : default);
        }

        /// <summary>Blendet den Heute-Knopf ein oder aus und beschriftet ihn.</summary>
        private void AktualisiereHeute(Kalenderformat format, DateTime heute)
        {
            var knopf = _heuteKnopf;
            if (knopf == null)
                return;
            // Whether the button is attached is read from VisualParent, so it is added or removed
            // only when that differs from HeuteZeileSichtbar.
            bool sichtbar = HeuteZeileSichtbar;
            bool eingehaengt = knopf.VisualParent != null;
            if (sichtbar != eingehaengt)
            {
                if (sichtbar)
                    _heuteEltern?.Children.Add(knopf);
                else
                    _heuteEltern?.Children.Remove(knopf);
            }
            if (!sichtbar || _heuteText is not { } text)
                return;
            Span<char> puffer = stackalloc char[128];
            int n = HeuteText(format, heute, puffer);
            text.SetzeText(n > 0 ? puffer[..n] : default);
        }

        /// <summary>Baut den Satz &quot;Heute: …&quot;; <c>0</c> bei Überlauf des Zielpuffers.</summary>
        private static int HeuteText(Kalenderformat format, DateTime heute, Span<char> ziel)
        {
            // There must be room for the word, ": " and at least one more char. Any failure
            // returns 0, so callers show nothing rather than a cut-off text.
            var wort = Standardtexte.Text(Standardtext.Heute).AsSpan();
            if (wort.Length + 2 >= ziel.Length)
                return 0;
            wort.CopyTo(ziel);
            int o = wort.Length;
            ziel[o++] = ':';
            ziel[o++] = ' ';
            int n = format.Formatiere(heute, format.KurzesDatum, ziel[o..]);
            return n > 0 ? o + n : 0;
        }

        /// <summary>Der Name des Heute-Knopfs.</summary>
        internal string HeuteName()
        {
            // On overflow n is 0 and the name is empty.
            Span<char> puffer = stackalloc char[128];
            int n = HeuteText(Format, HeuteTag, puffer);
            return new string(puffer[..n]);
        }

        /// <summary>
        /// Returns the number of chars written into ziel, or 0 on failure; year mode writes the
        /// four-digit year.
        /// </summary>
        private static int Titeltext(Kalenderformat format, DateTime anzeige,
            CalendarMode modus, Span<char> ziel)
        {
            switch (modus)
            {
                case CalendarMode.Year:
                    return format.Formatiere(anzeige, "yyyy", ziel);
                case CalendarMode.Decade:
                    // Decade example: 2024 gives a = 2020 and the text 2020–2029 in invariant
                    // digits. For years 1 to 9, a = 0 is raised to 1 because DateTime has no year
                    // 0, giving 1–9; the end is capped at 9999.
                    int a = anzeige.Year - anzeige.Year % 10;
                    int s = Math.Max(1, a);
                    int e = Math.Min(9999, a + 9);
                    // m >= ziel.Length leaves no room for the dash; a failed second TryFormat also
                    // returns 0.
                    if (!s.TryFormat(ziel, out int m, ReadOnlySpan<char>.Empty, CultureInfo.InvariantCulture)
                        || m >= ziel.Length)
                        return 0;
                    ziel[m] = '–';
                    return !e.TryFormat(ziel[(m + 1)..], out int n, ReadOnlySpan<char>.Empty, CultureInfo.InvariantCulture)
                        ? 0 : m + 1 + n;
                default:
                    return format.Formatiere(anzeige, format.MonatJahr, ziel);
            }
        }
        #endregion

        #region Tagesknoepfe

        /// <summary>
        /// Der Knopf des aktuellen Tages; hat er kein Datum, der erste
        /// verwendbare Tag der gezeigten Monate.
        /// </summary>
        private CalendarDayButton? ZielKnopf()
        {
            // The first choice is the cursor's cell, if it is in view and has a date. Otherwise
            // the first dated, active button in block order is used, or null if there is none.
            var bloecke = _bloecke;
            if (Finde(_current, DisplayDate, out int b, out int z)
                && bloecke[b].Tage is { } tage && tage[z].HatDatum)
                return tage[z];
            for (int bi = 0; bi < bloecke.Length; bi++)
            {
                if (bloecke[bi].Tage is not { } blockTage)
                    continue;
                for (int i = 0; i < blockTage.Length; i++)
                {
                    if (blockTage[i].HatDatum && !blockTage[i].IsInactive)
                        return blockTage[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Der Tastaturstopp liegt auf dem Zielknopf und sonst nirgends.
        /// </summary>
        private void AktualisiereTabStop()
        {
            // At most one day button across all blocks ends up with IsTabStop set: the one
            // ZielKnopf returns.
            var ziel = ZielKnopf();
            for (int i = 0; i < _bloecke.Length; i++)
            {
                if (_bloecke[i].Tage is not { } tage)
                    continue;
                for (int z = 0; z < tage.Length; z++)
                {
                    bool a = ReferenceEquals(tage[z], ziel);
                    if (tage[z].IsTabStop != a)
                        tage[z].IsTabStop = a;
                }
            }
        }

        /// <summary>
        /// Schaltet Sichtbarkeit und Verfügbarkeit der Blätterknöpfe.
        /// </summary>
        private void AktualisiereNavigation(DateTime anzeige, CalendarMode modus, DateTime? start, DateTime? ende)
        {
            bool zurueck, vor;
            switch (modus)
            {
                case CalendarMode.Year:
                    // Year mode: back needs a year above 1 and above the start's year; forward
                    // needs a year below 9999 and below the end's year.
                    zurueck = anzeige.Year > 1 && (start == null || anzeige.Year > start.Value.Year);
                    vor = anzeige.Year < 9999 && (ende == null || anzeige.Year < ende.Value.Year);
                    break;
                case CalendarMode.Decade:
                    // Decade mode compares the decade's first year. For 2024, jahr = 2020, so
                    // forward stays enabled while 2030 <= 9999 and 2030 <= the end's year.
                    int jahr = anzeige.Year - anzeige.Year % 10;
                    zurueck = jahr > 0 && (start == null || jahr > start.Value.Year);
                    vor = jahr + 10 <= 9999 && (ende == null || jahr + 10 <= ende.Value.Year);
                    break;
                default:
                    // Month mode compares the running month numbers of the first and last shown
                    // month. Example: display January 2024 with 3 months and an end in March 2024
                    // gives a letzter equal to JahrMonat(March 2024), so forward is disabled.
                    int erster = JahrMonat(anzeige);
                    int letzter = erster + Anzahl - 1;
                    zurueck = erster > JahrMonat(DateTime.MinValue)
                        && (start == null || erster > JahrMonat(start.Value));
                    vor = letzter < JahrMonat(DateTime.MaxValue)
                        && (ende == null || letzter < JahrMonat(ende.Value));
                    break;
            }
            // With several months, forward goes on the last block of the first row, index
            // _monateSpalten - 1 (block 2 with 3 columns), and back stays on block 0; every other
            // header button is hidden.
            bool nebeneinander = modus == CalendarMode.Month && Anzahl > 1;
            for (int i = 0; i < _bloecke.Length; i++)
            {
                var b = _bloecke[i];
                SetzeKopfknopf(b.Zurueck, i == 0, zurueck);
                SetzeKopfknopf(b.Vor, nebeneinander ? i == _monateSpalten - 1 : i == 0, vor);
            }
        }

        private static void SetzeKopfknopf(Button? knopf, bool sichtbar, bool aktiv)
        {
            if (knopf == null)
                return;
            var sicht = sichtbar ? UI.Visibility.Visible : UI.Visibility.Hidden;
            if (knopf.Visibility != sicht)
                knopf.Visibility = sicht;
            // IsEnabled is updated only on visible buttons; a hidden one keeps its last state.
            if (sichtbar && knopf.IsEnabled != aktiv)
                knopf.IsEnabled = aktiv;
        }

        /// <summary>
        /// Hat ein Tages- oder Monatsknopf dieses Steuerelements den Fokus?
        /// </summary>
        private bool FokusImGitter()
        {
            var monate = _monate;
            var bloecke = _bloecke;
            for (int b = 0; b < bloecke.Length; b++)
            {
                if (bloecke[b].Tage is { } tage)
                    for (int i = 0; i < tage.Length; i++)
                        if (tage[i].IsFocused)
                            return true;
            }
            if (monate != null)
                for (int i = 0; i < monate.Length; i++)
                    if (monate[i].IsFocused)
                        return true;
            return false;
        }

        /// <summary>
        /// Gibt dem Zielknopf den Fokus.
        /// </summary>
        private void FokussiereAktuellen()
        {
            // Outside month mode focus goes to the month or year button; in month mode it goes to
            // ZielKnopf, and only when that button is not already focused.
            if (DisplayMode != CalendarMode.Month)
            {
                FokussiereMonatsknopf();
                return;
            }
            var ziel = ZielKnopf();
            if (ziel is { IsFocused: false })
                ziel.Focus();
        }

        /// <summary>
        /// Folgt dem Fokus auf Tages- und Monatsknöpfen dieses Steuerelements.
        /// </summary>
        private void FokusWechsel(object? quelle, bool erhalten)
        {
            // Focus on one of our month or year buttons in year or decade mode moves DisplayDate
            // to that button's month or year through FolgeMonatsfokus.
            if (quelle is CalendarButton k && k.Besitzer == this)
            {
                _fokusAufTag = erhalten;
                if (erhalten && k.HatDatum && DisplayMode != CalendarMode.Month)
                    FolgeMonatsfokus(k.Datum);
                return;
            }
            if (quelle is not CalendarDayButton t || t.Besitzer != this)
                return;
            _fokusAufTag = erhalten;
            // A newly focused day becomes the cursor, and the tab stop follows it without a full
            // refresh.
            if (erhalten && t.HatDatum && t.Datum != _current)
            {
                _current = t.Datum;
                AktualisiereTabStop();
            }
        }

        #region Schnittstelle fuer die Automation

        /// <summary>
        /// Die Zelle eines Tages- oder Monatsgitters; außerhalb <c>null</c>.
        /// </summary>
        internal UIElement? Zelle(bool monatsgitter, int block, int zeile, int spalte)
        {
            // Day grids have 7 cells per row and the month grid has 4; for example, row 2, column
            // 1 of the month grid is button 2 * 4 + 1 = 9.
            if (monatsgitter)
                return (uint)block < (uint)_bloecke.Length
                    && _bloecke[block].Tage is { } t
                    && (uint)(zeile * 7 + spalte) < (uint)t.Length
                    ? t[zeile * 7 + spalte] : null;
            var m = _monate;
            return m != null && (uint)(zeile * 4 + spalte) < (uint)m.Length ? m[zeile * 4 + spalte] : null;
        }

        /// <summary>Das Monatsgitter des Blocks.</summary>
        internal UIElement? Monatsgitter(int block)
            => (uint)block < (uint)_bloecke.Length ? _bloecke[block].Gitter : null;

        /// <summary>Der zugängliche Name eines Kopfknopfs.</summary>
        internal string KnopfName(Knopfart art, int block) => art switch
        {
            Knopfart.Zurueck => Standardtexte.Text(DisplayMode switch
            {
                CalendarMode.Month => Standardtext.VorherigerMonat,
                CalendarMode.Year => Standardtext.VorherigesJahr,
                _ => Standardtext.VorherigesJahrzehnt,
            }),
            Knopfart.Vor => Standardtexte.Text(DisplayMode switch
            {
                CalendarMode.Month => Standardtext.NaechsterMonat,
                CalendarMode.Year => Standardtext.NaechstesJahr,
                _ => Standardtext.NaechstesJahrzehnt,
            }),
            _ => art != Knopfart.Heute
                ? Monatstitel(block) : HeuteName(),
        };

        #endregion

        /// <summary>Die Kalenderwochennummer einer Zeile im Monat <paramref name="block"/>.</summary>
        internal int Wochennummer(int block, int zeile)
        {
            if (ErsterMonat(DisplayDate, block) is not { } t)
                return 0;
            return Monatsraster.Fuer(t, FirstDayOfWeek).Wochennummer(zeile, Format);
        }

        /// <summary>
        /// Sammelt die gewählten Tagesknöpfe in der Reihenfolge der Blöcke.
        /// </summary>
        internal void SammleAuswahl(List<UIElement> ziel)
        {
            // Day buttons are shown only in month mode; in year and decade mode nothing is added.
            if (DisplayMode != CalendarMode.Month)
                return;
            for (int b = 0; b < _bloecke.Length; b++)
            {
                if (_bloecke[b].Tage is not { } tage)
                    continue;
                for (int i = 0; i < tage.Length; i++)
                    if (tage[i].HatDatum && tage[i].IsSelected)
                        ziel.Add(tage[i]);
            }
        }

        #endregion

        #region Auswahl

        /// <summary>
        /// Wählt einen Tag über die Automation; in den Bereichsarten wird er zum Anker.
        /// </summary>
        internal void PeerWaehle(DateTime tag)
        {
            // Waehle skips a blocked day without an error, but in range modes the day becomes the
            // anchor anyway.
            PruefeAuswahl();
            Waehle(tag);
            if (SelectionMode is CalendarSelectionMode.SingleRange
                or CalendarSelectionMode.MultipleRange)
                _anker = tag;
        }

        internal void PeerFuegeHinzu(DateTime tag)
        {
            PruefeAuswahl();
            // An already selected day is a no-op. A second day is accepted only in MultipleRange;
            // otherwise InvalidOperationException is thrown.
            if (SelectedDates.EnthaeltTag(tag))
                return;
            if (SelectionMode != CalendarSelectionMode.MultipleRange
                && SelectedDates.Count > 0)
                throw new InvalidOperationException("Der Kalender erlaubt nur eine Auswahl.");
            SelectedDates.AddRangeGekappt(tag, tag, false, MaxAuswahl, SperrFunk);
        }

        internal void PeerEntferne(DateTime tag)
        {
            PruefeAuswahl();
            SelectedDates.EntferneTag(tag);
        }

        private void PruefeAuswahl()
        {
            if (SelectionMode == CalendarSelectionMode.None)
                throw new InvalidOperationException("Der Kalender erlaubt keine Auswahl (SelectionMode = None).");
        }

        /// <summary>
        /// Overridable hooks for derived calendars. Here they give today from Kalenderdienst, a
        /// selection cap of 100000, no forced selection mode, no live range selection, no today
        /// row, a paging step of 1, no bold days and empty callbacks.
        /// </summary>
        internal virtual DateTime HeuteTag => Kalenderdienst.Heute;
        internal virtual int MaxAuswahl => 100000;
        internal virtual CalendarSelectionMode? ErzwungeneAuswahlart => null;
        internal virtual bool AuswahlLaufend => false;
        internal virtual bool HeuteZeileSichtbar => false;
        internal virtual int ScrollSchritt => 1;
        internal virtual bool IstFett(DateTime tag) => false;
        internal virtual void NachAuswahlGeaendert() { }
        internal virtual void BenutzerWahlAbgeschlossen() { }
        internal virtual void HeuteZeileGeklickt() { }
        #endregion

        #region Abhängigkeitsziele

        private void GrenzeGeaendert()
        {
            // The order matters: the end's coercion reads the start, and DisplayDate's coercion
            // reads both. The cursor is then pulled into the new bounds.
            CoerceValue(DisplayDateStartProperty);
            CoerceValue(DisplayDateEndProperty);
            CoerceValue(DisplayDateProperty);
            _current = Kalenderregeln.KoerziereAnzeige(_current, DisplayDateStart, DisplayDateEnd);
            Aktualisiere();
        }

        private void AnzeigeGeaendert(DateTime alt, DateTime neu)
        {
            // The cursor is kept if it is still found in the new view; otherwise it jumps to the
            // new DisplayDate.
            if (!Finde(_current, neu, out _, out _))
                _current = neu;
            Aktualisiere();

            // The cached args are reused unless a handler raised DisplayDateChanged again from
            // inside this raise; then a new instance leaves the outer handler's args intact. The
            // flag's earlier value is restored in finally, so nested raises unwind in order.
            bool benutzt = _anzeigeBenutzt;
            var args = benutzt
                ? new CalendarDateChangedEventArgs(DisplayDateChangedEvent, alt, neu) : _anzeigeArgs;
            args.RemovedDate = alt;
            args.AddedDate = neu;
            // Handled and Source are reset because the reused object still carries them from the
            // last raise.
            args.Handled = false;
            args.Source = null;
            _anzeigeBenutzt = true;
            try { RaiseEvent(args); }
            finally { _anzeigeBenutzt = benutzt; }
        }

        /// <summary>
        /// Same reuse scheme as in AnzeigeGeaendert, for DisplayModeChanged.
        /// </summary>
        private void MeldeModus(CalendarMode alt, CalendarMode neu)
        {
            bool benutzt = _modusBenutzt;
            var args = benutzt
                ? new CalendarModeChangedEventArgs(DisplayModeChangedEvent, alt, neu) : _modusArgs;
            args.OldMode = alt;
            args.NewMode = neu;
            args.Handled = false;
            args.Source = null;
            _modusBenutzt = true;
            try { RaiseEvent(args); }
            finally { _modusBenutzt = benutzt; }
        }

        private void ModusGeaendert(CalendarMode alt, CalendarMode neu)
        {
            // Any level change ends a drag and its preview.
            _hoverEnd = _hoverStart = null;
            _ziehen = false;
            // Leaving month mode moves DisplayDate to the cursor day, so the year or decade view
            // opens around it. Entering month mode puts the cursor on the DisplayDate chosen in
            // the upper levels, coerced into the bounds.
            if (alt == CalendarMode.Month)
                SetValue(DisplayDateProperty, _current);
            else if (neu == CalendarMode.Month)
                _current = Kalenderregeln.KoerziereAnzeige(DisplayDate, DisplayDateStart, DisplayDateEnd);
            // The redraw runs before DisplayModeChanged is raised, so handlers already see the new
            // level in place.
            Aktualisiere();
            MeldeModus(alt, neu);
        }

        /// <summary>
        /// Wechselt die Auswahlart: die gewählten Tage werden verworfen und ein
        /// laufendes Ziehen endet.
        /// </summary>
        private void AuswahlartGeaendert(CalendarSelectionMode neu)
        {
            // Anchor and preview are dropped together with the selected days. The collection
            // receives the new mode before Clear runs.
            _hoverEnd = _hoverStart = _anker = null;
            _ziehen = false;
            SelectedDates.Auswahlart = neu;
            SelectedDates.Clear();
            Aktualisiere();
        }

        private void SelectedDateGeaendert(DateTime? alt, DateTime? neu)
        {
            // _gleiche is set while this control writes SelectedDate from the collection itself,
            // so that write does not flow back into SelectedDates.
            if (_gleiche)
                return;
            try
            {
                // A new date equal to the first selected day leaves the collection as it is; any
                // other date is handed to Ersetze.
                if (neu == null)
                {
                    if (SelectedDates.Count > 0)
                        SelectedDates.Clear();
                }
                else if (SelectedDates.Count == 0 || SelectedDates[0] != neu.Value)
                    SelectedDates.Ersetze(neu.Value);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // When the collection rejects the date, the property is set back to the old value
                // under the guard, so the collection is not touched again, and the exception is
                // reported instead of thrown.
                _gleiche = true;
                try { SetValue(SelectedDateProperty, alt); }
                finally { _gleiche = false; }
                MeldeSicher(ex);
            }
        }
        #endregion

        #region Rückmeldung der Sammlung

        void IKalenderBesitzer.GewaehltGeaendert(
            IReadOnlyList<DateTime> entfernt, IReadOnlyList<DateTime> hinzu)
        {
            // SelectedDate nachziehen, ohne auf die Sammlung zurückzuwirken
            DateTime? neuAnker = SelectedDates.Count > 0 ? SelectedDates[0] : null;
            // SelectedDate follows the first entry of SelectedDates, or null when it is empty.
            DateTime? alt = GetValue(SelectedDateProperty);
            if (neuAnker != alt)
            {
                _gleiche = true;
                try { SetValue(SelectedDateProperty, neuAnker); }
                finally { _gleiche = false; }
            }
            // The coercion of start and end depends on the smallest and largest selected day, so
            // they and DisplayDate are re-coerced after every change.
            CoerceValue(DisplayDateStartProperty);
            CoerceValue(DisplayDateEndProperty);
            CoerceValue(DisplayDateProperty);

            // Only in SingleDate does the cursor jump to the selected day; in range modes it stays
            // where the pointer or keyboard left it.
            if (SelectionMode == CalendarSelectionMode.SingleDate && neuAnker is { } ziel)
                _current = ziel;
            Aktualisiere();

            // A report whose removed and added days match by date raises no event.
            if (!IstAenderung(entfernt, hinzu))
                return;
            // The dates are boxed into object arrays for SelectionChangedEventArgs and passed as
            // added, then removed.
            var hinzuSamt = new object[hinzu.Count];
            for (int i = 0; i < hinzuSamt.Length; i++) hinzuSamt[i] = hinzu[i];
            var entfernteSamt = new object[entfernt.Count];
            for (int i = 0; i < entfernteSamt.Length; i++) entfernteSamt[i] = entfernt[i];
            RaiseEvent(new SelectionChangedEventArgs(SelectedDatesChangedEvent, hinzuSamt, entfernteSamt));
            NachAuswahlGeaendert();
        }

        /// <summary>
        /// Any blackout change redraws, since the blocked look of the cells and the per-cell flags
        /// come from AktualisiereTage.
        /// </summary>
        void IKalenderBesitzer.SperrenGeaendert() => Aktualisiere();

        /// <summary>
        /// Folgt einem gewechselten Standardformat, solange kein eigenes Format gesetzt ist.
        /// </summary>
        private void FormatGeaendert(object? sender, EventArgs e)
        {
            // An InvalidOperationException from the refresh is swallowed here.
            try
            {
                if (Kalenderformat == null)
                    Aktualisiere();
            }
            catch (InvalidOperationException)
            {
            }
        }
        #endregion

        /// <summary>Keine Änderung liegt vor, wenn entfernte und hinzugekommene Tage übereinstimmen.</summary>
        private static bool IstAenderung(IReadOnlyList<DateTime> entfernt, IReadOnlyList<DateTime> hinzu)
        {
            // Different counts mean a change. Otherwise each added day is looked up among the
            // removed days by date: removed {5 May} with added {5 May} gives false, while removed
            // {5 May} with added {6 May} gives true.
            if (entfernt.Count != hinzu.Count)
                return true;
            for (int i = 0; i < hinzu.Count; i++)
            {
                bool gleich = false;
                for (int j = 0; j < entfernt.Count && !gleich; j++)
                    gleich = entfernt[j].Date == hinzu[i].Date;
                if (!gleich)
                    return true;
            }
            return false;
        }

        #region Würfe

        /// <summary>
        /// Meldet eine Ausnahme an die Anwendung; ein Fehler dabei wird verschluckt.
        /// </summary>
        internal static void MeldeSicher(Exception ausnahme)
        {
            try { Anwendung.MeldeAusnahme(ausnahme); }
            catch (Exception) { }
        }

        #endregion

        #region Eingabe

        private static bool Strg(ModifierKeys m) => (m & ModifierKeys.Control) != 0;
        private static bool Umschalt(ModifierKeys m) => (m & ModifierKeys.Shift) != 0;

        private CalendarDayButton? KnopfVon(object? quelle)
        {
            // Walks up from the event source until this control is reached. The first day button
            // on the way is returned only if it belongs to this calendar; a button of another
            // owner ends the walk with null.
            for (Visual? v = quelle as Visual; v != null && !ReferenceEquals(v, this); v = v.VisualParent)
            {
                if (v is CalendarDayButton k)
                    return k.Besitzer == this ? k : null;
            }
            return null;
        }

        /// <summary>
        /// Knopf mit Datum unter dem Zeigerpunkt.
        /// </summary>
        private CalendarDayButton? KnopfUnter(PointerEventArgs e)
        {
            // Hit-tests by geometry over every dated day button of every block, up to 12 * 42 =
            // 504, instead of using the event source. The check is half-open, so a point on the
            // right or bottom edge is outside the button.
            for (int b = 0; b < _bloecke.Length; b++)
            {
                if (_bloecke[b].Tage is not { } tage)
                    continue;
                for (int i = 0; i < tage.Length; i++)
                {
                    if (!tage[i].HatDatum)
                        continue;
                    var p = e.PositionIn(tage[i]);
                    if (p.X >= 0 && p.Y >= 0 && p.X < tage[i].Bounds.Width && p.Y < tage[i].Bounds.Height)
                        return tage[i];
                }
            }
            return null;
        }

        private void ZeigerRunter(object? sender, PointerEventArgs e)
        {
            // Only a left-button press starts a drag, and not while one is already running.
            if (e.GeaenderteTaste != ZeigerTasten.Links || _ziehen)
                return;
            var knopf = KnopfVon(e.Source);
            if (knopf is not { } k || !k.HatDatum)
                return;
            // A press on a blocked day starts nothing and drops the preview start.
            if (k.IsBlackedOut)
            {
                _hoverStart = null;
                return;
            }

            _ziehen = true;
            // The pointer id is stored so that moves and releases of other pointers are ignored;
            // the modifiers are saved for TagGeklickt.
            _zeigerId = e.ZeigerId;
            var tag = k.Datum;
            bool strg = Strg(e.Modifikatoren);
            bool umschalt = Umschalt(e.Modifikatoren);
            _tasten = e.Modifikatoren;
            k.Focus();

            switch (SelectionMode)
            {
                // SingleDate: a plain press selects the day and Ctrl toggles it.
                case CalendarSelectionMode.SingleDate:
                    if (!strg)
                        Waehle(tag);
                    else
                        Umschalten(tag);
                    break;
                case CalendarSelectionMode.SingleRange:
                case CalendarSelectionMode.MultipleRange:
                    // With AuswahlLaufend the range goes into SelectedDates at once, from the
                    // anchor to the day; Shift keeps the old anchor or uses the cursor. Without it
                    // only the preview is set: Shift starts it at the old anchor or cursor,
                    // otherwise the day becomes both anchor and preview start, and ZeigerHoch
                    // commits it.
                    if (AuswahlLaufend)
                    {
                        _anker = umschalt ? _anker ?? _current : tag;
                        SelectedDates.AddRangeGekappt(_anker.Value, tag, true, MaxAuswahl, SperrFunk);
                    }
                    else
                    {
                        _hoverStart = umschalt ? _anker ?? _current : _anker = tag;
                        _hoverEnd = tag;
                    }
                    break;
            }
            // The pressed day becomes the cursor in every selection mode.
            _current = tag;
            Aktualisiere();
        }

        private void ZeigerBewegt(object? sender, PointerEventArgs e)
        {
            if (!_ziehen || e.ZeigerId != _zeigerId)
                return;
            var knopf = KnopfUnter(e);
            // Nothing happens off the buttons, on blocked days, or while the pointer stays on the
            // cursor day, so moving within one button does not redraw.
            if (knopf == null || knopf.IsBlackedOut || knopf.Datum == _current)
                return;
            var tag = knopf.Datum;
            switch (SelectionMode)
            {
                case CalendarSelectionMode.SingleDate:
                    // In SingleDate, dragging moves the single selection along.
                    Waehle(tag);
                    break;
                case CalendarSelectionMode.SingleRange:
                case CalendarSelectionMode.MultipleRange:
                    // Live range: from the anchor to the current day, replacing the selection;
                    // without an anchor the day itself is used as the start.
                    if (AuswahlLaufend)
                        SelectedDates.AddRangeGekappt(_anker.GetValueOrDefault(tag), tag, true, MaxAuswahl, SperrFunk);
                    else
                        _hoverEnd = tag;
                    break;
            }
            _current = tag;
            Aktualisiere();
            // Focus follows the pointer, so the keyboard continues from the last dragged day.
            if (!knopf.IsFocused)
                knopf.Focus();
        }

        private void ZeigerHoch(object? sender, PointerEventArgs e)
        {
            if (!_ziehen || e.ZeigerId != _zeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
                return;
            _ziehen = false;
            var knopf = KnopfUnter(e);
            // The end day is the dated button under the pointer, else the last preview end, else
            // the cursor.
            var tag = knopf is { HatDatum: true } k ? k.Datum : _hoverEnd ?? _current;
            bool strg = Strg(e.Modifikatoren);
            var start = _hoverStart;
            // The preview is read and cleared before any selection call, so the redraws from those
            // calls no longer show it.
            var ende = _hoverEnd ?? tag;
            _hoverEnd = _hoverStart = null;
            var modus = SelectionMode;
            // Only a preview started in a range mode is committed; in SingleDate the press has
            // already selected.
            if (start is { } anfang && modus is CalendarSelectionMode.SingleRange
                or CalendarSelectionMode.MultipleRange)
            {
                // A Ctrl click without movement in MultipleRange toggles that day instead of
                // adding a one-day range.
                if (strg && anfang == ende && modus == CalendarSelectionMode.MultipleRange)
                    Umschalten(anfang);
                else
                {
                    // MultipleRange hängt mit Strg an, sonst wird ersetzt.
                    bool ersetze = !(modus == CalendarSelectionMode.MultipleRange && strg);
                    SelectedDates.AddRangeGekappt(anfang, ende, ersetze, MaxAuswahl, SperrFunk);
                }
            }
            _tasten = ModifierKeys.None;
            // The cursor then moves to the end day with scrolling and focus. TagBestaetigt fires
            // only when the release was on a dated, unblocked button.
            AmTagGeklickt(tag);
            BenutzerWahlAbgeschlossen();
            if (knopf != null && knopf.HatDatum && !knopf.IsBlackedOut)
                MeldeTagBestaetigt(tag);
        }

        private void ZeigerVerloren(object? sender, PointerEventArgs e)
        {
            // Losing capture cancels the drag and preview without changing the selection.
            if (!_ziehen || e.ZeigerId != _zeigerId)
                return;
            _tasten = ModifierKeys.None;
            _ziehen = false;
            _hoverEnd = _hoverStart = null;
            Aktualisiere();
        }

        private void RadGedreht(object? sender, PointerWheelEventArgs e)
        {
            // A positive wheel delta pages back and a negative one pages forward, by the same
            // steps as the header buttons.
            if (e.RadY == 0)
                return;
            e.Handled = true;
            Blaettere(e.RadY > 0 ? -1 : 1);
        }

        /// <summary>Vollständiger Klickablauf auf einen Tag.</summary>
        internal void TagGeklickt(CalendarDayButton knopf)
        {
            // Ignored during a drag, for buttons of another owner, for empty buttons and for
            // blocked days.
            if (_ziehen || knopf.Besitzer != this || !knopf.HatDatum || knopf.IsBlackedOut)
                return;
            var tag = knopf.Datum;
            // Modifiers come from _tasten, the state saved at the last pointer or key press, and
            // are reset at once.
            bool strg = Strg(_tasten);
            bool umschalt = Umschalt(_tasten);
            _tasten = ModifierKeys.None;
            switch (SelectionMode)
            {
                case CalendarSelectionMode.SingleDate:
                    if (!strg)
                        Waehle(tag);
                    else
                        Umschalten(tag);
                    break;
                // SingleRange: Shift replaces the selection with the range from the anchor (or the
                // cursor) to the day; a plain click selects only the day and anchors there.
                case CalendarSelectionMode.SingleRange:
                    if (umschalt)
                        SelectedDates.AddRangeGekappt(_anker ?? _current, tag, true, MaxAuswahl, SperrFunk);
                    else
                    {
                        Waehle(tag);
                        _anker = tag;
                    }
                    break;
                // MultipleRange: Shift adds the range from the anchor and replaces the selection
                // unless Ctrl is also held; a plain click selects the day and anchors there; Ctrl
                // alone toggles the day.
                case CalendarSelectionMode.MultipleRange:
                    if (umschalt)
                        SelectedDates.AddRangeGekappt(_anker ?? _current, tag, !strg, MaxAuswahl, SperrFunk);
                    else if (!strg)
                    {
                        Waehle(tag);
                        _anker = tag;
                    }
                    else
                        Umschalten(tag);
                    break;
            }
            AmTagGeklickt(tag);
            BenutzerWahlAbgeschlossen();
            MeldeTagBestaetigt(tag);
        }

        /// <summary>
        /// Ein Tag wurde durch Klick bestätigt.
        /// </summary>
        internal event Action<DateTime>? TagBestaetigt;

        private void MeldeTagBestaetigt(DateTime tag)
        {
            // The exception filter calls Anwendung.MeldeAusnahme. The exception is swallowed only
            // when that call returns true; otherwise it propagates to the caller.
            try { TagBestaetigt?.Invoke(tag); }
            catch (Exception ausnahme) when (Anwendung.MeldeAusnahme(ausnahme)) { }
        }

        /// <summary>
        /// Wechselt in die Monatsansicht, zeigt den Tag und fordert den Fokus für ihn an.
        /// </summary>
        internal void FokussiereTag(DateTime tag)
        {
            // Switching to month mode first lets ModusGeaendert run before DisplayDate is set.
            // Focus is then requested through _fokusAnfrage and InvalidateArrange, so
            // ArrangeOverride sets it once the new buttons are laid out.
            if (DisplayMode != CalendarMode.Month)
                DisplayMode = CalendarMode.Month;
            SetValue(DisplayDateProperty, tag);
            _current = Kalenderregeln.KoerziereAnzeige(tag, DisplayDateStart, DisplayDateEnd);
            _fokusAnfrage = true;
            Aktualisiere();
            InvalidateArrange();
        }

        /// <summary>
        /// Ersetzt die Auswahl durch den Tag, sofern er wählbar ist.
        /// </summary>
        private void Waehle(DateTime tag)
        {
            // Replaces the whole selection with this one day (third argument true); blocked days
            // and SelectionMode None leave the selection unchanged.
            if (SelectionMode == CalendarSelectionMode.None
                || WahlGesperrt(tag))
                return;
            SelectedDates.AddRangeGekappt(tag, tag, true, MaxAuswahl, SperrFunk);
        }

        private void Umschalten(DateTime tag)
        {
            if (SelectionMode == CalendarSelectionMode.None
                || WahlGesperrt(tag))
                return;
            // A selected day is removed. An unselected one is added, which in SingleDate means
            // replacing the previous day.
            if (SelectedDates.EnthaeltTag(tag))
            {
                SelectedDates.EntferneTag(tag);
                return;
            }
            if (SelectionMode == CalendarSelectionMode.SingleDate)
            {
                Waehle(tag);
                return;
            }
            SelectedDates.AddRangeGekappt(tag, tag, false, MaxAuswahl, SperrFunk);
        }

        /// <summary>
        /// Macht den geklickten Tag zum aktuellen, blättert bei Bedarf und holt den Fokus.
        /// </summary>
        private void AmTagGeklickt(DateTime tag)
        {
            // If DisplayDate changes, its handler already redraws, so only focus is needed once
            // the day is in view; if the day is still out of view, a refresh runs instead. A day
            // already in view is redrawn and then focused.
            _current = Kalenderregeln.KoerziereAnzeige(tag, DisplayDateStart, DisplayDateEnd);
            if (!MonatSichtbar(tag))
            {
                SetValue(DisplayDateProperty, ZielAnzeige(tag));
                if (MonatSichtbar(tag))
                    FokussiereAktuellen();
                else
                    Aktualisiere();
            }
            else
            {
                Aktualisiere();
                FokussiereAktuellen();
            }
        }

        /// <summary>
        /// Blättert die Anzeige um <see cref="ScrollSchritt"/> Monate, im Jahr- und
        /// Jahrzehntmodus um ein Jahr bzw. zehn Jahre.
        /// </summary>
        internal void Blaettere(int richtung)
        {
            if (DisplayMode != CalendarMode.Month)
            {
                // Year mode steps one year and decade mode ten; an overflow past year 1 or 9999
                // leaves DisplayDate unchanged.
                if (AddJahre(DisplayDate, DisplayMode == CalendarMode.Year ? richtung : richtung * 10) is { } z)
                    SetValue(DisplayDateProperty, z);
                return;
            }
            // A ScrollSchritt below 1 is raised to 1; an overflowing target month ends the call
            // without change.
            int s = richtung * Math.Max(1, ScrollSchritt);
            var erster = new DateTime(DisplayDate.Year, DisplayDate.Month, 1,
                0, 0, 0, DisplayDate.Kind);
            var ziel = AddMonate(erster, s);
            if (ziel is not { } d)
                return;
            // With several months and an end date, paging forward stops where the last block
            // reaches the end's month. Example: display January 2024, 3 months, end May 2024 gives
            // verteilt = 4 - 2 = 2, so a step of 3 becomes 2 and the view shows March to May. If
            // verteilt is 0 or less, paging forward does nothing.
            if (s > 0 && Anzahl > 1 && DisplayDateEnd is { } ende
                && JahrMonat(ende) - (Anzahl - 1) - JahrMonat(erster) is int verteilt and > 0)
            {
                if (verteilt < s)
                    d = AddMonate(erster, s = verteilt) ?? d;
            }
            else if (s > 0 && Anzahl > 1 && DisplayDateEnd != null)
            {
                return;
            }
            // The cursor moves by the same number of months and is coerced into the bounds; if it
            // ends outside the new view, it is put on DisplayDate.
            _current = AddMonate(_current, s) is { } weiter ? weiter : d;
            _current = Kalenderregeln.KoerziereAnzeige(_current, DisplayDateStart, DisplayDateEnd);
            SetValue(DisplayDateProperty, d);
            if (_bloecke.Length != 0 && !Finde(_current, DisplayDate, out _, out _))
                _current = DisplayDate;
        }

        private static DateTime? AddMonate(DateTime d, int monate)
        {
            try { return d.AddMonths(monate); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
        /// <summary>
        /// Adds whole days through ticks, computed in long, and returns null instead of throwing
        /// when the result leaves the DateTime range.
        /// </summary>
        private static DateTime? AddTage(DateTime d, int tage)
        {
            long t = d.Ticks + tage * TimeSpan.TicksPerDay;
            return t < DateTime.MinValue.Ticks || t > DateTime.MaxValue.Ticks
                ? null : new DateTime(t, d.Kind);
        }

        private void TasteHoch(object? sender, KeyEventArgs e)
            => _tasten = ModifierKeys.None;

        private void TasteRunter(object? sender, KeyEventArgs e)
        {
            // The key is mapped through Schreibrichtung.Waagrecht for this control before
            // matching. The modifiers are saved for TagGeklickt even when the key has already been
            // handled.
            var taste = Schreibrichtung.Waagrecht(this, e.Key);
            _tasten = e.Modifikatoren;
            if (e.Handled)
                return;
            // Outside month mode, keys count only when they come from a month button of this
            // calendar.
            if (DisplayMode != CalendarMode.Month)
            {
                if (!QuelleImMonatsgitter(e.Source))
                    return;
                // Combinations with Alt or the Windows key are left unhandled, here and in month
                // mode below.
                if ((e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
                    return;
                if (VerarbeiteJahrestaste(taste, Strg(e.Modifikatoren)))
                    e.Handled = true;
                return;
            }
            if (KnopfVon(e.Source) == null)
                return;
            if ((e.Modifikatoren & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
                return;

            var strg = Strg(e.Modifikatoren);
            var umschalt = Umschalt(e.Modifikatoren);
            DateTime? ziel;
            switch (taste)
            {
                // Ctrl+Up goes to year mode, and Ctrl+Down without Shift is not handled. Up and
                // Down move a week, Left and Right a day, PageUp and PageDown a month, and Home
                // and End go to the first or last day of the cursor's block month.
                case Key.Up:
                    if (strg)
                    {
                        e.Handled = true;
                        DisplayMode = CalendarMode.Year;
                        return;
                    }
                    ziel = AddTage(_current, -7);
                    break;
                case Key.Down:
                    if (strg && !umschalt)
                        return;
                    ziel = AddTage(_current, 7);
                    break;
                case Key.Left:
                    ziel = AddTage(_current, -1);
                    break;
                case Key.Right:
                    ziel = AddTage(_current, 1);
                    break;
                case Key.PageUp:
                    ziel = AddMonate(_current, -1);
                    break;
                case Key.PageDown:
                    ziel = AddMonate(_current, 1);
                    break;
                case Key.Home:
                    var a = MonatDesCursors();
                    ziel = new DateTime(a.Year, a.Month, 1, 0, 0, 0, a.Kind);
                    break;
                case Key.End:
                    var b = MonatDesCursors();
                    ziel = new DateTime(b.Year, b.Month, DateTime.DaysInMonth(b.Year, b.Month),
                        0, 0, 0, b.Kind);
                    break;
                default:
                    return;
            }
            // Every matched key is marked handled, even when the target overflows and nothing
            // moves.
            e.Handled = true;
            if (ziel is { } d)
                Gehe(d, umschalt);
        }

        /// <summary>Der Tag liegt zwischen <see cref="DisplayDateStart"/> und <see cref="DisplayDateEnd"/>.</summary>
        private bool GueltigFuerTastatur(DateTime tag)
        {
            if (DisplayDateStart is { } s && tag < s.Date
                || DisplayDateEnd is { } e && tag > e.Date)
                return false;
            return true;
        }

        /// <summary>Ist der gezeigte Knopf dieses Tages gesperrt?</summary>
        private bool PrueferGesperrt(DateTime tag)
        {
            // Reads the flags AktualisiereTage stored for the shown cells. A day out of view, or a
            // cell that does not show this date, counts as not blocked.
            if (!Finde(tag, DisplayDate, out int b, out int z))
                return false;
            var block = _bloecke[b];
            var tage = block.Tage;
            return tage != null && tage[z].HatDatum && tage[z].Datum == tag.Date && block.Gesperrt![z];
        }

        /// <summary>Der erste Tag des Monats, in dessen Block der aktuelle Tag liegt.</summary>
        private DateTime MonatDesCursors()
        {
            int n = Anzahl;
            int i = Math.Clamp((_current.Year - DisplayDate.Year) * MaxMonateGesamt
                + _current.Month - DisplayDate.Month, 0, Math.Max(n - 1, 0));
            return ErsterMonat(DisplayDate, i) is { } e
                ? e
                : new DateTime(DisplayDate.Year, DisplayDate.Month, 1, 0, 0, 0, DisplayDate.Kind);
        }

        /// <summary>
        /// The delegate is created on first use and then reused for every AddRangeGekappt call.
        /// </summary>
        private Func<DateTime, bool> SperrFunk => _sperrFunk ??= PrueferGesperrt;

        private bool WahlGesperrt(DateTime tag)
            => !Kalenderregeln.IstWaehlbar(tag, BlackoutDates) || PrueferGesperrt(tag);

        /// <summary>
        /// Example: anchor 10 May and target 3 May are checked as 3 to 10 May. The range is blocked
        /// if BlackoutDates contains any day in it, or if any shown cell in it was flagged by
        /// IstGesperrt.
        /// </summary>
        private bool BereichGesperrt(DateTime a, DateTime b)
        {
            var r = a <= b ? new CalendarDateRange(a, b) : new CalendarDateRange(b, a);
            if (BlackoutDates.ContainsAny(r))
                return true;
            for (int i = 0; i < _bloecke.Length; i++)
            {
                if (_bloecke[i].Tage is not { } tage)
                    continue;
                var sperren = _bloecke[i].Gesperrt!;
                for (int j = 0; j < tage.Length; j++)
                    if (sperren[j] && tage[j].HatDatum && tage[j].Datum >= r.Start && tage[j].Datum <= r.End)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Bewegt den aktuellen Tag per Tastatur und passt die Auswahl an.
        /// </summary>
        private void Gehe(DateTime ziel, bool umschalt)
        {
            // Targets before DisplayDateStart or after DisplayDateEnd are ignored, so the cursor
            // stops at the bounds.
            if (!GueltigFuerTastatur(ziel))
                return;
            // A Shift move in a range mode without an anchor anchors at the cursor first.
            if (umschalt && SelectionMode is CalendarSelectionMode.SingleRange
                or CalendarSelectionMode.MultipleRange && _anker == null)
                _anker = _current;
            // The cursor is set before DisplayDate changes, so AnzeigeGeaendert finds it in the
            // new view and keeps it.
            if (!MonatSichtbar(ziel))
            {
                _current = ziel;
                SetValue(DisplayDateProperty, ZielAnzeige(ziel));
            }
            bool sperr = WahlGesperrt(ziel);
            switch (SelectionMode)
            {
                case CalendarSelectionMode.SingleDate:
                    if (!sperr)
                        Waehle(ziel);
                    break;
                case CalendarSelectionMode.None:
                    break;
                default:
                    // Shift extends from the anchor and replaces the selection, but only when no
                    // day in between is blocked. Without Shift the target becomes the anchor and
                    // is selected alone if it is selectable.
                    if (umschalt)
                    {
                        var anker = _anker ?? _current;
                        _anker = anker;
                        if (!BereichGesperrt(anker, ziel))
                            SelectedDates.AddRangeGekappt(anker, ziel, true, MaxAuswahl, SperrFunk);
                    }
                    else
                    {
                        _anker = ziel;
                        if (!sperr)
                            Waehle(ziel);
                    }
                    break;
            }
            // The cursor moves to the target even when nothing was selected, with scrolling and
            // focus.
            AmTagGeklickt(ziel);
        }
        #endregion

        #region Uhr

        /// <summary>
        /// Meldet den Kalender beim ersten Zeichnen für den Tageswechsel an und
        /// prüft, ob sich der heutige Tag geändert hat.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            if (!_angemeldet)
            {
                _angemeldet = true;
                Tageswechsel.Melde(this);
            }
            PruefeHeute();
        }

        /// <summary>
        /// Runs on every render but works only when HeuteTag differs from _heute. It then updates
        /// the today button and the today mark of each dated day button without a full
        /// Aktualisiere, and notifies AutomationBeobachtung.
        /// </summary>
        internal void PruefeHeute()
        {
            var jetzt = HeuteTag;
            if (jetzt == _heute)
                return;
            _heute = jetzt;
            AktualisiereHeute(Format, jetzt);
            // In year and decade mode the day buttons are hidden; the next switch to month mode
            // redraws them with the new date.
            if (DisplayMode != CalendarMode.Month)
                return;
            bool hervorheben = IsTodayHighlighted;
            for (int i = 0; i < _bloecke.Length; i++)
            {
                if (_bloecke[i].Tage is not { } tage)
                    continue;
                for (int z = 0; z < tage.Length; z++)
                {
                    var k = tage[z];
                    if (k.HatDatum)
                        k.SetzeHeute(hervorheben && k.Datum == jetzt);
                }
            }
            AutomationBeobachtung.Geaendert(this);
        }
        #endregion

        /// <returns><see langword="null"/> bei Überlauf.</returns>
        private static DateTime? AddJahre(DateTime d, int jahre)
        {
            try { return d.AddYears(jahre); }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        #region Jahr- und Jahrzehntmodus

        /// <summary>
        /// Beschriftet die Monats- bzw. Jahresknöpfe und legt den Tastaturstopp auf sie.
        /// </summary>
        private void AktualisiereJahre(Kalenderformat format, DateTime anzeige,
            CalendarMode modus, DateTime? start, DateTime? ende)
        {
            if (_monate is not { } knoepfe)
                return;
            // Whether anything is selected is read once, so an empty selection skips the
            // per-button range lookup.
            bool gewaehlt = SelectedDates.Count > 0;
            if (modus == CalendarMode.Year)
            {
                // Year mode: button i gets the month from Jahresraster and the text MonateKurz[i].
                // It is usable when its month overlaps the bounds by date; for example, with a
                // start of 15 March, March is usable because 31 March is not before the start, but
                // February is not.
                var raster = Jahresraster.Fuer(anzeige);
                for (int i = 0; i < knoepfe.Length; i++)
                {
                    if (raster.Monat(i) is not { } erster)
                    {
                        knoepfe[i].Setze(null, default, true, false, false);
                        continue;
                    }
                    var letzter = new DateTime(erster.Year, erster.Month,
                        DateTime.DaysInMonth(erster.Year, erster.Month), 0, 0, 0, erster.Kind);
                    bool nutzbar = (start == null || letzter >= start.Value.Date)
                        && (ende == null || erster <= ende.Value.Date);
                    knoepfe[i].Setze(erster, format.MonateKurz[i].AsSpan(), false,
                        gewaehlt && SelectedDates.EnthaeltTagIn(erster.Ticks, letzter.Ticks), nutzbar);
                }
            }
            else
            {
                // Decade mode: each button gets a year from Jahrzehntraster, and years outside the
                // decade are flagged through !ImJahrzehnt. A year is usable when it overlaps the
                // bounds by date.
                var raster = Jahrzehntraster.Fuer(anzeige.Year);
                Span<char> puffer = stackalloc char[8];
                for (int i = 0; i < knoepfe.Length; i++)
                {
                    if (raster.Jahr(i) is not { } jahr)
                    {
                        knoepfe[i].Setze(null, default, true, false, false);
                        continue;
                    }
                    var erster = new DateTime(jahr, 1, 1, 0, 0, 0, anzeige.Kind);
                    var letzter = new DateTime(jahr, 12, 31, 0, 0, 0, anzeige.Kind);
                    bool nutzbar = (start == null || letzter >= start.Value.Date)
                        && (ende == null || erster <= ende.Value.Date);
                    // An 8-char buffer holds any year up to 9999 in invariant digits.
                    jahr.TryFormat(puffer, out int n, default, CultureInfo.InvariantCulture);
                    knoepfe[i].Setze(erster, puffer[..n], !raster.ImJahrzehnt(i),
                        gewaehlt && SelectedDates.EnthaeltTagIn(erster.Ticks, letzter.Ticks), nutzbar);
                }
            }
            // Im Jahr- und Jahrzehntmodus liegt der Tastaturstopp auf den Monatsknöpfen.
            for (int b = 0; b < _bloecke.Length; b++)
                if (_bloecke[b].Tage is { } tage)
                    for (int z = 0; z < tage.Length; z++)
                        if (tage[z].IsTabStop)
                            tage[z].IsTabStop = false;
            // Day buttons are hidden in this mode, so their tab stops were removed above; at most
            // one month button becomes the tab stop.
            int zielKnopf = AktuellerMonatsknopf();
            for (int i = 0; i < knoepfe.Length; i++)
            {
                bool stopp = i == zielKnopf;
                if (knoepfe[i].IsTabStop != stopp)
                    knoepfe[i].IsTabStop = stopp;
            }
        }

        /// <summary>Index des Knopfs, der die Anzeige zeigt, sonst des ersten verwendbaren.</summary>
        private int AktuellerMonatsknopf()
        {
            if (_monate is not { } knoepfe)
                return -1;
            var d = DisplayDate;
            // Year mode uses month - 1. Decade mode uses Year - (decade start - 1), so for 2024
            // the index is 2024 - 2019 = 5; this formula maps 2019 to 0 and 2020 to 1.
            int i = DisplayMode == CalendarMode.Year
                ? d.Month - 1
                : d.Year - (d.Year - d.Year % 10 - 1);
            // Falls back to the first dated, enabled button, or -1 if there is none.
            if ((uint)i < (uint)knoepfe.Length && knoepfe[i].HatDatum && knoepfe[i].IsEnabled)
                return i;
            for (int k = 0; k < knoepfe.Length; k++)
                if (knoepfe[k].HatDatum && knoepfe[k].IsEnabled)
                    return k;
            return -1;
        }

        /// <summary>Gibt dem aktuellen Monatsknopf den Fokus.</summary>
        private void FokussiereMonatsknopf()
        {
            int i = AktuellerMonatsknopf();
            if (i >= 0 && _monate is { } knoepfe && !knoepfe[i].IsFocused)
                knoepfe[i].Focus();
        }

        /// <summary>Klick auf einen Monats- oder Jahresknopf: eine Ebene tiefer.</summary>
        internal void ButtonGeklickt(CalendarButton knopf)
        {
            // Disabled buttons, empty buttons and buttons of another owner are ignored.
            if (knopf.Besitzer != this || !knopf.HatDatum || !knopf.IsEnabled)
                return;
            var wert = knopf.Datum;
            // Year mode: the clicked month becomes DisplayDate and the view drops to month mode.
            // Decade mode: the clicked year is combined with the current month on day 1 and the
            // view drops to year mode.
            if (DisplayMode == CalendarMode.Year)
            {
                SetValue(DisplayDateProperty, wert);
                DisplayMode = CalendarMode.Month;
            }
            else if (DisplayMode == CalendarMode.Decade)
            {
                var alt = DisplayDate;
                SetValue(DisplayDateProperty,
                    new DateTime(wert.Year, alt.Month, 1, 0, 0, 0, alt.Kind));
                DisplayMode = CalendarMode.Year;
            }
            // Focus then goes to the matching button of the new level.
            FokussiereAktuellen();
        }

        /// <summary>
        /// Zieht die Anzeige dem fokussierten Monats- oder Jahresknopf nach.
        /// </summary>
        private void FolgeMonatsfokus(DateTime knopfDatum)
        {
            // In year mode the button's month is followed; in decade mode the current month is
            // kept and only the year changes. The day is kept where possible: a display of 31
            // January 2024 with focus moving to the February 2024 button gives 29 February 2024.
            var alt = DisplayDate;
            int monat = DisplayMode == CalendarMode.Year ? knopfDatum.Month : alt.Month;
            // No SetValue when year and month already match.
            if (knopfDatum.Year == alt.Year && monat == alt.Month)
                return;
            var ziel = new DateTime(knopfDatum.Year, monat,
                Math.Min(alt.Day, DateTime.DaysInMonth(knopfDatum.Year, monat)), 0, 0, 0, alt.Kind);
            SetValue(DisplayDateProperty, ziel);
        }

        /// <summary>
        /// Überschneidet der Monat bzw. das Jahr des Tages den zulässigen Anzeigebereich?
        /// </summary>
        private bool ZeitraumErreichbar(DateTime tag, bool monat)
        {
            // The day's month, or whole year, is compared with the bounds by date; it is reachable
            // if the two spans overlap at all.
            var erster = new DateTime(tag.Year, monat ? tag.Month : 1, 1, 0, 0, 0, tag.Kind);
            var letzter = monat
                ? new DateTime(tag.Year, tag.Month, DateTime.DaysInMonth(tag.Year, tag.Month), 0, 0, 0, tag.Kind)
                : new DateTime(tag.Year, 12, 31, 0, 0, 0, tag.Kind);
            return (DisplayDateStart == null || letzter >= DisplayDateStart.Value.Date)
                && (DisplayDateEnd == null || erster <= DisplayDateEnd.Value.Date);
        }

        /// <summary>Liegt die Quelle auf einem Monatsknopf dieses Steuerelements?</summary>
        private bool QuelleImMonatsgitter(object? quelle)
        {
            // The nearest month button above the source decides; a button of another owner ends
            // the search with false.
            for (Visual? v = quelle as Visual; v != null && !ReferenceEquals(v, this); v = v.VisualParent)
            {
                if (v is CalendarButton k)
                    return k.Besitzer == this;
            }
            return false;
        }

        /// <summary>
        /// Tastatursteuerung im Jahr- und Jahrzehntmodus.
        /// </summary>
        /// <returns>False, wenn die Taste nicht verarbeitet wurde.</returns>
        private bool VerarbeiteJahrestaste(Key taste, bool strg)
        {
            // Both levels lay out their buttons four to a row, so Up and Down move four months in
            // year mode and four years in decade mode, while Left and Right move one.
            bool jahre = DisplayMode == CalendarMode.Year;
            var d = DisplayDate;
            int erstes = d.Year - d.Year % 10;
            DateTime? ziel;
            switch (taste)
            {
                case Key.Left:
                    ziel = jahre ? AddMonate(d, -1) : AddJahre(d, -1);
                    break;
                case Key.Right:
                    ziel = jahre ? AddMonate(d, 1) : AddJahre(d, 1);
                    break;
                // Ctrl+Up climbs from year to decade mode; in decade mode it is swallowed without
                // effect. Ctrl+Down goes one level down and focuses there.
                case Key.Up when strg:
                    if (jahre)
                        DisplayMode = CalendarMode.Decade;
                    return true;
                case Key.Up:
                    ziel = jahre ? AddMonate(d, -4) : AddJahre(d, -4);
                    break;
                case Key.Down when strg:
                    DisplayMode = jahre ? CalendarMode.Month : CalendarMode.Year;
                    FokussiereAktuellen();
                    return true;
                case Key.Down:
                    ziel = jahre ? AddMonate(d, 4) : AddJahre(d, 4);
                    break;
                // PageUp and PageDown move one year in year mode and ten in decade mode.
                case Key.PageUp:
                    ziel = AddJahre(d, jahre ? -1 : -10);
                    break;
                case Key.PageDown:
                    ziel = AddJahre(d, jahre ? 1 : 10);
                    break;
                // Home and End go to January or December of the display year, or to the first or
                // last year of the decade, kept within years 1 to 9999.
                case Key.Home:
                    ziel = new DateTime(jahre ? d.Year : Math.Max(1, erstes), 1, 1,
                        0, 0, 0, d.Kind);
                    break;
                case Key.End:
                    ziel = jahre
                        ? new DateTime(d.Year, 12, 1, 0, 0, 0, d.Kind)
                        : new DateTime(Math.Min(9999, erstes + 9), 1, 1, 0, 0, 0, d.Kind);
                    break;
                default:
                    return false;
            }
            // The target is taken only if its month or year overlaps the bounds; either way the
            // key counts as handled.
            if (ziel is { } v && ZeitraumErreichbar(v, jahre))
                SetValue(DisplayDateProperty, v.Date);
            return true;
        }
        #endregion
    }
}
