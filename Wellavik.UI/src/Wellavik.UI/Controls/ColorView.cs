/*
 * Provides a colour picker control that keeps two properties in step, an RGBA Color and an HSVA
 * HsvColor, and mirrors them into optional template parts: a two-axis spectrum with third-channel
 * and alpha sliders, four channel sliders with number boxes, a hex text box, a palette list and an
 * eyedropper button. Edits coming from a part go through Uebernimm, which sets both properties
 * inside the _intern guard. Verteile then pushes the result back out to the parts under the
 * _verteilt guard, so the parts' own change events are ignored as echoes. Melde raises
 * ColorChanged once per such batch, carrying the colour from before the batch. Baue builds the
 * default template in tab or stacked form, and OnApplyTemplate looks up its named parts, wires
 * their events and then runs the visibility, channel-model and palette refreshes in turn.
 */
using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Bindung;
using Wellavik.UI.Dienste;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Eine Farbauswahl.</summary>
/// <remarks>
/// <para>
/// Zeigt die aktuelle Farbe neben der Vorschau der vorigen und erlaubt, die Farbe aus den Achsenflächen,
/// den Farbkanälen, der Hexschreibweise, der Palette oder der Pipette zu wählen. Das Ereignis
/// <see cref="ColorChanged"/> meldet jede Änderung.
/// </para>
/// <para>
/// In der Anordnung <see cref="ColorViewLayout.Tabs"/> liegen Achsenflächen, Kanäle und Palette auf eigenen
/// Reitern; in <see cref="ColorViewLayout.Stacked"/> stehen alle untereinander. Der Pipettenknopf wird nur
/// gezeigt, wenn eine Pipette zur Verfügung steht.
/// </para>
/// </remarks>
[DefaultEvent(nameof(ColorChanged))]
[AblageVorgabe("Color=\"#0078D4\"")]
public class ColorView : Control
{
    /// <summary>Die größte Zahl an Farben in der Palette.</summary>
    public const int MaxPalette = 1024;
    /// <summary>Die größte Länge eines Hexwerts samt '#'.</summary>
    public const int MaxHexLaenge = 9;

    /// <summary>Die aktuelle Farbe.</summary>
    public static readonly WellavikProperty<Color> ColorProperty = WellavikProperty.Register<ColorView, Color>(
        nameof(Color), new PropertyMetadata<Color>(Color.FromRgb(255, 255, 255))
        {
            Begrenzung = (o, w) => ((ColorView)(object)o).IsAlphaEnabled ? w : w with { A = 255 },
            Geaendert = (o, alt, neu) => ((ColorView)(object)o).FarbeGeaendert(alt, neu),
        });

    /// <summary>Die aktuelle Farbe im HSVA-Farbraum.</summary>
    public static readonly WellavikProperty<HsvColor> HsvColorProperty = WellavikProperty.Register<ColorView, HsvColor>(
        nameof(HsvColor), new PropertyMetadata<HsvColor>(HsvColor.FromHsv(0, 0, 1, 1))
        {
            Begrenzung = (o, w) => HsvColor.FromHsv(w.H, w.S, w.V, ((ColorView)(object)o).IsAlphaEnabled ? w.A : 1),
            Geaendert = (o, a, neu) => ((ColorView)(object)o).HsvGeaendert(neu),
        });

    /// <summary>Ob die Deckkraft einstellbar ist (<see langword="false"/> macht die Farbe völlig deckend).</summary>
    public static readonly WellavikProperty<bool> IsAlphaEnabledProperty = WellavikProperty.Register<ColorView, bool>(
        nameof(IsAlphaEnabled), new PropertyMetadata<bool>(true) { Geaendert = (o, a, b) => ((ColorView)(object)o).AlphaGeaendert() });

    /// <summary>Ob die Deckkraft gezeigt wird, sofern sie einstellbar ist.</summary>
    public static readonly WellavikProperty<bool> IsAlphaVisibleProperty = Sicht(nameof(IsAlphaVisible));

    /// <summary>Ob die Achsenflächen gezeigt werden.</summary>
    public static readonly WellavikProperty<bool> IsColorSpectrumVisibleProperty = Sicht(nameof(IsColorSpectrumVisible));

    /// <summary>Ob die Farbkanäle gezeigt werden.</summary>
    public static readonly WellavikProperty<bool> IsColorComponentsVisibleProperty = Sicht(nameof(IsColorComponentsVisible));

    /// <summary>Ob die Farbpalette gezeigt wird.</summary>
    public static readonly WellavikProperty<bool> IsColorPaletteVisibleProperty = Sicht(nameof(IsColorPaletteVisible));

    /// <summary>Ob die Hex-Eingabe gezeigt wird.</summary>
    public static readonly WellavikProperty<bool> IsHexInputVisibleProperty = Sicht(nameof(IsHexInputVisible));

    /// <summary>Ob die Vorschau gezeigt wird.</summary>
    public static readonly WellavikProperty<bool> IsColorPreviewVisibleProperty = Sicht(nameof(IsColorPreviewVisible));

    /// <summary>Ob der Pipettenknopf gezeigt wird.</summary>
    public static readonly WellavikProperty<bool> IsEyedropperVisibleProperty = Sicht(nameof(IsEyedropperVisible));

    /// <summary>Ob die Farbkanäle HSV oder RGB zeigen.</summary>
    public static readonly WellavikProperty<ColorModel> ColorModelProperty = WellavikProperty.Register<ColorView, ColorModel>(
        nameof(ColorModel), new PropertyMetadata<ColorModel>(ColorModel.Hsva)
        {
            Validierung = static w => w is >= ColorModel.Hsva and <= ColorModel.Rgba,
            Geaendert = (o, a, b) => ((ColorView)(object)o).ModellGeaendert(),
        });

    /// <summary>Welche zwei Kanäle die Achsenflächen darstellen und welcher dritte daneben steht.</summary>
    public static readonly WellavikProperty<ColorSpectrumComponents> ColorSpectrumComponentsProperty = WellavikProperty.Register<ColorView, ColorSpectrumComponents>(
        nameof(ColorSpectrumComponents), new PropertyMetadata<ColorSpectrumComponents>(ColorSpectrumComponents.SaturationValue)
        {
            Validierung = static w => w <= ColorSpectrumComponents.HueValue,
            Geaendert = (o, a, b) => ((ColorView)(object)o).FlaecheGeaendert(),
        });

    /// <summary>Die Form der Achsenflächen.</summary>
    public static readonly WellavikProperty<ColorSpectrumShape> ColorSpectrumShapeProperty = WellavikProperty.Register<ColorView, ColorSpectrumShape>(
        nameof(ColorSpectrumShape), new PropertyMetadata<ColorSpectrumShape>(ColorSpectrumShape.Box)
        {
            Validierung = static w => w is >= ColorSpectrumShape.Box and <= ColorSpectrumShape.Ring,
            Geaendert = (o, a, b) => ((ColorView)(object)o).FlaecheGeaendert(),
        });

    /// <summary>Ob die Teile auf Reitern liegen oder eines unter dem andern.</summary>
    public static readonly WellavikProperty<ColorViewLayout> LayoutProperty = WellavikProperty.Register<ColorView, ColorViewLayout>(
        nameof(Layout), new PropertyMetadata<ColorViewLayout>(ColorViewLayout.Tabs)
        {
            Validierung = static w => w is >= ColorViewLayout.Tabs and <= ColorViewLayout.Stacked,
            Geaendert = (o, a, b) => ((ColorView)(object)o).BaueVorlageNeu(),
        });

    /// <summary>Wie viele Spalten die Palette hat.</summary>
    public static readonly WellavikProperty<int> PaletteColumnCountProperty = WellavikProperty.Register<ColorView, int>(
        nameof(PaletteColumnCount), new PropertyMetadata<int>(10)
        {
            Validierung = static w => w is >= 1 and <= 64,
            Geaendert = (o, a, b) => ((ColorView)(object)o).PaletteNeu(),
        });

    /// <summary>Die vorige Farbe (<see langword="null"/> zeigt keine).</summary>
    public static readonly WellavikProperty<Color?> PreviousColorProperty = WellavikProperty.Register<ColorView, Color?>(
        nameof(PreviousColor), new PropertyMetadata<Color?>(null)
        {
            Geaendert = (o, a, b) => ((ColorView)(object)o).ZeigeVorschau(),
        });

    /// <summary>Die Standardvorlage.</summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ColorView>(Baue);

    /// <summary>Die Pipettenform.</summary>
    private static readonly PathGeometry Pipettenform = PathGeometry.Parse("M11,1.5 L14.5,5 L12.5,7 L13.5,8 L12.5,9 L7,3.5 L8,2.5 L9,3.5 Z M7.5,5 L11,8.5 L4.5,15 L2,15 L1,14 L1,11.5 Z");

    /// <summary>Die Farben der Palette, die <see cref="PaletteColors"/> liefert.</summary>
    private List<Color> _palette = Farbpalette.Standard();

    /// <summary>
    /// Indexed 0 to 3 in step with Kanal(i): slots 0 to 2 hold the three channels of the current
    /// ColorModel and slot 3 holds alpha. A slot is null when the template lacks that part.
    /// </summary>
    private readonly ColorSlider?[] _kanaele = new ColorSlider?[4];
    private readonly NumericUpDown?[] _zahlen = new NumericUpDown?[4];
    private readonly TextBlock?[] _namen = new TextBlock?[4];
    /// <summary>
    /// Set while Uebernimm or FarbeGeaendert write Color or HsvColor themselves, so the change
    /// callbacks only record or skip instead of starting another round trip.
    /// </summary>
    private bool _intern;
    /// <summary>
    /// Marks that Color changed during the current internal batch. FarbeGeaendert sets it on the
    /// first change and stores the old value in _altFarbe, so a batch that touches Color twice
    /// still reports the colour from before the batch.
    /// </summary>
    private bool _offen;
    /// <summary>
    /// True while Verteile, ModellGeaendert or PaletteNeu write into the parts. The part handlers
    /// return early then, which keeps their echo events from being read back as user choices.
    /// </summary>
    private bool _verteilt;
    /// <summary>
    /// True while a ColorChanged handler runs; Melde uses it to give nested raises their own
    /// argument object instead of the shared _args.
    /// </summary>
    private bool _meldet;
    private Color _altFarbe;
    private ColorChangedEventArgs? _args;
    private ColorSpectrum? _spektrum;
    private ColorSlider? _dritter;
    private ColorSlider? _alphaFlaeche;
    private TextBox? _hex;
    private ListBox? _liste;
    private TabControl? _reiter;
    private Farbfeld? _vorschau;
    private Farbfeld? _knopfFeld;
    private UIElement? _teilFlaeche;
    private UIElement? _teilKanaele;
    private UIElement? _teilPalette;
    private UIElement? _zeileAlpha;
    private UIElement? _zeileHex;
    private TabItem? _reiterFlaeche;
    private TabItem? _reiterKanaele;
    private TabItem? _reiterPalette;
    private Button? _pipette;
    /// <summary>
    /// Exposes the eyedropper button found in the template, or null, to other code in the same
    /// assembly.
    /// </summary>
    internal Button? PipettenKnopf => _pipette;
    /// <summary>
    /// True while an eyedropper pick is awaited, so a second click cannot start another one.
    /// </summary>
    private bool _waehlt;

    /// <summary>Erstellt eine Farbauswahl.</summary>
    public ColorView() => Automation.Rolle = AutomationRolle.Gruppe;

    /// <summary>Die aktuelle Farbe.</summary>
    public Color Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

    /// <summary>Die aktuelle Farbe im HSVA-Farbraum.</summary>
    public HsvColor HsvColor { get => GetValue(HsvColorProperty); set => SetValue(HsvColorProperty, value); }

    /// <summary>Ob die Deckkraft einstellbar ist.</summary>
    public bool IsAlphaEnabled { get => GetValue(IsAlphaEnabledProperty); set => SetValue(IsAlphaEnabledProperty, value); }

    /// <summary>Ob die Deckkraft gezeigt wird.</summary>
    public bool IsAlphaVisible { get => GetValue(IsAlphaVisibleProperty); set => SetValue(IsAlphaVisibleProperty, value); }

    /// <summary>Ob die Achsenflächen gezeigt werden.</summary>
    public bool IsColorSpectrumVisible { get => GetValue(IsColorSpectrumVisibleProperty); set => SetValue(IsColorSpectrumVisibleProperty, value); }

    /// <summary>Ob die Farbkanäle gezeigt werden.</summary>
    public bool IsColorComponentsVisible { get => GetValue(IsColorComponentsVisibleProperty); set => SetValue(IsColorComponentsVisibleProperty, value); }

    /// <summary>Ob die Farbpalette gezeigt wird.</summary>
    public bool IsColorPaletteVisible { get => GetValue(IsColorPaletteVisibleProperty); set => SetValue(IsColorPaletteVisibleProperty, value); }

    /// <summary>Ob die Hex-Eingabe gezeigt wird.</summary>
    public bool IsHexInputVisible { get => GetValue(IsHexInputVisibleProperty); set => SetValue(IsHexInputVisibleProperty, value); }

    /// <summary>Ob die Vorschau gezeigt wird.</summary>
    public bool IsColorPreviewVisible { get => GetValue(IsColorPreviewVisibleProperty); set => SetValue(IsColorPreviewVisibleProperty, value); }

    /// <summary>Ob der Pipettenknopf gezeigt wird.</summary>
    public bool IsEyedropperVisible { get => GetValue(IsEyedropperVisibleProperty); set => SetValue(IsEyedropperVisibleProperty, value); }

    /// <summary>Ob die Farbkanäle HSV oder RGB zeigen.</summary>
    public ColorModel ColorModel { get => GetValue(ColorModelProperty); set => SetValue(ColorModelProperty, value); }

    /// <summary>Welche Kanäle die Achsenflächen darstellen.</summary>
    public ColorSpectrumComponents ColorSpectrumComponents { get => GetValue(ColorSpectrumComponentsProperty); set => SetValue(ColorSpectrumComponentsProperty, value); }

    /// <summary>Die Form der Achsenflächen.</summary>
    public ColorSpectrumShape ColorSpectrumShape { get => GetValue(ColorSpectrumShapeProperty); set => SetValue(ColorSpectrumShapeProperty, value); }

    /// <summary>Ob die Teile auf Reitern liegen oder eines unter dem andern.</summary>
    public ColorViewLayout Layout { get => GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }

    /// <summary>Wie viele Spalten die Palette hat.</summary>
    public int PaletteColumnCount { get => GetValue(PaletteColumnCountProperty); set => SetValue(PaletteColumnCountProperty, value); }

    /// <summary>Die vorige Farbe (<see langword="null"/> zeigt keine).</summary>
    public Color? PreviousColor { get => GetValue(PreviousColorProperty); set => SetValue(PreviousColorProperty, value); }

    /// <summary>Die Farben der Palette (höchstens <see cref="MaxPalette"/>; weitere bleiben weg).</summary>
    public IList<Color> PaletteColors
    {
        // Returns the stored list itself. Only assigning the property copies the colours and
        // rebuilds the palette items.
        get => _palette;
        set
        {
            // Capacity is capped at MaxPalette, and a null value yields an empty palette. Example:
            // 1500 colours give capacity 1024, the first 1024 are copied and the excess is
            // reported.
            var kopie = new List<Color>(Math.Min(value?.Count ?? 0, MaxPalette));
            if (value is not null)
            {
                for (var i = 0; i < value.Count && i < MaxPalette; i++) kopie.Add(value[i]);
                // The overlong input is reported through Anwendung.Melde rather than thrown, so
                // the assignment still takes effect with the truncated list.
                if (value.Count > MaxPalette)
                    Anwendung.Melde(new ArgumentException($"Die Palette hat mehr als {MaxPalette} Farben; die weiteren bleiben weg.", nameof(PaletteColors)));
            }
            _palette = kopie;
            // Without a palette part PaletteNeu returns at once, and the stored colours are used
            // later when OnApplyTemplate calls it.
            PaletteNeu();
        }
    }

    /// <inheritdoc/>
    protected override ControlTemplate? StandardVorlage => Standard;

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new ColorViewAutomationPeer(this);

    /// <summary>
    /// Meldet nach jeder Änderung die alte und die neue Farbe. Die Argumente werden wiederverwendet: aus der
    /// Meldung lesen, nichts für spätere Meldungen merken.
    /// </summary>
    public event EventHandler<ColorChangedEventArgs>? ColorChanged;

    /// <summary>
    /// Registers one visibility flag, defaulting to true. On change it reruns Sichtbarkeit, which
    /// recomputes the visibility of all parts, not just the one affected.
    /// </summary>
    private static WellavikProperty<bool> Sicht(string name) => WellavikProperty.Register<ColorView, bool>(name,
        new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((ColorView)(object)o).Sichtbarkeit() });

    /// <summary>
    /// Change callback of Color. For a change from outside, it derives a matching HsvColor with
    /// Farbrechnung.Mitgenommen, which also receives the previous HsvColor. It writes that value
    /// under _intern so HsvGeaendert does not convert back, then pushes to the parts and raises
    /// ColorChanged with the old and new colour.
    /// </summary>
    private void FarbeGeaendert(Color alt, Color neu)
    {
        if (_intern)
        {
            // Inside an internal batch, only the first change records its old value; Uebernimm
            // raises the event once the batch ends.
            if (!_offen) { _offen = true; _altFarbe = alt; }
            return;
        }
        _intern = true;
        try { HsvColor = Farbrechnung.Mitgenommen(neu, HsvColor); }
        finally { _intern = false; }
        Verteile();
        Melde(alt, neu);
    }

    /// <summary>
    /// An outside HsvColor change makes HSV the source: only Color is derived from it (nurFarbe),
    /// so the HsvColor just set is not overwritten.
    /// </summary>
    private void HsvGeaendert(HsvColor neu)
    {
        if (_intern) return;
        Uebernimm(neu.ToColor(), neu, true);
    }

    /// <summary>Übernimmt eine Farbe und, sofern nichts anderes gilt, den mitgehenden HSV-Zustand (<paramref name="nurFarbe"/>: nur die Farbe).</summary>
    private void Uebernimm(Color farbe, HsvColor hsv, bool nurFarbe = false)
    {
        // Opens a batch: _intern makes FarbeGeaendert only record the old colour, and clearing
        // _offen drops any earlier mark. Example: a spectrum drag from #FF0000 to #00FF00 sets
        // HsvColor, then Color. FarbeGeaendert stores #FF0000 in _altFarbe, and after Verteile,
        // Melde reports #FF0000 to #00FF00.
        _intern = true; _offen = false;
        // HsvColor is written before Color so the HSV value chosen in the part is kept.
        // FarbeGeaendert's own conversion from Color is skipped because _intern is set.
        try { if (!nurFarbe) HsvColor = hsv; Color = farbe; }
        finally { _intern = false; }
        Verteile();
        // If Color's change callback did not run during the batch, _offen is still false and no
        // event is raised.
        if (!_offen) return;
        _offen = false;
        Melde(_altFarbe, Color);
    }

    private void Melde(Color alt, Color neu)
    {
        // Top-level raises reuse one argument object. A raise from inside a ColorChanged handler
        // gets a fresh object, so the outer handler's OldColor and NewColor are not overwritten
        // while it still reads them.
        var args = _meldet ? new ColorChangedEventArgs() : _args ??= new ColorChangedEventArgs();
        args.OldColor = alt; args.NewColor = neu;
        // The previous flag is restored in finally, so the outer raise stays marked after a nested
        // one returns, and a throwing handler does not leave the flag set.
        var teil = _meldet; _meldet = true;
        try { ColorChanged?.Invoke(this, args); }
        finally { _meldet = teil; }
    }

    /// <summary>
    /// Turning alpha off makes the colour opaque through Uebernimm, which sets both properties; the
    /// coercion on both then keeps them opaque. Turning it on changes no value but reshows the
    /// alpha parts and rewrites the hex text, whose form Farbrechnung.Hex chooses from
    /// IsAlphaEnabled.
    /// </summary>
    private void AlphaGeaendert()
    {
        if (!IsAlphaEnabled)
        {
            var farbe = Color with { A = 255 };
            var hsv = HsvColor;
            hsv.A = 1;
            Uebernimm(farbe, hsv);
        }
        Sichtbarkeit();
        Verteile();
    }

    /// <summary>
    /// With no tab control, every section counts as active; with tabs, only the selected one does.
    /// Verteile skips inactive tabs, and ReiterGewechselt catches them up when they are selected.
    /// </summary>
    private bool KanaeleAktiv => _reiter is null || ReferenceEquals(_reiter.SelectedItem, _reiterKanaele);

    private bool PaletteAktiv => _reiter is null || ReferenceEquals(_reiter.SelectedItem, _reiterPalette);

    /// <summary>
    /// Pushes Color and HsvColor into the parts. The early return stops re-entry when a part raises
    /// an event while it is being updated, and the same flag makes the part handlers ignore those
    /// events.
    /// </summary>
    private void Verteile()
    {
        if (_verteilt) return;
        _verteilt = true;
        try
        {
            var hsv = HsvColor;
            var farbe = Color;
            // The spectrum, third slider and alpha slider all take the full HSVA value, and each
            // shows its own component of it.
            if (_spektrum is not null) _spektrum.HsvColor = hsv;
            if (_dritter is not null) _dritter.HsvColor = hsv;
            if (_alphaFlaeche is not null) _alphaFlaeche.HsvColor = hsv;
            ZeigeVorschau();
            if (KanaeleAktiv)
            {
                for (var i = 0; i < _kanaele.Length; i++)
                {
                    if (_kanaele[i] is { } k) k.HsvColor = hsv;
                    // The value read by Farbrechnung.Lies is clamped to the Minimum and Maximum
                    // that ModellGeaendert set, before it reaches the box.
                    if (_zahlen[i] is { } z) z.Value = Math.Clamp(Farbrechnung.Lies(farbe, hsv, Kanal(i)), z.Minimum, z.Maximum);
                }
                if (_hex is not null)
                {
                    // MaxHexLaenge (9) fits '#' plus eight hex digits. The text is formatted on
                    // the stack and assigned only when it differs, so an unchanged value leaves
                    // the box's text alone.
                    Span<char> puffer = stackalloc char[MaxHexLaenge];
                    var laenge = Farbrechnung.Hex(farbe, puffer, IsAlphaEnabled);
                    if (!puffer[..laenge].SequenceEqual(_hex.Text.AsSpan())) _hex.Text = puffer[..laenge].ToString();
                    // An error left from an earlier unreadable entry is cleared once the box shows
                    // the current colour again.
                    if (Validation.GetHasError(_hex)) Validation.Setze(_hex, null);
                }
            }
            if (PaletteAktiv && _liste is not null)
            {
                // Selects the first palette entry equal to the colour, or -1 to deselect; the loop
                // stops at the smaller of the palette and item counts. Example: with #0078D4 at
                // index 3, item 3 is selected, and a colour not in the palette clears the
                // selection.
                int gefunden = -1;
                for (var i = 0; i < _palette.Count && i < _liste.Items.Count; i++)
                    if (_palette[i] == farbe) { gefunden = i; break; }
                if (_liste.SelectedIndex != gefunden) _liste.SelectedIndex = gefunden;
            }
        }
        finally { _verteilt = false; }
    }

    /// <summary>
    /// The preview shows the current colour beside PreviousColor, which may be null; PART_Farbfeld
    /// shows it with no previous colour.
    /// </summary>
    private void ZeigeVorschau()
    {
        _vorschau?.Zeige(Color, PreviousColor);
        _knopfFeld?.Zeige(Color, null);
    }

    /// <summary>
    /// Maps a row index to a component. Index 3 is Alpha; otherwise Rgba adds 4 to the index and
    /// Hsva uses it as is. Example: i = 1 gives component value 5 under Rgba and 1 under Hsva.
    /// </summary>
    private ColorComponent Kanal(int i) => i == 3 ? ColorComponent.Alpha : ColorModel == ColorModel.Rgba ? (ColorComponent)(4 + i) : (ColorComponent)i;

    /// <summary>
    /// The slider beside the spectrum shows the one channel the two axes leave out. SaturationValue
    /// and any unlisted value fall to Hue.
    /// </summary>
    private static ColorComponent Dritter(ColorSpectrumComponents achsen) => achsen switch
    {
        ColorSpectrumComponents.HueSaturation => ColorComponent.Value,
        ColorSpectrumComponents.HueValue => ColorComponent.Saturation,
        _ => ColorComponent.Hue,
    };

    /// <summary>
    /// Picks the label text key for a component; any component not listed, Blue included, maps to
    /// Blau.
    /// </summary>
    private static Standardtext Kanalname(ColorComponent k) => k switch
    {
        ColorComponent.Hue => Standardtext.Farbton,
        ColorComponent.Saturation => Standardtext.Saettigung,
        ColorComponent.Value => Standardtext.Helligkeit,
        ColorComponent.Alpha => Standardtext.Deckkraft,
        ColorComponent.Red => Standardtext.Rot,
        ColorComponent.Green => Standardtext.Gruen,
        _ => Standardtext.Blau,
    };

    /// <summary>
    /// Rebuilds the four channel rows for the current ColorModel. _verteilt is held while
    /// components and ranges change, so any ValueChanged or ColorChanged these updates raise is
    /// ignored by ZahlGewaehlt and ReglerGewaehlt.
    /// </summary>
    private void ModellGeaendert()
    {
        _verteilt = true;
        try
        {
            for (var i = 0; i < _kanaele.Length; i++)
            {
                var wert = Kanal(i);
                var (bereichMin, bereichMax) = Farbrechnung.Bereich(wert);
                var beschreibung = Standardtexte.Text(Kanalname(wert));
                if (_kanaele[i] is { } k) { k.ColorComponent = wert; k.Automation.Name = beschreibung; }
                if (_zahlen[i] is { } z) { z.Minimum = bereichMin; z.Maximum = bereichMax; z.Automation.Name = beschreibung; }
                if (_namen[i] is { } n) n.Text = beschreibung;
            }
        }
        finally { _verteilt = false; }
        // Values are written only after the new ranges are in place, so each number is clamped to
        // its new range.
        Verteile();
    }

    /// <summary>
    /// Applies the axis choice and shape to the spectrum, and retargets the third slider with a
    /// matching accessible name.
    /// </summary>
    private void FlaecheGeaendert()
    {
        if (_spektrum is not null) { _spektrum.Components = ColorSpectrumComponents; _spektrum.Shape = ColorSpectrumShape; }
        if (_dritter is not null) { _dritter.ColorComponent = Dritter(ColorSpectrumComponents); _dritter.Automation.Name = Standardtexte.Text(Kanalname(_dritter.ColorComponent)); }
    }

    /// <summary>
    /// Null parts are skipped, so a template that omits a part needs no special handling.
    /// </summary>
    private static void Zeige(UIElement? teil, bool sichtbar)
    {
        if (teil is not null) teil.Visibility = sichtbar ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Recomputes visibility from the flags. The alpha parts need both IsAlphaEnabled and
    /// IsAlphaVisible, and the eyedropper also needs a service that can pick. Tab headers follow
    /// their sections, and a hidden selected tab makes another visible one selected.
    /// </summary>
    private void Sichtbarkeit()
    {
        var alpha = IsAlphaEnabled && IsAlphaVisible;
        Zeige(_alphaFlaeche, alpha);
        Zeige(_zeileAlpha, alpha);
        Zeige(_zeileHex, IsHexInputVisible);
        Zeige(_vorschau, IsColorPreviewVisible);
        Zeige(_teilFlaeche, IsColorSpectrumVisible);
        Zeige(_teilKanaele, IsColorComponentsVisible);
        Zeige(_teilPalette, IsColorPaletteVisible);
        Zeige(_pipette, IsEyedropperVisible && Pipettendienst() is not null);
        Zeige(_reiterFlaeche, IsColorSpectrumVisible);
        Zeige(_reiterKanaele, IsColorComponentsVisible);
        Zeige(_reiterPalette, IsColorPaletteVisible);
        if (_reiter is { SelectedItem: TabItem aktuell } && aktuell.Visibility != Visibility.Visible) WaehleSichtbarenReiter();
    }

    /// <summary>
    /// Selects the first visible tab; if none is visible, the selection is left unchanged.
    /// </summary>
    private void WaehleSichtbarenReiter()
    {
        if (_reiter is null) return;
        for (var i = 0; i < _reiter.Items.Count; i++)
            if (_reiter.Items[i] is TabItem kopf && kopf.Visibility == Visibility.Visible) { _reiter.SelectedIndex = i; return; }
    }

    /// <summary>
    /// Rebuilds the palette items from _palette. The column count is copied into a local so the
    /// panel factory uses the value at rebuild time; a later PaletteColumnCount change calls this
    /// method again.
    /// </summary>
    private void PaletteNeu()
    {
        if (_liste is null) return;
        var spalten = PaletteColumnCount;
        _liste.ItemsPanel = new ItemsPanelTemplate(() => new UniformGrid { Columns = spalten });
        // Clearing and refilling the items may change the selection. _verteilt makes
        // PaletteGewaehlt ignore that, so the rebuild does not change the colour.
        _verteilt = true;
        try
        {
            _liste.Items.Clear();
            // Half the theme spacing goes on each side of a tile, so neighbours end up one full
            // spacing apart. Example: a resource value of 6 gives padding 3 and 6 between tiles. A
            // missing resource falls back to 2, and values are clamped to 0 to 32.
            var abstand = Math.Clamp(FindResource(ThemeMasse.FarbfeldAbstand, 2d), 0d, 32d);
            foreach (var farbe in _palette)
            {
                var eintrag = new ListBoxItem { Padding = new Thickness(abstand / 2), Content = new Farbkachel(farbe) };
                eintrag.Automation.Name = Farbpalette.Beschreibung(farbe);
                _liste.Items.Add(eintrag);
            }
        }
        finally { _verteilt = false; }
        // Reselects the entry matching the current colour among the new items.
        Verteile();
    }

    /// <inheritdoc/>
    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Handlers are detached from the previous template's parts before the fields are replaced;
        // otherwise old parts would keep driving this control.
        Abmelden();
        // Each part is looked up as optional: a missing one leaves its field null, and every use
        // checks for that.
        _spektrum = GetTemplateChild<ColorSpectrum>("PART_Spektrum", false);
        _dritter = GetTemplateChild<ColorSlider>("PART_Dritter", false);
        _alphaFlaeche = GetTemplateChild<ColorSlider>("PART_AlphaFlaeche", false);
        for (var i = 0; i < _kanaele.Length; i++)
        {
            _kanaele[i] = GetTemplateChild<ColorSlider>($"PART_Kanal{i}", false);
            _zahlen[i] = GetTemplateChild<NumericUpDown>($"PART_Zahl{i}", false);
            _namen[i] = GetTemplateChild<TextBlock>($"PART_Name{i}", false);
        }
        _hex = GetTemplateChild<TextBox>("PART_Hex", false);
        _liste = GetTemplateChild<ListBox>("PART_Palette", false);
        _reiter = GetTemplateChild<TabControl>("PART_Reiter", false);
        _vorschau = GetTemplateChild<Farbfeld>("PART_Vorschau", false);
        _knopfFeld = GetTemplateChild<Farbfeld>("PART_Farbfeld", false);
        _teilFlaeche = GetTemplateChild<UIElement>("PART_TeilFlaeche", false);
        _teilKanaele = GetTemplateChild<UIElement>("PART_TeilKanaele", false);
        _teilPalette = GetTemplateChild<UIElement>("PART_TeilPalette", false);
        _zeileAlpha = GetTemplateChild<UIElement>("PART_ZeileAlpha", false);
        _zeileHex = GetTemplateChild<UIElement>("PART_ZeileHex", false);
        _reiterFlaeche = GetTemplateChild<TabItem>("PART_ReiterFlaeche", false);
        _reiterKanaele = GetTemplateChild<TabItem>("PART_ReiterKanaele", false);
        _reiterPalette = GetTemplateChild<TabItem>("PART_ReiterPalette", false);
        _pipette = GetTemplateChild<Button>("PART_Pipette", false);
        Anmelden();
        if (_pipette is not null) { _pipette.Automation.Name = Standardtexte.Text(Standardtext.Pipette); ToolTipService.SetToolTip(_pipette, Standardtexte.Text(Standardtext.Pipette)); }
        if (_hex is not null) _hex.Automation.Name = Standardtexte.Text(Standardtext.Hexwert);
        if (_liste is not null) _liste.Automation.Name = Standardtexte.Text(Standardtext.Farbpalette);
        if (_spektrum is not null) _spektrum.Automation.Name = Standardtexte.Text(Standardtext.Farbflaeche);
        if (_alphaFlaeche is not null) _alphaFlaeche.Automation.Name = Standardtexte.Text(Standardtext.Deckkraft);
        if (_vorschau is not null) _vorschau.Automation.Name = Standardtexte.Text(Standardtext.Vorschau);
        // Runs after the handlers are attached, in this order: spectrum settings, then visibility
        // (which may move the selected tab), then channel model, then palette. ModellGeaendert and
        // PaletteNeu both end in Verteile, so the parts show the current colour afterwards.
        FlaecheGeaendert();
        Sichtbarkeit();
        ModellGeaendert();
        PaletteNeu();
    }

    /// <summary>
    /// Anmelden and Abmelden must list the same events, so that reapplying a template neither
    /// doubles handlers nor leaves them on old parts.
    /// </summary>
    private void Anmelden()
    {
        if (_spektrum is not null) _spektrum.ColorChanged += FlaecheGewaehlt;
        if (_dritter is not null) _dritter.ColorChanged += ReglerGewaehlt;
        if (_alphaFlaeche is not null) _alphaFlaeche.ColorChanged += ReglerGewaehlt;
        foreach (var k in _kanaele) if (k is not null) k.ColorChanged += ReglerGewaehlt;
        foreach (var z in _zahlen) if (z is not null) z.ValueChanged += ZahlGewaehlt;
        if (_hex is not null) { _hex.EingabeaktionAusgeloest += HexEingabe; _hex.LostFocus += HexVerlassen; }
        if (_liste is not null) _liste.SelectionChanged += PaletteGewaehlt;
        if (_reiter is not null) _reiter.SelectionChanged += ReiterGewechselt;
        if (_pipette is not null) _pipette.Click += PipetteGeklickt;
    }

    private void Abmelden()
    {
        if (_spektrum is not null) _spektrum.ColorChanged -= FlaecheGewaehlt;
        if (_dritter is not null) _dritter.ColorChanged -= ReglerGewaehlt;
        if (_alphaFlaeche is not null) _alphaFlaeche.ColorChanged -= ReglerGewaehlt;
        foreach (var k in _kanaele) if (k is not null) k.ColorChanged -= ReglerGewaehlt;
        foreach (var z in _zahlen) if (z is not null) z.ValueChanged -= ZahlGewaehlt;
        if (_hex is not null) { _hex.EingabeaktionAusgeloest -= HexEingabe; _hex.LostFocus -= HexVerlassen; }
        if (_liste is not null) _liste.SelectionChanged -= PaletteGewaehlt;
        if (_reiter is not null) _reiter.SelectionChanged -= ReiterGewechselt;
        if (_pipette is not null) _pipette.Click -= PipetteGeklickt;
    }

    /// <summary>
    /// Returns the picker service only when one exists and reports that it can pick; both the
    /// button's visibility and a click depend on this.
    /// </summary>
    private IPipette? Pipettendienst()
    {
        var d = EingabeVerwaltung.Von(this)?.Pipette;
        return d is { KannWaehlen: true } ? d : null;
    }

    /// <summary>
    /// The task is discarded; WaehleVomBildschirmAsync handles cancellation itself and passes other
    /// exceptions to Anwendung.MeldeAusnahme.
    /// </summary>
    private void PipetteGeklickt(object? sender, RoutedEventArgs e) => _ = WaehleVomBildschirmAsync();

    private async Task WaehleVomBildschirmAsync()
    {
        // A running pick or a missing service makes the click do nothing. The button is disabled
        // meanwhile and re-enabled in finally whatever the outcome.
        if (_waehlt || Pipettendienst() is not { } dienst) return;
        _waehlt = true;
        if (_pipette is not null) _pipette.IsEnabled = false;
        try
        {
            var farbe = await dienst.WaehleAsync();
            // A null result leaves the colour unchanged.
            if (farbe is { } w)
            {
                // Only R, G and B are taken, so the picked alpha is not carried over. Mitgenommen
                // derives HSV with the old HsvColor as its second input.
                var sRgb = Color.FromRgb(w.R, w.G, w.B);
                Uebernimm(sRgb, Farbrechnung.Mitgenommen(sRgb, HsvColor));
                Verteile();
            }
        }
        catch (OperationCanceledException) { /* Abgebrochen: die Farbe bleibt. */ }
        catch (Exception e) when (Anwendung.MeldeAusnahme(e)) { }
        finally { _waehlt = false; if (_pipette is not null) _pipette.IsEnabled = true; }
    }

    private void FlaecheGewaehlt(object? sender, ColorChangedEventArgs e)
    {
        // Echoes during Verteile are ignored. Otherwise the spectrum's own HSV value is taken with
        // the new colour, so hue and saturation are kept for greys, where RGB alone leaves them
        // open.
        if (_verteilt || sender is not ColorSpectrum f) return;
        Uebernimm(e.NewColor, f.HsvColor);
    }

    private void ReglerGewaehlt(object? sender, ColorChangedEventArgs e)
    {
        // Shared by the third slider, the alpha slider and the four channel sliders; the sender's
        // HsvColor is taken for the same reason as in FlaecheGewaehlt.
        if (_verteilt || sender is not ColorSlider s) return;
        Uebernimm(e.NewColor, s.HsvColor);
    }

    private void ZahlGewaehlt(object? sender, WertGeaendertArgs e)
    {
        if (_verteilt) return;
        // The sender's position in _zahlen gives the channel row, and a sender not in the array is
        // ignored. Farbrechnung.Setze then changes that one channel of the current colour.
        // Example: under Rgba, box 0 maps to component 4 through Kanal(0).
        var stelle = Array.IndexOf<object?>(_zahlen, sender);
        if (stelle < 0) return;
        var (f, h) = Farbrechnung.Setze(Color, HsvColor, Kanal(stelle), e.Neu);
        Uebernimm(f, h);
    }

    private void PaletteGewaehlt(object? sender, SelectionChangedEventArgs e)
    {
        // The source check ignores SelectionChanged from other sources. Events during Verteile and
        // PaletteNeu are ignored as echoes.
        if (_verteilt || _liste is null || !ReferenceEquals(e.Source, _liste)) return;
        var stelle = _liste.SelectedIndex;
        // A cleared selection (-1) or an index past the palette leaves the colour unchanged.
        if (stelle < 0 || stelle >= _palette.Count) return;
        var farbe = _palette[stelle];
        Uebernimm(farbe, Farbrechnung.Mitgenommen(farbe, HsvColor));
    }

    private void ReiterGewechselt(object? sender, SelectionChangedEventArgs e)
    {
        // Only the tab control's own selection changes count.
        if (_reiter is null || !ReferenceEquals(e.Source, _reiter)) return;
        if (_reiter.SelectedItem is TabItem aktuell && aktuell.Visibility != Visibility.Visible) WaehleSichtbarenReiter();
        // Verteile skipped the inactive tabs, so the newly shown one is brought up to date here.
        Verteile();
    }

    private void HexEingabe(object? sender, EingabeaktionEventArgs e) => LiesHex();

    private void HexVerlassen(object? sender, RoutedEventArgs e)
    {
        // Commits the text only when the hex box itself is the event's source.
        if (ReferenceEquals(e.Source, _hex)) LiesHex();
    }

    /// <summary>
    /// Parses the hex box text and applies it. An unreadable entry only marks the box with an error
    /// and leaves Color unchanged. A readable one clears the error and is applied, and Verteile
    /// then writes back Farbrechnung.Hex's text if it differs from the entry.
    /// </summary>
    private void LiesHex()
    {
        if (_hex is null) return;
        ReadOnlySpan<char> eingabe = _hex.Text.AsSpan().Trim();
        Span<char> puffer = stackalloc char[MaxHexLaenge];
        var gelesen = false;
        Color neu = default;
        // Fehlt das '#', wird es ergänzt; geprüft wird mit Color.TryParse.
        var mitWurzel = eingabe.Length == 0 || eingabe[0] == '#' ? 0 : 1;
        // The trimmed input plus any added '#' must fit MaxHexLaenge. Examples: 'FF8800' becomes
        // '#FF8800' (7 chars), and 'AABBCCDD' becomes 9 chars and fits. '#AABBCCDDE' has 10 and is
        // rejected without parsing, and empty input is rejected too.
        if (eingabe.Length > 0 && mitWurzel + eingabe.Length <= MaxHexLaenge)
        {
            puffer[0] = '#';
            // Input that already starts with '#' is copied from position 0, overwriting the '#'
            // just written with its own.
            eingabe.CopyTo(puffer[mitWurzel..]);
            gelesen = Color.TryParse(puffer[..(mitWurzel + eingabe.Length)], out neu);
        }
        if (!gelesen) { Validation.Setze(_hex, Standardtexte.Text(Standardtext.FarbeUnlesbar)); return; }
        Validation.Setze(_hex, null);
        Uebernimm(neu, Farbrechnung.Mitgenommen(neu, HsvColor));
        Verteile();
    }

    /// <summary>
    /// Builds the default template for the current Layout. A Layout change calls BaueVorlageNeu,
    /// because the layout is fixed at build time. The names given through k.Teil are the ones
    /// OnApplyTemplate looks up.
    /// </summary>
    private protected static UIElement Baue(ColorView v, VorlagenKontext k)
    {
        var vorschau = k.Teil("PART_Vorschau", new Farbfeld { Height = 28, Margin = new Thickness(0, 12, 0, 0) });
        var pipettenKnopf = k.Teil("PART_Pipette", new Button { Content = new PathIcon { Width = 16, Height = 16, Data = Pipettenform }, Margin = new Thickness(8, 12, 0, 0), VerticalAlignment = VerticalAlignment.Bottom });
        DockPanel.SetDock(pipettenKnopf, Dock.Right);
        // The eyedropper is docked right, and the preview, added last, fills the rest of the
        // bottom row.
        var zeile = new DockPanel { Children = { pipettenKnopf, vorschau } };
        DockPanel.SetDock(zeile, Dock.Bottom);
        var wurzel = new DockPanel { Children = { zeile } };

        var teilFlaeche = k.Teil("PART_TeilFlaeche", BaueFlaeche(k));
        var teilKanaele = k.Teil("PART_TeilKanaele", BaueKanaele(k));
        var teilPalette = k.Teil("PART_TeilPalette", BauePalette(k));
        // Stacked builds no PART_Reiter, so _reiter stays null and every section counts as active
        // in Verteile.
        if (v.Layout == ColorViewLayout.Stacked)
        {
            var stapel = new StackPanel { Spacing = 16 };
            stapel.Children.Add(teilFlaeche); stapel.Children.Add(teilKanaele); stapel.Children.Add(teilPalette);
            wurzel.Children.Add(stapel);
            return wurzel;
        }
        var reiter = k.Teil("PART_Reiter", new TabControl());
        reiter.Items.Add(k.Teil<TabItem?>("PART_ReiterFlaeche", new TabItem { Header = Standardtexte.Text(Standardtext.Farbflaeche), Content = teilFlaeche }));
        reiter.Items.Add(k.Teil<TabItem?>("PART_ReiterKanaele", new TabItem { Header = Standardtexte.Text(Standardtext.Farbkanaele), Content = teilKanaele }));
        reiter.Items.Add(k.Teil<TabItem?>("PART_ReiterPalette", new TabItem { Header = Standardtexte.Text(Standardtext.Farbpalette), Content = teilPalette }));
        // Starts on the spectrum tab; Sichtbarkeit moves off it if that section is hidden.
        reiter.SelectedIndex = 0;
        wurzel.Children.Add(reiter);
        return wurzel;
    }

    /// <summary>
    /// Three columns: the spectrum takes the remaining width, and the third-channel slider and the
    /// alpha slider take their own widths.
    /// </summary>
    private static Grid BaueFlaeche(VorlagenKontext k)
    {
        var raster = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Star() }, new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto } } };
        var spektrum = k.Teil("PART_Spektrum", new ColorSpectrum { Height = 200, MinWidth = 120 });
        raster.Children.Add(spektrum);
        var dritter = k.Teil("PART_Dritter", new ColorSlider { Orientation = Orientation.Vertical, Margin = new Thickness(12, 0, 0, 0) });
        Grid.SetColumn(dritter, 1);
        raster.Children.Add(dritter);
        var alpha = k.Teil("PART_AlphaFlaeche", new ColorSlider { Orientation = Orientation.Vertical, ColorComponent = ColorComponent.Alpha, Margin = new Thickness(8, 0, 0, 0) });
        Grid.SetColumn(alpha, 2);
        raster.Children.Add(alpha);
        return raster;
    }

    /// <summary>
    /// Four rows in Kanal order. Row 3, the alpha row, is also named PART_ZeileAlpha so
    /// Sichtbarkeit can hide it with alpha. ModellGeaendert fills in labels, components and ranges
    /// later.
    /// </summary>
    private static StackPanel BaueKanaele(VorlagenKontext k)
    {
        var stapel = new StackPanel { Spacing = 8 };
        for (var i = 0; i < 4; i++)
        {
            var name = k.Teil($"PART_Name{i}", new TextBlock { VerticalAlignment = VerticalAlignment.Center });
            var regler = k.Teil($"PART_Kanal{i}", new ColorSlider { VerticalAlignment = VerticalAlignment.Center });
            var zahl = k.Teil($"PART_Zahl{i}", new NumericUpDown { Width = 112, Margin = new Thickness(8, 0, 0, 0) });
            var zeile = Zeile(name, regler, zahl);
            stapel.Children.Add(i == 3 ? k.Teil<UIElement?>("PART_ZeileAlpha", zeile) : zeile);
        }
        var hexName = new TextBlock { Text = Standardtexte.Text(Standardtext.Hexwert), VerticalAlignment = VerticalAlignment.Center };
        // The box accepts up to 16 characters; LiesHex trims the text and rejects anything still
        // longer than MaxHexLaenge once '#' is added.
        var hex = k.Teil("PART_Hex", new TextBox { MaxLength = 16 });
        var hexZeile = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Pixel(88) }, new ColumnDefinition { Width = GridLength.Star() } } };
        hexZeile.Children.Add(hexName);
        Grid.SetColumn(hex, 1);
        hexZeile.Children.Add(hex);
        stapel.Children.Add(k.Teil<UIElement?>("PART_ZeileHex", hexZeile));
        return stapel;
    }

    /// <summary>
    /// One channel row: an 88-pixel label, a slider taking the remaining width, then the number
    /// box.
    /// </summary>
    private static Grid Zeile(TextBlock name, ColorSlider regler, NumericUpDown zahl)
    {
        var raster = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Pixel(88) }, new ColumnDefinition { Width = GridLength.Star() }, new ColumnDefinition { Width = GridLength.Auto } }, Children = { name } };
        Grid.SetColumn(regler, 1);
        raster.Children.Add(regler);
        Grid.SetColumn(zahl, 2);
        raster.Children.Add(zahl);
        return raster;
    }

    /// <summary>
    /// Builds only the empty list; PaletteNeu fills it and sets its items panel.
    /// </summary>
    private static ListBox BauePalette(VorlagenKontext k) => k.Teil("PART_Palette", new ListBox { MaxHeight = 300 });
}
