/*
 * Presents a source as a scrolling list of rows or tiles, optionally grouped. The source is
 * flattened into `_daten`, where each group becomes a header marker, its items and an optional
 * footer marker, and an ItemsRepeater inside a ScrollViewer renders that flat list. A DockPanel
 * places the header above and the footer below, and the rest holds the scroller over the empty
 * placeholder. Selection, clicks, keyboard moves and scrolling all use indices into this flat
 * list. Changes to the source, or to an observable group, rebuild the list and prune the
 * selection. Each arrange pass checks whether the threshold for loading more has been reached.
 */
using System.Collections;
using System.Collections.Specialized;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Liste aus Zeilen oder Kacheln, mit Gruppen, Kopf und Fuß,
/// mit Auswahl und leerem Platzhalter.
/// </summary>
public class CollectionView : Control
{
	/// <summary>
	/// A change rebuilds the flat list through GruppierungGewechselt, so header and footer markers
	/// appear or vanish at once.
	/// </summary>
	public static readonly WellavikProperty<bool> IsGroupedProperty =
		WellavikProperty.Register<CollectionView, bool>(nameof(IsGrouped), new PropertyMetadata<bool>(false)
		{
			Geaendert = (o, _, _) => ((CollectionView)o).GruppierungGewechselt(),
		});
	public bool IsGrouped
	{
		get => GetValue(IsGroupedProperty);
		set => SetValue(IsGroupedProperty, value);
	}

	/// <summary>
	/// Flache adds a header marker for every group whatever this template is, yet a change still
	/// rebuilds the flat list and prunes the selection.
	/// </summary>
	public static readonly WellavikProperty<DataTemplate?> GroupHeaderTemplateProperty =
		WellavikProperty.Register<CollectionView, DataTemplate?>(nameof(GroupHeaderTemplate),
			new PropertyMetadata<DataTemplate?>(null)
			{ Geaendert = (o, _, _) => ((CollectionView)o).GruppierungGewechselt() });
	public DataTemplate? GroupHeaderTemplate
	{
		get => GetValue(GroupHeaderTemplateProperty);
		set => SetValue(GroupHeaderTemplateProperty, value);
	}

	/// <summary>
	/// Whether this template is set decides if Flache adds a footer marker after each group, so a
	/// change must rebuild the flat list.
	/// </summary>
	public static readonly WellavikProperty<DataTemplate?> GroupFooterTemplateProperty =
		WellavikProperty.Register<CollectionView, DataTemplate?>(nameof(GroupFooterTemplate),
			new PropertyMetadata<DataTemplate?>(null)
			{ Geaendert = (o, _, _) => ((CollectionView)o).GruppierungGewechselt() });
	public DataTemplate? GroupFooterTemplate
	{
		get => GetValue(GroupFooterTemplateProperty);
		set => SetValue(GroupFooterTemplateProperty, value);
	}

	/// <summary>
	/// Wie viele Gegenstände vor dem Ende schon <see cref="RemainingItemsThresholdReached"/>
	/// gemeldet wird. Der Wert −1 ist die Voreinstellung und meint: nie melden.
	/// </summary>
	public static readonly WellavikProperty<int> RemainingItemsThresholdProperty =
		WellavikProperty.Register<CollectionView, int>(nameof(RemainingItemsThreshold),
			new PropertyMetadata<int>(-1)
			{
				// -1 ist die Voreinstellung, alles weitere die Anzahl der Gegenstände
				// vor dem Ende, bei der schon gemeldet werden soll.
				Validierung = n => n >= -1,
				Geaendert = (o, _, _) => ((CollectionView)o).InvalidateArrange(),
			});
	/// <summary>
	/// A new value only invalidates the arrange, so PruefeNachladen tests it on the next pass.
	/// </summary>
	public int RemainingItemsThreshold
	{
		get => GetValue(RemainingItemsThresholdProperty);
		set => SetValue(RemainingItemsThresholdProperty, value);
	}

	/// <summary>
	/// Raised by PruefeNachladen, at most once for each count of flat entries.
	/// </summary>
	public event EventHandler? RemainingItemsThresholdReached;

	/// <summary>
	/// Nur die Gruppierung hat sich umgeschaltet; die Daten werden neu gelesen
	/// und eine Auswahl wird bereinigt.
	/// </summary>
	private void GruppierungGewechselt()
	{
		// The flat list must be rebuilt first, because the pruning test looks up selected objects
		// in the new `_daten`.
		LiesDaten();
		_auswahl.Bereinige(d => _daten.Contains(d), null);
	}

	/// <summary>
	/// Legt die Quelle in die flache Liste: ohne Gruppierung die Gegenstände selbst,
	/// mit Gruppierung je Gruppe einen Kopf, ihre Gegenstände und, wenn eine
	/// Fußvorlage da ist, einen Fuß.
	/// </summary>
	private void Flache()
	{
		// The group subscriptions from the previous pass are removed first; otherwise every
		// rebuild would add another handler and one group change would rebuild several times.
		foreach (var abo in _gruppenAbos)
		{
			abo.CollectionChanged -= QuelleGeaendert;
		}
		_gruppenAbos.Clear();
		_daten.Clear();
		var quelle = ItemsSource;
		if (quelle != null)
		{
			foreach (var d in quelle)
			{
				// A null entry is added as a plain item even when grouped, with no header or
				// footer.
				if (!IsGrouped || d is null)
				{
					_daten.Add(d!);
				}
				else
				{
					// Example: source [[a,b],[c]] with a footer template gives
					// [H1,a,b,F1,H2,c,F2]; without one it gives [H1,a,b,H2,c].
					_daten.Add(new Gruppenteil(d, true));
					// A string is enumerable, so it is excluded here; a string group gets only its
					// markers, not one entry per character.
					if (d is System.Collections.IEnumerable gruppe && d is not string)
					{
						foreach (var gegenstand in gruppe)
						{
							_daten.Add(gegenstand!);
						}
					}
					if (GroupFooterTemplate != null)
					{
						_daten.Add(new Gruppenteil(d, false));
					}
					// Observable groups are watched so that adding to a group rebuilds the list,
					// and they are recorded so the next pass can detach them.
					if (d is INotifyCollectionChanged beobachtbar)
					{
						beobachtbar.CollectionChanged += QuelleGeaendert;
						_gruppenAbos.Add(beobachtbar);
					}
				}
			}
		}
		// Passes the rebuilt list to the Flachliste that the repeater uses as its source.
		_flach.Setze(_daten);
	}

	public static readonly WellavikProperty<System.Collections.IEnumerable?> ItemsSourceProperty =
		WellavikProperty.Register<CollectionView, System.Collections.IEnumerable?>(nameof(ItemsSource),
			new PropertyMetadata<System.Collections.IEnumerable?>(null)
			{ Geaendert = (o, alt, neu) => ((CollectionView)o).QuelleGewechselt(alt, neu) });

	public static readonly WellavikProperty<DataTemplate?> ItemTemplateProperty =
		WellavikProperty.Register<CollectionView, DataTemplate?>(nameof(ItemTemplate),
			new PropertyMetadata<DataTemplate?>(null)
			{ Geaendert = (o, _, _) => ((CollectionView)o).VorlageGewechselt() });

	public static readonly WellavikProperty<ItemsLayout?> ItemsLayoutProperty =
		WellavikProperty.Register<CollectionView, ItemsLayout?>(nameof(ItemsLayout),
			new PropertyMetadata<ItemsLayout?>(null)
			{ Geaendert = (o, _, _) => ((CollectionView)o).LayoutGewechselt() });

	/// <summary>
	/// The validation accepts only modes up to Multiple in the enum's order.
	/// </summary>
	public static readonly WellavikProperty<ItemsSelectionMode> SelectionModeProperty =
		WellavikProperty.Register<CollectionView, ItemsSelectionMode>(nameof(SelectionMode),
			new PropertyMetadata<ItemsSelectionMode>(ItemsSelectionMode.None)
			{
				Validierung = m => m <= ItemsSelectionMode.Multiple,
				Geaendert = (o, _, _) => ((CollectionView)o).ModusGewechselt(),
			});

	// Kopf, Fuß, leerer Platzhalter.
	public static readonly WellavikProperty<object?> HeaderProperty =
		WellavikProperty.Register<CollectionView, object?>(nameof(Header),
			new PropertyMetadata<object?>(null)
			{ Geaendert = (o, _, neu) => ((CollectionView)o).Teil(((CollectionView)o)._kopf, neu) });

	public static readonly WellavikProperty<object?> FooterProperty =
		WellavikProperty.Register<CollectionView, object?>(nameof(Footer),
			new PropertyMetadata<object?>(null)
			{ Geaendert = (o, _, neu) => ((CollectionView)o).Teil(((CollectionView)o)._fuss, neu) });

	public static readonly WellavikProperty<object?> EmptyViewProperty =
		WellavikProperty.Register<CollectionView, object?>(nameof(EmptyView),
			new PropertyMetadata<object?>(null)
			{ Geaendert = (o, _, neu) => ((CollectionView)o).LeerGewechselt(neu) });

	/// <summary>
	/// Wird gemeldet, wenn sich die Auswahl ändert, mit der bisherigen und der
	/// jetzigen Auswahl.
	/// </summary>
	public static readonly RoutedEvent<SelectionChangedEventArgs> SelectionChangedEvent =
		EventManager.Register<SelectionChangedEventArgs>("SelectionChanged", RoutingStrategy.Bubble, typeof(CollectionView));

	/// <summary>
	/// Sends KeyDown to TasteRunter for every CollectionView.
	/// </summary>
	static CollectionView()
	{
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CollectionView), UIElement.KeyDownEvent,
			(s, e) => ((CollectionView)s).TasteRunter(e), false);
	}

	private readonly DockPanel _wurzel;
	private readonly Border _kopf;
	private readonly Border _fuss;
	private readonly Border _leer;
	private readonly ScrollViewer _rollen;
	private readonly ItemsRepeater _wiederholer;
	private readonly Auswahlmodell _auswahl;
	/// <summary>
	/// The top-level source when it is observable, kept so its handler can be detached when the
	/// source is replaced.
	/// </summary>
	private INotifyCollectionChanged? _beobachtet;

	private readonly Flachliste _flach = new();

	/// <summary>Die flache Liste aus Gegenständen und Gruppenteilen.</summary>
	private readonly System.Collections.Generic.List<object> _daten = new();

	/// <summary>Die beobachteten Gruppen, deren Änderungen die Daten neu lesen lassen.</summary>
	private readonly System.Collections.Generic.List<INotifyCollectionChanged> _gruppenAbos = new();

	/// <summary>
	/// Bei welcher Anzahl schon gemeldet wurde; erneut gemeldet wird erst, wenn sich
	/// die Anzahl geändert hat.
	/// </summary>
	private int _gemeldetBei = -1;

	/// <summary>Alle bisher gebauten Container.</summary>
	private readonly System.Collections.Generic.List<CollectionViewItem> _container = new();

	/// <summary>
	/// The selection model reads its count and items straight from `_daten`, so its indices include
	/// the group markers.
	/// </summary>
	public CollectionView()
	{
		Focusable = true;
		Automation.Rolle = AutomationRolle.Liste;
		_auswahl = new Auswahlmodell(() => _daten.Count, i => _daten[i]);
		_auswahl.Geaendert += AuswahlGeaendert;
		using var schreiber = Lizenzwaechter.Innen();
		_kopf = new Border();
		_fuss = new Border();
		_leer = new Border { Visibility = Visibility.Collapsed };
		// The repeater never sees ItemTemplate; every element it asks for is built by
		// BaueContainer and recorded in `_container`.
		_wiederholer = new ItemsRepeater
		{
			ItemTemplate = new DataTemplate(_ => BaueContainer()),
			ItemsSource = _flach,
		};
		_rollen = new ScrollViewer { Content = _wiederholer };
		DockPanel.SetDock(_kopf, Dock.Top);
		DockPanel.SetDock(_fuss, Dock.Bottom);
		// The Grid stacks the scroller and the empty placeholder in the same area, and LiesDaten
		// keeps only one of them visible.
		_wurzel = new DockPanel { Children = { _kopf, _fuss, new Grid { Children = { _rollen, _leer } } } };
		AddVisualChild(_wurzel);
		// Applies the default layout, since ItemsLayout starts as null and its change callback has
		// not run.
		LayoutGewechselt();
	}

	public System.Collections.IEnumerable? ItemsSource
	{
		get => GetValue(ItemsSourceProperty);
		set => SetValue(ItemsSourceProperty, value);
	}
	public DataTemplate? ItemTemplate
	{
		get => GetValue(ItemTemplateProperty);
		set => SetValue(ItemTemplateProperty, value);
	}
	public ItemsLayout? ItemsLayout
	{
		get => GetValue(ItemsLayoutProperty);
		set => SetValue(ItemsLayoutProperty, value);
	}
	public ItemsSelectionMode SelectionMode
	{
		get => GetValue(SelectionModeProperty);
		set => SetValue(SelectionModeProperty, value);
	}
	public object? Header
	{
		get => GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}
	public object? Footer
	{
		get => GetValue(FooterProperty);
		set => SetValue(FooterProperty, value);
	}
	public object? EmptyView
	{
		get => GetValue(EmptyViewProperty);
		set => SetValue(EmptyViewProperty, value);
	}
	/// <summary>
	/// The getter returns the first selected object. The setter does nothing in None mode, and null
	/// clears the selection.
	/// </summary>
	public object? SelectedItem
	{
		get => _auswahl.Ausgewaehlt.Count > 0 ? _auswahl.Ausgewaehlt[0] : null;
		set
		{
			if (SelectionMode == ItemsSelectionMode.None) return;
			if (value is null) _auswahl.Leere();
			else _auswahl.Waehle(value, _daten.IndexOf(value));
		}
	}
	public System.Collections.Generic.IReadOnlyList<object> SelectedItems => _auswahl.Ausgewaehlt;
	public event RoutedEventHandler<SelectionChangedEventArgs> SelectionChanged
	{
		add => AddHandler(SelectionChangedEvent, value);
		remove => RemoveHandler(SelectionChangedEvent, value);
	}

	/// <summary>
	/// Bringt einen Gegenstand in die Sicht, nach Stelle oder nach Gegenstand.
	/// </summary>
	public void ScrollTo(int index) => _wiederholer.BringIndexIntoView(index);
	/// <summary>
	/// Uses the first equal entry in the flat list and does nothing if there is none.
	/// </summary>
	public void ScrollTo(object element)
	{
		var i = _daten.IndexOf(element);
		if (i >= 0) ScrollTo(i);
	}

	/// <summary>Die Container, deren Elternteil gerade sichtbar ist.</summary>
	public System.Collections.Generic.IReadOnlyList<CollectionViewItem> Container
	{
		get
		{
			var sichtbar = new System.Collections.Generic.List<CollectionViewItem>();
			// `_container` also holds containers that are no longer shown, so only those whose
			// visual parent is visible are returned, in a new list on each call.
			sichtbar.AddRange(_container.Where(c => c.VisualParent is { Visibility: Visibility.Visible }));
			return sichtbar.AsReadOnly();
		}
	}

	/// <summary>
	/// Der Container an der Stelle, falls dort einer gemalt wird.
	/// </summary>
	public CollectionViewItem? ContainerFuer(int index)
	{
		// The repeater element can wrap the container, so the search walks down the element tree.
		var element = _wiederholer.TryGetElement(index);
		return element is null ? null : ContainerIn(element);
	}

	/// <summary>Was im Kopf, im Fuß und im leeren Platzhalter gemalt wird.</summary>
	public UIElement? HeaderElement => _kopf.Child;
	public UIElement? FooterElement => _fuss.Child;
	public UIElement? EmptyViewElement => _leer.Child;
	protected override Size MeasureOverride(Size verfuegbar)
	{
		_wurzel.Measure(verfuegbar);
		return _wurzel.DesiredSize;
	}

	/// <summary>
	/// Checks the threshold after the children are arranged, so container bounds are current.
	/// </summary>
	protected override Size ArrangeOverride(Size endgroesse)
	{
		_wurzel.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
		PruefeNachladen();
		return endgroesse;
	}

	private void TasteRunter(KeyEventArgs e)
	{
		var taste = Schreibrichtung.Waagrecht(this, e.Key);
		if (e.Handled || SelectionMode == ItemsSelectionMode.None || _daten.Count == 0)
		{
			return;
		}
		var layout = ItemsLayout;
		var waagrecht = layout is { Orientation: Orientation.Horizontal };
		var spannweite = layout is GridItemsLayout g ? g.Span : 1;
		// With no current entry this is 0, and Down or Right then adds 0, so the first press lands
		// on entry 0.
		var von = Math.Max(_auswahl.Aktuell, 0);
		// Example: vertical grid with span 3 and current 4 gives Down 7, Up 1, Right 5, Left 3. A
		// linear horizontal layout (span 1) yields null for Up and Down, so the key stays
		// unhandled.
		int? ort = taste switch
		{
			Key.Down when !waagrecht => von + (_auswahl.Aktuell < 0 ? 0 : spannweite),
			Key.Down when waagrecht && spannweite > 1 => von + 1,
			Key.Up when !waagrecht => von - spannweite,
			Key.Up when waagrecht && spannweite > 1 => von - 1,
			Key.Right when waagrecht => von + (_auswahl.Aktuell < 0 ? 0 : spannweite),
			Key.Right when !waagrecht && spannweite > 1 => von + 1,
			Key.Left when waagrecht => von - spannweite,
			Key.Left when !waagrecht && spannweite > 1 => von - 1,
			Key.Home => 0,
			Key.End => _daten.Count - 1,
			_ => null,
		};
		if (ort is not { } wo)
		{
			return;
		}
		// The key counts as handled as soon as a target exists, even if the marker skip below
		// finds no entry.
		e.Handled = true;
		// Example: Up from 1 with span 3 gives −2, which is clamped to 0.
		wo = Math.Clamp(wo, 0, _daten.Count - 1);
		// Gruppenteile werden übersprungen: bei Home und abwärts nach hinten, bei End und sonst nach vorn.
		var richtung = taste == Key.Home || (taste != Key.End && wo > von) ? 1 : -1;
		while (wo >= 0 && wo < _daten.Count && _daten[wo] is Gruppenteil)
		{
			wo += richtung;
		}
		// Running off either end, as in the Up case above, leaves the selection unchanged.
		if (wo < 0 || wo >= _daten.Count)
		{
			return;
		}
		// Single mode selects the target; Multiple mode only moves the current position.
		if (SelectionMode == ItemsSelectionMode.Single)
		{
			_auswahl.Klicke(wo, ModifierKeys.None);
		}
		else
		{
			_auswahl.SetzeAktuell(wo);
		}
		ScrollTo(wo);
	}

	/// <summary>
	/// Finds the highest repeater index among shown containers whose top-left corner lies within
	/// the viewport size. Example: 20 entries and threshold 5 fire once index 14 is shown. With −1
	/// the test needs index 20, which never exists, so the event never fires.
	/// </summary>
	private void PruefeNachladen()
	{
		var schwelle = RemainingItemsThreshold;
		var anzahl = _daten.Count;
		// An empty list never fires, and a count that has already fired waits until more entries
		// arrive.
		if (anzahl == 0 || _gemeldetBei == anzahl)
		{
			return;
		}
		var letzter = -1;
		foreach (var container in _container)
		{
			if (container.VisualParent is not UIElement element || element.Visibility != Visibility.Visible)
			{
				continue;
			}
			var stelle = _wiederholer.GetElementIndex(element);
			var rahmen = element.Bounds;
			if (stelle > letzter && rahmen.Y < _rollen.ViewportSize.Height && rahmen.X < _rollen.ViewportSize.Width)
			{
				letzter = stelle;
			}
		}
		if (letzter < anzahl - 1 - schwelle)
		{
			return;
		}
		_gemeldetBei = anzahl;
		RemainingItemsThresholdReached?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Ein Klick auf einen Container.</summary>
	internal void Geklickt(CollectionViewItem container)
	{
		Focus();
		if (SelectionMode == ItemsSelectionMode.None || container.DataContext is Gruppenteil
			|| container.VisualParent is not UIElement element)
		{
			return;
		}
		var i = _wiederholer.GetElementIndex(element);
		if (i >= 0) _auswahl.Klicke(i, ModifierKeys.None);
	}

	/// <summary>
	/// Containers are only added here and never removed, which is why readers of `_container`
	/// filter by visible parent.
	/// </summary>
	private CollectionViewItem BaueContainer()
	{
		var c = new CollectionViewItem(this);
		_container.Add(c);
		return c;
	}

	internal bool IstAusgewaehlt(object element) => _auswahl.IstAusgewaehlt(element);

	/// <summary>Sucht vom Darsteller abwärts den ersten Container.</summary>
	private static CollectionViewItem? ContainerIn(UIElement darsteller)
	{
		// Depth-first, returning the first container found.
		if (darsteller is CollectionViewItem c)
		{
			return c;
		}
		for (var i = 0; i < darsteller.VisualChildrenCount; i++)
		{
			if (darsteller.TryGetVisualChild(i, out var k) && k is UIElement ku)
			{
				if (ContainerIn(ku) is { } z)
				{
					return z;
				}
			}
		}
		return null;
	}
	/// <summary>
	/// Moves the subscription from the old source to the new one, then clears the whole selection
	/// instead of only pruning it.
	/// </summary>
	private void QuelleGewechselt(System.Collections.IEnumerable? alt, System.Collections.IEnumerable? neu)
	{
		if (_beobachtet != null)
		{
			_beobachtet.CollectionChanged -= QuelleGeaendert;
		}
		_beobachtet = neu as INotifyCollectionChanged;
		if (_beobachtet != null)
		{
			_beobachtet.CollectionChanged += QuelleGeaendert;
		}
		LiesDaten();
		_auswahl.Leere();
	}

	/// <summary>
	/// Serves both the top-level source and the observed groups: it rebuilds the list and drops
	/// selected objects that are gone.
	/// </summary>
	private void QuelleGeaendert(object? sender, NotifyCollectionChangedEventArgs e)
	{
		LiesDaten();
		_auswahl.Bereinige(d => _daten.Contains(d), null);
	}
	/// <summary>
	/// The two conditions mirror each other, so exactly one of placeholder and scroller is visible.
	/// A grouped source of empty groups still has header markers and shows the scroller.
	/// </summary>
	private void LiesDaten()
	{
		Flache();
		_leer.Visibility = _daten.Count == 0 && _leer.Child != null
			? Visibility.Visible
			: Visibility.Collapsed;
		_rollen.Visibility = _daten.Count == 0 && _leer.Child != null
			? Visibility.Collapsed
			: Visibility.Visible;
	}

	/// <summary>Die Vorlage hat gewechselt; jeder Container zeigt seinen Gegenstand neu.</summary>
	private void VorlageGewechselt()
	{
		// Lets each built container render its data context again with the new template.
		foreach (var container in _container)
		{
			container.Zeige(container.DataContext);
		}
	}

	/// <summary>
	/// A null layout means vertical linear, and scrolling is disabled across the layout's axis.
	/// </summary>
	private void LayoutGewechselt()
	{
		var layout = ItemsLayout ?? LinearItemsLayout.Vertical;
		_wiederholer.Layout = layout.Baue();
		var waagrecht = layout.Orientation == Orientation.Horizontal;
		_rollen.HorizontalScrollBarVisibility = waagrecht ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
		_rollen.VerticalScrollBarVisibility = waagrecht ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
	}

	private void ModusGewechselt()
	{
		// None clears the selection but leaves the model's mode as it was.
		if (SelectionMode == ItemsSelectionMode.None) _auswahl.Leere();
		else _auswahl.Modus = SelectionMode == ItemsSelectionMode.Single ? Wellavik.UI.Controls.SelectionMode.Single : Wellavik.UI.Controls.SelectionMode.Multiple;
	}

	private void LeerGewechselt(object? neu)
	{
		// LiesDaten must follow, because the placeholder's visibility depends on whether it now
		// has a child.
		Teil(_leer, neu);
		LiesDaten();
	}

	/// <summary>
	/// Content that is not an element is shown as its ToString text, centred in the placeholder and
	/// left-aligned in the header and footer.
	/// </summary>
	private void Teil(Border ort, object? inhalt)
	{
		using var schreiber = Lizenzwaechter.Innen();
		ort.Child = inhalt switch
		{
			null => null,
			UIElement e => e,
			var t => new TextBlock { Text = t.ToString() ?? "", HorizontalAlignment = ort == _leer ? HorizontalAlignment.Center : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center },
		};
	}
	private void AuswahlGeaendert(System.Collections.Generic.IReadOnlyList<object> hinzu, System.Collections.Generic.IReadOnlyList<object> weg)
	{
		// Syncs IsSelected on every built container, shown or not.
		foreach (var container in _container)
		{
			container.IsSelected = _auswahl.IstAusgewaehlt(container.DataContext);
		}
		var jetzt = _auswahl.Ausgewaehlt.ToArray();
		// Rebuilds the previous selection as current minus added plus removed. Example: [a,b]
		// becoming [b,c] gives [b,a], so the order can differ from before.
		var bisher = jetzt.Where(x => !hinzu.Contains(x)).Concat(weg).ToArray();
		RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, hinzu, weg)
		{
			PreviousSelection = bisher,
			CurrentSelection = jetzt,
		});
	}
}
