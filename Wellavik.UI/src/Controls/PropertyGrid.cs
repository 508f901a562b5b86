using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeigt die Eigenschaften eines Objekts an.
/// Die Zeilen nach Kategorien oder alphabetisch, der Name links mit einer verschiebbaren Trennerspalte, der Wert rechts: Text, Zahl,
/// Ja/Nein, eine Auswahl aus festem Vorrat oder eine frei eintippbare Farbe. Die Beschreibung der gewählten
/// Eigenschaft steht unten. Ein Eintrag, der <see cref="IPropertyGridSource"/> umsetzt, nennt seine Eigenschaften selbst;
/// alles andere zeigt, was es an <see cref="WellavikProperty"/>-Eigenschaften trägt. Änderungen prüft die Eigenschaft
/// selbst; ein Wert, den sie ablehnt, wird nicht übernommen — die Zeile trägt dann die Fehlermeldung, und die
/// Beschreibung zeigt sie an.
/// </summary>
[AblageVorgabe("Height=\"300\"")]
public class PropertyGrid : Control
{
    /// <summary>Höchstens so viele Eigenschaften zeigt der Raster; was darüber hinausgeht, wird gekappt.</summary>
    public const int MaxProperties = 4096;

    /// <summary>Die Anfangsbreite der Namensspalte.</summary>
    public const double StandardNamensbreite = 140;

    /// <summary>Schmaler wird die Namensspalte nicht.</summary>
    public const double MinNameColumnWidth = 40;

    /// <summary>Die Zone beiderseits der Trennlinie, in der ein Zug die Spalte trifft.</summary>
    private const double Trennerzone = 4;
    public static readonly WellavikProperty<object?> SelectedObjectProperty //
        = WellavikProperty.Register<PropertyGrid, object?>(nameof(SelectedObject),
            new PropertyMetadata<object?>(null) { Geaendert = (o, _, _) => ((PropertyGrid)o).Baue() });

    /// <summary>
    /// Die Namensspalte. Jede Zeile zeichnet ihre eigene Spalte, also wird die Breite in jede Zeile getragen.
    /// </summary>
    public static readonly WellavikProperty<double> NameColumnWidthProperty //
        = WellavikProperty.Register<PropertyGrid, double>(nameof(NameColumnWidth),
            new PropertyMetadata<double>(StandardNamensbreite)
            {
                Validierung = double.IsFinite,
                Begrenzung = (_, w) => Math.Max(w, MinNameColumnWidth),
                Geaendert = (o, _, w) =>
                {
                    foreach (var zeile in ((PropertyGrid)o)._zeilen) zeile.Breite(w);
                },
            });

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<PropertyGrid>((_, k) =>
    {
        var liste = k.Teil("PART_Liste", new StackPanel());
        // Überlänge rollt senkrecht, waagrecht nicht.
        var scroller = new ScrollViewer
        {
            Content = liste,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        var titel = k.Teil("PART_BeschreibungTitel", new TextBlock { FontWeight = 600 });
        var text = k.Teil("PART_Beschreibung", new TextBlock { TextWrapping = TextWrapping.Wrap });
        var feld = k.Teil("PART_BeschreibungFeld", new Border
        {
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0, 1, 0, 0),
            MinHeight = 56,
            Child = new StackPanel { Spacing = 2, Children = { titel, text } },
        });
        k.Binde(feld, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.Rand));
        k.Binde(feld, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Fenster));
        // Die Leiste über den Zeilen: gegliedert, alphabetisch und Suche.
        var kategorien = k.Teil("PART_Kategorien", new ToggleButton { Content = Standardtexte.Text(Standardtext.NachKategorien), IsChecked = true });
        var alpha = k.Teil("PART_Alphabetisch", new ToggleButton { Content = Standardtexte.Text(Standardtext.Alphabetisch) });
        var suche = k.Teil("PART_Suche", new TextBox { MinWidth = 80 });
        suche.Automation.Name = Standardtexte.Text(Standardtext.Suchen);
        var leiste = new Grid
        {
            Margin = new Thickness(4),
            ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
            Children = { kategorien, alpha, suche },
        };
        Grid.SetColumn(alpha, 1);
        Grid.SetColumn(suche, 2);
        alpha.Margin = new Thickness(4, 0, 4, 0);
        var raster = new Grid
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto } },
            Children = { leiste, scroller, feld },
        };
        Grid.SetRow(scroller, 1);
        Grid.SetRow(feld, 2);
        k.Teil("PART_Raster", raster);
        var tafel = new Border { Child = raster };
        k.Binde(tafel, Border.BackgroundProperty, c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche), null, Control.BackgroundProperty);
        k.Binde(tafel, Border.BorderBrushProperty, c => c.BorderBrush ?? c.FindResource<Brush>(ThemeFarben.Rand), null, Control.BorderBrushProperty);
        k.Binde(tafel, Border.BorderThicknessProperty, c => c.BorderThickness, null, Control.BorderThicknessProperty);
        return tafel;
    });

    /// <summary>Ob der Raster für Werte dieses Typs einen eingebauten Editor hat.</summary>
    public static bool SupportsType(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        var t = Nullable.GetUnderlyingType(type) ?? type;
        return t == typeof(string) || t == typeof(bool) || t.IsEnum || t == typeof(Color) || IstZahl(t);
    }

    internal static bool IstZahl(Type t) => t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte)
        || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort) || t == typeof(sbyte)
        || t == typeof(double) || t == typeof(float) || t == typeof(decimal);

    /// <summary>
    /// Die Eigenschaften eines Eintrags. Ein <see cref="IPropertyGridSource"/> nennt sie selbst;
    /// alles andere zeigt, was es an <see cref="WellavikProperty"/>-Eigenschaften mit unterstütztem Werttyp trägt.
    /// </summary>
    public static IReadOnlyList<PropertyGridProperty> GetProperties(object? obj)
    {
        switch (obj)
        {
            case IPropertyGridSource source:
                var eigenschaften = source.GetProperties() ?? [];
                return eigenschaften.Count <= MaxProperties ? eigenschaften : [.. eigenschaften.Take(MaxProperties)];
            case WellavikObject objekt:
                PropertyGridProperty Bauen(WellavikProperty p) => new(p.Name, p.Werttyp, () => p.LiesAus(objekt),
                                                                    p.IsReadOnly ? null : v => p.SchreibeIn(objekt, v))
                {
                    Category = p.OwnerType.Name,
                };
                return [.. WellavikProperty.Fuer(objekt.GetType()).Where(p => SupportsType(p.Werttyp)).Select(Bauen)
                    .OrderBy(p => p.Category, StringComparer.Ordinal).ThenBy(p => p.Name, StringComparer.Ordinal).Take(MaxProperties)];
            default:
                return [];
        }
    }

    private readonly List<PropertyGridCategory> _kategorien = [];
    private readonly List<PropertyGridRow> _zeilen = [];
    private StackPanel? _liste;
    private Grid? _raster;
    private Border? _beschreibungFeld;
    private TextBlock? _beschreibungTitel, _beschreibung;

    // Die gewählte Eigenschaft, per Klick auf eine Zeile oder per Tastatur gesetzt.
    private PropertyGridProperty? _gewaehlt;

    /// <summary>Meldet eine übernommene Änderung eines Eigenschaftswertes mit altem und neuem Wert.</summary>
    public event EventHandler<PropertyGridValueChangedEventArgs>? PropertyValueChanged;

    private System.Nullable<uint> _trennerZeiger;
    private double _trennerStart, _trennerBreite;
    /// <summary>Steht, während der Raster selbst in einen Editor schreibt: das gilt nicht als Eingabe.</summary>
    private bool _schreibtSelbst;

    public PropertyGrid()
    {
        Properties = [];
        Properties.CollectionChanged += (_, _) => { if (SelectedObject is null) Baue(); };
        BorderThickness = new Thickness(1);
        Automation.Rolle = AutomationRolle.Gruppe;
        Baue();
    }

    public object? SelectedObject { get => GetValue(SelectedObjectProperty); set => SetValue(SelectedObjectProperty, value); }

    /// <summary>Was gezeigt wird, solange kein <see cref="SelectedObject"/> gesetzt ist.</summary>
    public ObservableCollection<PropertyGridProperty> Properties { get; }

    public double NameColumnWidth { get => GetValue(NameColumnWidthProperty); set => SetValue(NameColumnWidthProperty, value); }

    /// <summary>Die aufgebauten Kategorien, in der Reihenfolge der Eigenschaften.</summary>
    public IReadOnlyList<PropertyGridCategory> Categories => _kategorien;

    /// <summary>Alle Zeilen, je angebrachter Eigenschaft eine. Sichtbarkeit folgt Suche und Kategorie.</summary>
    public IReadOnlyList<PropertyGridRow> Rows => _zeilen;

    /// <summary>
    /// Die gewählte Eigenschaft, mit dem Anklicken einer Zeile oder per Tastatur gesetzt.
    /// Eine Eigenschaft, die keine Zeile hat, wird nicht gewählt.
    /// </summary>
    public PropertyGridProperty? SelectedProperty
    {
        get => _gewaehlt;
        set
        {
            PruefeZugriff();
            if (value is not null && !_zeilen.Any(z => z.Property == value)) return; // nicht im Raster: keine Auswahl
            _gewaehlt = value;
            foreach (var x in _zeilen) x.Waehle(x.Property == value);
            Beschreibe();
        }
    }

    /// <summary>Titelzeile der Beschreibung: der Anzeigename der gewählten Eigenschaft.</summary>
    public TextBlock? DescriptionTitleElement => _beschreibungTitel;
    /// <summary>Beschreibung der gewählten Eigenschaft unten.</summary>
    public TextBlock? DescriptionElement => _beschreibung;

    protected override ControlTemplate StandardVorlage => Standard;
    protected override AutomationPeer OnCreateAutomationPeer() => new PropertyGridAutomationPeer(this);

    /// <summary>Die Ansicht, die der Nutzer einstellt: gegliedert je Kategorie oder alphabetisch.</summary>
    public static readonly WellavikProperty<PropertyGridSorting> SortingProperty //
        = WellavikProperty.Register<PropertyGrid, PropertyGridSorting>(nameof(Sorting),
            new PropertyMetadata<PropertyGridSorting>(PropertyGridSorting.Categorized)
            {
                Validierung = w => w <= PropertyGridSorting.Alphabetical,
                Geaendert = (o, _, _) => ((PropertyGrid)o).Ordne(),
            });

    /// <summary>Der Suchbegriff: filtert die Zeilen nach Name und Anzeigename. Leer zeigt alle.</summary>
    public static readonly WellavikProperty<string> SearchTextProperty //
        = WellavikProperty.Register<PropertyGrid, string>(nameof(SearchText),
            new PropertyMetadata<string>("") { Geaendert = (o, _, _) => ((PropertyGrid)o).Ordne() });

    /// <summary>Der Schalter für die gegliederte Ansicht.</summary>
    ToggleButton? _kategorienKnopf;
    /// <summary>Und alphabetisch.</summary>
    ToggleButton? _alphabetKnopf;
    /// <summary>Der Suchtext; jeder Tastenanschlag ordnet neu.</summary>
    TextBox? _suchfeld;

    static PropertyGrid()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGrid), PreviewPointerPressedEvent,
            (s, e) => ((PropertyGrid)s).TrennerDruck(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGrid), PointerMovedEvent,
            (s, e) => ((PropertyGrid)s).TrennerZug(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGrid), PointerReleasedEvent,
            (s, e) => ((PropertyGrid)s).TrennerEnde(e), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(PropertyGrid), PointerCaptureLostEvent,
            (s, _) => ((PropertyGrid)s)._trennerZeiger = null, false);
        RegistriereEditoren();
        RegistriereSuche();
    }

    protected override void OnApplyTemplate()
    {
        _liste?.Children.Clear(); // der alte Stil lässt seine Kinder nicht los.
        _liste = GetTemplateChild<StackPanel>("PART_Liste");
        _raster = GetTemplateChild<Grid>("PART_Raster");
        _beschreibungFeld = GetTemplateChild<Border>("PART_BeschreibungFeld");
        _beschreibungTitel = GetTemplateChild<TextBlock>("PART_BeschreibungTitel");
        _beschreibung = GetTemplateChild<TextBlock>("PART_Beschreibung");
        LeisteAnwenden();
        Fuelle();
        Beschreibe();
    }

    private void Baue()
    {
        _kategorien.Clear();
        _zeilen.Clear();
        _gewaehlt = null;
        var liste = SelectedObject is { } ziel ? GetProperties(ziel) : Properties.Take(MaxProperties).ToList();
        var nachName = new Dictionary<string, PropertyGridCategory>(StringComparer.Ordinal);
        var nachKategorie = new List<(PropertyGridCategory Gruppe, List<PropertyGridProperty> Eigenschaften)>();
        foreach (var eigenschaft in liste)
        {
            var name = string.IsNullOrEmpty(eigenschaft.Category) ? Standardtexte.Text(Standardtext.Verschiedenes) : eigenschaft.Category;
            if (!nachName.TryGetValue(name, out var gruppe))
            {
                nachName[name] = gruppe = new PropertyGridCategory(this, name);
                nachKategorie.Add((gruppe, []));
            }
            nachKategorie.First(g => g.Gruppe == gruppe).Eigenschaften.Add(eigenschaft);
        }
        foreach (var (gruppe, eigenschaften) in nachKategorie)
        {
            _kategorien.Add(gruppe);
            foreach (var e in eigenschaften) _zeilen.Add(new PropertyGridRow(this, e, gruppe));
        }
        Fuelle();
        Beschreibe();
    }

    private void Fuelle()
    {
        _liste?.Children.Clear();
        Ordne();
    }

    /// <summary>Eine Kategorie wurde auf- oder zugeklappt: die Zeilen werden neu geordnet.</summary>
    internal void KategorieGeklappt() => Ordne();

    /// <summary>Eine Zeile ist aufgebaut: ihr Editor wird eingesetzt.</summary>
    internal void ZeileBereit(PropertyGridRow zeile) => BaueEditor(zeile);

    private void Beschreibe()
    {
        if (_beschreibungFeld is null) return;
        var gewaehlt = _gewaehlt is not null;
        _beschreibungTitel!.Text = _gewaehlt?.DisplayName ?? "";
        var raw = _zeilen.FirstOrDefault(z => z.Property == _gewaehlt)?.ErrorMessage ?? _gewaehlt?.Description ?? "";
        _beschreibung!.Text = raw;
        _beschreibung.Visibility = gewaehlt ? Visibility.Visible : Visibility.Collapsed;
        _beschreibungTitel.Visibility = gewaehlt ? Visibility.Visible : Visibility.Collapsed;
    }
    private void TrennerDruck(PointerEventArgs e)
    {
        if (e.GeaenderteTaste != ZeigerTasten.Links || _zeilen.Count == 0) return;
        foreach (var zeile in _zeilen)
        {
            if (zeile.Visibility != Visibility.Visible || zeile.VisualParent is null) continue;
            var p = e.PositionIn(zeile);
            if (p.Y < 0 || p.Y >= zeile.Bounds.Height) continue;
            if (Math.Abs(p.X - NameColumnWidth) > Trennerzone) continue;
            if (!CapturePointer(e.ZeigerId)) return;
            _trennerZeiger = e.ZeigerId;
            _trennerStart = e.PositionIn(this).X;
            _trennerBreite = NameColumnWidth;
            e.Handled = true;
            return;
        }
    }

    private void TrennerZug(PointerEventArgs e)
    {
        if (_trennerZeiger != e.ZeigerId) return;
        // Die Spalte lässt der Wertseite mindestens die Mindestbreite.
        NameColumnWidth = Math.Min(_trennerBreite + e.PositionIn(this).X - _trennerStart, Math.Max(MinNameColumnWidth, Bounds.Width - MinNameColumnWidth));
        e.Handled = true;
    }

    private void TrennerEnde(PointerEventArgs e)
    {
        if (_trennerZeiger != e.ZeigerId) return;
        _trennerZeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        e.Handled = true;
    }

    /// <summary>
    /// Baut auf Wunsch den Editor einer Eigenschaft; <c>null</c> fällt auf den eingebauten Editor für den Werttyp zurück.
    /// </summary>
    public Func<PropertyGridProperty, UIElement?>? EditorFactory { get; set; }

    /// <summary>Zeichnet die Werte neu — wer eine Eigenschaft von außen geändert hat, ruft das; nach einer eigenen Änderung geschieht es schon.</summary>
    public void Refresh()
    {
        PruefeZugriff();
        foreach (var zeile in _zeilen) Zeige(zeile);
    }

    /// <summary>
    /// Meldet die Ereignisse der Zeilen an: Tasten im Editor, Verlassen eines Eingabefelds und Fokus auf einer Zeile.
    /// </summary>
    private static void RegistriereEditoren()
    {
        // Ein Tastenanschlag in einem Editor: Enter übernimmt, Esc verwirft.
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(PropertyGridRow), KeyDownEvent,
            (s, e) => ((PropertyGridRow)s).Grid.EditorTaste((PropertyGridRow)s, e), true);
        // Verlässt der Fokus ein Eingabefeld, wird sein Text übernommen.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(PropertyGridRow), LostFocusEvent,
            (s, e) => { var zeile = (PropertyGridRow)s; if (e.Source == zeile.Editor && zeile.Editor is TextBox) zeile.Grid.UebernimmText(zeile); },
            true);
        // Bekommt eine Zeile den Fokus, wird ihre Eigenschaft gewählt.
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(PropertyGridRow), GotFocusEvent,
            (s, _) => { var zeile = (PropertyGridRow)s; zeile.Grid.SelectedProperty = zeile.Property; }, true);
    }

    private void BaueEditor(PropertyGridRow zeile)
    {
        var haelter = zeile.ValueHost;
        if (haelter is null) return; // die Zeile gehört nicht in den Aufbaubaum.
        var eigenschaft = zeile.Property;
        var t = Nullable.GetUnderlyingType(eigenschaft.ValueType) ?? eigenschaft.ValueType;
        UIElement editor;
        // Der Vorgang vor dem eingebauten; erst `null` fällt auf diesen zurück.
        var eigener = EditorFactory?.Invoke(eigenschaft);
        if (eigener is not null)
            editor = eigener;
        else if (eigenschaft.IsReadOnly)
            editor = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        else if (t == typeof(bool))
        {
            var kaestchen = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            kaestchen.Checked += (_, _) => Uebernimm(zeile, true);
            kaestchen.Unchecked += (_, _) => Uebernimm(zeile, false);
            editor = kaestchen;
        }
        else if (eigenschaft.Options is not null || t.IsEnum)
        {
            // Eigene Optionen gehen vor; sonst fällt ein Aufzählungstyp auf seine Werte zurück.
            var liste = new ComboBox { ItemsSource = eigenschaft.Options ?? Werte(t), HorizontalAlignment = HorizontalAlignment.Stretch };
            liste.SelectionChanged += (_, _) => { if (!_schreibtSelbst) Uebernimm(zeile, liste.SelectedItem); };
            editor = liste;
        }
        else
            editor = new TextBox { BorderThickness = new Thickness(0), Background = null, Padding = new Thickness(2, 1, 2, 1) };
        zeile.Editor = editor;
        if (eigener is null && editor is Control eigenesFeld) eigenesFeld.MinHeight = 0; // die Zeile gibt die Höhe
        editor.Automation.Name = eigenschaft.DisplayName;
        editor.Automation.Hilfetext = eigenschaft.Description ?? "";
        // Bei Farben steht ein Farbfeld vor dem Eingabefeld.
        if (t == typeof(Color) && !eigenschaft.IsReadOnly && editor is TextBox)
        {
            var farbe = new Border { Width = 14, Height = 14, Margin = new Thickness(0, 0, 4, 0), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center };
            farbe.BorderBrush = farbe.FindResource<Brush>(ThemeFarben.Rand);
            zeile.ColorSwatch = farbe;
            var zeilenbau = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
                Children = { farbe, editor },
            };
            Grid.SetColumn(editor, 1);
            haelter.Child = zeilenbau;
        }
        else
            haelter.Child = editor;
        Zeige(zeile);
    }

    private static object[] Werte(Type aufzaehlung)
    {
        var unterliegend = Enum.GetValuesAsUnderlyingType(aufzaehlung);
        var wert = new object[unterliegend.Length];
        for (int i = 0; i < wert.Length; i++) wert[i] = Enum.ToObject(aufzaehlung, unterliegend.GetValue(i)!);
        return wert;
    }

    private void Zeige(PropertyGridRow zeile)
    {
        var wert = zeile.Property.GetValue();
        _schreibtSelbst = true;
        try
        {
            switch (zeile.Editor)
            {
                case TextBlock feld:
                    feld.Text = Text(wert);
                    feld.Automation.Name = zeile.Property.DisplayName + ": " + feld.Text;
                    break;
                case TextBox feld:
                    feld.Text = Text(wert);
                    break;
                case CheckBox kaestchen:
                    kaestchen.IsChecked = wert is bool b && b;
                    break;
                case ComboBox liste:
                    liste.SelectedItem = wert;
                    break;
            }
            // Das Farbfeld folgt dem Wert.
            if (zeile.ColorSwatch is { } farbe && wert is Color c)
                farbe.Background = new SolidColorBrush(c);
        }
        finally { _schreibtSelbst = false; }
    }

    /// <summary>Die Anzeige eines Eigenschaftswertes im Raster; <c>null</c> wird zur leeren Zeichenkette.</summary>
    public static string Format(object? value) => Text(value);

    /// <summary>Die Zeichenkette, in der der Raster einen Wert schreibt: für Zahlen die Invariantenkultur.</summary>
    internal static string Text(object? wert) => wert switch
    {
        null => "",
        Color c => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => wert.ToString() ?? "",
    };

    /// <summary>Enter übernimmt in die Eigenschaft, Esc verwirft: der Wert steht wieder auf dem der Eigenschaft.</summary>
    private void EditorTaste(PropertyGridRow zeile, KeyEventArgs e)
    {
        if (zeile.Editor is not TextBox feld || e.Source != feld || e.Modifikatoren != 0) return;
        if (e.Key == Key.Enter) { UebernimmText(zeile); e.Handled = true; }
        else if (e.Key == Key.Escape)
        {
            zeile.ErrorMessage = null;
            Zeige(zeile);
            Beschreibe();
            Focus();
            e.Handled = true;
        }
    }

    /// <summary>Liest das Eingabefeld und setzt den gelesenen Wert; eine Eingabe, die sich nicht lesen lässt, wird als Fehler gemeldet.</summary>
    internal void UebernimmText(PropertyGridRow zeile)
    {
        if (zeile.Editor is not TextBox feld || _schreibtSelbst) return;
        var t = Nullable.GetUnderlyingType(zeile.Property.ValueType) ?? zeile.Property.ValueType;
        if (!Lies(feld.Text, t, out var wert)) { Fehler(zeile, string.Format(CultureInfo.InvariantCulture, Standardtexte.Text(Standardtext.UngueltigerWert), feld.Text)); return; }
        Uebernimm(zeile, wert);
    }

    private static bool Lies(string text, Type typ, out object? wert)
    {
        var kultur = CultureInfo.InvariantCulture;
        var s = text.Trim();
        wert = null;
        if (typ == typeof(string)) { wert = text; return true; }
        if (typ == typeof(Color)) { var ok = Color.TryParse(s.AsSpan(), out var c); wert = c; return ok; }
        if (typ == typeof(int)) { var ok = int.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(long)) { var ok = long.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(short)) { var ok = short.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(byte)) { var ok = byte.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(sbyte)) { var ok = sbyte.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(uint)) { var ok = uint.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(ulong)) { var ok = ulong.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(ushort)) { var ok = ushort.TryParse(s, NumberStyles.Integer, kultur, out var v); wert = v; return ok; }
        if (typ == typeof(double)) { var ok = double.TryParse(s, NumberStyles.Float, kultur, out var v) && double.IsFinite(v); wert = v; return ok; }
        if (typ == typeof(float)) { var ok = float.TryParse(s, NumberStyles.Float, kultur, out var v) && float.IsFinite(v); wert = v; return ok; }
        if (typ == typeof(decimal)) { var ok = decimal.TryParse(s, NumberStyles.Float, kultur, out var v); wert = v; return ok; }
        return false;
    }

    /// <summary>
    /// Der Wert, den ein Editor liefert, in die Eigenschaft. Einen Wert, den die Eigenschaft ablehnt, meldet der Raster
    /// als Fehler der Zeile; die Eigenschaft bleibt stehen, und keine Änderung wird gemeldet.
    /// </summary>
    private void Uebernimm(PropertyGridRow zeile, object? wert)
    {
        var eigenschaft = zeile.Property;
        var alt = eigenschaft.GetValue();
        if (Equals(alt, wert)) { if (zeile.ErrorMessage is not null) Fehler(zeile, null); return; }
        // Die Eigenschaft prüft, was ihr geliefert wird, bevor die Änderung gemeldet wird.
        try { eigenschaft.SetValue(wert); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException or OverflowException)
        { Fehler(zeile, e.Message); return; }
        Fehler(zeile, null);
        Zeige(zeile);
        PropertyValueChanged?.Invoke(this, new PropertyGridValueChangedEventArgs(eigenschaft, alt, eigenschaft.GetValue()));
    }

    private void Fehler(PropertyGridRow zeile, string? meldung)
    {
        zeile.ErrorMessage = meldung;
        if (zeile.Editor is { } feld)
            feld.Automation.Hilfetext = meldung ?? zeile.Property.Description ?? "";
        Automation.Melde(meldung, AutomationLiveSetting.Assertive);
        Beschreibe();
    }

    public PropertyGridSorting Sorting { get => GetValue(SortingProperty); set => SetValue(SortingProperty, value); }

    public string SearchText { get => GetValue(SearchTextProperty); set => SetValue(SearchTextProperty, value ?? ""); }

    /// <summary>Die Schalter und das Suchfeld der Leiste aus dem aktuellen Stil.</summary>
    public ToggleButton? CategorizedButton => _kategorienKnopf;
    public ToggleButton? AlphabeticalButton => _alphabetKnopf;
    public TextBox? SearchBox => _suchfeld;

    /// <summary>Meldet die Tastensteuerung des Rasters an.</summary>
    static void RegistriereSuche()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(PropertyGrid), KeyDownEvent,
            (s, e) => ((PropertyGrid)s).Taste(e), false);
    }

    /// <summary>Bindet die Schalter und das Suchfeld des aufgebauten Stils an Sortierung und Suchbegriff.</summary>
    private void LeisteAnwenden()
    {
        // Ein neu gebauter Stil bringt eine neue Leiste: die alten Anmeldungen werden aufgehoben.
        if (_kategorienKnopf is not null) _kategorienKnopf.Click -= KategorienGeklickt;
        if (_alphabetKnopf is not null) _alphabetKnopf.Click -= AlphabetGeklickt;
        if (_suchfeld is not null) _suchfeld.TextChanged -= SucheGeaendert;
        _kategorienKnopf = GetTemplateChild<ToggleButton>("PART_Kategorien");
        _alphabetKnopf = GetTemplateChild<ToggleButton>("PART_Alphabetisch");
        _suchfeld = GetTemplateChild<TextBox>("PART_Suche");
        if (_kategorienKnopf is not null) _kategorienKnopf.Click += KategorienGeklickt;
        if (_alphabetKnopf is not null) _alphabetKnopf.Click += AlphabetGeklickt;
        if (_suchfeld is not null) _suchfeld.TextChanged += SucheGeaendert;
    }

    private void KategorienGeklickt(object? sender, RoutedEventArgs e) => Sorting = PropertyGridSorting.Categorized;
    private void AlphabetGeklickt(object? sender, RoutedEventArgs e) => Sorting = PropertyGridSorting.Alphabetical;
    private void SucheGeaendert(object? sender, RoutedEventArgs e) => SearchText = _suchfeld!.Text;

    /// <summary>Die Zeilen, die gerade sichtbar sind, in ihrer angezeigten Reihenfolge.</summary>
    public IReadOnlyList<PropertyGridRow> VisibleRows => _liste is { } s ? [.. s.Children.OfType<PropertyGridRow>().Where(z => z.Visibility == Visibility.Visible)] : [];

    /// <summary>Ob der Suchbegriff in Name oder Anzeigename der Eigenschaft vorkommt.</summary>
    private bool Passt(PropertyGridProperty p) => SearchText.Length == 0
        || p.Name.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
        || p.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordnet Leiste, Überschriften und Zeilen neu — jedes Mal, wenn sich Sortierung, Suche oder Inhalt ändern.
    /// Die Kinder der Liste werden nur umgehängt, wenn ihre Reihenfolge abweicht.
    /// </summary>
    private void Ordne()
    {
        var alpha = Sorting == PropertyGridSorting.Alphabetical;
        // 1. Die Reihenfolge der Kinder: alphabetisch die Zeilen ohne Gliederung, gegliedert die Überschriften mit
        // ihren Zeilen. Nur geändert, wenn sie abweicht.
        if (_liste is { } s)
        {
            var soll = new List<UIElement>();
            if (alpha)
                soll.AddRange(_zeilen.OrderBy(z => z.Property.DisplayName, StringComparer.OrdinalIgnoreCase));
            else
                foreach (var kategorie in _kategorien) { soll.Add(kategorie); soll.AddRange(_zeilen.Where(z => z.Category == kategorie)); }
            soll.AddRange(_kategorien.Where(_ => alpha)); // alphabetisch stehen die Überschriften ausgeblendet am Ende
            if (!s.Children.Cast<UIElement>().SequenceEqual(soll))
            {
                s.Children.Clear();
                foreach (var u in soll) s.Children.Add(u);
            }
        }
        // 2. Beschriftung und Sichtbarkeit je Kategorie und Zeile, dann die Leiste.
        foreach (var kategorie in _kategorien) kategorie.Beschrifte();
        foreach (var zeile in _zeilen)
            zeile.Visibility = Passt(zeile.Property) && (alpha || zeile.Category.IsExpanded) ? Visibility.Visible : Visibility.Collapsed;
        foreach (var kategorie in _kategorien)
            kategorie.Visibility = !alpha && _zeilen.Any(z => z.Category == kategorie && Passt(z.Property)) ? Visibility.Visible : Visibility.Collapsed;
        if (_kategorienKnopf is not null) _kategorienKnopf.IsChecked = !alpha;
        if (_alphabetKnopf is not null) _alphabetKnopf.IsChecked = alpha;
        // Das Suchfeld wird nur nachgezogen, wenn es abweicht: sonst stört es die laufende Eingabe.
        if (_suchfeld is not null && _suchfeld.Text != SearchText) _suchfeld.Text = SearchText;
    }

    /// <summary>Tasten des Nutzers: die Pfeile wählen Zeilen (rechts und links öffnen und schließen die Kategorien),
    /// Enter oder F2 setzt den Fokus in den Editor der gewählten Zeile.</summary>
    private void Taste(KeyEventArgs e)
    {
        var k = Schreibrichtung.Waagrecht(this, e.Key);
        if (e.Handled) return;
        // Escape aus einem Editor heraus setzt den Fokus zurück auf den Raster.
        if (k == Key.Escape && !ReferenceEquals(e.Source, this) && _zeilen.Any(z =>
            z.Editor is { } editor && Enthaelt(editor, e.Source as Visual)))
        { Focus(); e.Handled = true; return; }
        if (!ReferenceEquals(e.Source, this) || e.Modifikatoren != 0) return;
        var sichtbar = VisibleRows;
        var index = sichtbar.ToList().FindIndex(z => z.Property == _gewaehlt);
        var aktiv = index >= 0 ? sichtbar[index] : null;
        switch (k)
        {
            case Key.Down when sichtbar.Count > 0: SelectedProperty = sichtbar[Math.Min(index + 1, sichtbar.Count - 1)].Property; break;
            case Key.Up when sichtbar.Count > 0: SelectedProperty = sichtbar[Math.Max(index - 1, 0)].Property; break;
            case Key.Left when _gewaehlt is not null && Sorting == PropertyGridSorting.Categorized:
                _zeilen.First(z => z.Property == _gewaehlt).Category.IsExpanded = false; break;
            case Key.Right when _gewaehlt is not null && Sorting == PropertyGridSorting.Categorized:
                _zeilen.First(z => z.Property == _gewaehlt).Category.IsExpanded = true; break;
            // Enter oder F2 setzt den Fokus in den Editor der gewählten Zeile.
            case Key.Enter or Key.F2 when aktiv?.Editor is { } editor: editor.Focus(); break;
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>Ob ein Element im Baum unter der Wurzel liegt (etwa im Editor oder einem seiner Kinder).</summary>
    private static bool Enthaelt(Visual wurzel, Visual? v)
    {
        for (; v is not null; v = v.VisualParent)
            if (ReferenceEquals(v, wurzel)) return true;
        return false;
    }
}
