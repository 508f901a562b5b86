using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Kachelansicht, in der der Nutzer ziehend zwischen den Seiten blättert. Beim Ziehen wird die benachbarte Seite
/// bereits sichtbar. Die Elemente der
/// <see cref="Selector.Items"/>-Sammlung sind je eine Seite. Orientierung bestimmt die Blätterachse.
/// </summary>
public class Carousel : Selector, ITaktTeilnehmer
{
    /// <summary>Wurfgeschwindigkeit, ab der ein Wischen zur Nachbarseite blättert.</summary>
    public const double WurfTempo = 300;

    /// <summary>Dämpfung des Ziehens über die erste oder letzte Seite hinaus.</summary>
    public const double Randwiderstand = 0.3;

    /// <summary>Die Dauer des Gleitens in die Raste.</summary>
    public static readonly TimeSpan Dauer = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Abhängigkeitseigenschaft — Orientierung. Waagrecht blättert, senkrecht ruht die waagrechte Wischgeste.
    /// </summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty = WellavikProperty.Register<Carousel, Orientation>(
        nameof(Orientation), new PropertyMetadata<Orientation>(Orientation.Horizontal)
        {
            Geaendert = (o, _, _) => ((Carousel)o).Ausrichtung(),
        });

    /// <summary>
    /// Abhängigkeitseigenschaft — IsLooping. Am Ende beginnt die Reihenfolge von vorn.
    /// </summary>
    public static readonly WellavikProperty<bool> IsLoopingProperty = WellavikProperty.Register<Carousel, bool>(
        nameof(IsLooping), new PropertyMetadata<bool>(false)
        {
            Geaendert = (o, _, _) =>
            {
                var c = (Carousel)o;
                c._gezeigt = -1;
                c.Realisiere();
            },
        });

    private Seiten? _seiten;
    private int _gezeigt = -1;

    /// <summary>Der Versatz des Blätterns in DIP(ten), Null die glatte Raste. Negativ nach links, wie die Inhalts-Blickposition.</summary>
    private double _versatz;

    /// <summary>Der Ausgangsversatz des laufenden Gleitens.</summary>
    private double _von;

    /// <summary>Der Zeitstempel des Gleitbeginns; Null wartet den ersten Takt.</summary>
    private long? _beginn;

    /// <summary>Das Gleiten gehört dieser Verwaltung; ohne sie fiele zwischen Beginn und erstem Takt ein fremder Versatz in den Ablauf.</summary>
    private bool _laeuft;

    private bool _zieht;
    private EingabeVerwaltung? _verwaltung;
    private IndicatorView? _anzeiger;
    private bool _blaettert;
    private double _startVersatz;

    static Carousel()
    {
        UIElement.FocusableProperty.OverrideMetadata(typeof(Carousel), true);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Carousel), UIElement.KeyDownEvent,
            (object s, KeyEventArgs e) => ((Carousel)s).Taste(e));
    }

    /// <summary>
    /// Initialisiert eine neue <see cref="Carousel"/>-Instanz.
    /// </summary>
    public Carousel()
    {
        Automation.Rolle = AutomationRolle.Liste;
        ClipToBounds = true;
        Ausrichtung();

        ManipulationStarted += (_, e) => { if (ReferenceEquals(e.Source, this)) ZiehenBeginnt(); };
        ManipulationDelta += (_, e) => { if (ReferenceEquals(e.Source, this)) Gezogen(e); };
        ManipulationInertiaStarting += (_, e) => { if (ReferenceEquals(e.Source, this)) Geworfen(e); };
        ManipulationCompleted += (_, e) => { if (ReferenceEquals(e.Source, this) && _zieht) Raste(0); };
    }

    /// <summary>
    /// Die Standard-Vorlage dieses Steuerelements — ein Rahmen mit Hintergrund und Rand des Steuerelements um die
    /// bis zu drei gegeneinander versetzten Seiten.
    /// </summary>
    protected override ControlTemplate StandardVorlage => _standard;

    private static readonly ControlTemplate _standard = ControlTemplate.Fuer<Carousel>((c, k) => c.Aufbau(k));

    /// <summary>Gibt oder setzt die Blätterachse: jeder waagrechte Wischstrich blättert an ihr entlang.</summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Gibt oder setzt das Rundlaufen: von der letzten Seite geht es auf die erste zurück und umgekehrt.</summary>
    public bool IsLooping
    {
        get => GetValue(IsLoopingProperty);
        set => SetValue(IsLoopingProperty, value);
    }

    /// <summary>Die angeschlossene Seitenanzeige, die mit diesem Karussell verbunden wird.</summary>
    public IndicatorView? IndicatorView
    {
        get => _anzeiger;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(_anzeiger, value))
            {
                return;
            }

            _anzeiger?.Verbinde(null);
            _anzeiger = value;
            value?.Verbinde(this);
        }
    }

    /// <summary>Der Versatz des Blätterns in DIP(ten), Null die glatte Raste.</summary>
    public double Versatz => _versatz;

    /// <summary>Wie viele Seiten gerade dargestellt sind; Null, solange die Vorlage nicht angewendet ist.</summary>
    public int RealisierteSeiten => _seiten?.Children.Count ?? 0;

    private bool Waagrecht => Orientation == Orientation.Horizontal;

    /// <summary>Die Blätterseite, also das Maß eines ganzen Seitenschritts im Versatz.</summary>
    private double Seite => Waagrecht ? Bounds.Width : Bounds.Height;

    private UIElement Aufbau(VorlagenKontext k)
    {
        _seiten = new Seiten(this);
        _gezeigt = -1;
        Realisiere();
        var rand = new Border { Child = _seiten };
        k.Binde<Brush?>(rand, Border.BackgroundProperty, BackgroundProperty);
        k.Binde<Brush?>(rand, Border.BorderBrushProperty, BorderBrushProperty);
        k.Binde(rand, Border.BorderThicknessProperty, BorderThicknessProperty);
        return rand;
    }

    /// <summary>Blättert zur nächsten Seite; Nicht-Rundlauf am Ende, Rundlauf umbricht.</summary>
    public bool Next() => Gehe(+1);

    /// <summary>Blättert zur vorigen Seite; Nicht-Rundlauf am Anfang, Rundlauf umbricht.</summary>
    public bool Previous() => Gehe(-1);

    private bool Gehe(int richtung)
    {
        var i = Index(SelectedIndex + richtung);
        if (i < 0 || i == SelectedIndex)
        {
            return false;
        }

        Blaettere(i, richtung);
        return true;
    }

    private int Index(int i)
    {
        var n = Items.Count;
        if (n == 0)
        {
            return -1;
        }

        if (IsLooping)
        {
            return ((i % n) + n) % n;
        }

        return i < 0 || i >= n ? -1 : i;
    }

    private void Ausrichtung() =>
        ManipulationMode = (Orientation == Orientation.Horizontal
            ? ManipulationModes.TranslateX : ManipulationModes.TranslateY) | ManipulationModes.TranslateInertia;

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        if (SelectedIndex < 0 && Items.Count > 0)
        {
            SelectedIndex = 0;
        }

        _gezeigt = -1;
        Realisiere();
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        base.OnSelectionChanged(e);
        if (_blaettert)
        {
            return;                             // das Gleiten übernimmt Blaettere
        }

        var von = _gezeigt;
        Realisiere();
        if (von >= 0 && SelectedIndex >= 0 && von != SelectedIndex)
        {
            Gleite(SelectedIndex > von ? -Seite : +Seite);   // von rechts kommt die neue Seite
        }
    }

    /// <summary>Wählt die Seite und lässt den Versatz von der bisherigen Lage aus in die Raste gleiten.</summary>
    private void Blaettere(int ziel, int richtung)
    {
        _blaettert = true;
        try
        {
            SelectedIndex = ziel;
        }
        finally
        {
            _blaettert = false;
        }

        var von = _versatz - richtung * Seite;   // ein Schritt nach links war zuvor ein Schritt weiter nach rechts
        Realisiere();
        Gleite(von);
    }

    /// <summary>Lässt den Versatz von einem Ausgangswert auf Null gleiten; ohne Eingabe-Verwaltung und bei reduzierter Bewegung ist das ein Sprung.</summary>
    private void Gleite(double von)
    {
        var verwaltung = EingabeVerwaltung.Von(this);
        if (verwaltung is null || Bewegung.GetReduziert(this) || !double.IsFinite(von) || von == 0)
        {
            Halte();
            _versatz = 0;
            _seiten?.InvalidateArrange();
            return;
        }

        _versatz = _von = von;
        _beginn = null;
        _seiten?.InvalidateArrange();
        if (!_laeuft)
        {
            _laeuft = true;
            _verwaltung = verwaltung;
            verwaltung.MeldeAnimation(this);
        }
    }

    bool ITaktTeilnehmer.Takt(long zeit)
    {
        if (!_laeuft)
        {
            return false;                       // gehalten
        }

        if (!ReferenceEquals(EingabeVerwaltung.Von(this), _verwaltung) || (_beginn is { } b && zeit < b))
        {
            Halte();                            // von fremder Seite weitergereicht oder mit der Uhr zurückgestellt
            _versatz = 0;
            _seiten?.InvalidateArrange();
            return false;
        }

        _beginn ??= zeit;
        var t = Math.Clamp((zeit - _beginn.Value) / Dauer.TotalMilliseconds, 0.0, 1.0);
        _versatz = _von * (1 - Beschleunigungen.Ausrollen(t));
        _seiten?.InvalidateArrange();
        if (t >= 1)
        {
            Halte();
            return false;
        }

        return true;
    }

    private void Halte()
    {
        if (_laeuft)
        {
            _verwaltung?.EntferneTaktTeilnehmer(this);
        }

        _laeuft = false;
        _verwaltung = null;
    }

    private void ZiehenBeginnt()
    {
        Halte();
        _zieht = true;
        _startVersatz = _versatz;
    }

    private void Gezogen(ManipulationDeltaEventArgs e)
    {
        if (!_zieht || e.IsInertial)
        {
            return;
        }

        var weg = Gesten.WegIn(e.Cumulative.Translation, this);
        var d = -(Waagrecht ? weg.X : weg.Y);    // Inhalt-Konvention: der Inhalt wandert mit dem Finger
        var v = _startVersatz + d;
        if ((v > 0 && Index(SelectedIndex + 1) < 0) || (v < 0 && Index(SelectedIndex - 1) < 0))
        {
            v *= Randwiderstand;
        }

        _versatz = Math.Clamp(v, -Seite, Seite);
        _seiten?.InvalidateArrange();
    }

    private void Geworfen(ManipulationInertiaStartingEventArgs e)
    {
        var v = e.Velocities.Linear;
        var weg = Gesten.WegIn(v, this);
        var tempo = -(Waagrecht ? weg.X : weg.Y);
        e.Velocities = default;   // statt der Trägheit rastet das Karussell selbst ein
        Raste(tempo);
    }

    private void Raste(double tempo)
    {
        _zieht = false;
        var richtung = _versatz > Seite / 2 || tempo >= WurfTempo ? +1
                     : _versatz < -Seite / 2 || tempo <= -WurfTempo ? -1 : 0;
        if (richtung != 0)
        {
            var i = Index(SelectedIndex + richtung);
            if (i >= 0 && i != SelectedIndex)
            {
                Blaettere(i, richtung);
                return;
            }
        }

        Gleite(_versatz);
    }

    private void Taste(KeyEventArgs e)
    {
        var k = Schreibrichtung.Waagrecht(this, e.Key);   // die Pfeile folgen der Schreibrichtung der Oberfläche
        if (e.Handled || e.Modifikatoren != 0 || Items.Count == 0)
        {
            return;
        }

        var waagrecht = Waagrecht;
        var behandelt = k switch
        {
            Key.Right when waagrecht => Next(),
            Key.Left when waagrecht => Previous(),
            Key.Down when !waagrecht => Next(),
            Key.Up when !waagrecht => Previous(),
            Key.Home => Springe(0),
            Key.End => Springe(Items.Count - 1),
            _ => false,
        };
        if (behandelt)
        {
            e.Handled = true;
        }
    }

    private bool Springe(int index)
    {
        if (index == SelectedIndex)
        {
            return false;
        }

        SelectedIndex = index;
        return true;
    }

    /// <summary>
    /// Leert die bisherigen Seitendarsteller und erzeugt die der gewählten Seite und ihrer Nachbarn neu;
    /// mehrfacher Aufruf arbeitet nur, wenn sich an <see cref="Selector.SelectedIndex"/> etwas geändert hat.
    /// </summary>
    private void Realisiere()
    {
        if (_seiten is null || _gezeigt == SelectedIndex)
        {
            return;
        }

        _gezeigt = SelectedIndex;
        foreach (var kind in _seiten.Children)
        {
            if (kind is ContentPresenter p)
            {
                p.LeereSofort();
            }
        }

        _seiten.Children.Clear();
        _seiten.Lagen.Clear();
        if (SelectedIndex < 0)
        {
            return;
        }

        ReadOnlySpan<int> i = [Index(SelectedIndex - 1), SelectedIndex, Index(SelectedIndex + 1)];
        for (var k = 0; k < i.Length; k++)
        {
            var n = i[k];
            if (n < 0 || (k != 1 && n == SelectedIndex) || (k == 2 && n == i[0]))
            {
                continue;                       // Rundlauf mit nur ein oder zwei Seiten stellt dieselbe dar
            }

            var seite = new ContentPresenter { Content = Items[n], ContentTemplate = ItemTemplate };
            _seiten.Children.Add(seite);
            _seiten.Lagen.Add(k - 1);           // −1 links von der gewählten, 0 dort, +1 rechts davon
        }

        Automation.Name = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            Standardtexte.Text(Standardtext.SeiteVon), SelectedIndex + 1, Items.Count);
    }

    /// <summary>Die bis zu drei Seiten eines Karussells, jede um ihre Lage und den Versatz des Blätterns verschoben.</summary>
    private sealed class Seiten(Carousel besitzer) : Panel
    {
        private readonly Carousel _besitzer = besitzer;

        /// <summary>Die Lage jeder Seite: Null die gewählte, −1 links von ihr, +1 rechts davon.</summary>
        public readonly List<int> Lagen = [];

        protected override Media.Size MeasureOverride(Media.Size verfuegbar)
        {
            foreach (var kind in Children)
            {
                kind.Measure(verfuegbar);
            }

            return new Media.Size(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0,
                double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 0);
        }

        protected override Media.Size ArrangeOverride(Media.Size endgroesse)
        {
            var waagrecht = _besitzer.Waagrecht;
            var seite = waagrecht ? endgroesse.Width : endgroesse.Height;
            for (var i = 0; i < Children.Count && i < Lagen.Count; i++)
            {
                var hier = Lagen[i] * seite - _besitzer._versatz;
                Children[i].Arrange(waagrecht
                    ? new Media.Rect(hier, 0, endgroesse.Width, endgroesse.Height)
                    : new Media.Rect(0, hier, endgroesse.Width, endgroesse.Height));
            }

            return endgroesse;
        }
    }
}
