using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Ordnet seine Kinder nach dem Flexbox-Muster ein: entlang einer Hauptachse (<see cref="FlexDirection"/>), über mehrere Zeilen
/// (<see cref="FlexWrap"/>) und mit Wachstum/Schrumpfen (<c>Grow</c>/<c>Shrink</c>/<c>Basis</c>). Pro Kind lassen sich diese
/// Werte am Element ablegen:
/// <list type="bullet">
///   <item><description><see cref="GrowProperty"/> – wie viel freier Platz das Element zusätzlich bekommt (Vorgabe 0, also es bleibt seine Größe).</description></item>
///   <item><description><see cref="ShrinkProperty"/> – wie stark es beim Verkleinern nachgibt (Vorgabe 1).</description></item>
///   <item><description><see cref="BasisProperty"/> – die Grundgröße vor der Verteilung (Vorgabe Auto, also die gemessene Größe).</description></item>
///   <item><description><see cref="OrderProperty"/> – die Reihenfolge, unabhängig davon, wie die Kinder angelegt wurden.</description></item>
///   <item><description><see cref="AlignSelfProperty"/> – überschreibt die für alle geltende Ausrichtung quer zur Achse.</description></item>
/// </list>
/// Wächst kein Kind, bleibt es bei seiner gemessenen Größe; bleibt insgesamt freier Platz übrig, sorgt
/// <see cref="JustifyContent"/> dafür, wo er landet. Mit <c>FlexWrap.Wrap</c> zieht, was nicht mehr in die Zeile passt, in die
/// nächste; <see cref="AlignContent"/> verteilt die Zeilen dann wie <c>JustifyContent</c> die Kinder innerhalb einer Zeile.
/// </summary>
public class FlexLayout : Panel
{
    /// <summary>Darstellungs­eigenschaft: <see cref="Direction"/>.</summary>
    public static readonly WellavikProperty<FlexDirection> DirectionProperty = WellavikProperty.Register<FlexLayout, FlexDirection>(
        nameof(Direction), new PropertyMetadata<FlexDirection>(FlexDirection.Row)
        {
            Validierung = v => (byte)v <= (byte)FlexDirection.ColumnReverse,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Darstellungs­eigenschaft: <see cref="Wrap"/>.</summary>
    public static readonly WellavikProperty<FlexWrap> WrapProperty = WellavikProperty.Register<FlexLayout, FlexWrap>(
        nameof(Wrap), new PropertyMetadata<FlexWrap>(FlexWrap.NoWrap)
        {
            Validierung = v => (byte)v <= (byte)FlexWrap.Reverse,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Darstellungs­eigenschaft: <see cref="JustifyContent"/>.</summary>
    public static readonly WellavikProperty<FlexJustify> JustifyContentProperty = WellavikProperty.Register<FlexLayout, FlexJustify>(
        nameof(JustifyContent), new PropertyMetadata<FlexJustify>(FlexJustify.Start)
        {
            Validierung = v => (byte)v <= (byte)FlexJustify.SpaceEvenly,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Darstellungs­eigenschaft: <see cref="AlignItems"/>.</summary>
    public static readonly WellavikProperty<FlexAlignItems> AlignItemsProperty = WellavikProperty.Register<FlexLayout, FlexAlignItems>(
        nameof(AlignItems), new PropertyMetadata<FlexAlignItems>(FlexAlignItems.Stretch)
        {
            Validierung = v => (byte)v <= (byte)FlexAlignItems.End,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    /// <summary>Darstellungs­eigenschaft: <see cref="AlignContent"/>.</summary>
    public static readonly WellavikProperty<FlexAlignContent> AlignContentProperty = WellavikProperty.Register<FlexLayout, FlexAlignContent>(
        nameof(AlignContent), new PropertyMetadata<FlexAlignContent>(FlexAlignContent.Stretch)
        {
            Validierung = v => (byte)v <= (byte)FlexAlignContent.SpaceEvenly,
            Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
        });

    private static WellavikProperty<double> Anteil(string name, double vorgabe) => WellavikProperty.RegisterAttached<FlexLayout, double>(
        name, new PropertyMetadata<double>(vorgabe)
        {
            Validierung = v => double.IsFinite(v) && v >= 0d,
            Geaendert = (o, _, _) => Panel.ElternNeuMessen<FlexLayout>(o)
        });

    /// <summary>Angehängte Eigenschaft: anteiliger Zuwachs des freien Platzes am Kind.</summary>
    public static readonly WellavikProperty<double> GrowProperty = Anteil("Grow", 0d);

    /// <summary>Angehängte Eigenschaft: wie stark das Kind beim Verkleinern nachgibt.</summary>
    public static readonly WellavikProperty<double> ShrinkProperty = Anteil("Shrink", 1d);

    /// <summary>Angehängte Eigenschaft: die Reihenfolge des Kindes, unabhängig von seiner Stelle in der Liste.</summary>
    public static readonly WellavikProperty<int> OrderProperty = WellavikProperty.RegisterAttached<FlexLayout, int>(
        "Order", new PropertyMetadata<int>(0)
        {
            Geaendert = (o, _, _) => Panel.ElternNeuMessen<FlexLayout>(o)
        });

    /// <summary>Angehängte Eigenschaft: überschreibt <see cref="AlignItems"/> für dieses Kind.</summary>
    public static readonly WellavikProperty<FlexAlignSelf> AlignSelfProperty = WellavikProperty.RegisterAttached<FlexLayout, FlexAlignSelf>(
        "AlignSelf", new PropertyMetadata<FlexAlignSelf>(FlexAlignSelf.Auto)
        {
            Validierung = a => (byte)a <= (byte)FlexAlignSelf.End,
            Geaendert = (o, _, _) => Panel.ElternNeuMessen<FlexLayout>(o)
        });

    /// <summary>Angehängte Eigenschaft: die Grundgröße des Kindes vor der Verteilung des Platzes.</summary>
    public static readonly WellavikProperty<FlexBasis> BasisProperty = WellavikProperty.RegisterAttached<FlexLayout, FlexBasis>(
        "Basis", new PropertyMetadata<FlexBasis>(FlexBasis.Auto)
        {
            Validierung = b => b.IsAuto || (double.IsFinite(b.Length) && b.Length >= 0d && (!b.IsRelative || b.Length <= 1d)),
            Geaendert = (o, _, _) => Panel.ElternNeuMessen<FlexLayout>(o)
        });

    /// <summary>Die Richtung der Hauptachse.</summary>
    public FlexDirection Direction
    {
        get => GetValue<FlexDirection>(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    /// <summary>Ob und wie die Kinder auf weitere Zeilen umbrechen.</summary>
    public FlexWrap Wrap
    {
        get => GetValue<FlexWrap>(WrapProperty);
        set => SetValue(WrapProperty, value);
    }

    /// <summary>Wo der freie Platz einer Zeile entlang der Hauptachse landet.</summary>
    public FlexJustify JustifyContent
    {
        get => GetValue<FlexJustify>(JustifyContentProperty);
        set => SetValue(JustifyContentProperty, value);
    }

    /// <summary>Die Ausrichtung der Kinder quer zur Achse.</summary>
    public FlexAlignItems AlignItems
    {
        get => GetValue<FlexAlignItems>(AlignItemsProperty);
        set => SetValue(AlignItemsProperty, value);
    }

    /// <summary>Wie die Zeilen quer zur Achse verteilt werden.</summary>
    public FlexAlignContent AlignContent
    {
        get => GetValue<FlexAlignContent>(AlignContentProperty);
        set => SetValue(AlignContentProperty, value);
    }

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="GrowProperty"/>.</summary>
    public static double GetGrow(UIElement e) => e.GetValue<double>(GrowProperty);

    /// <summary>Setzt die angehängte Eigenschaft <see cref="GrowProperty"/>.</summary>
    public static void SetGrow(UIElement e, double wert) => e.SetValue(GrowProperty, wert);

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="ShrinkProperty"/>.</summary>
    public static double GetShrink(UIElement e) => e.GetValue<double>(ShrinkProperty);

    /// <summary>Setzt die angehängte Eigenschaft <see cref="ShrinkProperty"/>.</summary>
    public static void SetShrink(UIElement e, double wert) => e.SetValue(ShrinkProperty, wert);

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="OrderProperty"/>.</summary>
    public static int GetOrder(UIElement e) => e.GetValue<int>(OrderProperty);

    /// <summary>Setzt die angehängte Eigenschaft <see cref="OrderProperty"/>.</summary>
    public static void SetOrder(UIElement e, int wert) => e.SetValue(OrderProperty, wert);

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="AlignSelfProperty"/>.</summary>
    public static FlexAlignSelf GetAlignSelf(UIElement e) => e.GetValue<FlexAlignSelf>(AlignSelfProperty);

    /// <summary>Setzt die angehängte Eigenschaft <see cref="AlignSelfProperty"/>.</summary>
    public static void SetAlignSelf(UIElement e, FlexAlignSelf wert) => e.SetValue(AlignSelfProperty, wert);

    /// <summary>Liefert den Wert der angehängten Eigenschaft <see cref="BasisProperty"/>.</summary>
    public static FlexBasis GetBasis(UIElement e) => e.GetValue<FlexBasis>(BasisProperty);

    /// <summary>Setzt die angehängte Eigenschaft <see cref="BasisProperty"/>.</summary>
    public static void SetBasis(UIElement e, FlexBasis wert) => e.SetValue(BasisProperty, wert);

    /// <summary>Ein Kind mit seiner per <see cref="OrderProperty"/> geordneten Stelle.</summary>
    private sealed class Teil
    {
        public Teil(UIElement element) { Element = element; }

        /// <summary>Das Kind selbst.</summary>
        public UIElement Element { get; }

        /// <summary>Die gemessene bzw. per <see cref="BasisProperty"/> vorgegebene Grundgröße.</summary>
        public double Grund;

        /// <summary>Die Größe entlang der Hauptachse.</summary>
        public double Haupt;

        /// <summary>Die Größe quer zur Achse.</summary>
        public double Quer;
    }

    private Teil[] _teile = System.Array.Empty<Teil>();

    /// <summary>Die Zeilen: das erste Kind der Zeile, die Stelle hinter ihrem letzten Kind und die größte Querseite.</summary>
    private (int Anfang, int Ende, double Quer)[] _zeilen = System.Array.Empty<(int, int, double)>();

    private bool Waagrecht => Direction is FlexDirection.Row or FlexDirection.RowReverse;

    /// <inheritdoc/>
    protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
    {
        using KinderStand kinder = NimmKinderStand();
        bool waagrecht = Waagrecht;
        double haupt = waagrecht ? verfuegbar.Width : verfuegbar.Height;
        double quer = waagrecht ? verfuegbar.Height : verfuegbar.Width;

        List<Teil> teile = new List<Teil>();
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is UIElement e && e.Visibility != Visibility.Collapsed) teile.Add(new Teil(e));
        }
        _teile = teile.Select((t, i) => (Teil: t, Index: i)).OrderBy(x => GetOrder(x.Teil.Element)).ThenBy(x => x.Index)
            .Select(x => x.Teil).ToArray();

        foreach (Teil t in _teile)
        {
            // Entlang der Hauptachse misst jedes Kind unbegrenzt, quer dazu mit dem verfügbaren Platz.
            t.Element.Measure(waagrecht
                ? new Wellavik.UI.Media.Size(double.PositiveInfinity, quer)
                : new Wellavik.UI.Media.Size(quer, double.PositiveInfinity));

            FlexBasis basis = GetBasis(t.Element);
            double gemessen = waagrecht ? t.Element.DesiredSize.Width : t.Element.DesiredSize.Height;
            t.Grund = basis.IsAuto ? gemessen
                : basis.IsRelative ? (double.IsFinite(haupt) ? basis.Length * haupt : gemessen)
                : basis.Length;
            t.Quer = waagrecht ? t.Element.DesiredSize.Height : t.Element.DesiredSize.Width;
        }

        // Die Zeilen: im ummantelten Modus zieht das nächste Kind in die nächste Zeile, sobald es nicht mehr passt.
        List<(int Anfang, int Ende, double Quer)> zeilen = new List<(int, int, double)>();
        int anfang = 0;
        double laenge = 0d;
        for (int i = 0; i < _teile.Length; i++)
        {
            if (Wrap != FlexWrap.NoWrap && i > anfang && laenge + _teile[i].Grund > haupt)
            {
                zeilen.Add((anfang, i, 0d));
                anfang = i;
                laenge = 0d;
            }
            laenge += _teile[i].Grund;
        }
        if (_teile.Length > 0) zeilen.Add((anfang, _teile.Length, 0d));

        double breite = 0d, hoehe = 0d;
        for (int z = 0; z < zeilen.Count; z++)
        {
            (int a, int e, _) = zeilen[z];
            Verteile(a, e, haupt);
            double zeilenLaenge = 0d, zeilenQuer = 0d;
            for (int i = a; i < e; i++)
            {
                zeilenLaenge += _teile[i].Haupt;
                zeilenQuer = System.Math.Max(zeilenQuer, _teile[i].Quer);
            }
            zeilen[z] = (a, e, zeilenQuer);
            breite = System.Math.Max(breite, zeilenLaenge);
            hoehe += zeilenQuer;
        }
        _zeilen = zeilen.ToArray();

        return waagrecht ? new Wellavik.UI.Media.Size(breite, hoehe) : new Wellavik.UI.Media.Size(hoehe, breite);
    }

    /// <summary>
    /// Verteilt den nutzbaren Platz der Zeile <paramref name="a"/> bis <paramref name="e"/> ohne die Reihenfolge zu stören:
    /// der freie Rest geht anteilig an die Kinder mit <c>Grow</c> oder, sind alle voll, das Fehlende anteilig nach
    /// <c>Shrink</c> und Größe ab. Die Querseiten entscheidet <see cref="ArrangeOverride"/> auf der Gegenachse.
    /// </summary>
    private void Verteile(int a, int e, double haupt)
    {
        double grund = 0d, grow = 0d, schrumpf = 0d;
        for (int i = a; i < e; i++)
        {
            _teile[i].Haupt = _teile[i].Grund;
            grund += _teile[i].Grund;
            grow += GetGrow(_teile[i].Element);
            schrumpf += GetShrink(_teile[i].Element) * _teile[i].Grund;
        }
        if (!double.IsFinite(haupt)) return;

        double rest = haupt - grund;
        if (rest > 0d && grow > 0d)
        {
            for (int i = a; i < e; i++) _teile[i].Haupt += rest * GetGrow(_teile[i].Element) / grow;
            return;
        }
        if (rest < 0d && schrumpf > 0d)
        {
            for (int i = a; i < e; i++)
                _teile[i].Haupt = System.Math.Max(0d, _teile[i].Haupt + rest * GetShrink(_teile[i].Element) * _teile[i].Grund / schrumpf);
        }
    }

    /// <inheritdoc/>
    protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
    {
        bool waagrecht = Waagrecht;
        bool reversiert = Direction is FlexDirection.RowReverse or FlexDirection.ColumnReverse;
        double haupt = waagrecht ? endgroesse.Width : endgroesse.Height;
        double quer = waagrecht ? endgroesse.Height : endgroesse.Width;
        int n = _zeilen.Length;
        if (n == 0) return endgroesse;

        // Die Verteilung neu mit der endgültigen Länge der Hauptachse.
        foreach ((int a, int e, _) in _zeilen) Verteile(a, e, haupt);

        double noetig = _zeilen.Sum(z => z.Quer);
        double rest = System.Math.Max(0d, quer - noetig);
        // Eine einzelne Zeile ohne Umbruch füllt die ganze Querseite; sonst verteilt AlignContent den Rest.
        double[] hoehe = _zeilen.Select(z =>
            n == 1 && Wrap == FlexWrap.NoWrap ? quer : z.Quer).ToArray();
        double oben = 0d, raum = 0d;
        if (n > 1 || Wrap != FlexWrap.NoWrap)
        {
            switch (AlignContent)
            {
                case FlexAlignContent.Stretch:
                    for (int i = 0; i < n; i++) hoehe[i] += rest / n;
                    break;
                case FlexAlignContent.Center: oben = rest / 2d; break;
                case FlexAlignContent.End: oben = rest; break;
                case FlexAlignContent.SpaceBetween: raum = n > 1 ? rest / (n - 1) : 0d; break;
                case FlexAlignContent.SpaceAround: raum = rest / n; oben = raum / 2d; break;
                case FlexAlignContent.SpaceEvenly: raum = rest / (n + 1); oben = raum; break;
            }
        }

        double querLage = oben;
        foreach (int z in Wrap == FlexWrap.Reverse ? Enumerable.Range(0, n).Reverse() : Enumerable.Range(0, n))
        {
            (int anfang, int ende, _) = _zeilen[z];
            double zeilenLaenge = 0d;
            for (int i = anfang; i < ende; i++) zeilenLaenge += _teile[i].Haupt;
            double reihenfolgeRest = System.Math.Max(0d, haupt - zeilenLaenge);
            double vorn = 0d, zwischen = 0d;
            int kindAnzahl = ende - anfang;
            switch (JustifyContent)
            {
                case FlexJustify.Center: vorn = reihenfolgeRest / 2d; break;
                case FlexJustify.End: vorn = reihenfolgeRest; break;
                case FlexJustify.SpaceBetween: zwischen = kindAnzahl > 1 ? reihenfolgeRest / (kindAnzahl - 1) : 0d; break;
                case FlexJustify.SpaceAround: zwischen = reihenfolgeRest / kindAnzahl; vorn = zwischen / 2d; break;
                case FlexJustify.SpaceEvenly: zwischen = reihenfolgeRest / (kindAnzahl + 1); vorn = zwischen; break;
            }

            double reihenFolge = vorn;
            for (int i = anfang; i < ende; i++)
            {
                Teil t = _teile[i];
                FlexAlignSelf eigen = GetAlignSelf(t.Element);
                FlexAlignItems ausrichtung = eigen == FlexAlignSelf.Auto ? AlignItems : (FlexAlignItems)((byte)eigen - 1);
                double zeilenHoehe = hoehe[z];
                double zeilenQuer = ausrichtung == FlexAlignItems.Stretch ? zeilenHoehe : System.Math.Min(t.Quer, zeilenHoehe);
                double spalte = ausrichtung switch
                {
                    FlexAlignItems.Center => (zeilenHoehe - zeilenQuer) / 2d,
                    FlexAlignItems.End => zeilenHoehe - zeilenQuer,
                    _ => 0d
                };
                double vonLinks = reversiert ? haupt - reihenFolge - t.Haupt : reihenFolge;
                t.Element.Arrange(waagrecht
                    ? new Wellavik.UI.Media.Rect(vonLinks, querLage + spalte, t.Haupt, zeilenQuer)
                    : new Wellavik.UI.Media.Rect(querLage + spalte, vonLinks, zeilenQuer, t.Haupt));
                reihenFolge += t.Haupt + zwischen;
            }
            querLage += hoehe[z] + raum;
        }
        return endgroesse;
    }
}
