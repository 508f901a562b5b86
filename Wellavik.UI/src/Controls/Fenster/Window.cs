using System.ComponentModel;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Dienste;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Reaktiv;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Fenster: Wurzel eines eigenen Elementbaums in einem eigenhändigen Fenster des Host.
/// Es ist ein <see cref="ContentControl"/> wie jedes andere — Titelzeile und Rahmen liefert die
/// Vorlage des Host; <see cref="Title"/>, <see cref="WindowState"/>, <see cref="Closing"/> spricht
/// das Fenster mit dem Host. Setze <see cref="Show(IFensterHost)"/> ein, um es zu öffnen;
/// <see cref="ZeigeDialogAsync(IFensterHost)"/> zeigt es modal und liefert <see cref="DialogResult"/>.
/// </summary>
public partial class Window : ContentControl {

    /// <summary>Der Titel des Fensters.</summary>
    public static readonly WellavikProperty<string> TitleProperty =
        WellavikProperty.Register<Window, string>("Title",
            new PropertyMetadata<string>("") {
                Validierung = static t => t is not null,
                Geaendert = static (o, _, neu) => ((Window)o).TitelGeaendert(neu)
            });

    /// <summary>Der Zustand des Fensters — Vorgabe des Anwenders und Antwort des Host.</summary>
    public static readonly WellavikProperty<WindowState> WindowStateProperty =
        WellavikProperty.Register<Window, WindowState>("WindowState",
            new PropertyMetadata<WindowState>(WindowState.Normal) {
                Validierung = static z => z <= WindowState.Maximized,
                Geaendert = static (o, _, neu) => ((Window)o).ZustandGesetzt(neu)
            });

    private static readonly WellavikPropertyKey<bool> IsActivePropertyKey =
        WellavikProperty.RegisterReadOnly<Window, bool>("IsActive");

    /// <summary>Ob das Fenster den Eingabefokus der Anwendung hat — nur lesbar.</summary>
    public static readonly WellavikProperty<bool> IsActiveProperty = IsActivePropertyKey.Property;

    /// <summary>Die Größe, mit der ein Fenster ohne gesetzte Größe gezeigt wird.</summary>
    public static readonly Size StandardGroesse = new(800, 600);

    // Das Standard-Erscheinungsbild eines Fensters ist ausschließlich sein Hintergrund —
    // benutzerdefiniert durch <c>&lt;Window.Template&gt;</c> in XAML. Titelzeile und Rahmen liefert
    // der Host.
    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer((Window _, VorlagenKontext k) => {
            Border b = new() { Child = ContentControl.Darsteller(k) };
            k.Binde(b, Border.BackgroundProperty, Control.BackgroundProperty);
            return b;
        });

    /// <summary>Die linke Kante des Fensters in DIP.</summary>
    public static readonly WellavikProperty<double> LeftProperty =
        WellavikProperty.Register<Window, double>("Left",
            new PropertyMetadata<double>(double.NaN) {
                Validierung = GueltigeLage,
                Geaendert = static (o, _, _) => ((Window)o).LageGesetzt()
            });

    /// <summary>Die Oberkante des Fensters in DIP.</summary>
    public static readonly WellavikProperty<double> TopProperty =
        WellavikProperty.Register<Window, double>("Top",
            new PropertyMetadata<double>(double.NaN) {
                Validierung = GueltigeLage,
                Geaendert = static (o, _, _) => ((Window)o).LageGesetzt()
            });

    /// <summary>Ob das Fenster in der Aufgabenleiste erscheint.</summary>
    public static readonly WellavikProperty<bool> ShowInTaskbarProperty =
        WellavikProperty.Register<Window, bool>("ShowInTaskbar", new PropertyMetadata<bool>(true));

    /// <summary>Höchstzahl der Elemente, die eine Suche nach Standardknöpfen besucht.</summary>
    public const int MaxSuchElemente = 1000000;

    private const double MaxLage = 1_000_000;

    // Brücke zum Host: wer das Fenster zeigt und über welche Verbindung.
    private IFensterHost? _host;
    private IFensterVerbindung? _verbindung;
    private bool _geschlossen;
    private bool _schliesst;
    // Schreibt der Host (Übernahme), klingelt das Fenster nicht zurück.
    private bool _vomHost;

    // Besitzer, besessene Fenster und der laufende Dialog.
    private Window? _owner;
    private List<Window>? _besessene;
    private TaskCompletionSource<bool?>? _dialog;
    private bool? _dialogErgebnis;

    private Point? _hostLage;
    private Button? _wirksamerKnopf;

    static Window() {
        UIElement.FocusableProperty.OverrideMetadata(typeof(Window), false);
        RegistriereStandardknoepfe();
        RegistriereSystemmenue();
    }

    /// <summary>Erzeugt ein Fenster; Änderungen von Breite und Höhe gehen an den Host.</summary>
    public Window() {
        Automation.Rolle = AutomationRolle.Fenster;
        Abonniere(WidthProperty, GroesseGesetzt);
        Abonniere(HeightProperty, GroesseGesetzt);
    }

    /// <summary>Der Titel des Fensters — die Vorgabe des Anwenders; der Host kennt den eigenen Weg.</summary>
    public string Title {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Der Zustand des Fensters — die (Anfangs-)Vorgabe des Anwenders, aktuell die des Host.</summary>
    public WindowState WindowState {
        get => GetValue(WindowStateProperty);
        set => SetValue(WindowStateProperty, value);
    }

    /// <summary>Ob das Fenster den Eingabefokus der Anwendung hat — meldet der Host.</summary>
    public bool IsActive => GetValue(IsActiveProperty);

    /// <inheritdoc/>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <summary>Ob das Fenster gezeigt wird — ob es am Host steht.</summary>
    public bool IstOffen => _verbindung is not null;

    /// <summary>Der Host, in dem das Fenster gezeigt wird, oder <c>null</c>, solange es nicht offen ist.</summary>
    public IFensterHost? Host => _host;

    /// <summary>Die Verbindung des Fensters mit dem Host, solange es gezeigt wird, sonst <c>null</c>.</summary>
    public IFensterVerbindung? Verbindung => _verbindung;

    /// <summary>Der Dateidialog aus der Eingabeverwaltung des Fensters, solange es offen ist,
    /// sonst <c>null</c>.</summary>
    public IDateiauswahl? Dateiauswahl =>
        _verbindung is null ? null : EingabeVerwaltung.Von(this)?.Dateiauswahl;

    /// <summary>Der Druckdienst aus der Eingabeverwaltung des Fensters, solange es offen ist,
    /// sonst <c>null</c>.</summary>
    public IDruckdienst? Druckdienst =>
        _verbindung is null ? null : EingabeVerwaltung.Von(this)?.Druckdienst;

    /// <summary>Die Benachrichtigungen des Fensters, solange es offen ist, sonst <c>null</c>.</summary>
    public Benachrichtigungen? Benachrichtigungen =>
        _verbindung is null ? null : Controls.Benachrichtigungen.Von(this);

    /// <summary>Die Pipette aus der Eingabeverwaltung des Fensters, solange es offen ist,
    /// sonst <c>null</c>.</summary>
    public IPipette? Pipette =>
        _verbindung is null ? null : EingabeVerwaltung.Von(this)?.Pipette;

    /// <summary>Nach der Bitte, das Fenster zu schließen, und vor dem Ereignis
    /// <see cref="Closed"/>. Setzt ein Handler <see cref="CancelEventArgs.Cancel"/>,
    /// bleibt das Fenster offen.</summary>
    public event EventHandler<CancelEventArgs>? Closing;

    /// <summary>Nachdem das Fenster geschlossen ist, einmal für alle Zeiten.</summary>
    public event EventHandler? Closed;

    /// <summary>
    /// Zeigt das Fenster am Host. Ist das Fenster schon offen, wird es aktiviert;
    /// ein geschlossenes Fenster lässt sich nicht wieder zeigen.
    /// </summary>
    public void Show(IFensterHost host) {
        ArgumentNullException.ThrowIfNull(host);
        PruefeZugriff();
        if (_geschlossen) {
            throw new InvalidOperationException("Ein geschlossenes Fenster lässt sich nicht wieder zeigen.");
        }
        if (_verbindung is { } vorhanden) {
            vorhanden.Aktiviere();
            return;
        }
        if (VisualParent is not null) {
            throw new InvalidOperationException(
                "Ein Fenster ist immer eine Wurzel; es darf keinen Elternteil haben.");
        }
        IFensterVerbindung verbindung = host.Verbinde(this);
        _host = host;
        _verbindung = verbindung;
        verbindung.GroesseGeaendert += VomHostGroesse;
        verbindung.ZustandGeaendert += VomHostZustand;
        verbindung.AktivGeaendert += VomHostAktiv;
        verbindung.SchliessenAngefragt += VomHostSchliessen;
        verbindung.Geschlossen += VomHostGeschlossen;
        verbindung.LageGeaendert += VomHostLage;
        // Besitzer und vorab besessene Fenster kennt der Host zum Zeitpunkt des Verbindens.
        if (Owner?._verbindung is { } besitzerVerbindung) {
            verbindung.SetzeBesitzer(besitzerVerbindung);
        }
        if (_besessene is { Count: > 0 } besessene) {
            foreach (Window w in besessene) {
                w._verbindung?.SetzeBesitzer(verbindung);
            }
        }
        if (WindowState != WindowState.Normal) {
            verbindung.SetzeZustand(WindowState);
        }
        LageVorDemZeigen(verbindung);
        verbindung.Zeige();
        if (verbindung.Lage is { } lage) {
            VomHostLage(lage);
        }
    }

    /// <summary>
    /// Zeigt das Fenster an dem Host, den sein Owner sieht —
    /// ohne Owner misslingt der Aufruf, weil der Host ungenannt bleibt.
    /// </summary>
    public void Show() {
        IFensterHost? host = Owner?._host;
        if (host is null) {
            throw new InvalidOperationException(
                "Ohne Host: Show(host) benutzen oder einen gezeigten Owner setzen.");
        }
        Show(host);
    }

    /// <summary>Bringt das Fenster nach vorn und setzt den Fokus hinein — über den Host.</summary>
    public void Activate() {
        PruefeZugriff();
        _verbindung?.Aktiviere();
    }

    /// <summary>
    /// Bittet das Fenster zu schließen; <see cref="Closing"/> und die offenen besessenen Fenster
    /// können es abbrechen.
    /// </summary>
    /// <returns><c>true</c>, wenn das Fenster geschlossen wird; <c>false</c>,
    /// wenn das Schließen abgebrochen wurde oder schon eine Bitte läuft.</returns>
    public bool Close() {
        PruefeZugriff();
        if (_geschlossen) {
            return true;
        }
        // Während einer laufenden Bitte schließt das Fenster nicht.
        if (_schliesst) {
            return false;
        }
        if (FrageSchliessen()) {
            return false;
        }
        if (_verbindung is { } verbindung) {
            verbindung.Schliesse();
        }
        else {
            Beende();
        }
        return true;
    }

    /// <summary>Löst <see cref="Closing"/> aus.</summary>
    protected virtual void OnClosing(CancelEventArgs e) {
        Closing?.Invoke(this, e);
    }

    /// <summary>Löst <see cref="Closed"/> aus.</summary>
    protected virtual void OnClosed(EventArgs e) {
        Closed?.Invoke(this, e);
    }

    /// <summary>
    /// Fragt <see cref="Closing"/> und die offenen besessenen Fenster um Freigabe.
    /// Eine Ausnahme im Handler wird gemeldet und bricht das Schließen ab.
    /// </summary>
    private bool FrageSchliessen() {
        CancelEventArgs e = new();
        _schliesst = true;
        try {
            OnClosing(e);
            if (!e.Cancel) {
                e.Cancel = BesesseneBrechenAb();
            }
        }
        catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) {
            e.Cancel = true;
        }
        finally {
            _schliesst = false;
        }
        if (e.Cancel) {
            SchliessenAbgebrochen();
        }
        return e.Cancel;
    }

    /// <summary>
    /// Nach einem abgebrochenen Schließen; für abgeleitete Fenster.
    /// </summary>
    internal virtual void SchliessenAbgebrochen() { }

    /// <summary>
    /// Das Schließen des Hosts am Kreuz: das Fenster fragt <see cref="Closing"/>. Bricht es ab,
    /// bleibt das Fenster offen.
    /// </summary>
    private void VomHostSchliessen(CancelEventArgs e) {
        // Läuft schon eine Bitte, bleibt das Fenster offen.
        if (_schliesst) {
            e.Cancel = true;
            return;
        }
        e.Cancel = FrageSchliessen();
    }

    /// <summary>
    /// Der Host hat das Fenster geschlossen: die Verbindung erlischt.
    /// </summary>
    private void VomHostGeschlossen() {
        Beende();
    }

    /// <summary>
    /// Erlischt die Verbindung: trennt, schließt die besessenen Fenster, meldet
    /// <see cref="Closed"/> und beendet einen laufenden Dialog, einmal für alle Wege.
    /// </summary>
    private void Beende() {
        if (_geschlossen) {
            return;
        }
        _geschlossen = true;
        _host = null;
        _owner?._besessene?.Remove(this);
        IFensterVerbindung? verbindung = _verbindung;
        _verbindung = null;
        if (verbindung is not null) {
            verbindung.GroesseGeaendert -= VomHostGroesse;
            verbindung.ZustandGeaendert -= VomHostZustand;
            verbindung.AktivGeaendert -= VomHostAktiv;
            verbindung.SchliessenAngefragt -= VomHostSchliessen;
            verbindung.Geschlossen -= VomHostGeschlossen;
            verbindung.LageGeaendert -= VomHostLage;
        }
        SetValue(IsActivePropertyKey, false);
        try {
            BeendeBesessene();
        }
        finally {
            try {
                OnClosed(EventArgs.Empty);
            }
            catch (Exception ex) when (Anwendung.MeldeAusnahme(ex)) {
                // Meldung gemacht, weitergelaufen.
            }
            finally {
                BeendeDialog();
            }
        }
    }

    /// <summary>
    /// Gibt den Titel an die Automation und, falls das Fenster offen ist, an den Host weiter.
    /// </summary>
    private void TitelGeaendert(string titel) {
        Automation.Name = titel;
        _verbindung?.SetzeTitel(titel);
    }

    /// <summary>
    /// Gibt den Zustand an den Host weiter, außer bei der Übernahme vom Host.
    /// </summary>
    private void ZustandGesetzt(WindowState zustand) {
        if (!_vomHost) {
            _verbindung?.SetzeZustand(zustand);
        }
    }

    /// <summary>Breite und Höhe sind die Größe am Host; den Platz des Inhalts gibt die Fensterwurzel, ohne Einzüge und Tastatur.</summary>
    private protected override (double Breite, double Hoehe) FestesMass => (double.NaN, double.NaN);

    /// <summary>Die gewünschte Größe: <see cref="FrameworkElement.Width"/> und <see cref="FrameworkElement.Height"/>, wo gesetzt, sonst die <see cref="StandardGroesse"/>.</summary>
    internal Size Wunschgroesse => new(
        double.IsNaN(Width) ? StandardGroesse.Width : Width,
        double.IsNaN(Height) ? StandardGroesse.Height : Height);

    /// <summary>
    /// Gibt die Größe an den Host weiter, außer bei der Übernahme vom Host.
    /// </summary>
    private void GroesseGesetzt() {
        if (!_vomHost) {
            _verbindung?.SetzeGroesse(Wunschgroesse);
        }
    }

    /// <summary>
    /// Der Host hat die Größe gesetzt — das Fenster übernimmt sie als Breite und Höhe.
    /// </summary>
    private void VomHostGroesse(Size groesse) {
        VomHost(() => {
            Width = groesse.Width;
            Height = groesse.Height;
        });
    }

    /// <summary>Der Host hat den Zustand geändert — das Fenster übernimmt ihn.</summary>
    private void VomHostZustand(WindowState zustand) {
        VomHost(() => WindowState = zustand);
    }

    /// <summary>Der Host meldet, ob das Fenster aktiv ist.</summary>
    private void VomHostAktiv(bool aktiv) {
        SetValue(IsActivePropertyKey, aktiv);
    }

    /// <summary>
    /// Übernahme vom Host — ohne die Werte an den Host zurückzugeben.
    /// </summary>
    private void VomHost(Action uebernimm) {
        bool fruher = _vomHost;
        _vomHost = true;
        try {
            uebernimm();
        }
        finally {
            _vomHost = fruher;
        }
    }

    /// <summary>
    /// Der Besitzer des Fensters. Die Besitzerkette darf keinen Kreis bilden;
    /// während eines Dialogs bleibt der Besitzer unverändert.
    /// </summary>
    public Window? Owner {
        get => _owner;
        set {
            PruefeZugriff();
            if (ReferenceEquals(value, _owner)) {
                return;
            }
            if (_dialog is not null) {
                throw new InvalidOperationException(
                    "Der Besitzer eines offenen Dialogs lässt sich nicht ändern.");
            }
            if (value is { _geschlossen: true }) {
                throw new InvalidOperationException("Ein geschlossenes Fenster kann nicht Besitzer sein.");
            }
            int tiefe = 0;
            for (Window? a = value; a is not null; a = a._owner) {
                if (tiefe++ >= MaxBaumTiefe) {
                    throw new InvalidOperationException("Die Besitzerkette ist zu tief.");
                }
                if (ReferenceEquals(a, this)) {
                    throw new InvalidOperationException(
                        "Ein Fenster kann nicht sich selbst oder einem seiner besessenen Fenster gehören.");
                }
            }
            _owner?._besessene?.Remove(this);
            _owner = value;
            if (value is not null) {
                (value._besessene ??= []).Add(this);
            }
            _verbindung?.SetzeBesitzer(value?._verbindung);
        }
    }

    /// <summary>
    /// Die Fenster, die diesem gehören.
    /// </summary>
    public IReadOnlyList<Window> OwnedWindows => _besessene is { Count: > 0 } b
        ? new System.Collections.ObjectModel.ReadOnlyCollection<Window>(b.ToArray())
        : Array.Empty<Window>();

    /// <summary>Ob gerade eine Bitte um Schließen läuft.</summary>
    internal bool SchliesstGerade => _schliesst;

    internal bool IstMeldung { get; set; }

    /// <summary>Ob das Fenster als Dialog gezeigt wird — offen mit <see cref="ZeigeDialogAsync(IFensterHost)"/>, erlöscht mit dem Schließen.</summary>
    public bool IstDialog => _dialog is not null;

    /// <summary>
    /// Das Ergebnis des Dialogs. Ein gesetzter Wert schließt das Fenster; bricht das Schließen ab,
    /// wird das Ergebnis wieder <c>null</c>.
    /// </summary>
    public bool? DialogResult {
        get => _dialogErgebnis;
        set {
            PruefeZugriff();
            if (_dialog is null) {
                throw new InvalidOperationException(
                    "DialogResult gilt nur für ein Fenster, das mit ZeigeDialogAsync gezeigt wird.");
            }
            _dialogErgebnis = value;
            if (value is not null && !Close()) {
                _dialogErgebnis = null;
            }
        }
    }

    /// <summary>
    /// Zeigt das Fenster als Dialog an dem Host, den sein Owner sieht —
    /// ohne Owner misslingt der Aufruf, weil der Host ungenannt bleibt.
    /// </summary>
    public Task<bool?> ZeigeDialogAsync() {
        IFensterHost? host = Owner?._host;
        if (host is null) {
            throw new InvalidOperationException(
                "Ein Dialog ohne Host braucht einen gezeigten Owner oder ZeigeDialogAsync(host).");
        }
        return ZeigeDialogAsync(host);
    }

    /// <summary>
    /// Zeigt das Fenster als Dialog: sein <see cref="Owner"/> bleibt gesperrt, bis das Fenster schließt.
    /// Liefert <see cref="DialogResult"/>; ohne gesetztes Ergebnis <c>false</c>.
    /// </summary>
    public Task<bool?> ZeigeDialogAsync(IFensterHost host) {
        ArgumentNullException.ThrowIfNull(host);
        PruefeZugriff();
        if (_verbindung is not null) {
            throw new InvalidOperationException(
                "Das Fenster ist schon offen; ein Dialog muss neu gezeigt werden.");
        }
        TaskCompletionSource<bool?> dialog =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        _dialog = dialog;
        _dialogErgebnis = null;
        try {
            Show(host);
        }
        catch {
            _dialog = null;
            throw;
        }
        _owner?._verbindung?.Sperre(true);
        return dialog.Task;
    }

    /// <summary>
    /// Fragt jedes offene besessene Fenster um Freigabe: gibt eines nicht frei,
    /// bricht das Schließen ab.
    /// </summary>
    private bool BesesseneBrechenAb() {
        if (_besessene is null or { Count: 0 }) {
            return false;
        }
        foreach (Window besessen in _besessene.ToArray()) {
            if (besessen.IstOffen && besessen.FrageSchliessen()) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Schließt beim Schließen auch die besessenen Fenster. Scheitert eines, laufen die
    /// übrigen weiter; die erste nicht gemeldete Ausnahme wird danach geworfen.
    /// </summary>
    private void BeendeBesessene() {
        if (_besessene is not { Count: > 0 } besessene) {
            return;
        }
        SignalArgs.Betrete();
        try {
            Exception? erste = null;
            foreach (Window besessen in besessene.ToArray()) {
                try {
                    if (besessen._verbindung is { } verbindung) {
                        verbindung.Schliesse();
                    }
                    else {
                        besessen.Beende();
                    }
                }
                catch (Exception ex) {
                    if (!SignalArgs.MeldeEinmal(ex)) {
                        erste ??= ex;
                    }
                }
            }
            if (erste is not null) {
                SignalArgs.MerkeUnbehandelt(erste);
                ExceptionDispatchInfo.Throw(erste);
            }
        }
        finally {
            SignalArgs.Verlasse();
        }
    }

    /// <summary>Beendet den laufenden Dialog aus <see cref="ZeigeDialogAsync(IFensterHost)"/>, gibt den Owner frei und liefert das Ergebnis.</summary>
    private void BeendeDialog() {
        if (_dialog is not { } dialog) {
            return;
        }
        _dialog = null;
        if (_owner?._verbindung is { } eigner) {
            // Ist noch ein anderer Dialog desselben Besitzers offen, bleibt der Besitzer gesperrt
            // und jener Dialog wird aktiviert.
            Window? eigentlichAktiv = null;
            if (_owner._besessene is { } qualifizierte) {
                foreach (Window gQualifiziert in qualifizierte) {
                    if (!ReferenceEquals(gQualifiziert, this)
                        && gQualifiziert._dialog is not null
                        && gQualifiziert._verbindung is not null) {
                        eigentlichAktiv = gQualifiziert;
                    }
                }
            }
            if (eigentlichAktiv is null) {
                eigner.Sperre(false);
                eigner.Aktiviere();
            }
            else {
                eigentlichAktiv._verbindung?.Aktiviere();
            }
        }
        dialog.TrySetResult(_dialogErgebnis ?? false);
    }

    /// <summary>
    /// Linke Kante des Fensters auf dem Hostbildschirm in DIP — <c>NaN</c>, bis der
    /// Anwender oder der Host eine Lage liefert.
    /// </summary>
    public double Left {
        get => GetValue(LeftProperty);
        set => SetValue(LeftProperty, value);
    }

    /// <summary>Oberkante des Fensters auf dem Hostbildschirm in DIP.</summary>
    public double Top {
        get => GetValue(TopProperty);
        set => SetValue(TopProperty, value);
    }

    /// <summary>Ob das Fenster eine Aufgabenleiste-Zeile des Betriebssystems haben soll.</summary>
    public bool ShowInTaskbar {
        get => GetValue(ShowInTaskbarProperty);
        set => SetValue(ShowInTaskbarProperty, value);
    }

    /// <summary>Wenn der Host eine geänderte Lage meldet.</summary>
    public event EventHandler? LocationChanged;

    /// <summary>Ob das Fenster eine Lage auf dem Hostbildschirm hat: <see cref="Left"/> und <see cref="Top"/> sind gesetzt.</summary>
    internal bool HatLage => !double.IsNaN(Left) && !double.IsNaN(Top);

    /// <summary>Gültig sind <c>NaN</c> und endliche Werte bis <c>±1.000.000</c> DIP.</summary>
    private static bool GueltigeLage(double wert) =>
        double.IsNaN(wert) || (double.IsFinite(wert) && Math.Abs(wert) <= MaxLage);

    /// <summary>Gibt die gesetzte Lage an den Host weiter, falls das Fenster offen ist, außer bei der
    /// Übernahme vom Host.</summary>
    private void LageGesetzt() {
        if (_vomHost) {
            return;
        }
        if (_verbindung is { } verbindung && !double.IsNaN(Left) && !double.IsNaN(Top)) {
            verbindung.SetzeLage(new Point(Left, Top));
        }
    }

    /// <summary>Gibt eine gesetzte Lage <c>Left</c>/<c>Top</c> vor dem Zeigen an den Host, damit das
    /// Fenster gleich dort erscheint. Ohne festgelegte Lage (NaN) wählt der Host sie.</summary>
    private void LageVorDemZeigen(IFensterVerbindung verbindung) {
        if (!double.IsNaN(Left) && !double.IsNaN(Top)) {
            verbindung.SetzeLage(new Point(Left, Top));
        }
    }

    /// <summary>Übernimmt die Lage des Host in die Eigenschaften und meldet
    /// <see cref="LocationChanged"/>, wenn sie sich geändert hat.</summary>
    private void VomHostLage(Point lage) {
        if (!double.IsFinite(lage.X) || !double.IsFinite(lage.Y)) {
            return;
        }
        bool geaendert = _hostLage != lage;
        _hostLage = lage;
        VomHost(() => {
            Left = Math.Clamp(lage.X, -MaxLage, MaxLage);
            Top = Math.Clamp(lage.Y, -MaxLage, MaxLage);
        });
        if (geaendert) {
            LocationChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private static void RegistriereStandardknoepfe() {
        EventManager.RegisterClassHandler(typeof(Window), KeyDownEvent,
            static (object s, KeyEventArgs e) => ((Window)s).StandardTaste(e));
        EventManager.RegisterClassHandler(typeof(Window), GotFocusEvent,
            static (object s, RoutedEventArgs _) => ((Window)s).AktualisiereStandard());
        EventManager.RegisterClassHandler(typeof(Window), LostFocusEvent,
            static (object s, RoutedEventArgs _) => ((Window)s).KeinStandardWirksam());
    }

    /// <summary>Das nächste Fenster in der Ahnenkette des Elements, oder <c>null</c>.</summary>
    internal static Window? FensterVon(Visual element) {
        int tiefe = 0;
        for (Visual? v = element; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++) {
            if (v is Window fenster) {
                return fenster;
            }
        }
        return null;
    }

    /// <summary>
    /// Enter bzw. Escape ohne Modifikatoren klickt den Standard- bzw. Abbruchknopf des Fensters.
    /// </summary>
    internal bool StandardTaste(KeyEventArgs e) {
        if (e.Handled || e.Modifikatoren != ModifierKeys.None || e.Key is not (Key.Enter or Key.Escape)) {
            return false;
        }
        // Escape schließt zuerst den obersten leicht schließbaren Eintrag, wo immer der Fokus steht.
        OverlayEbene? ebene = e.Key is Key.Escape ? OverlayEbene.Von(this) : null;
        for (int i = (ebene?.Anzahl ?? 0) - 1; i >= 0; i--) {
            if (ebene!.GetVisualChild(i) is OverlayEintrag { LeichtSchliessbar: true } oben) {
                e.Handled = true;
                oben.VerlangeSchliessen();
                return true;
            }
        }
        Button? knopf = Suche(e.Key is Key.Escape);
        if (knopf is null) {
            return false;
        }
        e.Handled = true;
        knopf.KlickeDurchAutomation();
        return true;
    }

    /// <summary>
    /// Bestimmt den wirksamen Standardknopf: er wirkt, wenn er selbst den Fokus hat
    /// oder das fokussierte Element Enter nicht selbst verarbeitet.
    /// </summary>
    internal void AktualisiereStandard() {
        StandardDurchlaeufe++;
        Button? knopf = Suche(abbruch: false);
        UIElement? fokus = EingabeVerwaltung.Von(this)?.Fokus;
        bool frei = fokus is not null && (ReferenceEquals(fokus, knopf) || !NimmtEnterSelbst(fokus));
        var rest = MaxSuchElemente;
        _wirksamerKnopf = null;
        SetzeWirksam(this, knopf, frei, ref rest, 0);
        if (frei) {
            _wirksamerKnopf = knopf;
        }
    }

    /// <summary>Wie oft der Standardknopf neu bestimmt wurde.</summary>
    internal int StandardDurchlaeufe { get; private set; }

    /// <summary>Nimmt dem wirksamen Standardknopf die Markierung.</summary>
    private void KeinStandardWirksam() {
        Button? alt = _wirksamerKnopf;
        _wirksamerKnopf = null;
        if (alt is null) {
            return;
        }
        alt.SetzeIsDefaulted(false);
    }

    /// <summary>Ob das fokussierte Element Enter selbst verarbeitet.</summary>
    private static bool NimmtEnterSelbst(UIElement fokus) {
        if (fokus is ButtonBase or TextBoxBase { AcceptsReturn: true }) {
            return true;
        }
        int tiefe = 0;
        for (Visual? a = fokus; a is not null && tiefe < MaxBaumTiefe; a = a.VisualParent, tiefe++) {
            if (a is NumericUpDown) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Markiert im Baum den wirksamen Standardknopf und nimmt allen anderen Standardknöpfen die
    /// Markierung.
    /// </summary>
    private static void SetzeWirksam(Visual v, Button? standard, bool frei, ref int rest, int tiefe) {
        if (v is Button knopf && (knopf.IsDefaulted || knopf.IsDefault)) {
            knopf.SetzeIsDefaulted(frei && ReferenceEquals(knopf, standard));
        }
        if (tiefe >= MaxBaumTiefe) {
            return;
        }
        for (int i = 0; i < v.VisualChildrenCount; i++) {
            if (--rest < 0) {
                return;
            }
            if (v.TryGetVisualChild(i, out Visual? kind) && kind is not null) {
                SetzeWirksam(kind, standard, frei, ref rest, tiefe + 1);
            }
        }
    }

    /// <summary>Der aktivierte Standard- bzw. Abbruchknopf mit dem kleinsten TabIndex.</summary>
    private Button? Suche(bool abbruch) {
        Button? beste = null;
        int rest = MaxSuchElemente;
        Besuche(this, abbruch, ref beste, ref rest, 0);
        return beste;
    }

    private static void Besuche(Visual v, bool abbruch, ref Button? beste, ref int rest, int tiefe) {
        if (v is Button knopf && (abbruch ? knopf.IsCancel : knopf.IsDefault) && knopf.IsEnabled
            && (beste is null || knopf.TabIndex < beste.TabIndex)) {
            beste = knopf;
        }
        if (tiefe >= MaxBaumTiefe) {
            return;
        }
        for (int i = 0; i < v.VisualChildrenCount; i++) {
            if (--rest < 0) {
                return;
            }
            if (v.TryGetVisualChild(i, out Visual? kind) && kind?.Visibility == Visibility.Visible) {
                Besuche(kind, abbruch, ref beste, ref rest, tiefe + 1);
            }
        }
    }
}
