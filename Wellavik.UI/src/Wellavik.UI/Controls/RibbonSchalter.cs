using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Der Eintrag im offenen Anwendungsmenü.</summary>
public class RibbonApplicationMenuItem : Button
{
    public RibbonApplicationMenuItem() { HorizontalContentAlignment = Wellavik.UI.HorizontalAlignment.Left; Padding = new Thickness(16, 6, 32, 6); }
    public string? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    public static readonly WellavikProperty<string?> HeaderProperty = WellavikProperty.Register<RibbonApplicationMenuItem, string?>(nameof(Header), new PropertyMetadata<string?>(null) { Geaendert = (o, _, neu) => ((RibbonApplicationMenuItem)o).Content = neu });
}

/// <summary>Das Anwendungsmenü: Beschriftung des Anwendungsknopfs und die Einträge seiner Klappe.</summary>
public class RibbonApplicationMenu : WellavikObject
{
    public string? Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }

    /// <summary>Die Einträge des offenen Menüs.</summary>
    public System.Collections.ObjectModel.Collection<RibbonApplicationMenuItem> Items { get; } = new();

    internal Ribbon? Besitzer { get; set; }
    public static readonly WellavikProperty<string?> HeaderProperty = WellavikProperty.Register<RibbonApplicationMenu, string?>(nameof(Header), new PropertyMetadata<string?>("Datei") { Geaendert = (o, _, _) => ((RibbonApplicationMenu)o).Besitzer?.KopfzeileNeu() });
    public static readonly WellavikProperty<bool> IsOpenProperty = WellavikProperty.Register<RibbonApplicationMenu, bool>(nameof(IsOpen), new PropertyMetadata<bool>(false) { Geaendert = (o, _, neu) => ((RibbonApplicationMenu)o).Besitzer?.MenueGeoeffnet(neu) });
}

/// <summary>Der Schnellzugriff — Schalter, die bleiben, wenn die Leiste eingeklappt wird.</summary>
public sealed class RibbonQuickAccessCollection : System.Collections.ObjectModel.Collection<UIElement>
{
    internal RibbonQuickAccessCollection(Ribbon ribbon) { _ribbon = ribbon; }
    private readonly Ribbon _ribbon;

    protected override void InsertItem(int index, UIElement item) { ArgumentNullException.ThrowIfNull(item); base.InsertItem(index, item); _ribbon.KopfzeileNeu(); }
    protected override void SetItem(int index, UIElement item) { ArgumentNullException.ThrowIfNull(item); base.SetItem(index, item); _ribbon.KopfzeileNeu(); }
    protected override void RemoveItem(int index) { base.RemoveItem(index); _ribbon.KopfzeileNeu(); }
    protected override void ClearItems() { base.ClearItems(); _ribbon.KopfzeileNeu(); }
}

/// <summary>Der Schalter einer Gruppe: <see cref="RibbonInhalt"/> baut den Inhalt je Größe.</summary>
public class RibbonButton : Button, IRibbonEintrag
{
    private RibbonItemSize _groesse;

    public RibbonButton()
    {
        Baue();
    }
    /// <summary>Der Buchstabe der Stichworthilfe; ohne ihn zählt 1, 2, 3.</summary>
    public string? KeyTip { get; set; }
    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>Die angezeigte Größe; ein Wechsel baut den Inhalt neu.</summary>
    public RibbonItemSize ActualSize
    {
        get => _groesse;
        set { if (_groesse == value) return; _groesse = value; Baue(); }
    }

    internal void Baue()
    {
        // Ein gesetztes Symbol steht noch im alten Inhalt: erst frei geben, sonst fehlt es in der neuen Kachel.
        RibbonInhalt.GibFrei(Content);
        Content = RibbonInhalt.Baue(Icon, Label, _groesse, this);
    }

    public static readonly WellavikProperty<string?> LabelProperty = WellavikProperty.Register<RibbonButton, string?>(nameof(Label), new PropertyMetadata<string?>(null) { Geaendert = (o, _, _) => ((RibbonButton)o).Baue() });
    public static readonly WellavikProperty<object?> IconProperty = WellavikProperty.Register<RibbonButton, object?>(nameof(Icon), new PropertyMetadata<object?>(null) { Geaendert = (o, _, _) => ((RibbonButton)o).Baue() });
}
