using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Wellavik.UI.Controls;

/// <summary>
/// Teiler, der die Größe der beiden benachbarten Zeilen oder Spalten in einem <see cref="Grid"/>
/// per Zeigeziehen und per Tastatur verändert.
/// </summary>
[DefaultEvent(nameof(DragDelta))]
[AblageVorgabe("Width=\"5\" HorizontalAlignment=\"Stretch\"")]
public class GridSplitter : Thumb
{
    /// <summary>
    /// Backing-Feld für <see cref="ResizeDirection"/>.
    /// <para>Typ: <see cref="GridResizeDirection"/>. Standard: <see cref="GridResizeDirection.Auto"/>.</para>
    /// </summary>
    public static readonly WellavikProperty<GridResizeDirection> ResizeDirectionProperty =
        WellavikProperty.Register<GridSplitter, GridResizeDirection>(
            nameof(ResizeDirection),
            new PropertyMetadata<GridResizeDirection>(GridResizeDirection.Auto)
            {
                Validierung = static w => w is GridResizeDirection.Auto or GridResizeDirection.Columns or GridResizeDirection.Rows,
                Geaendert = static (o, _, _) => EingabeVerwaltung.Von((UIElement)o)?.AktualisiereCursor(),
            });

    /// <summary>
    /// Backing-Feld für <see cref="ResizeBehavior"/>.
    /// <para>Typ: <see cref="GridResizeBehavior"/>. Standard: <see cref="GridResizeBehavior.BasedOnAlignment"/>.</para>
    /// </summary>
    public static readonly WellavikProperty<GridResizeBehavior> ResizeBehaviorProperty =
        WellavikProperty.Register<GridSplitter, GridResizeBehavior>(
            nameof(ResizeBehavior),
            new PropertyMetadata<GridResizeBehavior>(GridResizeBehavior.BasedOnAlignment)
            {
                Validierung = static w => w is GridResizeBehavior.BasedOnAlignment or GridResizeBehavior.CurrentAndNext or GridResizeBehavior.PreviousAndCurrent or GridResizeBehavior.PreviousAndNext,
            });

    /// <summary>
    /// Backing-Feld für <see cref="ShowsPreview"/>.
    /// <para>Typ: <see cref="bool"/>. Standard: <see langword="false"/>.</para>
    /// </summary>
    public static readonly WellavikProperty<bool> ShowsPreviewProperty =
        WellavikProperty.Register<GridSplitter, bool>(nameof(ShowsPreview), null);

    /// <summary>
    /// Backing-Feld für <see cref="PreviewStyle"/>.
    /// <para>Typ: <see cref="Style"/>. Standard: <see langword="null"/>.</para>
    /// </summary>
    public static readonly WellavikProperty<Style?> PreviewStyleProperty =
        WellavikProperty.Register<GridSplitter, Style?>(nameof(PreviewStyle), null);

    /// <summary>
    /// Backing-Feld für <see cref="DragIncrement"/>.
    /// <para>Typ: <see cref="double"/>. Standard: <c>1</c>.</para>
    /// </summary>
    public static readonly WellavikProperty<double> DragIncrementProperty =
        WellavikProperty.Register<GridSplitter, double>(
            nameof(DragIncrement),
            new PropertyMetadata<double>(1d) { Validierung = static w => double.IsFinite(w) && w > 0, });

    /// <summary>
    /// Backing-Feld für <see cref="KeyboardIncrement"/>.
    /// <para>Typ: <see cref="double"/>. Standard: <c>10</c>.</para>
    /// </summary>
    public static readonly WellavikProperty<double> KeyboardIncrementProperty =
        WellavikProperty.Register<GridSplitter, double>(
            nameof(KeyboardIncrement),
            new PropertyMetadata<double>(10d) { Validierung = static w => double.IsFinite(w) && w > 0, });

    /// <summary>
    /// Ob der Teiler Spalten (<c>true</c>) oder Zeilen (<c>false</c>) in der Größe verändert; wird beim
    /// Anordnen nachgeführt.
    /// <para>Typ: <see cref="bool"/>. Standard: <c>true</c>.</para>
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IstSpaltenTeilerKey =
        WellavikProperty.RegisterReadOnly<GridSplitter, bool>(nameof(IstSpaltenTeiler), new PropertyMetadata<bool>(true));

    internal static readonly WellavikProperty<bool> IstSpaltenTeilerProperty = IstSpaltenTeilerKey.Property;

    /// <summary>
    /// Halbdurchsichtiges Grau als Hintergrund der Vorschauleiste, wenn weder <see cref="PreviewStyle"/>
    /// noch das Thema einen liefern.
    /// </summary>
    private static readonly SolidColorBrush StandardVorschau =
        new(Color.FromArgb(0x80, 0x80, 0x80, 0x80));

    /// <summary>Größter Überstand des Trefferbereichs je Seite quer zum Teiler, in Pixeln.</summary>
    internal const double MaxTrefferUeberstand = 8d;

    private Plan _plan;
    private bool _zieht;
    private bool _bewegt;
    private bool _vorschauAktiv;
    private double _delta;
    private VorschauEintrag? _vorschau;

    static GridSplitter()
    {
        FocusableProperty.OverrideMetadata(typeof(GridSplitter), true);
        HorizontalAlignmentProperty.OverrideMetadata(typeof(GridSplitter), HorizontalAlignment.Right);

        EventManager.RegisterClassHandler<ZiehArgs>(typeof(GridSplitter), DragStartedEvent, static (s, _) => ((GridSplitter)s).ZiehenBeginnt(), false);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(GridSplitter), DragDeltaEvent, static (s, e) => ((GridSplitter)s).Gezogen(e), false);
        EventManager.RegisterClassHandler<ZiehArgs>(typeof(GridSplitter), DragCompletedEvent, static (s, e) => ((GridSplitter)s).ZiehenEnde(e), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(GridSplitter), KeyDownEvent, static (s, e) => ((GridSplitter)s).Taste(e), false);
    }

    public GridSplitter()
    {
        Automation.Rolle = AutomationRolle.Teiler;
        Automation.Aktionen = AutomationAktionen.WertSetzen;
    }

    /// <summary>Überlagerungseintrag, der die Vorschauleiste trägt.</summary>
    private sealed class VorschauEintrag(UIElement besitzer) : OverlayEintrag(besitzer)
    {
    }

    /// <summary>
    /// Leiste, die während eines Ziehens mit Vorschau die künftige Lage des Teilers zeigt; nicht fokussierbar.
    /// </summary>
    private sealed class Vorschauleiste : Control
    {
        /// <summary>
        /// Die Standardvorlage: ein Rand mit dem Hintergrund des Steuerelements.
        /// </summary>
        private static readonly ControlTemplate Standard = ControlTemplate.Fuer<Vorschauleiste>((_, k) =>
        {
            var rand = new Border();
            k.Binde(rand, Border.BackgroundProperty, BackgroundProperty);
            return rand;
        });

        static Vorschauleiste()
        {
            FocusableProperty.OverrideMetadata(typeof(Vorschauleiste), false);
        }

        protected override ControlTemplate StandardVorlage => Standard;
    }
    /// <inheritdoc cref="ResizeDirectionProperty"/>
    public GridResizeDirection ResizeDirection
    {
        get => GetValue(ResizeDirectionProperty);
        set => SetValue(ResizeDirectionProperty, value);
    }

    /// <inheritdoc cref="ResizeBehaviorProperty"/>
    public GridResizeBehavior ResizeBehavior
    {
        get => GetValue(ResizeBehaviorProperty);
        set => SetValue(ResizeBehaviorProperty, value);
    }

    /// <inheritdoc cref="ShowsPreviewProperty"/>
    public bool ShowsPreview
    {
        get => GetValue(ShowsPreviewProperty);
        set => SetValue(ShowsPreviewProperty, value);
    }

    /// <inheritdoc cref="PreviewStyleProperty"/>
    public Style? PreviewStyle
    {
        get => GetValue(PreviewStyleProperty);
        set => SetValue(PreviewStyleProperty, value);
    }

    /// <inheritdoc cref="DragIncrementProperty"/>
    public double DragIncrement
    {
        get => GetValue(DragIncrementProperty);
        set => SetValue(DragIncrementProperty, value);
    }

    /// <inheritdoc cref="KeyboardIncrementProperty"/>
    public double KeyboardIncrement
    {
        get => GetValue(KeyboardIncrementProperty);
        set => SetValue(KeyboardIncrementProperty, value);
    }

    /// <summary>
    /// Wird vor jeder Verschiebung mit der vorgeschlagenen Größe der ersten der zwei Zeilen oder Spalten
    /// gerufen; Rückgabe <c>false</c> verwirft die Verschiebung.
    /// </summary>
    internal Func<double, bool>? VorBewegung { get; set; }

    /// <summary>
    /// Wird nach jeder tatsächlichen Verschiebung gerufen, auch nach dem Nachholen der letzten
    /// Versetzung beim Loslassen.
    /// </summary>
    internal Action? NachBewegung { get; set; }

    /// <inheritdoc cref="IstSpaltenTeilerProperty"/>
    internal bool IstSpaltenTeiler => GetValue(IstSpaltenTeilerProperty);

    /// <summary>
    /// Führt <see cref="IstSpaltenTeiler"/> nach der endgültigen Größe nach.
    /// </summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Size ergebnis = base.ArrangeOverride(endgroesse);
        bool spalten = SpaltenRichtung(endgroesse.Width, endgroesse.Height);
        if (spalten != IstSpaltenTeiler)
        {
            SetValue(IstSpaltenTeilerKey, spalten);
        }

        return ergebnis;
    }

    /// <summary>
    /// Größenänderungscursor passend zur Richtung des Teilers; <see langword="null"/>, wenn der Teiler gesperrt ist.
    /// </summary>
    internal override Cursor? StandardCursor => IsEnabled ? SpaltenRichtung() ? Cursors.SizeWE : Cursors.SizeNS : null;

    protected override AutomationPeer? OnCreateAutomationPeer() => new GridSplitterAutomationPeer(this);

    /// <summary>
    /// Trifft auch einen Streifen quer zum Teiler, so breit wie das Thema vorgibt, je Seite höchstens
    /// <see cref="MaxTrefferUeberstand"/>.
    /// </summary>
    protected override bool HitTestCore(Point lokal)
    {
        double breite = Bounds.Width;
        double hoehe = Bounds.Height;
        bool spalten = SpaltenRichtung();

        double genug = FindResource(ThemeMasse.TeilerTreffer, 0d);
        double ueber = double.IsFinite(genug)
            ? Math.Clamp((Math.Min(genug, 1000d) - (spalten ? breite : hoehe)) / 2, 0, MaxTrefferUeberstand)
            : 0;

        return spalten
            ? lokal.X >= -ueber && lokal.X <= breite + ueber && lokal.Y >= 0 && lokal.Y <= hoehe
            : lokal.Y >= -ueber && lokal.Y <= hoehe + ueber && lokal.X >= 0 && lokal.X <= breite;
    }

    /// <summary>Ob der Teiler Spalten verändert: nach <see cref="ResizeDirection"/>, bei Auto nach Ausrichtung und Größe.</summary>
    private bool SpaltenRichtung(double breite, double hoehe) => ResizeDirection switch
    {
        GridResizeDirection.Columns => true,
        GridResizeDirection.Rows => false,
        _ => HorizontalAlignment != HorizontalAlignment.Stretch
             || (VerticalAlignment == VerticalAlignment.Stretch && breite <= hoehe),
    };

    /// <summary>Wie <see cref="SpaltenRichtung(double, double)"/>, mit den bereits bemaßten Größen.</summary>
    private bool SpaltenRichtung() => SpaltenRichtung(Bounds.Width, Bounds.Height);
    private GridResizeBehavior WirksamesVerhalten(bool spalten)
    {
        return (ResizeBehavior != GridResizeBehavior.BasedOnAlignment)
            ? ResizeBehavior
            : spalten
                ? HorizontalAlignment switch
                {
                    HorizontalAlignment.Left => GridResizeBehavior.PreviousAndCurrent,
                    HorizontalAlignment.Right => GridResizeBehavior.CurrentAndNext,
                    _ => GridResizeBehavior.PreviousAndNext,
                }
                : VerticalAlignment switch
                {
                    VerticalAlignment.Top => GridResizeBehavior.PreviousAndCurrent,
                    VerticalAlignment.Bottom => GridResizeBehavior.CurrentAndNext,
                    _ => GridResizeBehavior.PreviousAndNext,
                };
    }

    /// <summary>Ermittelt die beiden betroffenen Zeilen oder Spalten und die erlaubten Verschiebungen. Gibt <c>false</c> zurück, wenn der Teiler nichts verändern kann.</summary>
    private bool Ermittle(out Plan plan)
    {
        plan = default;

        if (VisualParent is not Grid gitter)
            return false;

        bool spalten = SpaltenRichtung();
        int anzahl = spalten ? gitter.ColumnDefinitions.Count : gitter.RowDefinitions.Count;
        if (anzahl == 0)
            return false;

        int erste = Math.Min(spalten ? Grid.GetColumn(this) : Grid.GetRow(this), anzahl - 1);
        if (Math.Min(spalten ? Grid.GetColumnSpan(this) : Grid.GetRowSpan(this), anzahl - erste) != 1)
            return false;

        (int indexA, int indexB) = WirksamesVerhalten(spalten) switch
        {
            GridResizeBehavior.CurrentAndNext => (erste, erste + 1),
            GridResizeBehavior.PreviousAndCurrent => (erste - 1, erste),
            _ => (erste - 1, erste + 1),
        };
        if (indexA < 0 || indexB >= anzahl)
            return false;

        DefinitionBase a = spalten ? gitter.ColumnDefinitions[indexA] : gitter.RowDefinitions[indexA];
        DefinitionBase b = spalten ? gitter.ColumnDefinitions[indexB] : gitter.RowDefinitions[indexB];
        double lenA = a.Aktuell, lenB = b.Aktuell;
        if (!double.IsFinite(lenA) || !double.IsFinite(lenB))
            return false;

        // Die Zeile oder Spalte, in der der Teiler selbst sitzt, wird nicht schmaler als der Teiler.
        double minA = a.Min, minB = b.Min;
        double rand = Math.Min(Bounds.Width, Bounds.Height);
        if (indexA == erste)
            minA = Math.Max(minA, rand);
        else if (indexB == erste)
            minB = Math.Max(minB, rand);

        double maxA = Math.Max(a.Max, minA), maxB = Math.Max(b.Max, minB);

        bool sterneA = a.Laenge.GridUnitType == GridUnitType.Star;
        bool sterneB = b.Laenge.GridUnitType == GridUnitType.Star;
        Modus modus = sterneA && sterneB ? Modus.Sterne : !sterneA ? Modus.Erste : Modus.Zweite;

        (double neg, double pz, double platz) = modus switch
        {
            Modus.Sterne => (-Math.Min(lenA - minA, maxB - lenB), Math.Min(maxA - lenA, lenB - minB), double.PositiveInfinity),

            // Ist die zweite ein Sternmaß, begrenzt ihr freier Platz die erste.
            Modus.Erste => (minA - lenA, sterneB ? Math.Min(maxA - lenA, lenB - minB) : maxA - lenA, sterneB ? lenA + Math.Max(0, lenB - minB) : double.PositiveInfinity),
            _ => (lenB - maxB, lenB - minB, double.PositiveInfinity),
        };

        plan = new Plan
        {
            Grid = gitter,
            Spalten = spalten,
            D1 = a,
            D2 = b,
            L1 = a.Laenge,
            L2 = b.Laenge,
            Len1 = lenA,
            Len2 = lenB,
            MinDelta = Math.Min(neg, 0),
            MaxDelta = Math.Max(pz, 0),
            Platz1 = platz,
            Modus = modus,
        };

        return true;
    }

    /// <summary>Ob beide Zeilen oder Spalten des Plans noch zu seinem <see cref="Grid"/> gehören.</summary>
    private static bool Gehoert(in Plan plan)
    {
        return ReferenceEquals(plan.D1.Besitzer, plan.Grid) && ReferenceEquals(plan.D2.Besitzer, plan.Grid);
    }

    /// <summary>Setzt die neuen Längen gemäß dem Modus: Sternmaße im alten Gesamtgewicht, sonst die feste Seite in Pixeln.</summary>
    private static void Setze(in Plan plan, double n1, double n2)
    {
        n1 = double.IsFinite(n1) ? Math.Max(0, n1) : 0;
        n2 = double.IsFinite(n2) ? Math.Max(0, n2) : 0;

        switch (plan.Modus)
        {
            case Modus.Sterne:
                {
                    double summe = n1 + n2;
                    double gesamt = plan.L1.Value + plan.L2.Value;
                    if (!(summe > 0 && gesamt > 0))
                        return;
                    if (!double.IsFinite(gesamt))
                        gesamt = summe;
                    double ersterAnteil = gesamt * (n1 / summe);
                    plan.D1.Laenge = GridLength.Star(ersterAnteil);
                    plan.D2.Laenge = GridLength.Star(Math.Max(0, gesamt - ersterAnteil));
                    break;
                }
            case Modus.Erste:
                plan.D1.Laenge = GridLength.Pixel(n1);
                break;
            default:
                plan.D2.Laenge = GridLength.Pixel(n2);
                break;
        }

        if (plan.Modus != Modus.Zweite || plan.D1.Laenge.GridUnitType == GridUnitType.Star)
            plan.D1.Aktuell = n1;
        if (plan.Modus != Modus.Erste || plan.D2.Laenge.GridUnitType == GridUnitType.Star)
            plan.D2.Aktuell = n2;
    }

    /// <summary>Stellt die Längen von vor dem Ziehen wieder her, sofern beide noch zum Grid gehören.</summary>
    private static void Zuruecksetzen(in Plan plan)
    {
        if (!Gehoert(in plan))
            return;
        plan.D1.Laenge = plan.L1;
        plan.D2.Laenge = plan.L2;
    }

    /// <summary>Verschiebt den Teiler um eine auf den erlaubten Bereich begrenzte Versetzung; gibt <c>true</c> zurück, wenn tatsächlich verschoben wurde.</summary>
    private bool Verschiebe(in Plan plan, double delta)
    {
        delta = Math.Clamp(delta, plan.MinDelta, plan.MaxDelta);
        if (delta == 0 || !Gehoert(in plan))
            return false;

        Func<double, bool>? vor = VorBewegung;
        if (vor is not null && !vor(plan.Len1 + delta))
            return false;
        if (!Gehoert(in plan))
            return false;

        Setze(in plan, plan.Len1 + delta, plan.Len2 - delta);
        NachBewegung?.Invoke();

        return true;
    }

    /// <summary>Beginnt ein Ziehen: ermittelt den Plan und öffnet auf Wunsch die Vorschau.</summary>
    private void ZiehenBeginnt()
    {
        VorschauSchliessen();
        _zieht = Ermittle(out _plan);
        _delta = 0;
        _bewegt = false;
        if (_zieht && ShowsPreview)
            OeffneVorschau();
    }

    /// <summary>Rechnet die Zeigerversetzung in den Koordinatenraum des <see cref="Grid"/> um, rastet sie auf <see cref="DragIncrement"/> ein und verschiebt.</summary>
    private void Gezogen(ZiehArgs e)
    {
        if (!_zieht || !_plan.Grid.LokalZuWurzel.TryInvert(out Matrix umkehr))
            return;

        double delta = _plan.Spalten
            ? e.DeltaX * umkehr.M11 + e.DeltaY * umkehr.M21
            : e.DeltaX * umkehr.M12 + e.DeltaY * umkehr.M22;
        if (!double.IsFinite(delta))
            return;

        double inkrement = DragIncrement;
        Bewege(Math.Round(delta / inkrement) * inkrement);
    }

    /// <summary>Verschiebt den Teiler während des Ziehens auf die gegebene Gesamtversetzung, begrenzt auf den erlaubten Bereich.</summary>
    private void Bewege(double delta)
    {
        delta = Math.Clamp(delta, _plan.MinDelta, _plan.MaxDelta);
        if (delta == _delta)
            return;

        if (_vorschauAktiv)
        {
            // Mit Vorschau wandert nur die Leiste; die Zeilen oder Spalten ändern sich erst beim Loslassen.
            _delta = delta;
            AktualisiereVorschau();
            return;
        }

        if (!Gehoert(in _plan))
        {
            // Eine der beiden gehört nicht mehr zum Grid; das Ziehen endet.
            _zieht = false;
            return;
        }

        Func<double, bool>? vor = VorBewegung;
        if (vor is not null && !vor(_plan.Len1 + delta))
            return;

        // Der Rückruf kann das Grid verändert haben.
        if (!Gehoert(in _plan))
        {
            _zieht = false;
            return;
        }

        _delta = delta;
        _bewegt = true;
        Setze(in _plan, _plan.Len1 + delta, _plan.Len2 - delta);
    }

    /// <summary>Schließt das Ziehen ab; ein Abbruch stellt die alten Längen her, sonst wird die Versetzung der Vorschau übernommen.</summary>
    private void ZiehenEnde(ZiehArgs e)
    {
        bool vorschau = _vorschauAktiv;
        VorschauSchliessen();
        if (!_zieht)
            return;
        _zieht = false;

        if (e.Abgebrochen)
        {
            // Mit Vorschau wurden die Zeilen oder Spalten nie verändert.
            if (!vorschau)
                Zuruecksetzen(in _plan);
            return;
        }

        if (vorschau && _delta != 0 && Gehoert(in _plan))
        {
            double n1 = _plan.Len1 + _delta;
            Func<double, bool>? vor = VorBewegung;

            if (vor is not null && !vor(n1))
                return;
            if (!Gehoert(in _plan))
                return;

            _bewegt = true;
            Setze(in _plan, n1, _plan.Len2 - _delta);
        }

        if (_bewegt)
            NachBewegung?.Invoke();
    }

    /// <summary>Tastatursteuerung: Pfeiltasten verschieben den Teiler um <see cref="KeyboardIncrement"/>, Escape bricht ein laufendes Ziehen ab.</summary>
    private void Taste(KeyEventArgs e)
    {
        // Pfeiltasten gelten relativ zur Schreibrichtung.
        Key taste = Schreibrichtung.Waagrecht(this, e.Key);

        if (e.Handled || e.Modifikatoren != ModifierKeys.None)
            return;

        // Escape: laufendes Ziehen abbrechen und die alten Längen herstellen.
        if (taste is Key.Escape)
        {
            if (!_zieht)
                return;
            e.Handled = true;
            bool vorschau = _vorschauAktiv;
            _zieht = false;
            VorschauSchliessen();
            if (!vorschau)
                Zuruecksetzen(in _plan);
            CancelDrag();
            return;
        }

        if (taste is not (Key.Left or Key.Up or Key.Right or Key.Down))
            return;

        if (_zieht || !Ermittle(out Plan plan))
            return;

        e.Handled = true;

        // Nur Pfeiltasten in der Richtung des Teilers verschieben.
        var spalten = taste is Key.Left or Key.Right;
        if (spalten != plan.Spalten)
            return;

        var zurueck = taste is Key.Left or Key.Up;
        Verschiebe(in plan, zurueck ? -KeyboardIncrement : KeyboardIncrement);
    }

    /// <summary>Liefert die Größe der ersten Zeile oder Spalte und ihren erlaubten Bereich, etwa für die Automatisierung.</summary>
    internal bool LiesBereich(out double wert, out double min, out double max)
    {
        wert = 0;
        min = 0;
        max = 0;

        if (!Ermittle(out Plan plan))
            return false;

        double ist = plan.Len1;
        double min_ = Math.Max(0, plan.Len1 + plan.MinDelta);
        double max_ = Math.Min(plan.Len1 + plan.MaxDelta, plan.Platz1);
        wert = ist;
        min = min_;
        max = max_;

        // Ein unbegrenztes Maximum wird als größter endlicher Wert gemeldet.
        if (!double.IsFinite(max))
            max = double.MaxValue;

        return true;
    }

    /// <summary>Setzt die Größe der ersten Zeile oder Spalte; Gegenstück von <see cref="LiesBereich"/>, ohne Wirkung während des Ziehens.</summary>
    internal void SetzeBereich(double wert)
    {
        if (_zieht || !Ermittle(out Plan plan))
            return;

        Verschiebe(in plan, Math.Min(wert, plan.Platz1) - plan.Len1);
    }

    /// <summary>Öffnet die Vorschauleiste in der Überlagerungsebene.</summary>
    private void OeffneVorschau()
    {
        try
        {
            OverlayEbene? ebene = OverlayEbene.Von(this);
            if (ebene is null)
                return;

            // Die Leiste nimmt keine Treffer an, damit das Ziehen am Teiler bleibt.
            var leiste = new Vorschauleiste { IsHitTestVisible = false };
            if (PreviewStyle is { } stil)
                leiste.Style = stil;
            else
                leiste.Background = FindResource<Brush>(ThemeFarben.TeilerVorschau, StandardVorschau);

            var eintrag = new VorschauEintrag(this) { Child = leiste };
            ebene.Oeffne(eintrag);

            _vorschau = eintrag;
            _vorschauAktiv = true;
            AktualisiereVorschau();
        }

        // Lässt sich die Ebene gerade nicht öffnen, läuft das Ziehen ohne Vorschau weiter.
        catch (InvalidOperationException)
        {
            _vorschau = null;
            _vorschauAktiv = false;
        }
    }

    /// <summary>Setzt die Vorschauleiste auf die Fläche des Teilers, verschoben um die aktuelle Versetzung.</summary>
    private void AktualisiereVorschau()
    {
        if (_vorschau is not { Child: Vorschauleiste leiste })
            return;

        // Ecken des Teilers und die Versetzung werden in Wurzelkoordinaten umgerechnet.
        Matrix ebene = LokalZuWurzel;
        Point ecke = ebene.Transform(new Point(0, 0));
        Point gegenueber = ebene.Transform(new Point(Bounds.Width, Bounds.Height));

        Matrix gitter = _plan.Grid.LokalZuWurzel;
        double x = _plan.Spalten ? _delta : 0;
        double y = _plan.Spalten ? 0 : _delta;
        double linksOben = Math.Min(ecke.X, gegenueber.X) + x * gitter.M11 + y * gitter.M21;
        double linksOben_y = Math.Min(ecke.Y, gegenueber.Y) + x * gitter.M12 + y * gitter.M22;
        if (!(double.IsFinite(linksOben) && double.IsFinite(linksOben_y)))
            return;

        leiste.Width = Math.Abs(gegenueber.X - ecke.X);
        leiste.Height = Math.Abs(gegenueber.Y - ecke.Y);
        _vorschau.Lage = new Point(linksOben, linksOben_y);
    }

    /// <summary>Hebt die Vorschau auf; läuft sie nicht, ist das ohne Wirkung.</summary>
    private void VorschauSchliessen()
    {
        VorschauEintrag? eintrag = _vorschau;
        _vorschau = null;
        _vorschauAktiv = false;
        (eintrag?.VisualParent as OverlayEbene)?.Schliesse(eintrag);
    }

    /// <summary>Wie die Längen der beiden Zeilen oder Spalten beim Verschieben gesetzt werden.</summary>
    private enum Modus : byte
    {
        /// <summary>Beide sind Sternmaße; ihr Gesamtgewicht bleibt.</summary>
        Sterne,

        /// <summary>Die erste ist kein Sternmaß und wird in Pixeln gesetzt.</summary>
        Erste,

        /// <summary>Die erste ist ein Sternmaß, die zweite wird in Pixeln gesetzt.</summary>
        Zweite,
    }

    private struct Plan
    {
        public Grid Grid;
        public bool Spalten;
        public DefinitionBase D1, D2;
        public GridLength L1, L2;

        /// <summary>Größen der beiden Zeilen oder Spalten beim Ermitteln des Plans.</summary>
        public double Len1, Len2;
        public double MinDelta, MaxDelta;

        /// <summary>Obergrenze der ersten, wenn nur die zweite ein Sternmaß ist; sonst unendlich.</summary>
        public double Platz1;
        public Modus Modus;
    }
}
