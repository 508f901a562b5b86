using Wellavik.UI.Bindung;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Ein <see cref="UIElement"/> mit dem Rahmenwerk darüber: Größe mit Grenzen, Außenabstand und Ausrichtung im
/// zugeteilten Platz, Name, Datenkontext, Ressourcen mit ihrer Suche durch den Baum, <see cref="Style"/> und Theme
/// sowie die Schreibrichtung.
/// </summary>
public class FrameworkElement : UIElement
{
	/// <summary>Prüft beim Erzeugen, ob das Merkmal des Typs lizenziert ist (<see cref="Lizenzwaechter"/>).</summary>
	public FrameworkElement()
	{
		Lizenzwaechter.Pruefe(GetType());
	}

	/// <summary>Die gewünschte Breite; <see cref="double.NaN"/> heißt: aus dem Inhalt.</summary>
	public static readonly WellavikProperty<double> WidthProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(Width), new PropertyMetadata<double>(double.NaN) { Validierung = IstLaenge, Geaendert = MessungUngueltig });

	/// <summary>Die gewünschte Höhe; <see cref="double.NaN"/> heißt: aus dem Inhalt.</summary>
	public static readonly WellavikProperty<double> HeightProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(Height), new PropertyMetadata<double>(double.NaN) { Validierung = IstLaenge, Geaendert = MessungUngueltig });

	/// <summary>Die kleinste Breite.</summary>
	public static readonly WellavikProperty<double> MinWidthProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(MinWidth), new PropertyMetadata<double>(0d) { Validierung = IstMindestmass, Geaendert = MessungUngueltig });

	/// <summary>Die kleinste Höhe.</summary>
	public static readonly WellavikProperty<double> MinHeightProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(MinHeight), new PropertyMetadata<double>(0d) { Validierung = IstMindestmass, Geaendert = MessungUngueltig });

	/// <summary>Die größte Breite.</summary>
	public static readonly WellavikProperty<double> MaxWidthProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(MaxWidth), new PropertyMetadata<double>(double.PositiveInfinity) { Validierung = IstHoechstmass, Geaendert = MessungUngueltig });

	/// <summary>Die größte Höhe.</summary>
	public static readonly WellavikProperty<double> MaxHeightProperty = WellavikProperty.Register<FrameworkElement, double>(
		nameof(MaxHeight), new PropertyMetadata<double>(double.PositiveInfinity) { Validierung = IstHoechstmass, Geaendert = MessungUngueltig });

	/// <summary>Der Außenabstand zum zugeteilten Platz.</summary>
	public static readonly WellavikProperty<Thickness> MarginProperty = WellavikProperty.Register<FrameworkElement, Thickness>(
		nameof(Margin), new PropertyMetadata<Thickness>(default) { Validierung = static t => t.IstEndlich, Geaendert = MessungUngueltig });

	/// <summary>Die waagrechte Lage im zugeteilten Platz.</summary>
	public static readonly WellavikProperty<HorizontalAlignment> HorizontalAlignmentProperty = WellavikProperty.Register<FrameworkElement, HorizontalAlignment>(
		nameof(HorizontalAlignment), new PropertyMetadata<HorizontalAlignment>(HorizontalAlignment.Stretch) { Geaendert = AnordnungUngueltig });

	/// <summary>Die senkrechte Lage im zugeteilten Platz.</summary>
	public static readonly WellavikProperty<VerticalAlignment> VerticalAlignmentProperty = WellavikProperty.Register<FrameworkElement, VerticalAlignment>(
		nameof(VerticalAlignment), new PropertyMetadata<VerticalAlignment>(VerticalAlignment.Stretch) { Geaendert = AnordnungUngueltig });

	/// <summary>Die Daten, an die sich die Bindungen des Teilbaums halten; vererbt.</summary>
	public static readonly WellavikProperty<object?> DataContextProperty = WellavikProperty.Register<FrameworkElement, object?>(
		nameof(DataContext), new PropertyMetadata<object?>(null) { Inherits = true });

	/// <summary>Der eigene <see cref="UI.Style"/>; er liegt über dem Standard-Style des Themes.</summary>
	public static readonly WellavikProperty<Style?> StyleProperty = WellavikProperty.Register<FrameworkElement, Style?>(
		nameof(Style), new PropertyMetadata<Style?>(null) { Geaendert = static (o, _, neu) => ((FrameworkElement)o).StilGewechselt(neu) });

	/// <summary>Das Theme des Teilbaums; vererbt, ohne Wert gilt <see cref="UI.Theme.Standard"/>.</summary>
	public static readonly WellavikProperty<Theme?> ThemeProperty = WellavikProperty.Register<FrameworkElement, Theme?>(
		nameof(Theme), new PropertyMetadata<Theme?>(null)
		{
			Inherits = true,
			Geaendert = static (o, alt, neu) => ((FrameworkElement)o).ThemeGewechselt(alt ?? UI.Theme.Standard, neu ?? UI.Theme.Standard)
		});

	/// <summary>Die Schreibrichtung; vererbt.</summary>
	public static readonly WellavikProperty<FlowDirection> FlowDirectionProperty = WellavikProperty.Register<FrameworkElement, FlowDirection>(
		nameof(FlowDirection), new PropertyMetadata<FlowDirection>(FlowDirection.LeftToRight)
		{
			Inherits = true,
			Geaendert = static (o, _, _) => ((FrameworkElement)o).RichtungGewechselt()
		});

	private ResourceDictionary? _ressourcen;
	private StilZustand? _stil;
	private StilZustand? _themeStil;
	private bool _themeStilGeprueft;
	private bool _eigeneRichtung;
	private List<IVorfahrBindung>? _vorfahrBindungen;

	/// <summary>Die Größe, die der Inhalt vor dem Beschneiden auf die Höchstmaße wünschte (ohne Außenabstand).</summary>
	private Size _unbeschnitten;

	// ---- Größe, Abstand, Ausrichtung -------------------------------------------

	public double Width
	{
		get => GetValue(WidthProperty);
		set => SetValue(WidthProperty, value);
	}

	public double Height
	{
		get => GetValue(HeightProperty);
		set => SetValue(HeightProperty, value);
	}

	public double MinWidth
	{
		get => GetValue(MinWidthProperty);
		set => SetValue(MinWidthProperty, value);
	}

	public double MinHeight
	{
		get => GetValue(MinHeightProperty);
		set => SetValue(MinHeightProperty, value);
	}

	public double MaxWidth
	{
		get => GetValue(MaxWidthProperty);
		set => SetValue(MaxWidthProperty, value);
	}

	public double MaxHeight
	{
		get => GetValue(MaxHeightProperty);
		set => SetValue(MaxHeightProperty, value);
	}

	public Thickness Margin
	{
		get => GetValue(MarginProperty);
		set => SetValue(MarginProperty, value);
	}

	public HorizontalAlignment HorizontalAlignment
	{
		get => GetValue(HorizontalAlignmentProperty);
		set => SetValue(HorizontalAlignmentProperty, value);
	}

	public VerticalAlignment VerticalAlignment
	{
		get => GetValue(VerticalAlignmentProperty);
		set => SetValue(VerticalAlignmentProperty, value);
	}

	/// <summary>Die zuletzt angeordnete Breite.</summary>
	public double ActualWidth => Bounds.Width;

	/// <summary>Die zuletzt angeordnete Höhe.</summary>
	public double ActualHeight => Bounds.Height;

	/// <summary>Der Name, unter dem <see cref="FindName"/> das Element findet.</summary>
	public string? Name { get; set; }

	/// <summary>Ein beliebiges Anhängsel des Anwenders.</summary>
	public object? Tag { get; set; }

	public object? DataContext
	{
		get => GetValue(DataContextProperty);
		set => SetValue(DataContextProperty, value);
	}

	// ---- Layout -----------------------------------------------------------------

	/// <summary>Misst den Inhalt im angebotenen Platz (ohne Außenabstand, in den Grenzen der Maße); die Basis wünscht keinen Platz.</summary>
	protected virtual Size MeasureOverride(Size verfuegbar) => default;

	/// <summary>Ordnet den Inhalt in der endgültigen Größe an und liefert die benutzte Größe; die Basis nimmt alles.</summary>
	protected virtual Size ArrangeOverride(Size endgroesse) => endgroesse;

	/// <summary>Wird vor dem Messen gerufen; Steuerelemente bauen hier ihre Vorlage.</summary>
	private protected virtual void VorDemMessen()
	{
	}

	/// <summary>Breite und Höhe, die das Layout als festes Maß nimmt; ein Fenster übergeht sie, sie sind seine Größe am Host.</summary>
	private protected virtual (double Breite, double Hoehe) FestesMass => (Width, Height);

	private protected override Size MeasureCore(Size verfuegbar)
	{
		if (!_themeStilGeprueft)
			WendeThemeStilAn();
		VorDemMessen();
		var rand = Margin;
		var (festeBreite, festeHoehe) = FestesMass;
		var (minBreite, maxBreite) = Grenzen(festeBreite, MinWidth, MaxWidth);
		var (minHoehe, maxHoehe) = Grenzen(festeHoehe, MinHeight, MaxHeight);
		var innen = new Size(
			Math.Clamp(Math.Max(0, verfuegbar.Width - rand.Waagrecht), minBreite, maxBreite),
			Math.Clamp(Math.Max(0, verfuegbar.Height - rand.Senkrecht), minHoehe, maxHoehe));
		var gewuenscht = MeasureOverride(innen);
		_unbeschnitten = new Size(Math.Max(gewuenscht.Width, minBreite), Math.Max(gewuenscht.Height, minHoehe));
		var breite = Math.Min(_unbeschnitten.Width, maxBreite) + rand.Waagrecht;
		var hoehe = Math.Min(_unbeschnitten.Height, maxHoehe) + rand.Senkrecht;
		return new Size(Math.Max(0, Math.Min(breite, verfuegbar.Width)), Math.Max(0, Math.Min(hoehe, verfuegbar.Height)));
	}

	private protected override void ArrangeCore(Rect lage)
	{
		var rand = Margin;
		var platz = new Size(Math.Max(0, lage.Width - rand.Waagrecht), Math.Max(0, lage.Height - rand.Senkrecht));
		var (festeBreite, festeHoehe) = FestesMass;
		var (_, maxBreite) = Grenzen(festeBreite, MinWidth, MaxWidth);
		var (_, maxHoehe) = Grenzen(festeHoehe, MinHeight, MaxHeight);
		var waagrecht = HorizontalAlignment;
		var senkrecht = VerticalAlignment;
		// Nicht gestreckt nimmt das Element nur, was es wünschte; nie mehr als seine Höchstmaße.
		var breite = waagrecht == HorizontalAlignment.Stretch ? Math.Max(platz.Width, _unbeschnitten.Width) : _unbeschnitten.Width;
		var hoehe = senkrecht == VerticalAlignment.Stretch ? Math.Max(platz.Height, _unbeschnitten.Height) : _unbeschnitten.Height;
		var groesse = ArrangeOverride(new Size(Math.Min(breite, Math.Max(_unbeschnitten.Width, maxBreite)), Math.Min(hoehe, Math.Max(_unbeschnitten.Height, maxHoehe))));
		groesse = new Size(Math.Min(groesse.Width, maxBreite), Math.Min(groesse.Height, maxHoehe));
		var x = waagrecht switch
		{
			HorizontalAlignment.Left => 0,
			HorizontalAlignment.Right => platz.Width - groesse.Width,
			_ => (platz.Width - groesse.Width) / 2,
		};
		var y = senkrecht switch
		{
			VerticalAlignment.Top => 0,
			VerticalAlignment.Bottom => platz.Height - groesse.Height,
			_ => (platz.Height - groesse.Height) / 2,
		};
		// Was nicht passt, beginnt am Anfang des Platzes.
		base.ArrangeCore(new Rect(lage.X + rand.Left + Math.Max(0, x), lage.Y + rand.Top + Math.Max(0, y), groesse.Width, groesse.Height));
	}

	/// <summary>Die wirksamen Grenzen eines Maßes: ein festes Maß gilt innerhalb von Min und Max.</summary>
	private static (double Min, double Max) Grenzen(double mass, double min, double max)
	{
		var hoechst = Math.Max(Math.Min(double.IsNaN(mass) ? double.PositiveInfinity : mass, max), min);
		var kleinst = Math.Max(Math.Min(hoechst, double.IsNaN(mass) ? 0 : mass), min);
		return (kleinst, hoechst);
	}

	private static bool IstLaenge(double wert) => double.IsNaN(wert) || (double.IsFinite(wert) && wert >= 0);

	private static bool IstMindestmass(double wert) => double.IsFinite(wert) && wert >= 0;

	private static bool IstHoechstmass(double wert) => !double.IsNaN(wert) && wert >= 0;

	private static void MessungUngueltig<T>(WellavikObject o, T alt, T neu) => ((UIElement)o).InvalidateMeasure();

	private static void AnordnungUngueltig<T>(WellavikObject o, T alt, T neu) => ((UIElement)o).InvalidateArrange();

	// ---- Namen ------------------------------------------------------------------

	/// <summary>Sucht im Teilbaum dieses Elements das Element mit dem <see cref="Name"/>.</summary>
	public FrameworkElement? FindName(string name)
	{
		ArgumentNullException.ThrowIfNull(name);
		return Suche(this, name, 0);
	}

	private static FrameworkElement? Suche(Visual knoten, string name, int tiefe)
	{
		if (knoten is FrameworkElement fe && fe.Name == name)
			return fe;
		if (tiefe >= MaxBaumTiefe)
			return null;
		for (var i = 0; i < knoten.VisualChildrenCount; i++)
			if (Suche(knoten.GetVisualChild(i), name, tiefe + 1) is { } gefunden)
				return gefunden;
		return null;
	}

	// ---- Ressourcen -------------------------------------------------------------

	/// <summary>Die Ressourcen dieses Elements; die Suche beginnt hier und geht über die Vorfahren zum Theme.</summary>
	public ResourceDictionary Resources
	{
		get => _ressourcen ??= new ResourceDictionary(BesitzerThread, RessourcenGewechselt);
	}

	/// <summary>Sucht den Wert zum Schlüssel: in den Ressourcen dieses Elements, dann der Vorfahren, zuletzt im Theme.</summary>
	public bool TryFindResource<T>(RessourcenSchluessel<T> schluessel, out T? wert)
	{
		ArgumentNullException.ThrowIfNull(schluessel);
		var tiefe = 0;
		for (WellavikObject? knoten = this; knoten is not null && tiefe < MaxBaumTiefe; knoten = knoten.VererbungsEltern, tiefe++)
			if (knoten is FrameworkElement { _ressourcen: { } ressourcen } && ressourcen.TryGet(schluessel, out wert))
				return true;
		return WirksamesTheme.Ressourcen.TryGet(schluessel, out wert);
	}

	/// <summary>Der Wert zum Schlüssel, oder der Standardwert seines Typs.</summary>
	public T? FindResource<T>(RessourcenSchluessel<T> schluessel) => TryFindResource(schluessel, out var wert) ? wert : default;

	/// <summary>Der Wert zum Schlüssel, oder <paramref name="ersatz"/>.</summary>
	public T FindResource<T>(RessourcenSchluessel<T> schluessel, T ersatz) => TryFindResource(schluessel, out var wert) ? wert! : ersatz;

	/// <summary>Wird gerufen, wenn sich Ressourcen dieses Elements oder eines Vorfahren geändert haben.</summary>
	protected virtual void OnRessourcenGeaendert()
	{
	}

	/// <summary>Wird nach einem Wechsel der Ressourcen vor <see cref="OnRessourcenGeaendert"/> gerufen; Steuerelemente werten ihre Vorlage neu aus.</summary>
	private protected virtual void NachRessourcenwechsel()
	{
	}

	/// <summary>Meldet die Änderung dem ganzen Teilbaum: Styles lösen ihre Ressourcen neu auf.</summary>
	private void RessourcenGewechselt() => RessourcenNeu(this, 0);

	private static void RessourcenNeu(WellavikObject knoten, int tiefe)
	{
		if (knoten is FrameworkElement fe)
		{
			fe._themeStil?.Wende();
			fe._stil?.Wende();
			fe.NachRessourcenwechsel();
			fe.OnRessourcenGeaendert();
		}
		if (tiefe >= MaxBaumTiefe)
			return;
		for (var i = 0; i < knoten.VererbungsKinderAnzahl; i++)
			RessourcenNeu(knoten.VererbungsKind(i), tiefe + 1);
	}

	// ---- Style und Theme --------------------------------------------------------

	public Style? Style
	{
		get => GetValue(StyleProperty);
		set => SetValue(StyleProperty, value);
	}

	public Theme? Theme
	{
		get => GetValue(ThemeProperty);
		set => SetValue(ThemeProperty, value);
	}

	/// <summary>Das geltende Theme: das gesetzte oder geerbte, sonst <see cref="UI.Theme.Standard"/>.</summary>
	public Theme WirksamesTheme => Theme ?? UI.Theme.Standard;

	/// <summary>Wird nach einem Wechsel des wirksamen Themes gerufen.</summary>
	protected virtual void OnThemeChanged(Theme alt, Theme neu)
	{
	}

	private void StilGewechselt(Style? neu)
	{
		if (neu is not null && !neu.TargetType.IsInstanceOfType(this))
			throw new ArgumentException($"Der Style für {neu.TargetType.Name} passt nicht auf {GetType().Name}.", nameof(neu));
		_stil?.Loese(neu);
		_stil = neu is null ? null : new StilZustand(this, neu, Vorrang.Style, Vorrang.Trigger);
		_stil?.Wende();
	}

	private void ThemeGewechselt(Theme alt, Theme neu)
	{
		if (ReferenceEquals(alt, neu))
			return;
		WendeThemeStilAn();
		// Derselbe Style kann in beiden Themes stehen; seine Ressourcen kommen jetzt aus dem neuen.
		_themeStil?.Wende();
		_stil?.Wende();
		OnThemeChanged(alt, neu);
	}

	/// <summary>Bringt den Standard-Style des wirksamen Themes für diesen Typ an.</summary>
	private void WendeThemeStilAn()
	{
		_themeStilGeprueft = true;
		var stil = WirksamesTheme.StilFuer(GetType());
		if (ReferenceEquals(_themeStil?.Stil, stil))
			return;
		_themeStil?.Loese(stil);
		_themeStil = stil is null ? null : new StilZustand(this, stil, Vorrang.Theme, Vorrang.Theme);
		_themeStil?.Wende();
	}

	// ---- Schreibrichtung --------------------------------------------------------

	public FlowDirection FlowDirection
	{
		get => GetValue(FlowDirectionProperty);
		set => SetValue(FlowDirectionProperty, value);
	}

	/// <summary>Ob das Element auch von rechts nach links ungespiegelt bleibt, weil es die Richtung selbst umsetzt (etwa Text).</summary>
	internal virtual bool BleibtUngespiegelt => false;

	internal override bool DarstellungRechtsNachLinks
		=> FlowDirection == FlowDirection.RightToLeft && !BleibtUngespiegelt && !_eigeneRichtung;

	/// <summary>Das Element setzt die Schreibrichtung selbst um und wird nicht gespiegelt.</summary>
	protected void EigeneRichtung()
	{
		_eigeneRichtung = true;
		MeldeSpiegelung();
	}

	/// <summary>Wird nach einem Wechsel der <see cref="FlowDirection"/> gerufen.</summary>
	private protected virtual void SchreibrichtungGeaendert()
	{
	}

	private void RichtungGewechselt()
	{
		MeldeSpiegelung();
		InvalidateArrange();
		SchreibrichtungGeaendert();
	}

	// ---- Bindungen an Vorfahren -------------------------------------------------

	/// <summary>Merkt eine Bindung, die ihre Quelle unter den Vorfahren sucht; nach jedem Einhängen sucht sie neu.</summary>
	internal void MerkeVorfahrBindung(IVorfahrBindung bindung)
	{
		(_vorfahrBindungen ??= []).Add(bindung);
		MerkeVerweise();
	}

	internal void VergissVorfahrBindung(IVorfahrBindung bindung) => _vorfahrBindungen?.Remove(bindung);

	/// <summary>Nach dem Einhängen von <paramref name="kind"/>: die Vorfahr-Bindungen seines Teilbaums suchen ihre Quelle neu.</summary>
	internal static void VerweiseNachEinhaengen(Visual kind) => SucheVerweiseNeu(kind, 0);

	private static void SucheVerweiseNeu(Visual knoten, int tiefe)
	{
		if (!knoten.TeilbaumHatVerweise || tiefe >= MaxBaumTiefe)
			return;
		if (knoten is FrameworkElement { _vorfahrBindungen: { Count: > 0 } bindungen })
		{
			foreach (var bindung in bindungen.ToArray())
				if (!bindung.Beendet)
					bindung.SucheNeu();
		}
		for (var i = 0; i < knoten.VisualChildrenCount; i++)
			SucheVerweiseNeu(knoten.GetVisualChild(i), tiefe + 1);
	}
}
