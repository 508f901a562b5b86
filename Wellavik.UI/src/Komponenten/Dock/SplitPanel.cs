using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Reiht seine sichtbaren Kinder entlang einer Achse und teilt den Raum nach ihrem angehefteten
/// <see cref="LengthProperty"/> auf: Pixelmaße zuerst, Sternmaße teilen den Rest.
/// 
/// <para>
/// Zwischen zwei Kindern liegt ein Trenner von <see cref="Trennerbreite"/>. Wird er gezogen,
/// tauschen die beiden Nachbarn Raum, und keiner schrumpft dabei unter sein Mindestmaß.
/// </para>
/// </summary>
[AblageVorgabe("MinHeight=\"120\"")]
public class DockSplitPanel : Panel
{
    /// <summary>Wie breit eine Ziehkante zwischen zwei Kindern ist.</summary>
    public const double Trennerbreite = 4;

    /// <summary>Die Achse: der Zeiger kommt senkrecht zu ihr (<see cref="Cursors.SizeWE"/>/<see cref="Cursors.SizeNS"/>).</summary>
    public static readonly WellavikProperty<Orientation> OrientationProperty =
        WellavikProperty.Register<DockSplitPanel, Orientation>(nameof(Orientation), new(Orientation.Horizontal)
        {
            Validierung = o => o is Orientation.Horizontal or Orientation.Vertical,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Der angeheftete Anteil eines Kindes an dem ihm zugeteilten Raum.</summary>
    public static readonly WellavikProperty<GridLength> LengthProperty =
        WellavikProperty.RegisterAttached<DockSplitPanel, GridLength>("Length", new(GridLength.Star(1))
        {
            Validierung = l => l.GridUnitType != GridUnitType.Auto,
            // A change has to re-measure the parent, not this Panel.
            Geaendert = (o, _, _) => ElternNeuMessen<DockSplitPanel>(o)
        });

    /// <summary>Das kleinste Maß, auf das der Benutzer ein Kind ziehen kann.</summary>
    public static readonly WellavikProperty<double> MinLengthProperty =
        WellavikProperty.RegisterAttached<DockSplitPanel, double>("MinLength", new(40)
        {
            Validierung = m => double.IsFinite(m) && m >= 0,
            // Same reason as Length above.
            Geaendert = (o, _, _) => ElternNeuMessen<DockSplitPanel>(o)
        });

    static DockSplitPanel()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockSplitPanel), PointerPressedEvent,
            (s, e) => ((DockSplitPanel)s).Gedrueckt(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockSplitPanel), PointerMovedEvent,
            (s, e) => ((DockSplitPanel)s).Bewegt(e), true);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockSplitPanel), PointerReleasedEvent,
            (s, e) => ((DockSplitPanel)s).Losgelassen(e));
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockSplitPanel), PointerCaptureLostEvent,
            (s, _) => ((DockSplitPanel)s)._gezogen = -1);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(DockSplitPanel), PointerExitedEvent,
            (s, _) => { var p = (DockSplitPanel)s; if (p._gezogen < 0 && p.Cursor is not null) p.Cursor = null; });
    }

    /// <summary>Die Achse, entlang der die Kinder nebeneinander stehen.</summary>
    public Orientation Orientation
    {
        get => GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    /// <summary>Der angeheftete Anteil eines Kindes.</summary>
    public static GridLength GetLength(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(LengthProperty);
    }

    /// <inheritdoc cref="GetLength(UIElement)"/>
    public static void SetLength(UIElement element, GridLength laenge)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(LengthProperty, laenge);
    }

    /// <summary>Das kleinste Maß des Kindes.</summary>
    public static double GetMinLength(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(MinLengthProperty);
    }

    /// <inheritdoc cref="GetMinLength(UIElement)"/>
    public static void SetMinLength(UIElement element, double laenge)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(MinLengthProperty, laenge);
    }

    /// <summary>Sichtbare Kinder — nur die reden mit.</summary>
    private UIElement[] _sichtbar = Array.Empty<UIElement>();

    /// <summary>Die von der letzten Verteilung gegebene Länge je sichtbarem Kind — aus ihnen liegt auch, wohin ein Ziehen die Kante legt.</summary>
    private double[] _groessen = Array.Empty<double>();

    /// <summary>Das Kind am linken/oberen Ende der gezogenen Kante, sonst <c>-1</c>.</summary>
    private int _gezogen = -1;

    /// <summary>Zeiger und Stand zu Beginn des Ziehens.</summary>
    private uint _zeiger;
    private double _start, _startA, _startB;
    private GridLength _laengeA, _laengeB;

    bool Waagrecht => Orientation == Orientation.Horizontal;

    /// <summary>Ob die Kinder nebeneinander stehen.</summary>
    internal bool IstWaagrecht => Waagrecht;

    /// <summary>Wie viele Trenner zwischen den sichtbaren Kindern liegen.</summary>
    internal int TrennerAnzahl => Math.Max(0, Math.Min(_sichtbar.Length, _groessen.Length) - 1);

    double Luecken() => Math.Max(0, _sichtbar.Length - 1) * Trennerbreite;

    protected override Size MeasureOverride(Size verfuegbar)
    {
        Sammle();
        var haupt = Waagrecht ? verfuegbar.Width : verfuegbar.Height;
        // Unbegrenztes Maß: die Verteilung verträgt kein unendliches Maß — dann gilt die natürliche Länge.
        if (!double.IsFinite(haupt)) haupt = Natuerlich();
        Verteile(haupt);
        double quer = 0, gesamt = 0;
        for (var i = 0; i < _sichtbar.Length; i++)
        {
            var kind = _sichtbar[i];
            kind.Measure(Waagrecht ? new Size(_groessen[i], verfuegbar.Height) : new Size(verfuegbar.Width, _groessen[i]));
            quer = Math.Max(quer, Waagrecht ? kind.DesiredSize.Height : kind.DesiredSize.Width);
            gesamt += _groessen[i];
        }
        gesamt += Luecken();
        return Waagrecht ? new Size(gesamt, quer) : new Size(quer, gesamt);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        Sammle();
        Verteile(Waagrecht ? endgroesse.Width : endgroesse.Height);
        var pos = 0.0;
        for (var i = 0; i < _sichtbar.Length; i++)
        {
            _sichtbar[i].Arrange(Waagrecht
                ? new Rect(pos, 0, _groessen[i], endgroesse.Height)
                : new Rect(0, pos, endgroesse.Width, _groessen[i]));
            pos += _groessen[i] + Trennerbreite;
        }
        // Die Trennerlagen hängen von den Maßen ab, die erst jetzt feststehen.
        DockManager.Von(this)?.TrennerGeaendert();
        return endgroesse;
    }

    /// <summary>Die Lage des Trenners <paramref name="k"/> in dieser Panel.</summary>
    internal Rect TrennerLage(int k)
    {
        double o = 0;
        for (var i = 0; i <= k && i < _groessen.Length; i++)
            o += _groessen[i] + (i < k ? Trennerbreite : 0);
        return Waagrecht
            ? new Rect(o, 0, Trennerbreite, Bounds.Height)
            : new Rect(0, o, Bounds.Width, Trennerbreite);
    }

    /// <summary>Stand und Grenzen des Trenners <paramref name="k"/>, gemessen an der Länge des Kindes davor.</summary>
    internal bool LiesTrenner(int k, out double wert, out double min, out double max)
    {
        wert = 0;
        min = 0;
        max = 0;
        if (k < 0 || k >= TrennerAnzahl) return false;
        var a = _sichtbar[k];
        var b = _sichtbar[k + 1];
        var summe = _groessen[k] + _groessen[k + 1];
        wert = _groessen[k];
        min = Math.Min(GetMinLength(a), summe);
        max = Math.Max(GetMinLength(a), summe - GetMinLength(b));
        return true;
    }

    /// <summary>Legt den Trenner <paramref name="k"/> auf <paramref name="wert"/>, begrenzt wie beim Ziehen.</summary>
    internal void SetzeTrenner(int k, double wert)
    {
        if (!LiesTrenner(k, out var altA, out var min, out var max) || !double.IsFinite(wert)) return;
        var a = _sichtbar[k];
        var b = _sichtbar[k + 1];
        var altB = _groessen[k + 1];
        var summe = altA + altB;
        var neu = Math.Clamp(wert, min, max);
        SetLength(a, Neu(GetLength(a), neu, altA));
        SetLength(b, Neu(GetLength(b), summe - neu, altB));
        _groessen[k] = neu;
        _groessen[k + 1] = summe - neu;
    }

    /// <summary>Die sichtbaren Kinder einsammeln; die Puffer werden nur bei geänderter Anzahl neu angelegt.</summary>
    void Sammle()
    {
        var anzahl = 0;
        for (var i = 0; i < Children.Count; i++)
            if (Children[i].Visibility != Visibility.Collapsed) anzahl++;
        if (_sichtbar.Length != anzahl)
        {
            _sichtbar = new UIElement[anzahl];
            _groessen = new double[anzahl];
        }
        var j = 0;
        for (var i = 0; i < Children.Count; i++)
            if (Children[i].Visibility != Visibility.Collapsed) _sichtbar[j++] = Children[i];
    }

    /// <summary>Die Länge, die die Kinder ohne Vorgabe von außen brauchen.</summary>
    double Natuerlich()
    {
        double s = Luecken();
        foreach (var k in _sichtbar)
        {
            var l = GetLength(k);
            s += l.GridUnitType == GridUnitType.Pixel ? Math.Max(l.Value, GetMinLength(k)) : GetMinLength(k);
        }
        return s;
    }

    /// <summary>Die sichtbaren Kinder mit ihrem Anteil einteilen — und auflösen, was die Grenzen verlangen.</summary>
    void Verteile(double haupt)
    {
        var n = _sichtbar.Length;
        if (n == 0) return;
        var frei = Math.Max(0, haupt - Luecken()); // der Platz, der tatsächlich da ist
        double pixel = 0, sternsumme = 0;
        for (var i = 0; i < n; i++)
        {
            var l = GetLength(_sichtbar[i]);
            if (l.GridUnitType == GridUnitType.Pixel)
            {
                _groessen[i] = Math.Max(l.Value, GetMinLength(_sichtbar[i]));
                pixel += _groessen[i];
            }
            else
            {
                _groessen[i] = -1; // noch offen — s. u.
                sternsumme += l.Value;
            }
        }
        // Die Sterne teilen den Rest. Reicht ihr Anteil einem Kind mit Sternmaß nicht bis an sein
        // Mindestmaß, wird es darauf gerastet und aus der Rechnung genommen.
        var rest = Math.Max(0, frei - pixel);
        var nochmal = true;
        while (nochmal && sternsumme > 0)
        {
            nochmal = false;
            for (var i = 0; i < n; i++)
            {
                if (_groessen[i] >= 0) continue;
                var l = GetLength(_sichtbar[i]);
                var min = GetMinLength(_sichtbar[i]);
                if (!(rest * l.Value / sternsumme < min)) continue;
                _groessen[i] = -(2 + min); // markiert: auf das Mindestmaß gerastet
                rest = Math.Max(0, rest - min);
                sternsumme -= l.Value;
                nochmal = true; // die Probe gilt für den verbliebenen Rest — von vorn
            }
        }
        // Was noch offen ist, teilt sich der Rest nach seinem bleibenden Anteil.
        double gesamt = 0;
        for (var i = 0; i < n; i++)
        {
            if (_groessen[i] <= -2) _groessen[i] = -2 - _groessen[i];
            else if (_groessen[i] < 0)
                _groessen[i] = sternsumme > 0 ? rest * GetLength(_sichtbar[i]).Value / sternsumme : 0;
            gesamt += _groessen[i];
        }
        // Reicht der Platz nicht, geben die Pixelmaße anteilig bis an ihr Mindestmaß nach.
        var uebrig = gesamt - haupt;
        if (uebrig <= 0) return;
        var raeumbar = 0.0;
        for (var i = 0; i < n; i++)
            if (GetLength(_sichtbar[i]).GridUnitType == GridUnitType.Pixel)
                raeumbar += _groessen[i] - GetMinLength(_sichtbar[i]);
        if (raeumbar <= 0) return;
        var abzug = Math.Min(1.0, uebrig / raeumbar);
        for (var i = 0; i < n; i++)
            if (GetLength(_sichtbar[i]).GridUnitType == GridUnitType.Pixel)
                _groessen[i] -= (_groessen[i] - GetMinLength(_sichtbar[i])) * abzug;
    }

    // ------------------------------------------------------------------
    // Trenner ziehen
    // ------------------------------------------------------------------

    /// <summary>Der Trenner an dem lokalen Punkt — die Lücke selbst hat keine Geometrie, auf der man ihn finden kann.</summary>
    int Trenner(Point lokal)
    {
        double o = 0;
        var achse = Waagrecht ? lokal.X : lokal.Y;
        for (var i = 0; i < _sichtbar.Length - 1 && i < _groessen.Length; i++)
        {
            o += _groessen[i];
            if (achse >= o && achse < o + Trennerbreite) return i;
            o += Trennerbreite;
        }
        return -1;
    }

    /// <summary>Der Zeigerstand auf der Achse.</summary>
    double Achse(PointerEventArgs e)
    {
        var p = e.PositionIn(this);
        return Waagrecht ? p.X : p.Y;
    }

    /// <summary>Beginnt ein Ziehen, wenn die linke Taste auf einem Trenner gedrückt wird.</summary>
    void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || e.Source != this) return;
        var t = Trenner(e.PositionIn(this));
        if (t < 0 || !CapturePointer(e.ZeigerId)) return;
        e.Handled = true;
        _gezogen = t;
        _zeiger = e.ZeigerId;
        _start = Achse(e);
        _startA = _groessen[t];
        _startB = _groessen[t + 1];
        var a = GetLength(_sichtbar[t]);
        var b = GetLength(_sichtbar[t + 1]);
        _laengeA = a;
        _laengeB = b;
    }

    void Bewegt(PointerEventArgs e)
    {
        if (_gezogen < 0)
        {
            var ziehbar = e.Source == this && Trenner(e.PositionIn(this)) >= 0;
            // Dem Zeiger den Doppelpfeil der Achse
            var naechster = ziehbar ? (Waagrecht ? Cursors.SizeWE : Cursors.SizeNS) : null;
            if (!ReferenceEquals(Cursor, naechster)) Cursor = naechster;
            return;
        }
        if (e.ZeigerId != _zeiger || _gezogen + 1 >= _sichtbar.Length) return;
        e.Handled = true;
        var a = _sichtbar[_gezogen];
        var b = _sichtbar[_gezogen + 1];
        var summe = _startA + _startB;
        // Beide Nachbarn schrumpfen höchstens bis an ihr Mindestmaß — so ist die Kante steuerbar
        // statt den Zeiger abzuwerfen.
        var min = Math.Min(GetMinLength(a), summe);
        var max = Math.Max(GetMinLength(a), summe - GetMinLength(b));
        var neu = Math.Clamp(_startA + Achse(e) - _start, min, max);
        SetLength(a, Neu(_laengeA, neu, _startA));
        SetLength(b, Neu(_laengeB, summe - neu, _startB));
    }

    void Losgelassen(PointerEventArgs e)
    {
        if (_gezogen < 0 || e.ZeigerId != _zeiger) return;
        e.Handled = true;
        _gezogen = -1;
        ReleasePointerCapture(e.ZeigerId);
    }

    /// <summary>Der zugeteilte Raum — die dauerhafte Form bleibt wo sie war: Pixelmaße als Pixelmaß, ein Sternmaß im Verhältnis zum vorherigen Wert.</summary>
    static GridLength Neu(GridLength alt, double neu, double vorher)
    {
        if (alt.GridUnitType == GridUnitType.Pixel)
            return GridLength.Pixel(Math.Max(0, neu));
        return vorher > 0 ? GridLength.Star(Math.Max(alt.Value * neu / vorher, 1e-6)) : alt;
    }
}

/// <summary>
/// Ein schlichter Knopf mit einem Symbol, je nach Zustand mit der Fläche des Themas hinterlegt.
/// </summary>
internal sealed class DockSymbolKnopf : Button
{
    public DockSymbolKnopf(PathGeometry symbol, string name)
    {
        Symbol = symbol;
        Template = Schlicht;
        MinWidth = 0;
        MinHeight = 0;
        Padding = new(6, 4, 6, 4);
        VerticalAlignment = VerticalAlignment.Center;
        Automation.Name = name;
    }

    internal PathGeometry Symbol { get; }

    static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 0, 0, 0));

    static readonly ControlTemplate Schlicht = ControlTemplate.Fuer<DockSymbolKnopf>((knopf, k) =>
    {
        var bild = new PathIcon { Data = knopf.Symbol, Width = 10, Height = 10,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var rand = new Border { Child = bild, CornerRadius = new(4) };
        k.Binde<Brush>(rand, Border.BackgroundProperty,
            c => ((ButtonBase)c).IsPressed ? c.FindResource<Brush>(ThemeFarben.FlaecheGedrueckt) ?? Durchsichtig
                : c.IsPointerOver ? c.FindResource<Brush>(ThemeFarben.FlaecheUeber) ?? Durchsichtig : Durchsichtig,
            null, [ButtonBase.IsPressedProperty, UIElement.IsPointerOverProperty]);
        k.Binde<Thickness>(rand, Border.PaddingProperty, PaddingProperty, null);
        return rand;
    });
}
