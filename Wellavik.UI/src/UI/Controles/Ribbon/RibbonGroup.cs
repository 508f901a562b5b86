using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Einschub des Menübandes: Einträge an drei Zeilen, darunter der Titel.
/// </summary>
/// <remarks><para>
/// Die Gruppe gibt die Größe, die aus <see cref="Stufe"/> folgt, an alle ihre Einträge weiter, die <see cref="IRibbonEintrag"/> sind:
/// </para><list type="bullet">
/// <item>
/// <description>— <see cref="RibbonGroupStufe.Zugeklappt"/> zeigt sie als eine Kachel, deren Klappe die Einträge trägt,</description>
/// </item>
/// <item>
/// <description>
/// <para>— <see cref="RibbonGroupStufe.Klein"/> kleine Einträge, bis zu drei je Spalte,</para>
/// </description>
/// </item>
/// <item>
/// <description>
/// <para>— <see cref="RibbonGroupStufe.Mittel"/> Symbol und Text nebeneinander, bis zu drei je Spalte,</para>
/// </description>
/// </item>
/// <item>
/// <description>— <see cref="RibbonGroupStufe.Gross"/> die großen Kacheln nebeneinander.</description>
/// </item>
/// </list></remarks>
public class RibbonGroup : Control
{
    /// <summary>Höhe ihrer Einträge.</summary>
    public const double Inhaltshoehe = 66;

    /// <summary>Höhe der Beschriftung unter den Einträgen.</summary>
    public const double Titelhoehe = 18;

    /// <summary>Höhe des Registers einer einzeiligen Gruppe.</summary>
    public const double Einzeilenhoehe = 32;

    private bool _einzeilig;

    internal bool Einzeilig
    {
        get => _einzeilig;
        set
        {
            if (_einzeilig == value)
                return;
            _einzeilig = value;
            _titel.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            StufeGeaendert();
        }
    }

    private readonly TextBlock _titel = new() { HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.75 };
    private readonly RibbonButton _zugeklappt = new();
    private readonly Popup _klappe = new() { StaysOpen = false };
    private readonly StackPanel _klappenInhalt = new() { Orientation = Orientation.Horizontal };
    private readonly List<UIElement> _kinder = new();

    /// <summary>Titel der Gruppe, auch für Bildschirm‑Leseprogramme.</summary>
    /// <remarks><para>
    /// Dieses Feld ist zum Setzen der Eigenschaft <see cref="Header"/> der <see cref="RibbonGroup"/>‑Instanz.
    /// </para></remarks>
    public static readonly WellavikProperty<string> HeaderProperty = WellavikProperty.Register<RibbonGroup, string>(nameof(Header), new PropertyMetadata<string>(null)
    {
        Geaendert = (o, _, neu) => ((RibbonGroup)o).TitelGesetzt(neu),
    });

    /// <summary>Größe der Einträge.</summary>
    /// <remarks><para>
    /// Dieses Feld ist zum Setzen der Eigenschaft <see cref="Stufe"/> der <see cref="RibbonGroup"/>‑Instanz.
    /// </para></remarks>
    public static readonly WellavikProperty<RibbonGroupStufe> StufeProperty = WellavikProperty.Register<RibbonGroup, RibbonGroupStufe>(nameof(Stufe), new PropertyMetadata<RibbonGroupStufe>(RibbonGroupStufe.Gross)
    {
        Geaendert = (o, _, _) => ((RibbonGroup)o).StufeGeaendert(),
    });

    /// <summary>Wahr, solange die Klappe der zugeklappten Gruppe offen ist.</summary>
    /// <remarks><para>
    /// Dieses Feld ist zum Setzen der Eigenschaft <see cref="IsDropDownOpen"/> der <see cref="RibbonGroup"/>‑Instanz.
    /// </para></remarks>
    public static readonly WellavikProperty<bool> IsDropDownOpenProperty = WellavikProperty.Register<RibbonGroup, bool>(nameof(IsDropDownOpen), new PropertyMetadata<bool>(false)
    {
        Geaendert = (o, _, neu) => ((RibbonGroup)o).KlappeGeaendert(neu),
    });

    /// <summary>Titel der Gruppe, auch für Bildschirm‑Leseprogramme.</summary>
    public string? Header
    {
        get => GetValue<string?>(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    /// <summary>Die Einträge der Gruppe.</summary>
    public RibbonItemCollection Items { get; }

    /// <summary>Größe der Einträge.</summary>
    public RibbonGroupStufe Stufe
    {
        get => GetValue<RibbonGroupStufe>(StufeProperty);
        set => SetValue(StufeProperty, value);
    }

    /// <summary>Wahr, solange die Klappe der zugeklappten Gruppe offen ist.</summary>
    public bool IsDropDownOpen
    {
        get => GetValue<bool>(IsDropDownOpenProperty);
        set => SetValue(IsDropDownOpenProperty, value);
    }

    // setzt die Stufe unterhalb eines lokal gesetzten Wertes
    internal void SetzeStufe(RibbonGroupStufe stufe) => SetValue(StufeProperty, stufe, Vorrang.Stil);

    // wahr, wenn die Stufe lokal gesetzt ist
    internal bool Fest => TryReadLocalValue(StufeProperty, out _);

    public RibbonGroup()
    {
        Automation.Rolle = AutomationRolle.Gruppe;
        Items = new RibbonItemCollection(this);
        _zugeklappt.ActualSize = RibbonItemSize.Large;
        _zugeklappt.Click += (_, _) => IsDropDownOpen = !IsDropDownOpen;

        // die Klappe hängt am Platz der zugeklappten Kachel und schlägt nach unten aus.
        _klappe.PlacementTarget = _zugeklappt;
        _klappe.Placement = PlacementMode.Bottom;
        _klappe.Closed += (_, _) => IsDropDownOpen = false;
        _klappe.Child = new Border
        {
            Child = _klappenInhalt,
            Padding = new Thickness(4),
            Background = new SolidColorBrush(Color.FromRgb(250, 250, 250)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
            BorderThickness = new Thickness(1),
        };

        Kind(_titel);
        Kind(_zugeklappt);
        Kind(_klappe);
    }

    void Kind(UIElement e)
    {
        _kinder.Add(e);
        AddVisualChild(e);
    }

    void TitelGesetzt(string? titel)
    {
        _titel.Text = titel ?? "";
        // die zugeklappte Kachel trägt dieselbe Beschriftung
        _zugeklappt.Label = titel;
        Automation.Name = titel ?? "";
    }

    // wird aus Items aufgerufen, wenn sich der Inhalt ändert.
    internal void EintraegeGeaendert()
    {
        foreach (var e in Items)
            if (e.VisualParent is null && !_kinder.Contains(e) && !IstInKlappe(e))
                Kind(e);
        // die zugeklappte Kachel trägt das Textsymbol des ersten Eintrags
        if (Items.Count > 0 && Items[0] is RibbonButton { Icon: string icon })
            _zugeklappt.Icon = icon;
        StufeGeaendert();
    }

    internal void Entferne(UIElement e)
    {
        if (_kinder.Remove(e))
            RemoveVisualChild(e);
        _klappenInhalt.Children.Remove(e);
    }

    private bool IstInKlappe(UIElement e) => _klappenInhalt.Children.Contains(e);

    void StufeGeaendert()
    {
        // einzeilig kennt die Gruppe nur mittlere und kleine Einträge
        RibbonItemSize groesse = Einzeilig
            ? (Stufe == RibbonGroupStufe.Gross ? RibbonItemSize.Medium : RibbonItemSize.Small)
            : Stufe switch
            {
                RibbonGroupStufe.Mittel => RibbonItemSize.Medium,
                RibbonGroupStufe.Klein => RibbonItemSize.Small,
                _ => RibbonItemSize.Large,
            };

        foreach (var e in Items)
            if (e is IRibbonEintrag r)
                r.ActualSize = groesse;

        // die Klappe gibt es nur in der zugeklappten Gruppe
        if (Stufe != RibbonGroupStufe.Zugeklappt && IsDropDownOpen)
            IsDropDownOpen = false;
        InvalidateMeasure();
    }

    void KlappeGeaendert(bool offen)
    {
        if (offen && Stufe == RibbonGroupStufe.Zugeklappt)
        {
            foreach (var e in Items)
            {
                if (_kinder.Remove(e))
                    RemoveVisualChild(e);
                _klappenInhalt.Children.Add(e);
            }
            _klappe.IsOpen = true;
        }
        else
        {
            _klappe.IsOpen = false;
            foreach (var e in Items)
            {
                _klappenInhalt.Children.Remove(e);
                if (!_kinder.Contains(e))
                    Kind(e);
            }
            StufeGeaendert();
        }
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var un = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _titel.Measure(un);

        if (Stufe == RibbonGroupStufe.Zugeklappt)
        {
            // zugeklappt zeigt sie sich mit ihrer einen Kachel
            foreach (var e in Items)
                if (_kinder.Contains(e))
                    e.Measure(new Size(0, 0));
            _zugeklappt.Visibility = Visibility.Visible;
            _zugeklappt.Measure(new Size(double.PositiveInfinity, Hoehe));
            return new Size(Math.Max(_zugeklappt.DesiredSize.Width, 48) + 8, Gesamthoehe);
        }
        _zugeklappt.Visibility = Visibility.Collapsed;
        _zugeklappt.Measure(new Size(0, 0));

        double breite = 0;
        foreach (var spalte in Spalten())
        {
            double b = 0;
            foreach (var e in spalte)
            {
                e.Measure(new Size(double.PositiveInfinity, Einzeilig ? Einzeilenhoehe : Stufe == RibbonGroupStufe.Gross ? Inhaltshoehe : 22));
                b = Math.Max(b, e.DesiredSize.Width);
            }
            breite += b + 2;
        }
        return new Size(Math.Max(breite, Einzeilig ? 0 : _titel.DesiredSize.Width) + 8, Gesamthoehe);
    }

    private double Hoehe => Einzeilig ? Einzeilenhoehe : Inhaltshoehe;

    private double Gesamthoehe => Einzeilig ? Einzeilenhoehe : 84;

    // die Einträge werden spaltenweise niedergelegt — die großen einzeln, alle anderen zu dritt
    private List<List<UIElement>> Spalten()
    {
        var spalten = new List<List<UIElement>>();
        foreach (var e in Items)
        {
            if (!_kinder.Contains(e) || e.Visibility == Visibility.Collapsed) continue;
            if (Einzeilig || Stufe == RibbonGroupStufe.Gross && e is IRibbonEintrag
                || spalten.Count == 0 || spalten[^1].Count >= 3
                || spalten[^1].Count > 0 && spalten[^1][0] is IRibbonEintrag { ActualSize: RibbonItemSize.Large })
                spalten.Add([]);
            spalten[^1].Add(e);
        }
        return spalten;
    }

    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        _titel.Arrange(new Rect(0, Inhaltshoehe, endgroesse.Width, Titelhoehe));

        if (Stufe == RibbonGroupStufe.Zugeklappt)
        {
            foreach (var e in Items)
                if (_kinder.Contains(e))
                    e.Arrange(new Rect(0, 0, 0, 0));
            _zugeklappt.Arrange(new Rect(4, 0, endgroesse.Width - 8, Hoehe));
            return endgroesse;
        }

        double x = 4;
        foreach (var spalte in Spalten())
        {
            double breite = spalte.Max(e => e.DesiredSize.Width);
            double y = 0;
            double hoehe = Einzeilig ? Einzeilenhoehe : Stufe == RibbonGroupStufe.Gross && spalte.Count == 1 && spalte[0] is IRibbonEintrag ? Inhaltshoehe : 22;
            foreach (var e in spalte)
            {
                e.Arrange(new Rect(x, y, breite, hoehe));
                y += hoehe;
            }
            x += breite + 2;
        }
        return endgroesse;
    }
}
