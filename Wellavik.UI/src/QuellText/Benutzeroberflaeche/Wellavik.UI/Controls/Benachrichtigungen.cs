using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Controls;

/// <summary>
/// Bringt Benachrichtigungen und die Snackbar in das Fenster, zu dem ein gegebenes Element gehört;
/// der Dienst haftet an der Fensterwurzel. Die Karten stehen als ein Eintrag in der
/// Überlagerungsebene, die Snackbar als gesonderter Eintrag; beide liegen im sicheren Bereich
/// des Fensters.
/// </summary>
public sealed class Benachrichtigungen
{
    /// <summary>Die Spalte zwischen der Karte und dem Fensterrand.</summary>
    public const double Rand = 16;

    /// <summary>Der Abstand zwischen Karten und der Snackbar untereinander.</summary>
    public const double Abstand = 8;

    /// <summary>Die nicht überschreitbare Hoechstzahl der gleichzeitig offenen Benachrichtigungen.</summary>
    public const int MaxHoechstzahl = 32;

    /// <summary>Die größte Breite einer Karte; in einem schmaleren Fenster schrumpft sie mit ihm.</summary>
    public const double Kartenbreite = 360;

    /// <summary>Die Anzeigespanne der Snackbar ohne Aktion.</summary>
    public static readonly TimeSpan SnackbarDauer = TimeSpan.FromSeconds(4);

    /// <summary>Die Anzeigespanne der Snackbar mit Aktion.</summary>
    public static readonly TimeSpan SnackbarDauerMitAktion = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The service belongs to this root. Von stores it in the root, so each window root has exactly
    /// one service.
    /// </summary>
    private readonly Fensterwurzel _wurzel;
    /// <summary>
    /// _offene and _laeufe run in parallel: the run at index i belongs to the notification at index
    /// i. Every add and remove must touch both lists at the same index.
    /// </summary>
    private readonly List<Benachrichtigung> _offene = [];
    private readonly List<Lauf> _laeufe = [];
    private Stapel? _stapel;
    private SnackbarEintrag? _snackbarEintrag;
    private Snackbar? _snackbar;
    private Lauf? _snackbarLauf;
    private Action? _snackbarAktion;
    private NotificationPosition _ecke;
    private int _hoechstzahl = 5;

    private Benachrichtigungen(Fensterwurzel wurzel) => _wurzel = wurzel;

    /// <summary>
    /// Gibt den Dienst, der zum Fenster des gegebenen Elements gehört; liegt kein Element in einem
    /// Fensterbaum, gibt es keinen Dienst.
    /// </summary>
    /// <exception cref="ArgumentNullException">Das Element ist null.</exception>
    public static Benachrichtigungen? Von(Visual element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // The service is created on the first call and kept on the root. The result is null when
        // the overlay layer's parent is not a Fensterwurzel or the root has no content.
        return OverlayEbene.Von(element)?.VisualParent is Fensterwurzel wurzel && wurzel.Inhalt is not null
            ? wurzel.Benachrichtigungen ??= new(wurzel)
            : null;
    }

    /// <summary>
    /// Die Ecke des sicheren Bereichs; sie trägt die Karten, die Snackbar steht unten in der Mitte.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Die Ecke ist unbekannt.</exception>
    public NotificationPosition Ecke
    {
        get => _ecke;
        set
        {
            _wurzel.PruefeZugriff();

            // The values are listed one by one because a cast integer can carry any value of the
            // enum. Lage treats every unknown value like TopRight.
            if (value is not NotificationPosition.TopLeft and not NotificationPosition.TopRight
                     and not NotificationPosition.TopCenter and not NotificationPosition.BottomLeft
                     and not NotificationPosition.BottomRight and not NotificationPosition.BottomCenter)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Unbekannte Ecke.");
            }

            // An unchanged corner skips the rebuild of the card order.
            if (value == _ecke)
            {
                return;
            }

            _ecke = value;
            // The stack is rebuilt because top corners put the newest card first and bottom
            // corners put it last.
            _stapel?.Ordne();
        }
    }

    /// <summary>
    /// Die größte Anzahl gleichzeitig offener Benachrichtigungen; 1 bis 32.
    /// Überzählige werden sofort geschlossen, die ältesten zuerst; die Snackbar ist nicht mitgezählt.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">Nicht zwischen 1 und <see cref="MaxHoechstzahl"/>.</exception>
    public int Hoechstzahl
    {
        get => _hoechstzahl;
        set
        {
            _wurzel.PruefeZugriff();

            if (value is < 1 or > MaxHoechstzahl)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Erlaubt sind 1 bis {MaxHoechstzahl}.");
            }

            _hoechstzahl = value;

            // Each Schliesse raises Geschlossen. With 8 open and a new limit of 5, the three
            // oldest are closed, in order.
            while (_offene.Count > _hoechstzahl)
            {
                Schliesse(_offene[0]);
            }
        }
    }

    /// <summary>Die gerade offenen Benachrichtigungen der Reihe nach, die zuerst gezeigte zuerst.</summary>
    public IReadOnlyList<Benachrichtigung> Offene => _offene;

    /// <summary>Die gezeigte Snackbar, sofern eine gezeigt wird.</summary>
    public Snackbar? Snackbar => _snackbarEintrag is { IstOffen: true } ? _snackbar : null;

    /// <summary>
    /// Zeigt die Benachrichtigung auf einer neuen Karte, sofern sie nicht schon offen ist.
    /// </summary>
    /// <exception cref="ArgumentNullException">Die Benachrichtigung ist null.</exception>
    public void Zeige(Benachrichtigung benachrichtigung)
    {
        ArgumentNullException.ThrowIfNull(benachrichtigung);
        _wurzel.PruefeZugriff();

        // A second card for the same notification is refused, because IndexOf in Schliesse would
        // only find the first entry. Without content, nothing is shown and no event follows.
        if (_offene.Contains(benachrichtigung) || _wurzel.Inhalt is not { } inhalt)
        {
            return;
        }

        NotificationCard karte = new()
        {
            Title = benachrichtigung.Titel,
            Message = benachrichtigung.Text,
            NotificationType = benachrichtigung.Art,
        };

        // One stack is kept per service and reopened after the last card has closed it.
        Stapel stapel = _stapel ??= new(this, inhalt);

        if (!stapel.IstOffen)
        {
            OverlayEbene? ebene = OverlayEbene.Von(inhalt);

            // This returns before the lists change, so a notification that could not be shown
            // never counts as open.
            if (ebene is null)
            {
                return;
            }

            ebene.Oeffne(stapel);
        }

        _offene.Add(benachrichtigung);
        benachrichtigung.Karte = karte;
        Lauf lauf = new(this, benachrichtigung, benachrichtigung.Dauer);
        _laeufe.Add(lauf);

        karte.Click += (_, _) => KarteGeklickt(benachrichtigung);
        karte.SchliessenVerlangt = () => Schliesse(benachrichtigung);
        // Hovering over the card pauses its run; leaving the card resumes it with the remaining
        // time.
        karte.ZeigerWechsel = lauf.Halte;
        stapel.Fuege(karte);

        // Über der Hoechstzahl werden die ältesten geschlossen.
        while (_offene.Count > _hoechstzahl)
        {
            // The limit is at least 1 and the new notification is last in the list, so it is never
            // the one closed here.
            Schliesse(_offene[0]);
        }

        // With a zero Dauer, or with no dispatcher, Starte does nothing and the card waits for an
        // explicit close.
        lauf.Starte();

        // For example, title "Gespeichert" with empty text announces "Gespeichert". With text
        // "Datei liegt bereit" it announces "Gespeichert. Datei liegt bereit".
        string text = benachrichtigung.Text.Length == 0 ? benachrichtigung.Titel : benachrichtigung.Titel + ". " + benachrichtigung.Text;

        // Eine Fehlermeldung unterbricht; die übrigen Ankündigungen warten auf den ruhigen Augenblick.
        karte.Automation.Melde(text, benachrichtigung.Art == NotificationType.Error
                                         ? AutomationLiveSetting.Assertive
                                         : AutomationLiveSetting.Polite);
    }

    /// <summary>Schließt die offene Benachrichtigung und baut ihre Karte ab.</summary>
    /// <exception cref="ArgumentNullException">Die Benachrichtigung ist null.</exception>
    public void Schliesse(Benachrichtigung benachrichtigung)
    {
        ArgumentNullException.ThrowIfNull(benachrichtigung);
        _wurzel.PruefeZugriff();

        // The same index also addresses the run in _laeufe.
        int index = _offene.IndexOf(benachrichtigung);

        if (index < 0)
        {
            return;
        }

        _offene.RemoveAt(index);
        // The run is ended first, so a tick already queued for this card does nothing.
        _laeufe[index].Beende();
        _laeufe.RemoveAt(index);

        if (benachrichtigung.Karte is { } karte)
        {
            // The Click handler stays attached; KarteGeklickt ignores it because the notification
            // is no longer in _offene.
            karte.SchliessenVerlangt = null;
            karte.ZeigerWechsel = null;
            _stapel?.Entferne(karte);
        }

        benachrichtigung.Karte = null;

        // Die letzte Karte geht mit; ein Eintrag, an dem sich nichts mehr malt, bleibt nicht stehen.
        if (_offene.Count == 0 && _stapel is { IstOffen: true } stapel && stapel.VisualParent is OverlayEbene ebene)
        {
            ebene.Schliesse(stapel);
        }

        // The event comes last, once the lists, the card and the stack are all settled. A handler
        // may show or close other notifications.
        benachrichtigung.MeldeGeschlossen();
    }

    /// <summary>Schließt jede offene Benachrichtigung; die Snackbar bleibt.</summary>
    public void SchliesseAlle()
    {
        _wurzel.PruefeZugriff();

        while (_offene.Count > 0)
        {
            // Closing from the end removes without shifting the list, and Geschlossen arrives
            // newest first.
            Schliesse(_offene[^1]);
        }
    }

    /// <summary>
    /// Zeigt die Snackbar in der Mitte am unteren Rand, bis die Zeit abläuft. Ein neuer Aufruf
    /// ersetzt Text und Aktion der laufenden Snackbar und setzt die Zeit neu. Ohne angegebene Zeit
    /// gilt <see cref="SnackbarDauer"/>, mit Aktion <see cref="SnackbarDauerMitAktion"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// Eine angegebene Zeit liegt nicht zwischen null und <see cref="Benachrichtigung.MaxDauer"/>.
    /// </exception>
    public void ZeigeSnackbar(string text, string? aktion = null, Action? beiAktion = null, TimeSpan? dauer = null)
    {
        _wurzel.PruefeZugriff();

        // The duration is checked before the content, so an invalid value throws even when nothing
        // can be shown.
        if (dauer is { } geprueft && (geprueft < TimeSpan.Zero || geprueft > Benachrichtigung.MaxDauer))
        {
            throw new ArgumentOutOfRangeException(nameof(dauer), geprueft, "Die Dauer liegt zwischen null und MaxDauer.");
        }

        // Without content or an overlay layer, the call does nothing. The text, action and run of
        // a snackbar already shown stay as they were.
        if (_wurzel.Inhalt is not { } inhalt || OverlayEbene.Von(inhalt) is not { } ebene)
        {
            return;
        }

        Snackbar snackbar = _snackbar ??= ErzeugeSnackbar();
        // A null or empty action text means no action; beiAktion is then dropped.
        bool mitAktion = !string.IsNullOrEmpty(aktion);

        snackbar.Message = text ?? "";
        snackbar.ActionText = mitAktion ? aktion! : "";
        _snackbarAktion = mitAktion ? beiAktion : null;

        // The old run is ended before the new one exists, so its timer cannot close the
        // replacement.
        _snackbarLauf?.Beende();
        // The entry and the snackbar are created once and reused. Only InhaltVerloren drops them.
        SnackbarEintrag eintrag = _snackbarEintrag ??= new(this, inhalt) { Child = snackbar };

        if (!eintrag.IstOffen)
        {
            ebene.Oeffne(eintrag);
        }

        // Without dauer, the snackbar with action "Rückgängig" gets 10 s and one without an action
        // gets 4 s. A given dauer always wins.
        _snackbarLauf = new(this, null, dauer ?? (mitAktion ? SnackbarDauerMitAktion : SnackbarDauer));
        _snackbarLauf.Starte();
        snackbar.Automation.Melde(snackbar.Message, AutomationLiveSetting.Polite);
    }

    /// <summary>Baut eine offene Snackbar ab; ohne Snackbar bleibt der Aufruf ohne Wirkung.</summary>
    public void SchliesseSnackbar()
    {
        _wurzel.PruefeZugriff();
        _snackbarLauf?.Beende();
        _snackbarLauf = null;
        _snackbarAktion = null;

        // Der Eintrag bleibt erhalten und wird beim nächsten Zeigen wieder geöffnet.
        if (_snackbarEintrag is { IstOffen: true } eintrag && eintrag.VisualParent is OverlayEbene ebene)
        {
            ebene.Schliesse(eintrag);
        }
    }

    private Snackbar ErzeugeSnackbar() => new()
    {
        AktionGeklickt = () =>
        {
            // Der Auftrag wird gemerkt und die Snackbar geschlossen, bevor er läuft; so darf er
            // selbst eine neue Snackbar zeigen.
            Action? auftrag = _snackbarAktion;
            SchliesseSnackbar();
            auftrag?.Invoke();
        },
        ZeigerWechsel = ueber => _snackbarLauf?.Halte(ueber),
    };

    /// <summary>Der Klick auf die Karte; die Aktion gibt es nur, solange die Benachrichtigung noch da ist.</summary>
    private void KarteGeklickt(Benachrichtigung benachrichtigung)
    {
        // Without an Aktion, a click does nothing and the card stays open.
        if (benachrichtigung.Aktion is not { } aktion || !_offene.Contains(benachrichtigung))
        {
            return;
        }

        // Die Karte geht vor der Aktion; ein Aufruf aus der Aktion findet die Benachrichtigung
        // nicht mehr offen und baut nichts doppelt ab.
        Schliesse(benachrichtigung);
        aktion();
    }

    /// <summary>Der Abbau am Ablauf der Anzeigezeit.</summary>
    private void Abgelaufen(Lauf lauf)
    {
        // A run without a notification belongs to the snackbar.
        if (lauf.Benachrichtigung is { } benachrichtigung)
        {
            Schliesse(benachrichtigung);
        }
        else
        {
            SchliesseSnackbar();
        }
    }

    /// <summary>
    /// Räumt alles ab, wenn ein Eintrag seinen Besitzer verliert; die offenen Benachrichtigungen
    /// melden sich danach als geschlossen.
    /// </summary>
    private void InhaltVerloren()
    {
        // All references are dropped, so the next Zeige builds a new stack and snackbar on the
        // current content.
        _snackbarLauf?.Beende();
        _snackbarLauf = null;
        _snackbarAktion = null;
        _snackbarEintrag = null;
        _snackbar = null;
        _stapel = null;

        // Erst die Listen räumen, dann melden; ein Aufruf aus einem Schließungsereignis findet so
        // einen leeren Zustand.
        Benachrichtigung[] offene = _offene.ToArray();

        foreach (Lauf lauf in _laeufe)
        {
            lauf.Beende();
        }

        _laeufe.Clear();
        _offene.Clear();

        foreach (Benachrichtigung benachrichtigung in offene)
        {
            benachrichtigung.Karte = null;
            benachrichtigung.MeldeGeschlossen();
        }
    }

    /// <summary>Die Lage der Ecke: der sichere Bereich wird am Rand und an der Bildschirmtastatur geachtet.</summary>
    private Point Lage(NotificationPosition ecke, Size fenster, Size kind)
    {
        // Of the safe area and the on-screen keyboard, the larger bottom value wins. For example,
        // with window 800×600, child 360×80, no safe area and keyboard 250: right X = 800−16−360 =
        // 424, bottom Y = 600−16−250−80 = 254.
        Thickness sicher = _wurzel.SichereZone;
        double unten = Math.Max(sicher.Bottom, _wurzel.Tastatur.Bottom);
        double links = Rand + sicher.Left;
        double rechts = fenster.Width - Rand - sicher.Right - kind.Width;
        double oben = Rand + sicher.Top;
        double untenLage = fenster.Height - Rand - unten - kind.Height;
        // The centre ignores Rand and the side insets. A child wider than the window gives a
        // negative X.
        double mitte = (fenster.Width - kind.Width) / 2;

        return ecke switch
        {
            NotificationPosition.TopLeft => new(links, oben),
            NotificationPosition.BottomRight => new(rechts, untenLage),
            NotificationPosition.BottomLeft => new(links, untenLage),
            NotificationPosition.TopCenter => new(mitte, oben),
            NotificationPosition.BottomCenter => new(mitte, untenLage),
            _ => new(rechts, oben),
        };
    }

    private static bool Oben(NotificationPosition ecke) => ecke
            is NotificationPosition.TopLeft
            or NotificationPosition.TopRight
            or NotificationPosition.TopCenter;

    /// <summary>Der Stapel aller Karten des Besitzers.</summary>
    private sealed class Stapel : OverlayEintrag
    {
        private readonly Benachrichtigungen _dienst;
        private readonly StackPanel _karten = new();

        public Stapel(Benachrichtigungen dienst, UIElement besitzer) : base(besitzer)
        {
            _dienst = dienst;
            Child = _karten;
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            // For example, an available width of 300 gives 300−32 = 268, and 1000 gives 360.
            // Anything under 32 gives 0.
            double breite = Math.Max(0, Math.Min(Kartenbreite, verfuegbar.Width - 2 * Rand));
            _karten.Width = breite;
            _karten.Measure(new Size(breite, double.PositiveInfinity));
            return default;
        }

        protected override Point Platziere(Size fenster, Size kind)
        {
            // Each card has Abstand/2 above and below it. The outer halves are taken out of the
            // height and the Y, so the visible card edge sits exactly Rand from the border. A
            // 200-high stack is placed as 192, 4 higher.
            Point lage = _dienst.Lage(_dienst._ecke, fenster, new Size(kind.Width, Math.Max(0, kind.Height - Abstand)));
            return new(lage.X, lage.Y - Abstand / 2);
        }

        protected override void OnBesitzerVerloren()
        {
            base.OnBesitzerVerloren();
            // Either entry losing its owner clears the whole service, the cards and the snackbar
            // alike.
            _dienst.InhaltVerloren();
        }

        public void Fuege(NotificationCard karte)
        {
            karte.Margin = new Thickness(0, Abstand / 2, 0, Abstand / 2);

            if (Oben(_dienst._ecke))
            {
                // In a top corner the newest card goes first, nearest the edge. In a bottom corner
                // it goes last, likewise nearest the edge.
                _karten.Children.Insert(0, karte);
            }
            else
            {
                _karten.Children.Add(karte);
            }
        }

        public void Entferne(NotificationCard karte) => _karten.Children.Remove(karte);

        public void Ordne()
        {
            // The rebuild walks _offene oldest first, so Fuege yields the same order as if every
            // card had been shown in this corner.
            _karten.Children.Clear();

            foreach (Benachrichtigung benachrichtigung in _dienst._offene)
            {
                if (benachrichtigung.Karte is { } karte)
                {
                    Fuege(karte);
                }
            }
        }
    }

    /// <summary>Der eigene Eintrag der Snackbar in der unteren Mitte.</summary>
    private sealed class SnackbarEintrag(Benachrichtigungen dienst, UIElement besitzer) : OverlayEintrag(besitzer)
    {
        protected override Size MeasureOverride(Size verfuegbar)
        {
            // Only the child is measured, at the window width less both margins. The entry itself
            // reports no size.
            Child?.Measure(new Size(Math.Max(0, verfuegbar.Width - 2 * Rand), double.PositiveInfinity));
            return default;
        }

        protected override Point Platziere(Size fenster, Size kind) => dienst.Lage(NotificationPosition.BottomCenter, fenster, kind);

        protected override void OnBesitzerVerloren()
        {
            base.OnBesitzerVerloren();
            dienst.InhaltVerloren();
        }
    }

    /// <summary>Der Anzeigelauf einer Karte oder der Snackbar.</summary>
    private sealed class Lauf
    {
        private readonly DispatcherTimer? _timer;

        private readonly Benachrichtigungen _dienst;
        /// <summary>
        /// _rest and the difference of two Uhr.Jetzt readings are subtracted directly, so the code
        /// counts both in milliseconds.
        /// </summary>
        private long _rest;
        private long _start;
        private bool _beendet;
        private bool _haelt;

        public Lauf(Benachrichtigungen dienst, Benachrichtigung? benachrichtigung, TimeSpan dauer)
        {
            _dienst = dienst;
            Benachrichtigung = benachrichtigung;
            _rest = (long)dauer.TotalMilliseconds;

            // Without a timer, Starte and Halte do nothing and only Beende or a close ends the
            // display.
            if (_rest > 0 && Dispatcher.Aktuell is { } zeitgeber)
            {
                _timer = new(zeitgeber, DispatcherPrioritaet.Render);
                _timer.Tick += (_, _) => Fertig();
            }
        }

        /// <summary>Die Benachrichtigung; bei der Snackbar keine.</summary>
        public Benachrichtigung? Benachrichtigung { get; }

        /// <summary>Startet den Wecker mit der verbleibenden Zeit.</summary>
        public void Starte()
        {
            if (_timer is null || _beendet || _haelt)
            {
                return;
            }

            _start = _timer.Dispatcher.Uhr.Jetzt;
            // The rest can drop below zero when a tick came late before a hover. For example, −30
            // is clamped to 0, and the timer fires at once.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(_rest, 0));
            _timer.Start();
        }

        /// <summary>Hält den Lauf an, solange der Zeiger darüber steht, und setzt ihn danach mit der Restzeit fort.</summary>
        public void Halte(bool ueber)
        {
            // The same hover state repeated is ignored, so the elapsed time is never subtracted
            // twice.
            if (_timer is null || _beendet || ueber == _haelt)
            {
                return;
            }

            _haelt = ueber;

            if (!ueber)
            {
                Starte();
                return;
            }

            _timer.Stop();
            // The rest shrinks by the time shown so far. For example, 5000 − 1200 leaves 3800 for
            // the resume.
            _rest -= _timer.Dispatcher.Uhr.Jetzt - _start;
        }

        /// <summary>Bricht den Lauf ab.</summary>
        public void Beende()
        {
            // Once ended, a run cannot be started again; Starte and Halte check this flag.
            _beendet = true;
            _timer?.Stop();
        }

        private void Fertig()
        {
            // The timer is stopped first so it does not tick again.
            _timer!.Stop();

            // A tick queued before Beende is ignored.
            if (_beendet)
            {
                return;
            }

            _beendet = true;
            _dienst.Abgelaufen(this);
        }
    }
}
