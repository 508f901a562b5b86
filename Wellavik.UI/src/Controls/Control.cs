using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Steuerelement, dessen Aussehen eine <see cref="ControlTemplate"/> baut: die gesetzte <see cref="Template"/>,
/// sonst die <see cref="StandardVorlage"/> der Klasse. Die Vorlage entsteht vor dem ersten Messen; ihre benannten
/// Teile liefert <see cref="GetTemplateChild{T}"/>.
/// </summary>
public class Control : FrameworkElement
{
	static Control() => FocusableProperty.OverrideMetadata(typeof(Control), true);

	public static readonly WellavikProperty<ControlTemplate?> TemplateProperty = WellavikProperty.Register<Control, ControlTemplate?>(
		nameof(Template), new PropertyMetadata<ControlTemplate?>(null) { Geaendert = static (o, _, _) => ((Control)o).BaueVorlageNeu() });

	public static readonly WellavikProperty<Brush?> BackgroundProperty = WellavikProperty.Register<Control, Brush?>(
		nameof(Background), new PropertyMetadata<Brush?>(null) { Geaendert = Neuzeichnen });

	public static readonly WellavikProperty<Brush?> BorderBrushProperty = WellavikProperty.Register<Control, Brush?>(
		nameof(BorderBrush), new PropertyMetadata<Brush?>(null) { Geaendert = Neuzeichnen });

	public static readonly WellavikProperty<Thickness> BorderThicknessProperty = WellavikProperty.Register<Control, Thickness>(
		nameof(BorderThickness), new PropertyMetadata<Thickness>(default) { Validierung = static t => t.IstEndlich, Geaendert = Neumessen });

	public static readonly WellavikProperty<Thickness> PaddingProperty = WellavikProperty.Register<Control, Thickness>(
		nameof(Padding), new PropertyMetadata<Thickness>(default) { Validierung = static t => t.IstEndlich, Geaendert = Neumessen });

	public static readonly WellavikProperty<CornerRadius> CornerRadiusProperty = WellavikProperty.Register<Control, CornerRadius>(
		nameof(CornerRadius), new PropertyMetadata<CornerRadius>(default) { Geaendert = Neuzeichnen });

	public static readonly WellavikProperty<HorizontalAlignment> HorizontalContentAlignmentProperty = WellavikProperty.Register<Control, HorizontalAlignment>(
		nameof(HorizontalContentAlignment), new PropertyMetadata<HorizontalAlignment>(HorizontalAlignment.Stretch));

	public static readonly WellavikProperty<VerticalAlignment> VerticalContentAlignmentProperty = WellavikProperty.Register<Control, VerticalAlignment>(
		nameof(VerticalContentAlignment), new PropertyMetadata<VerticalAlignment>(VerticalAlignment.Stretch));

	private static readonly WellavikPropertyKey<bool> IsFocusVisiblePropertyKey = WellavikProperty.RegisterReadOnly<Control, bool>(
		nameof(IsFocusVisible), new PropertyMetadata<bool>(false));

	/// <summary>Ob das Element den Fokus hält und ihn durch die Tastatur bekam: dann zeigt es den Fokusrahmen.</summary>
	public static readonly WellavikProperty<bool> IsFocusVisibleProperty = IsFocusVisiblePropertyKey.Property;

	/// <summary>Die Vorlage, die zuletzt gebaut wurde.</summary>
	private ControlTemplate? _angewandt;
	private bool _vorlageGueltig;
	private VorlagenKontext? _kontext;
	private UIElement? _wurzel;

	public Control()
	{
		Abonniere(IsFocusedProperty, static (o, _, neu) => ((Control)o).SetValue(IsFocusVisiblePropertyKey,
			neu && Eingabe.EingabeVerwaltung.Von((Control)o)?.FokusDurchTastatur == true));
	}

	/// <summary>Die gesetzte Vorlage; ohne sie baut die <see cref="StandardVorlage"/>.</summary>
	public ControlTemplate? Template
	{
		get => GetValue(TemplateProperty);
		set => SetValue(TemplateProperty, value);
	}

	/// <summary>Die Vorlage der Klasse, wenn keine <see cref="Template"/> gesetzt ist; die Basis hat keine.</summary>
	protected virtual ControlTemplate? StandardVorlage => null;

	public Brush? Background
	{
		get => GetValue(BackgroundProperty);
		set => SetValue(BackgroundProperty, value);
	}

	/// <summary>Die Textfarbe; vererbt über <see cref="TextElement.ForegroundProperty"/>.</summary>
	public Brush? Foreground
	{
		get => GetValue(TextElement.ForegroundProperty);
		set => SetValue(TextElement.ForegroundProperty, value);
	}

	public Brush? BorderBrush
	{
		get => GetValue(BorderBrushProperty);
		set => SetValue(BorderBrushProperty, value);
	}

	public Thickness BorderThickness
	{
		get => GetValue(BorderThicknessProperty);
		set => SetValue(BorderThicknessProperty, value);
	}

	public Thickness Padding
	{
		get => GetValue(PaddingProperty);
		set => SetValue(PaddingProperty, value);
	}

	public CornerRadius CornerRadius
	{
		get => GetValue(CornerRadiusProperty);
		set => SetValue(CornerRadiusProperty, value);
	}

	public HorizontalAlignment HorizontalContentAlignment
	{
		get => GetValue(HorizontalContentAlignmentProperty);
		set => SetValue(HorizontalContentAlignmentProperty, value);
	}

	public VerticalAlignment VerticalContentAlignment
	{
		get => GetValue(VerticalContentAlignmentProperty);
		set => SetValue(VerticalContentAlignmentProperty, value);
	}

	/// <inheritdoc cref="IsFocusVisibleProperty"/>
	public bool IsFocusVisible => GetValue(IsFocusVisibleProperty);

	/// <summary>Die Textfarbe, die wirklich gilt: die gesetzte oder geerbte, sonst die des Themes.</summary>
	public Brush? WirksamerVordergrund() => TextElement.WirksamerVordergrund(this);

	/// <summary>Die Wurzel der gebauten Vorlage, oder <see langword="null"/>.</summary>
	public UIElement? Vorlagenwurzel => _wurzel;

	/// <summary>Der benannte Teil der gebauten Vorlage, oder <see langword="null"/>.</summary>
	public UIElement? Vorlagenteil(string name) => _kontext?.Finde(name);

	/// <summary>
	/// Baut die Vorlage, falls sie fehlt oder gewechselt hat: die alte Wurzel geht, die neue wird das unterste Kind,
	/// danach laufen <see cref="OnApplyTemplate"/> und die visuellen Zustände an.
	/// </summary>
	/// <returns>Ob eine Vorlage neu gebaut wurde.</returns>
	/// <exception cref="InvalidOperationException">Die Vorlage liefert kein Element oder passt nicht auf diesen Typ.</exception>
	public bool ApplyTemplate()
	{
		PruefeZugriff();
		var vorlage = Template ?? StandardVorlage;
		if (_vorlageGueltig && ReferenceEquals(vorlage, _angewandt))
			return false;
		_vorlageGueltig = true;
		EntferneVorlage();
		_angewandt = vorlage;
		if (vorlage is null)
			return false;
		var kontext = new VorlagenKontext(this);
		UIElement wurzel;
		try
		{
			wurzel = vorlage.Baue(this, kontext);
		}
		catch
		{
			kontext.Beende();
			_angewandt = null;
			throw;
		}
		_kontext = kontext;
		_wurzel = wurzel;
		InsertVisualChild(0, wurzel);
		OnApplyTemplate();
		VisualStateManager.NachVorlage(this);
		InvalidateMeasure();
		return true;
	}

	/// <summary>Nimmt die gebaute Vorlage samt ihren Bindungen ab.</summary>
	private void EntferneVorlage()
	{
		var wurzel = _wurzel;
		var kontext = _kontext;
		_wurzel = null;
		_kontext = null;
		kontext?.Beende();
		if (wurzel is null)
			return;
		VisualStateManager.Loese(this);
		wurzel.VorlageErsetzt = true;
		RemoveVisualChild(wurzel);
	}

	/// <summary>Verwirft die gebaute Vorlage; vor dem nächsten Messen entsteht sie neu.</summary>
	protected void BaueVorlageNeu()
	{
		_vorlageGueltig = false;
		InvalidateMeasure();
	}

	/// <summary>Wird gerufen, nachdem die Vorlage gebaut ist; hier holen Ableitungen ihre Teile.</summary>
	protected virtual void OnApplyTemplate()
	{
	}

	/// <summary>Der benannte Teil der Vorlage.</summary>
	/// <param name="name">Der Name, unter dem die Vorlage den Teil meldet (<see cref="VorlagenKontext.Teil{T}"/>).</param>
	/// <param name="required">Ob ein fehlender oder anders getypter Teil ein Fehler ist; sonst ist das Ergebnis <see langword="null"/>.</param>
	/// <exception cref="InvalidOperationException">Der verlangte Teil fehlt.</exception>
	protected T? GetTemplateChild<T>(string name, bool required = false) where T : class
	{
		ArgumentNullException.ThrowIfNull(name);
		if (_kontext?.Finde(name) is T teil)
			return teil;
		if (required)
			throw new InvalidOperationException($"Die Vorlage von {GetType().Name} hat keinen Teil „{name}“ vom Typ {typeof(T).Name}.");
		return null;
	}

	private protected override void VorDemMessen() => ApplyTemplate();

	private protected override void NachRessourcenwechsel() => _kontext?.Aktualisiere();

	protected override Size MeasureOverride(Size verfuegbar)
	{
		if (_wurzel is null)
			return default;
		_wurzel.Measure(verfuegbar);
		return _wurzel.DesiredSize;
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		_wurzel?.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
		return endgroesse;
	}

	private static void Neuzeichnen<T>(WellavikObject o, T alt, T neu) => ((Visual)o).InvalidateVisual();

	private static void Neumessen<T>(WellavikObject o, T alt, T neu) => ((UIElement)o).InvalidateMeasure();
}
