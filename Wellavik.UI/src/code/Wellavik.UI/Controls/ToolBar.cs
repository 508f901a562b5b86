using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Shapes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Leiste mit vielen Werkzeugen (<see cref="ToolBar"/>).
/// <para>
/// Reicht der verfügbare Platz nicht aus, fasst die Leiste die überzähligen Einträge
/// zu einem Überlauf-Menü zusammen; dessen Schalter (<see cref="OverflowButton"/>) erscheint
/// nur dann, sein Platz wird aber schon vorher freigehalten – die Einträge springen also nicht
/// hin und her.
/// </para>
/// <para>
/// Die Werkzeuge sind normale Schalter, die Leiste hält <b>keine eigenen Befehle</b>:
/// jeder erhält den Befehl, den er auslöst, selbst.
/// </para>
/// </summary>
[AblageVorgabe("MinHeight=\"32\"")]
public class ToolBar : ItemsControl
{
	/// <summary>Wie ein Werkzeug ins Überlauf-Menü ausweicht (<see cref="OverflowMode"/>).</summary>
	public static readonly WellavikProperty<OverflowMode> OverflowModeProperty =
		WellavikProperty.RegisterAttached<ToolBar, OverflowMode>("OverflowMode", new PropertyMetadata<OverflowMode>(OverflowMode.AsNeeded)
		{
			Validierung = (OverflowMode m) => (byte)m <= 2,
			Geaendert = (WellavikObject o, OverflowMode _, OverflowMode _) => MesseLeiste(o)
		});

	/// <summary><see cref="IsOverflowItemProperty"/> – gesetzt von der Panelmessung, nicht vom Benutzer.</summary>
	private static readonly WellavikPropertyKey<bool> IsOverflowItemKey =
		WellavikProperty.RegisterAttachedReadOnly<ToolBar, bool>("IsOverflowItem");

	/// <summary>Ob ein Element zur Zeit im Überlauf-Menü steht.</summary>
	public static readonly WellavikProperty<bool> IsOverflowItemProperty = IsOverflowItemKey.Property;

	/// <summary>Beschriftung eines Eintrags im Überlauf-Menü.</summary>
	public static readonly WellavikProperty<string?> OverflowTextProperty =
		WellavikProperty.RegisterAttached<ToolBar, string?>("OverflowText");

	/// <summary>Die Ausrichtung: waagrecht oder senkrecht.</summary>
	public static readonly WellavikProperty<Orientation> OrientationProperty =
		WellavikProperty.Register<ToolBar, Orientation>("Orientation", new PropertyMetadata<Orientation>(Orientation.Horizontal)
		{
			Validierung = (Orientation o) => (byte)o <= 1,
			Geaendert = (WellavikObject o, Orientation _, Orientation _) => ((ToolBar)o).AusrichtungGewechselt()
		});

	/// <summary><see cref="HasOverflowItems"/> – gesetzt von der Panelmessung, nicht vom Benutzer.</summary>
	private static readonly WellavikPropertyKey<bool> HasOverflowItemsKey =
		WellavikProperty.RegisterReadOnly<ToolBar, bool>("HasOverflowItems");

	/// <summary>Schlüssel der Eigenschaft <see cref="HasOverflowItems"/>.</summary>
	public static readonly WellavikProperty<bool> HasOverflowItemsProperty = HasOverflowItemsKey.Property;

	/// <summary>In welcher Zeile der Ablage (<see cref="ToolBarTray"/>) die Leiste liegt (<see cref="Band"/>).</summary>
	public static readonly WellavikProperty<int> BandProperty =
		WellavikProperty.Register<ToolBar, int>("Band", new PropertyMetadata<int>(0)
		{
			Validierung = (int b) => b >= 0,
			Geaendert = (WellavikObject o, int _, int _) => MesseAblage(o)
		});

	/// <summary>Die Reihenfolge der Leiste in ihrer Ablagezeile (<see cref="BandIndex"/>).</summary>
	public static readonly WellavikProperty<int> BandIndexProperty =
		WellavikProperty.Register<ToolBar, int>("BandIndex", new PropertyMetadata<int>(0)
		{
			Validierung = (int b) => b >= 0,
			Geaendert = (WellavikObject o, int _, int _) => MesseAblage(o)
		});

	/// <summary><see cref="IsOverflowOpen"/> – ob das Überlauf-Menü geöffnet ist.</summary>
	public static readonly WellavikProperty<bool> IsOverflowOpenProperty =
		WellavikProperty.Register<ToolBar, bool>("IsOverflowOpen", new PropertyMetadata<bool>(false)
		{
			Geaendert = (WellavikObject o, bool _, bool neu) => ((ToolBar)o).UeberlaufGewechselt(neu)
		});

	/// <summary>Die Platzierung der Werkzeuge: ein <see cref="ToolBarPanel"/>.</summary>
	private static readonly ItemsPanelTemplate LeistenPanel = new(
		() => new ToolBarPanel());

	// --- Vorlagen -----------------------------------------------------------

	/// <summary>
	/// Der Griff der Leiste: ein Ziehelement (<see cref="Thumb"/>) mit drei Punkten, die
	/// senkrecht liegen, sobald der Griff eine feste Breite hat, sonst waagrecht.
	/// </summary>
	private static readonly ControlTemplate GriffVorlage = ControlTemplate.Fuer<Thumb>(
		(Thumb c, VorlagenKontext k) =>
		{
			StackPanel gestalt = new()
			{
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
				Spacing = 3,
				Opacity = 0.6
			};

			for (int i = 0; i < 3; i++)
			{
				Ellipse ellipse = new() { Width = 3, Height = 3 };
				k.Binde(ellipse, Shape.FillProperty, TextElement.ForegroundProperty);
				gestalt.Children.Add(ellipse);
			}

			k.Binde(gestalt, StackPanel.OrientationProperty,
				(Control x) => x.Width > 0 && double.IsFinite(x.Width)
					? Orientation.Vertical : Orientation.Horizontal,
				null, FrameworkElement.WidthProperty);

			return new Border { Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), Child = gestalt };
		});

	/// <summary>
	/// Die Darstellung der Leiste, aus drei Teilen:
	/// <list type="bullet">
	/// <item><description><c>PART_Griff</c> – der Griff der Leiste,</description></item>
	/// <item><description><c>PART_ItemsHost</c> – die Werkzeuge,</description></item>
	/// <item><description><c>PART_Ueberlauf</c> – der Schalter zum Überlauf-Menü.</description></item>
	/// </list>
	/// </summary>
	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ToolBar>(
		(ToolBar c, VorlagenKontext k) =>
		{
			Thumb griff = c.Griff = k.Teil("PART_Griff", new Thumb
			{
				Visibility = Visibility.Collapsed,
				Cursor = Cursors.SizeAll,
				Template = GriffVorlage
			});

			Panel host = ElementPanel(k);

			Button ueberlauf = k.Teil("PART_Ueberlauf", new Button
			{
				Content = "…",
				Padding = new Thickness(8, 2, 8, 2),
				Visibility = Visibility.Collapsed
			});
			ueberlauf.Automation.Name = Standardtexte.Text(Standardtext.WeitereOptionen);
			c.OverflowButton = ueberlauf;

			Grid raster = new();
			raster.Children.Add(griff);
			raster.Children.Add(host);
			raster.Children.Add(ueberlauf);

			c.OrdneVorlage(raster, host, ueberlauf);

			Border rahmen = new() { Child = raster };
			k.Binde(rahmen, Border.BackgroundProperty, Control.BackgroundProperty);
			k.Binde(rahmen, Border.BorderBrushProperty, Control.BorderBrushProperty);
			k.Binde(rahmen, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
			k.Binde(rahmen, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
			k.Binde(rahmen, Border.PaddingProperty, Control.PaddingProperty);
			return rahmen;
		});

	// --- Stile --------------------------------------------------------------

	/// <summary>Stil der Schalter in der Leiste.</summary>
	public static readonly RessourcenSchluessel<Style> ButtonStyleKey = new("ToolBar.Button");

	/// <summary>Stil der wechselnden Schalter in der Leiste.</summary>
	public static readonly RessourcenSchluessel<Style> ToggleButtonStyleKey = new("ToolBar.ToggleButton");

	/// <summary>Stil des Trenners in einer waagrechten Leiste (senkrechter Strich).</summary>
	public static readonly RessourcenSchluessel<Style> SeparatorStyleKey = new("ToolBar.Separator");

	/// <summary>Stil des Trenners in einer senkrechten Leiste (waagrechter Strich).</summary>
	public static readonly RessourcenSchluessel<Style> VerticalSeparatorStyleKey = new("ToolBar.VerticalSeparator");

	// --- Felder und Vorlagenteile -------------------------------------------

	private Grid? _raster;
	private Panel? _panel;

	/// <summary>Angenommene Breite des Überlauf-Schalters; bis die Leiste ihn misst.</summary>
	private double _reserve = 32;

	/// <summary>Erstellt die Leiste; das Überlauf-Menü klappt unterhalb auf.</summary>
	public ToolBar()
	{
		ItemsPanel = LeistenPanel;
		Automation.Rolle = AutomationRolle.Werkzeugleiste;
		OverflowMenu = new ContextMenu { Placement = PlacementMode.Bottom };
		OverflowMenu.Closed += (_, _) => IsOverflowOpen = false;
	}

	/// <summary>Das Überlauf-Menü – der Schalter <see cref="OverflowButton"/> klappt es auf.</summary>
	public ContextMenu OverflowMenu { get; }

	/// <summary>Der Griff, an dem die Leiste gezogen wird (<c>PART_Griff</c>).</summary>
	public Thumb? Griff { get; private set; }

	/// <summary>In welcher Zeile der Ablage (<see cref="ToolBarTray"/>) die Leiste liegt.</summary>
	public int Band
	{
		get => GetValue(BandProperty);
		set => SetValue(BandProperty, value);
	}

	/// <summary>Die Reihenfolge der Leiste in ihrer Ablagezeile.</summary>
	public int BandIndex
	{
		get => GetValue(BandIndexProperty);
		set => SetValue(BandIndexProperty, value);
	}

	/// <summary>Der Schalter zum Überlauf-Menü (<c>PART_Ueberlauf</c>).</summary>
	public ButtonBase? OverflowButton { get; private set; }

	/// <summary>Die Ausrichtung der Leiste.</summary>
	public Orientation Orientation
	{
		get => GetValue(OrientationProperty);
		set => SetValue(OrientationProperty, value);
	}

	/// <summary>Ob am Überlauf-Schalter noch Einträge bereitstehen – sonst ist er nicht zu sehen.</summary>
	public bool HasOverflowItems => GetValue(HasOverflowItemsProperty);

	/// <summary>Ob das Überlauf-Menü geöffnet ist. Umgeschaltet per Klick auf <see cref="OverflowButton"/>.</summary>
	public bool IsOverflowOpen
	{
		get => GetValue(IsOverflowOpenProperty);
		set => SetValue(IsOverflowOpenProperty, value);
	}

	/// <summary>Wie ein Element ins Überlauf-Menü ausweicht – siehe <see cref="OverflowModeProperty"/>.</summary>
	public static OverflowMode GetOverflowMode(UIElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		return element.GetValue(OverflowModeProperty);
	}

	/// <summary>Setzt <see cref="OverflowModeProperty"/> an einem Element.</summary>
	public static void SetOverflowMode(UIElement element, OverflowMode modus)
	{
		ArgumentNullException.ThrowIfNull(element);
		element.SetValue(OverflowModeProperty, modus);
	}

	/// <summary>Ob dieses Element zur Zeit im Überlauf-Menü steht – siehe <see cref="IsOverflowItemProperty"/>.</summary>
	public static bool GetIsOverflowItem(UIElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		return element.GetValue(IsOverflowItemProperty);
	}

	/// <summary>Beschriftung eines Eintrags im Überlauf-Menü – siehe <see cref="OverflowTextProperty"/>.</summary>
	public static string? GetOverflowText(UIElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		return element.GetValue(OverflowTextProperty);
	}

	/// <summary>Setzt <see cref="OverflowTextProperty"/> an einem Element.</summary>
	public static void SetOverflowText(UIElement element, string? text)
	{
		ArgumentNullException.ThrowIfNull(element);
		element.SetValue(OverflowTextProperty, text);
	}

	/// <summary>Die Leiste zeichnet sich mit <see cref="Standard"/>.</summary>
	protected override ControlTemplate StandardVorlage => Standard;

	/// <summary>Ob ein Element ins Überlauf-Menü ausweichen kann: Schalter und Trenner.</summary>
	internal static bool KannUeberlaufen(UIElement e) => e is ButtonBase || e is Separator;

	/// <summary>Gemessene Breite des Überlauf-Schalters – das Panel zieht sie von der Rechnung ab.</summary>
	internal double Reserve => _reserve;

	/// <summary>Merkt, ob Einträge im Überlauf-Menü stehen; blendet den Schalter ein oder aus.</summary>
	internal void SetzeUeberlauf(bool vorhanden)
	{
		if (HasOverflowItems != vorhanden) this.SetValue(HasOverflowItemsKey, vorhanden);
		if (OverflowButton is { } knopf)
		{
			Visibility v = vorhanden ? Visibility.Visible : Visibility.Collapsed;
			if (knopf.Visibility != v) knopf.Visibility = v;
		}
		if (!vorhanden && IsOverflowOpen) IsOverflowOpen = false;
	}

	/// <summary>Setzt, ob ein Eintrag im Überlauf-Menü steht – siehe <see cref="IsOverflowItemProperty"/>.</summary>
	internal static void SetzeIstUeberlauf(UIElement e, bool wert)
	{
		if (e.GetValue(IsOverflowItemProperty) != wert) e.SetValue(IsOverflowItemKey, wert);
	}

	/// <summary>Weist einem Element den Leistenstil nach seiner Art und der Ausrichtung zu.</summary>
	internal void Leistenstil(UIElement e)
	{
		if (e is not FrameworkElement fe) return;
		RessourcenSchluessel<Style>? schluessel =
			e is ToggleButton ? ToggleButtonStyleKey :
			e is ButtonBase ? ButtonStyleKey :
			e is Separator ? Orientation == Orientation.Vertical ? VerticalSeparatorStyleKey : SeparatorStyleKey :
			null;

		if (schluessel is null) return;
		Style? ziel = this.FindResource(schluessel) ??
		             (ReferenceEquals(schluessel, ToggleButtonStyleKey) ? this.FindResource(ButtonStyleKey) : null);

		if (!ReferenceEquals(fe.GetValue(FrameworkElement.StyleProperty), ziel))
			fe.SetValue(FrameworkElement.StyleProperty, ziel, Vorrang.Vorlage);
	}

	/// <summary>
	/// Mindestlänge der Leiste in ihrer Ausrichtung: der sichtbare Griff, der Merkplatz des
	/// Überlauf-Schalters und die eigene Füllung.
	/// </summary>
	internal double Mindestlaenge
	{
		get
		{
			bool waagrecht = Orientation == Orientation.Horizontal;
			double griff = Griff is { Visibility: Visibility.Visible } g ? (waagrecht ? g.DesiredSize.Width : g.DesiredSize.Height) : 0;
			double fuellung = waagrecht
				? Padding.Left + Padding.Right + BorderThickness.Left + BorderThickness.Right
				: Padding.Top + Padding.Bottom + BorderThickness.Top + BorderThickness.Bottom;
			return griff + _reserve + fuellung;
		}
	}

	/// <summary>
	/// Blendet den Griff ein, solange die Leiste in einer nicht gesperrten Ablage liegt, und
	/// merkt sich die Länge des Überlauf-Schalters.
	/// </summary>
	protected override Size MeasureOverride(Size verfuegbar)
	{
		if (Griff is { } griff)
		{
			Visibility v = VisualParent is ToolBarTray tray && !tray.IsLocked
				? Visibility.Visible
				: Visibility.Collapsed;
			if (griff.Visibility != v) griff.Visibility = v;
		}

		// Länge des eingeblendeten Überlauf-Schalters als Reserve merken
		if (OverflowButton is { } ueberlauf)
		{
			ueberlauf.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			if (ueberlauf.Visibility != Visibility.Collapsed)
			{
				double breite = Orientation == Orientation.Horizontal
					? ueberlauf.DesiredSize.Width
					: ueberlauf.DesiredSize.Height;
				if (breite > 0) _reserve = breite;
			}
		}

		return base.MeasureOverride(verfuegbar);
	}

	/// <summary>Misst die Ablage, der die Leiste angehört, neu.</summary>
	private static void MesseAblage(WellavikObject o)
	{
		if (o is UIElement { VisualParent: ToolBarTray tray }) tray.InvalidateMeasure();
	}

	/// <summary>Misst das Panel der Leiste, damit es die Verschiebung neu auswertet.</summary>
	private static void MesseLeiste(WellavikObject o)
	{
		if (o is UIElement { VisualParent: ToolBarPanel panel }) panel.InvalidateMeasure();
	}

	/// <summary>Merkt sich Teile der Vorlage, verdrahtet den Überlauf-Schalter und das Raster.</summary>
	private void OrdneVorlage(Grid raster, Panel panel, ButtonBase knopf)
	{
		_raster = raster;
		_panel = panel;
		knopf.Click += (_, e) =>
		{
			e.Handled = true;
			IsOverflowOpen = !IsOverflowOpen;
		};
		KeyboardNavigation.SetDirectionalNavigation(panel, KeyboardNavigationMode.Cycle);

		// Spalten und Zeilen des Rasters nach der Ausrichtung anlegen
		AusrichtungGewechselt();
	}

	/// <summary>Wechselt Spalten und Zeilen des Rasters und des Panels zur Ausrichtung.</summary>
	private void AusrichtungGewechselt()
	{
		if (_raster is not { } raster || _panel is not { } panel || OverflowButton is not { } knopf) return;

		raster.ColumnDefinitions.Clear();
		raster.RowDefinitions.Clear();
		bool senkrecht = Orientation == Orientation.Horizontal;

		if (Griff is { } griff)
		{
			griff.Width = senkrecht ? 10 : double.NaN;
			griff.Height = senkrecht ? double.NaN : 10;
		}

		int spalte = 0;
		foreach (UIElement? zelle in new UIElement?[] { Griff, panel, knopf })
		{
			if (zelle is null) continue;
			if (senkrecht)
			{
				raster.ColumnDefinitions.Add(new ColumnDefinition
				{
					Width = ReferenceEquals(zelle, panel) ? GridLength.Star(1) : GridLength.Auto
				});
				Grid.SetColumn(zelle, spalte);
				Grid.SetRow(zelle, 0);
			}
			else
			{
				raster.RowDefinitions.Add(new RowDefinition
				{
					Height = ReferenceEquals(zelle, panel) ? GridLength.Star(1) : GridLength.Auto
				});
				Grid.SetColumn(zelle, 0);
				Grid.SetRow(zelle, spalte);
			}
			spalte++;
		}

		OverflowMenu.Placement = Orientation == Orientation.Horizontal
			? PlacementMode.Bottom
			: PlacementMode.Right;
		panel.InvalidateMeasure();
		InvalidateMeasure();
	}

	/// <summary>Öffnet oder schließt das Überlauf-Menü und stellt die Einträge bereit.</summary>
	private void UeberlaufGewechselt(bool offen)
	{
		if (offen)
		{
			if (!HasOverflowItems) { IsOverflowOpen = false; return; }

			FuelleMenue();
			OverflowMenu.PlacementTarget = (UIElement?)OverflowButton ?? this;
			OverflowMenu.IsOpen = true;
		}
		else if (OverflowMenu.IsOpen) OverflowMenu.IsOpen = false;
	}

	/// <summary>Füllt das Überlauf-Menü aus den im Überlauf stehenden Einträgen der Leiste.</summary>
	private void FuelleMenue()
	{
		OverflowMenu.Items.Clear();
		if (ItemsHost is not { } host) return;

		using KinderStand kinder = host.NimmKinderStand();
		for (int i = 0; i < kinder.Length; i++)
		{
			if (kinder[i] is not UIElement e || !GetIsOverflowItem(e)) continue;

			if (e is Separator)
			{
				// Kein Trenner am Anfang oder doppelt
				if (OverflowMenu.Items.Count > 0 && OverflowMenu.Items[^1] is not Separator)
					OverflowMenu.Items.Add(new Separator());
				continue;
			}

			if (e is ButtonBase schalter) OverflowMenu.Items.Add(Stellvertreter(schalter));
		}

		// Kein Trenner am Ende des Menüs
		while (OverflowMenu.Items.Count > 0 && OverflowMenu.Items[^1] is Separator) OverflowMenu.Items.RemoveAt(OverflowMenu.Items.Count - 1);
	}

	/// <summary>Ein Menüeintrag zu einem Schalter in der Leiste – Text, Zustand und Ausführen mit.</summary>
	private static MenuItem Stellvertreter(ButtonBase original)
	{
		MenuItem eintrag = new()
		{
			Header = GetOverflowText(original) ?? original.Content as string ?? original.Automation.Name,
			IsEnabled = original.IsEnabled
		};
		if (original is ToggleButton schalter)
		{
			eintrag.IsCheckable = true;
			eintrag.IsChecked = schalter.IsChecked ?? false;
		}

		eintrag.Click += (_, _) =>
		{
			if (original.IsEnabled) original.KlickeDurchAutomation();
		};
		return eintrag;
	}
}
