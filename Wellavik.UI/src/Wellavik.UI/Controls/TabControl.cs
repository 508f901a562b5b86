using System.Collections.Specialized;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Reiter-Register: eine Reiterleiste und daneben der Inhalt des gewählten Eintrags. Jeder Eintrag
/// steht in einem <see cref="TabItem"/>; ist er selbst keiner, bekommt er einen.
/// </summary>
public class TabControl : Selector
{
	public static readonly WellavikProperty<TabStripPlacement> TabStripPlacementProperty =
		WellavikProperty.Register<TabControl, TabStripPlacement>("TabStripPlacement",
			new PropertyMetadata<TabStripPlacement>(TabStripPlacement.Top)
			{
				Validierung = p => p is TabStripPlacement.Top or TabStripPlacement.Bottom or TabStripPlacement.Left or TabStripPlacement.Right,
				Geaendert = (o, _, _) => ((TabControl)o).LageGeaendert()
			});

	public static readonly WellavikProperty<DataTemplate?> ContentTemplateProperty =
		WellavikProperty.Register<TabControl, DataTemplate?>("ContentTemplate",
			new PropertyMetadata<DataTemplate?>(null)
			{
				Geaendert = (o, _, _) => ((TabControl)o).Inhalt()
			});

	private static readonly WellavikPropertyKey<object?> SelectedContentPropertyKey =
		WellavikProperty.RegisterReadOnly<TabControl, object?>("SelectedContent", null);

	public static readonly WellavikProperty<object?> SelectedContentProperty =
		SelectedContentPropertyKey.Property;

	private static readonly WellavikPropertyKey<DataTemplate?> SelectedContentTemplatePropertyKey =
		WellavikProperty.RegisterReadOnly<TabControl, DataTemplate?>("SelectedContentTemplate", null);

	public static readonly WellavikProperty<DataTemplate?> SelectedContentTemplateProperty =
		SelectedContentTemplatePropertyKey.Property;

	/// <summary>Der Reiter, der zuletzt den Fokus bekommen hat.</summary>
	private TabItem? _fokusReiter;

	private static readonly ItemsPanelTemplate Leiste = new(() => new StackPanel());

	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<TabControl>((_, k) => Aufbau(k));

	static TabControl()
	{
		UIElement.FocusableProperty.OverrideMetadata(typeof(TabControl), false);

		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(TabControl), UIElement.KeyDownEvent,
			(s, e) => ((TabControl)s).TasteRunter(e), false);
	}

	public TabControl()
	{
		SetValue(ItemsPanelProperty, Leiste, Vorrang.Vorgabe);
		Automation.Rolle = AutomationRolle.Registerliste;
	}

	/// <inheritdoc/>
	protected override AutomationPeer OnCreateAutomationPeer() => new TabControlAutomationPeer(this);

	/// <summary>Wo die Reiter stehen. Die Vorgabe steht oben.</summary>
	public TabStripPlacement TabStripPlacement { get => GetValue(TabStripPlacementProperty); set => SetValue(TabStripPlacementProperty, value); }

	/// <summary>
	/// Die Schablone, die den <see cref="SelectedContent"/> zeigt, wenn der gewählte Eintrag kein
	/// <see cref="TabItem"/> ist.
	/// </summary>
	public DataTemplate? ContentTemplate { get => GetValue(ContentTemplateProperty); set => SetValue(ContentTemplateProperty, value); }

	/// <summary>Der Inhalt des gewählten Eintrags; nur lesbar.</summary>
	public object? SelectedContent => GetValue(SelectedContentProperty);

	/// <summary>Die Schablone zu <see cref="SelectedContent"/>; nur lesbar.</summary>
	public DataTemplate? SelectedContentTemplate => GetValue(SelectedContentTemplateProperty);

	/// <inheritdoc/>
	protected override ControlTemplate? StandardVorlage => Standard;

	/// <summary>
	/// Der Aufbau: eine Reiterleiste, an einer Seite gedockt, und daneben der Inhalt.
	/// </summary>
	/// <remarks>
	/// Der Inhalt ist ein <see cref="Border"/>, der Hintergrund, Rand, Padding und Eckenradius
	/// des <see cref="Control"/> übernimmt.
	/// </remarks>
	public static DockPanel Aufbau(VorlagenKontext k)
	{
		ArgumentNullException.ThrowIfNull(k);

		Panel leiste = ItemsControl.ElementPanel(k);
		k.Binde(leiste, DockPanel.DockProperty, (Control c) => ((TabControl)c).TabStripPlacement switch
		{
			TabStripPlacement.Bottom => Dock.Bottom,
			TabStripPlacement.Left => Dock.Left,
			TabStripPlacement.Right => Dock.Right,
			_ => Dock.Top
		}, null, TabStripPlacementProperty);

		// Die Richtung der Reiterleiste folgt der Lage.
		if (leiste is StackPanel stapel)
		{
			k.Binde(stapel, StackPanel.OrientationProperty,
				(Control c) => ((TabControl)c).TabStripPlacement is TabStripPlacement.Top or TabStripPlacement.Bottom
					? Orientation.Horizontal : Orientation.Vertical, null, TabStripPlacementProperty);
		}

		ContentPresenter darsteller = new();
		k.Binde(darsteller, ContentPresenter.ContentProperty, SelectedContentProperty);
		k.Binde(darsteller, ContentPresenter.ContentTemplateProperty, SelectedContentTemplateProperty);

		Border inhalt = k.Teil("PART_Inhalt", new Border { Child = darsteller });
		k.Binde(inhalt, Border.BackgroundProperty, Control.BackgroundProperty);
		k.Binde(inhalt, Border.BorderBrushProperty, Control.BorderBrushProperty);
		k.Binde(inhalt, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
		k.Binde(inhalt, Border.PaddingProperty, Control.PaddingProperty);
		k.Binde(inhalt, Border.CornerRadiusProperty, Control.CornerRadiusProperty);

		return new DockPanel { Children = { leiste, inhalt } };
	}

	/// <inheritdoc/>
	protected override bool IsItemItsOwnContainerOverride(object? item) => item is TabItem;

	/// <inheritdoc/>
	protected override UIElement GetContainerForItemOverride() => new TabItem();

	/// <summary>Die Lage wechselt: Die Reiter erfahren die neue Seite.</summary>
	private void LageGeaendert()
	{
		InvalidateMeasure();
		for (int i = 0; i < Items.Count; i++)
		{
			if (ItemContainerGenerator.ContainerFromIndex(i) is TabItem reiter)
			{
				reiter.SetValue(TabItem.TabStripPlacementPropertyKey, TabStripPlacement);
			}
		}
	}

	/// <inheritdoc/>
	protected override void PrepareContainerForItemOverride(UIElement container, object? item)
	{
		base.PrepareContainerForItemOverride(container, item);

		if (container is TabItem r0)
		{
			r0.SetValue(TabItem.TabStripPlacementPropertyKey, TabStripPlacement);
		}

		// Der Eintrag ist entweder selbst der Reiter oder wird dessen Kopf.
		if (container is not TabItem r || ReferenceEquals(r, item))
			return;

		r.Header = item;
		r.HeaderTemplate = ItemTemplate;
		r.Content = null;
	}

	/// <inheritdoc/>
	protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
	{
		base.OnItemsChanged(e);
		WaehleErstenFallsLeer();
		Inhalt();
		TabHaltNeu();

		// Ist der Reiter mit dem Fokus entfernt worden, bekommt der gewählte den Fokus.
		TabItem? reiter = _fokusReiter;
		if (reiter is not null && ItemContainerGenerator.IndexFromContainer(reiter) < 0)
		{
			_fokusReiter = null;
			if (SelectedIndex >= 0)
			{
				ItemContainerGenerator.ContainerFromIndex(SelectedIndex)?.Focus();
			}
		}
	}

	/// <inheritdoc/>
	protected override int ErsatzStelle() => Naechster(-1, +1, kreisend: false);

	/// <inheritdoc/>
	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		base.OnSelectionChanged(e);
		Inhalt();
		TabHaltNeu();
	}

	/// <summary>Ein Klick hat den <paramref name="reiter"/> gewählt.</summary>
	internal void ReiterGeklickt(TabItem reiter)
	{
		int stelle = ItemContainerGenerator.IndexFromContainer(reiter);
		if (stelle >= 0)
		{
			SelectedIndex = stelle;
		}
	}

	/// <summary>Ist noch nichts gewählt, wird der erste wählbare Eintrag gewählt.</summary>
	private void WaehleErstenFallsLeer()
	{
		if (SelectedIndex >= 0)
			return;
		int stelle = Naechster(-1, +1, kreisend: false);
		if (stelle >= 0)
		{
			SelectedIndex = stelle;
		}
	}

	/// <summary>Der gewählte Reiter hat seinen Inhalt oder dessen Schablone geändert.</summary>
	internal void InhaltNeu() => Inhalt();

	/// <summary>Merkt sich den Reiter, der den Fokus bekommen hat.</summary>
	internal void FokusGeholt(TabItem reiter) =>
		_fokusReiter = reiter;

	/// <summary>Vergisst den <paramref name="reiter"/>, wenn er den Fokus verliert und noch dazugehört.</summary>
	internal void FokusVerloren(TabItem reiter)
	{
		if (ReferenceEquals(_fokusReiter, reiter) && ItemContainerGenerator.IndexFromContainer(reiter) >= 0)
		{
			_fokusReiter = null;
		}
	}

	/// <summary>
	/// Bestimmt, welcher Reiter mit der Tabulatortaste erreichbar ist: der gewählte, wenn er
	/// bedienbar ist, sonst der erste bedienbare.
	/// </summary>
	internal void TabHaltNeu()
	{
		Panel? traeger = ItemsHost;
		if (traeger is null)
			return;

		TabItem? erste = null;
		foreach (UIElement kind in traeger.Children)
		{
			if (kind is not TabItem reiter || !kind.IsEnabled)
				continue;

			if (reiter.IsSelected)
			{
				erste = reiter;
				break;
			}
			erste ??= reiter;
		}

		foreach (UIElement kind in traeger.Children)
		{
			if (kind is TabItem reiter)
			{
				reiter.SetValue(IsTabStopProperty, ReferenceEquals(reiter, erste) ? true : false, Vorrang.Vorgabe);
			}
		}
	}

	/// <summary>
	/// Setzt <see cref="SelectedContent"/> und <see cref="SelectedContentTemplate"/>: Ist der gewählte Eintrag
	/// ein <see cref="TabItem"/>, gelten dessen <see cref="ContentControl.Content"/> und
	/// <see cref="ContentControl.ContentTemplate"/>, sonst der Eintrag selbst und <see cref="ContentTemplate"/>.
	/// </summary>
	private void Inhalt()
	{
		object? eintrag = SelectedItem;

		if (eintrag is TabItem reiter)
		{
			SetValue(SelectedContentPropertyKey, reiter.Content);
			SetValue(SelectedContentTemplatePropertyKey, reiter.ContentTemplate);
			return;
		}

		SetValue(SelectedContentPropertyKey, eintrag);
		SetValue(SelectedContentTemplatePropertyKey, eintrag is null ? null : ContentTemplate);
	}

	/// <summary>
	/// Die Stelle des nächsten bedienbaren Eintrags ab <paramref name="ab"/> in der angegebenen
	/// <paramref name="richtung"/>; bei <paramref name="kreisend"/> geht es rundum, sonst endet die Suche am Rand.
	/// Liefert -1, wenn keiner gefunden wird.
	/// </summary>
	private int Naechster(int ab, int richtung, bool kreisend)
	{
		int anzahl = Items.Count;
		for (int i = 1; i <= anzahl; i++)
		{
			int stelle = ab + richtung * i;
			if (kreisend)
			{
				stelle = ((stelle % anzahl) + anzahl) % anzahl;
			}
			else if (stelle < 0 || stelle >= anzahl)
			{
				return -1;
			}
			if (ItemContainerGenerator.ContainerFromIndex(stelle) is not { } reiter || reiter.IsEnabled)
				return stelle;
		}
		return -1;
	}

	/// <summary>
	/// Die Tastatur: <c>Strg+Tab</c> und <c>Strg+Umschalt+Tab</c> wechseln den Reiter; aus einem Reiter
	/// heraus wählen die Pfeiltasten, <c>Pos1</c> und <c>Ende</c>.
	/// </summary>
	private void TasteRunter(KeyEventArgs e)
	{
		Key taste = Schreibrichtung.Waagrecht(this, e.Key);
		if (e.Handled || Items.Count is 0)
			return;

		int aeusserster = Items.Count - 1;
		int gewaehlt = SelectedIndex;
		int ziel = -1;
		bool strg = (e.Modifikatoren & ModifierKeys.Control) is not 0;

		if (taste == Key.Tab && strg)
		{
			ziel = Naechster(gewaehlt, (e.Modifikatoren & ModifierKeys.Shift) is not 0 ? -1 : +1, kreisend: true);
		}
		// Die Pfeiltasten nur aus einem eigenen Reiter heraus; im Inhalt gehören sie dem Inhalt.
		else if (e.Source is TabItem quelle && ReferenceEquals(ItemsControl.ItemsControlFromItemContainer(quelle), this) && e.Modifikatoren is 0)
		{
			ziel = taste switch
			{
				Key.Right or Key.Down => Naechster(gewaehlt, +1, kreisend: true),
				Key.Left or Key.Up => Naechster(gewaehlt, -1, kreisend: true),
				Key.Home => Naechster(-1, +1, kreisend: false),
				Key.End => Naechster(aeusserster + 1, -1, kreisend: false),
				_ => -1
			};
		}

		if (ziel < 0)
			return;

		e.Handled = true;
		SelectedIndex = ziel;

		// Der neu gewählte Reiter bekommt den Fokus.
		ItemContainerGenerator.ContainerFromIndex(ziel)?.Focus();
	}
}
