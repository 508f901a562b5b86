using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Reaktiv;

namespace Wellavik.UI;

/// <summary>
/// Basisklasse jedes UI-Elements (siehe <see href="../../_docs/foundation.md">_docs/foundation.md</see>):
/// ein <see cref="Visual"/> mit Eigenschaften, Layout, Eingabe-Grundlagen, <see cref="RoutedEvent">geroutete Ereignisse</see>
/// und Automations-Baum. Konkrete Widgets ergänzen Zeichnung und Eingabe.
/// </summary>
public abstract class UIElement : Visual
{
	/// <summary>
	/// Die an diesem Element wartenden Animationsläufe; null, solange das Element nichts bewegt.
	/// </summary>
	private System.Collections.Generic.List<Wellavik.UI.Animation.Animator.Lauf>? _animationen;
	internal System.Collections.Generic.List<Wellavik.UI.Animation.Animator.Lauf> Animationen => _animationen ??= [];
	internal System.Collections.Generic.List<Wellavik.UI.Animation.Animator.Lauf>? AnimationenOderNull => _animationen;
	internal System.Collections.Generic.List<Wellavik.UI.Animation.Animator.Lauf>? Ruhende { get; set; }
	/// <summary>
	/// Automations-Daten dieses Elements.
	/// </summary>
	public Wellavik.UI.Automation.AutomationDaten Automation { get; }

	/// <summary>Je Instanz angemeldete Handler: das Ereignis, der Handler und die Wahl „auch Behandelte“.</summary>
	private readonly record struct InstanzHandler(RoutedEvent Ereignis, System.Delegate Handler, bool AuchBehandelte);

	private InstanzHandler[] _handler = System.Array.Empty<InstanzHandler>();

	/// <summary>Höchste Verschachtelung von <see cref="RaiseEvent"/> je Thread.</summary>
	private const int MaxAusloesungsTiefe = 64;

	[System.ThreadStatic]
	private static int _raiseTiefe;
	/// <summary>Routenpuffer je Verschachtelungstiefe.</summary>
	[System.ThreadStatic]
	private static UIElement[][]? _routen;

	protected UIElement()
	{
		Automation = new AutomationDaten(this);
	}

	// ---- Automation ------------------------------------------------------------

	/// <summary>Der erzeugte Baustein je Element.</summary>
	internal AutomationPeer? Peer { get; set; }
	/// <summary>Was der Baustein der Klasse liefert; die Basis weiß von keiner Klasse.</summary>
	protected virtual AutomationPeer? OnCreateAutomationPeer() => null;
	/// <summary>Erzeugt den Baustein von der am weitesten abgeleiteten Klasse aus.</summary>
	internal AutomationPeer? ErzeugePeer() => OnCreateAutomationPeer();

	/// <summary>
	/// Die Kinder, die zum Automations-Baum zählen; ausgeblendete Teilbäume fallen samt ihren
	/// Kindern weg.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<UIElement> AutomationKinder
	{
		get
		{
			var kinder = new System.Collections.Generic.List<UIElement>();
			SammleAutomationKinder(this, kinder, 0);
			return kinder;
		}
	}

	private static void SammleAutomationKinder(Visual v, System.Collections.Generic.List<UIElement> kinder, int tiefe)
	{
		// Überlanger Baum: aufgeben statt überlaufen.
		if (tiefe >= MaxBaumTiefe) return;
		using (KinderStand stand = v.NimmKinderStand())
		{
			for (var i = 0; i < stand.Length; i++)
			{
				if (stand[i] is not Visual kind || kind.Visibility != Visibility.Visible) continue;
				// ein sichtbares Element mit einer Automations-Rolle ist ein Knoten;
				// andere sind es nur über ihre Kinder
				if (kind is UIElement ui && ui.Automation is { } daten && daten.Rolle != Wellavik.UI.Automation.AutomationRolle.Keine)
				{
					kinder.Add(ui);
					continue;
				}
				SammleAutomationKinder(kind, kinder, tiefe + 1);
			}
		}
	}

	// ---- geroutete Ereignisse: Anmeldung, Auslösung, Handler --------------------

	/// <summary>
	/// Meldet einen Handler je Instanz an. Mit <paramref name="handledEventsToo"/> läuft der Handler auch,
	/// wenn das Ereignis schon als behandelt gilt.
	/// Der Handler muss zum Ereignis passen (<see cref="RoutedEvent.PasstHandler"/>).
	/// </summary>
	public void AddHandler<TArgs>(RoutedEvent<TArgs> routedEvent, RoutedEventHandler<TArgs> handler, bool handledEventsToo = false) where TArgs : RoutedEventArgs
		=> AddHandler(routedEvent, (System.Delegate)handler, handledEventsToo);

	/// <summary>Die ungetypte Form.</summary>
	public void AddHandler(RoutedEvent routedEvent, System.Delegate handler, bool handledEventsToo = false)
	{
		System.ArgumentNullException.ThrowIfNull(routedEvent);
		System.ArgumentNullException.ThrowIfNull(handler);
		PruefeZugriff();
		if (!routedEvent.PasstHandler(handler))
			throw new System.ArgumentException($"Der Handler passt nicht zum Ereignis {routedEvent}.", nameof(handler));
		_handler = [.. _handler, new InstanzHandler(routedEvent, handler, handledEventsToo)];
	}

	/// <summary>Meldet einen zuvor angemeldeten Handler ab; unbekannte Ereignis-/Handlerpaare entfallen stillschweigend.</summary>
	public void RemoveHandler(RoutedEvent routedEvent, System.Delegate handler)
	{
		System.ArgumentNullException.ThrowIfNull(routedEvent);
		System.ArgumentNullException.ThrowIfNull(handler);
		PruefeZugriff();
		for (var i = _handler.Length - 1; i >= 0; i--)
			if (ReferenceEquals(_handler[i].Ereignis, routedEvent) && _handler[i].Handler == handler)
			{
				_handler = [.. _handler[..i], .. _handler[(i + 1)..]];
				return;
			}
	}

	/// <summary>
	/// Löst das Ereignis aus, das <paramref name="e"/> trägt (Ereignisse.md): an jedem Element der Route
	/// erst Klassen-, danach Instanz-Handler; ein schon behandeltes Ereignis erreicht nur Handler, die auch
	/// Behandelte wollen. Verschachtelte Auslösungen sind auf <c>MaxAusloesungsTiefe</c> Stufen begrenzt.
	/// </summary>
	public void RaiseEvent(RoutedEventArgs e)
	{
		System.ArgumentNullException.ThrowIfNull(e);
		PruefeZugriff();
		RoutedEvent ereignis = e.RoutedEvent;
		if (!ereignis.PasstArgs(e))
			throw new System.ArgumentException($"Die Argumente passen nicht zum Ereignis {ereignis}.", nameof(e));
		SignalArgs.Betrete();
		try
		{
			if (_raiseTiefe >= MaxAusloesungsTiefe)
			{
				// Ein Handler, der das Ereignis immer wieder aus sich selbst auslöst, endet nicht.
				var ausnahme = new System.InvalidOperationException(
					$"RaiseEvent({ereignis}) ist über {MaxAusloesungsTiefe} Stufen verschachtelt " +
					"(ein Handler löst das Ereignis immer wieder aus); das weitere Auslösen entfällt.");
				if (!SignalArgs.MeldeEinmal(ausnahme)) throw ausnahme;
				return;
			}
			e.Source ??= this;
			UIElement[] route = BaueRoute(ereignis.RoutingStrategy, out var anzahl);
			var klassen = Wellavik.UI.Ereignisse.EventManager.KlassenHandlerVon(ereignis);
			_raiseTiefe++;
			try
			{
				for (var i = 0; i < anzahl; i++)
					route[i].RufeHandler(ereignis, klassen, e);
			}
			finally
			{
				_raiseTiefe--;
				System.Array.Clear(route, 0, anzahl);
			}
		}
		finally
		{
			SignalArgs.Verlasse();
		}
	}

	/// <summary>
	/// Baut die Route im Puffer der aktuellen Tiefe: bei <see cref="RoutingStrategy.Direct"/> nur dieses Element,
	/// sonst dieses und seine UIElement-Vorfahren bis <c>MaxBaumTiefe</c>; bei Tunnel von der Wurzel her.
	/// </summary>
	private UIElement[] BaueRoute(RoutingStrategy strategie, out int laenge)
	{
		var anzahlRoute = 0;
		if (strategie == RoutingStrategy.Direct) anzahlRoute = 1;
		else for (Visual? v = this; v is not null && anzahlRoute < MaxBaumTiefe; v = v.RoutenEltern)
				if (v is UIElement) anzahlRoute++;
		var puffer = _routen ??= new UIElement[MaxAusloesungsTiefe][];
		var route = puffer[_raiseTiefe];
		if (route is null || route.Length < anzahlRoute) route = puffer[_raiseTiefe] = new UIElement[System.Math.Max(anzahlRoute, 16)];
		var besucht = 0;
		for (Visual? v = this; v is not null && besucht < anzahlRoute; v = v.RoutenEltern)
			if (v is UIElement g) route[besucht++] = g;
		if (strategie == RoutingStrategy.Tunnel) System.Array.Reverse(route, 0, anzahlRoute);
		laenge = anzahlRoute;
		return route;
	}

	/// <summary>Ruft die an diesem Element passenden Handler; die Klassen- vor den Instanz-Handlern (Ereignisse.md).</summary>
	private void RufeHandler(RoutedEvent ereignis, Wellavik.UI.Ereignisse.KlassenHandler[] klassen, RoutedEventArgs e)
	{
		void rufe(System.Delegate handler)
		{
			try { ereignis.Rufe(handler, this, e); }
			catch (System.Exception ex) when (SignalArgs.MeldeEinmal(ex)) { }
		}
		for (System.Type? t = GetType(); t is not null; t = t.BaseType)
			foreach (Wellavik.UI.Ereignisse.KlassenHandler kh in klassen)
				if (kh.Klasse == t && (!e.Handled || kh.AuchBehandelte))
					rufe(kh.Handler);
		foreach (InstanzHandler h in _handler)
			if (ReferenceEquals(h.Ereignis, ereignis) && (!e.Handled || h.AuchBehandelte))
				rufe(h.Handler);
	}

	/// <summary>Beschreibt die je Instanz angemeldeten Handler, einer je Eintrag.</summary>
	internal string[] HandlerBeschreibung()
	{
		var beschreibung = new string[_handler.Length];
		for (var i = 0; i < beschreibung.Length; i++)
			beschreibung[i] = _handler[i].Ereignis?.ToString() + (_handler[i].AuchBehandelte ? " (auch behandelte)" : "");
		return beschreibung;
	}

	/// <summary>Der Cursor über diesem Element.</summary>
	public Wellavik.UI.Eingabe.Cursor Cursor
	{
		get => GetValue(CursorProperty);
		set => SetValue(CursorProperty, value);
	}

	/// <summary>Ob der Cursor dieses Elements erzwungen wird.</summary>
	public bool ForceCursor
	{
		get => GetValue(ForceCursorProperty);
		set => SetValue(ForceCursorProperty, value);
	}

	/// <summary>Der Cursor, den das Element ohne gesetzten Cursor zeigt; die Basis hat keinen.</summary>
	internal virtual Wellavik.UI.Eingabe.Cursor? StandardCursor => null;

	/// <summary>Ob das Element bedienbar ist; vererbt und begrenzt durch den Elter und <see cref="IsEnabledCore"/>.
	/// Wird es abgeschaltet, verliert sein Teilbaum die Eingabe.</summary>
	public bool IsEnabled
	{
		get => GetValue(IsEnabledProperty);
		set => SetValue(IsEnabledProperty, value);
	}

	/// <summary>Zusätzliche Bedingung abgeleiteter Widgets für <see cref="IsEnabled"/>.</summary>
	protected virtual bool IsEnabledCore => true;

	/// <summary>Wertet <see cref="IsEnabled"/> neu aus: ohne gespeicherten Wert wird er gesetzt, sonst neu begrenzt.</summary>
	protected void AktualisiereIsEnabled()
	{
		if (!Finde<bool>(IsEnabledProperty)?.HatWert ?? true)
			SetValue(IsEnabledProperty, true, Vorrang.Feststellung);
		else
			CoerceValue(IsEnabledProperty);
	}

	/// <summary>Ob das Element überhaupt den Tastaturfokus aufnehmen kann.</summary>
	public bool Focusable
	{
		get => GetValue(FocusableProperty);
		set => SetValue(FocusableProperty, value);
	}

	/// <summary>Ob die Tabulatortaste das Element erreicht.</summary>
	public bool IsTabStop
	{
		get => GetValue(IsTabStopProperty);
		set => SetValue(IsTabStopProperty, value);
	}

	/// <summary>Die Stelle des Elements in der Tabulator-Reihenfolge.</summary>
	public int TabIndex
	{
		get => GetValue(TabIndexProperty);
		set => SetValue(TabIndexProperty, value);
	}

	private bool _isFocused;

	/// <summary>Ob das Element den Tastaturfokus hält; gesetzt von der <see cref="EingabeVerwaltung"/> des Baums.</summary>
	public bool IsFocused
	{
		get => _isFocused;
		internal set
		{
			_isFocused = value;
			SetValue(IsFocusedPropertyKey, value);
		}
	}

	/// <summary>Bittet darum, den Tastaturfokus zu bekommen; liefert, ob die Bitte Erfolg hatte.</summary>
	public bool Focus()
	{
		PruefeZugriff();
		return EingabeVerwaltung.Von(this)?.Fokussiere(this) ?? false;
	}

	/// <summary>Ob der Zeiger über dem Element liegt.</summary>
	public bool IsPointerOver => ZeigerUeberMaske != 0;

	/// <summary>Die Eingabe-Verwaltung des Baums, oder null.</summary>
	internal EingabeVerwaltung? EingabeVerwaltung { get; set; }

	/// <summary>Die Bits der Zeiger, die gerade über dem Element liegen; setzt <see cref="IsPointerOverProperty"/> mit.</summary>
	internal ushort ZeigerUeberMaske
	{
		get => _zeigerUeberMaske;
		set { _zeigerUeberMaske = value; SetValue(IsPointerOverPropertyKey, value != 0); }
	}

	private ushort _zeigerUeberMaske;

	/// <summary>Bittet um den Fang des Zeigers; liefert, ob die Bitte Erfolg hatte.</summary>
	public bool CapturePointer(uint zeigerId)
	{
		PruefeZugriff();
		return EingabeVerwaltung.Von(this)?.Fange(this, zeigerId) ?? false;
	}

	/// <summary>Gibt den Fang dieses Elements frei (ohne Wirkung, wenn anderes den Zeiger hält).</summary>
	public void ReleasePointerCapture(uint zeigerId)
	{
		PruefeZugriff();
		EingabeVerwaltung.Von(this)?.GibFrei(this, zeigerId);
	}

	/// <summary>Ob dieses Element den Fang des Zeigers hält.</summary>
	public bool HasPointerCapture(uint zeigerId)
		=> EingabeVerwaltung.Von(this)?.Fang(zeigerId) == this;

	/// <summary>Räumt Fokus, Radiogruppe, Eingabe, Animationen und Overlays des entfernten Teilbaums ab.</summary>
	private protected override void KindEntfernt(Visual kind)
	{
		base.KindEntfernt(kind);
		FocusManager.Vergiss(kind, this);
		Wellavik.UI.Controls.RadioButton.NachEntfernen(kind, this);
		EingabeVerwaltung? verwaltung = EingabeVerwaltung.Von(this);
		try
		{
			if (verwaltung is not null)
				verwaltung.TeilbaumVerliertEingabe(kind, this);
		}
		finally
		{
			// der Teilbaum nimmt seine Animationen und Overlays mit
			try { Animator.MeldeTeilbaumAb(kind, verwaltung); } finally { OverlayEbene.Von(this)?.TeilbaumEntfernt(kind); }
		}
	}

	/// <summary>Nimmt dem Teilbaum dieses Elements die Eingabe ab.</summary>
	private void VerliertEingabe()
			=> EingabeVerwaltung.Von(this)?.TeilbaumVerliertEingabe(this, null);

	public event RoutedEventHandler<PointerEventArgs> PointerPressed
	{
		add => AddHandler(PointerPressedEvent, value);
		remove => RemoveHandler(PointerPressedEvent, value);
	}

	public event RoutedEventHandler<PointerEventArgs> PointerMoved
	{
		add => AddHandler(PointerMovedEvent, value);
		remove => RemoveHandler(PointerMovedEvent, value);
	}

	public event RoutedEventHandler<PointerEventArgs> PointerReleased
	{
		add => AddHandler(PointerReleasedEvent, value);
		remove => RemoveHandler(PointerReleasedEvent, value);
	}

	public event RoutedEventHandler<PointerWheelEventArgs> PointerWheelChanged
	{
		add => AddHandler(PointerWheelChangedEvent, value);
		remove => RemoveHandler(PointerWheelChangedEvent, value);
	}

	public event RoutedEventHandler<PointerEventArgs> PointerEntered
	{
		add => AddHandler(PointerEnteredEvent, value);
		remove => RemoveHandler(PointerEnteredEvent, value);
	}

	public event RoutedEventHandler<PointerEventArgs> PointerExited
	{
		add => AddHandler(PointerExitedEvent, value);
		remove => RemoveHandler(PointerExitedEvent, value);
	}

	/// <summary>Der Fang des Zeigers ging verloren.</summary>
	public event RoutedEventHandler<PointerEventArgs> PointerCaptureLost
	{
		add => AddHandler(PointerCaptureLostEvent, value);
		remove => RemoveHandler(PointerCaptureLostEvent, value);
	}

	public event RoutedEventHandler<KeyEventArgs> KeyDown
	{
		add => AddHandler(KeyDownEvent, value);
		remove => RemoveHandler(KeyDownEvent, value);
	}

	public event RoutedEventHandler<KeyEventArgs> KeyUp
	{
		add => AddHandler(KeyUpEvent, value);
		remove => RemoveHandler(KeyUpEvent, value);
	}

	public event RoutedEventHandler<TextInputEventArgs> TextInput
	{
		add => AddHandler(TextInputEvent, value);
		remove => RemoveHandler(TextInputEvent, value);
	}

	public event RoutedEventHandler<TextCompositionEventArgs> TextComposition
	{
		add => AddHandler(TextCompositionEvent, value);
		remove => RemoveHandler(TextCompositionEvent, value);
	}

	public event RoutedEventHandler<RoutedEventArgs> GotFocus
	{
		add => AddHandler(GotFocusEvent, value);
		remove => RemoveHandler(GotFocusEvent, value);
	}

	public event RoutedEventHandler<RoutedEventArgs> LostFocus
	{
		add => AddHandler(LostFocusEvent, value);
		remove => RemoveHandler(LostFocusEvent, value);
	}

	public static readonly WellavikProperty<Wellavik.UI.Eingabe.Cursor?> CursorProperty;
	public static readonly WellavikProperty<bool> ForceCursorProperty;
	public static readonly WellavikProperty<bool> IsEnabledProperty;
	public static readonly WellavikProperty<bool> FocusableProperty;
	public static readonly WellavikProperty<bool> IsTabStopProperty;
	public static readonly WellavikProperty<int> TabIndexProperty;
	private static readonly WellavikPropertyKey<bool> IsPointerOverPropertyKey;
	public static readonly WellavikProperty<bool> IsPointerOverProperty;
	private static readonly WellavikPropertyKey<bool> IsFocusedPropertyKey;
	public static readonly WellavikProperty<bool> IsFocusedProperty;
	public static readonly RoutedEvent<PointerEventArgs> PreviewPointerPressedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerPressedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PreviewPointerMovedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerMovedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PreviewPointerReleasedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerReleasedEvent;
	public static readonly RoutedEvent<PointerWheelEventArgs> PreviewPointerWheelChangedEvent;
	public static readonly RoutedEvent<PointerWheelEventArgs> PointerWheelChangedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerEnteredEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerExitedEvent;
	public static readonly RoutedEvent<PointerEventArgs> PointerCaptureLostEvent;
	public static readonly RoutedEvent<KeyEventArgs> PreviewKeyDownEvent;
	public static readonly RoutedEvent<KeyEventArgs> KeyDownEvent;
	public static readonly RoutedEvent<KeyEventArgs> PreviewKeyUpEvent;
	public static readonly RoutedEvent<KeyEventArgs> KeyUpEvent;
	public static readonly RoutedEvent<TextInputEventArgs> PreviewTextInputEvent;
	public static readonly RoutedEvent<TextInputEventArgs> TextInputEvent;
	public static readonly RoutedEvent<TextCompositionEventArgs> PreviewTextCompositionEvent;
	public static readonly RoutedEvent<TextCompositionEventArgs> TextCompositionEvent;
	public static readonly RoutedEvent<RoutedEventArgs> GotFocusEvent;
	public static readonly RoutedEvent<RoutedEventArgs> LostFocusEvent;
	public static readonly WellavikProperty<ManipulationModes> ManipulationModeProperty;
	public static readonly RoutedEvent<ManipulationStartedEventArgs> ManipulationStartedEvent;
	public static readonly RoutedEvent<ManipulationDeltaEventArgs> ManipulationDeltaEvent;
	public static readonly RoutedEvent<ManipulationInertiaStartingEventArgs> ManipulationInertiaStartingEvent;
	public static readonly RoutedEvent<ManipulationCompletedEventArgs> ManipulationCompletedEvent;
	public static readonly RoutedEvent<TappedEventArgs> TappedEvent;
	public static readonly RoutedEvent<TappedEventArgs> DoubleTappedEvent;
	public static readonly RoutedEvent<GewischtEventArgs> GewischtEvent;
	private static readonly WellavikProperty<Wellavik.UI.Eingabe.Gestenerkennerliste?> GestenerkennerProperty;
	public static readonly WellavikProperty<bool> AllowDropProperty;
	public static readonly RoutedEvent<DragEventArgs> PreviewDragEnterEvent;
	public static readonly RoutedEvent<DragEventArgs> DragEnterEvent;
	public static readonly RoutedEvent<DragEventArgs> PreviewDragOverEvent;
	public static readonly RoutedEvent<DragEventArgs> DragOverEvent;
	public static readonly RoutedEvent<DragEventArgs> PreviewDragLeaveEvent;
	public static readonly RoutedEvent<DragEventArgs> DragLeaveEvent;
	public static readonly RoutedEvent<DragEventArgs> PreviewDropEvent;
	public static readonly RoutedEvent<DragEventArgs> DropEvent;
	public static readonly RoutedEvent<RoutedEventArgs> PreviewZurueckEvent;
	public static readonly RoutedEvent<RoutedEventArgs> ZurueckEvent;
	public static readonly WellavikProperty<bool> UseLayoutRoundingProperty;
	public static readonly WellavikProperty<double> SkalierungProperty;

	static UIElement()
	{
		CursorProperty = WellavikProperty.Register<UIElement, Eingabe.Cursor?>(
			nameof(Cursor),
			new PropertyMetadata<Eingabe.Cursor?>(null)
			{
				Geaendert = (o, _, _) => EingabeVerwaltung.Von((UIElement)o)?.AktualisiereCursor()
			});
		ForceCursorProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(ForceCursor),
			new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => EingabeVerwaltung.Von((UIElement)o)?.AktualisiereCursor() });
		IsEnabledProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(IsEnabled),
			new PropertyMetadata<bool>(true) {
				Inherits = true,
				BegrenztStandard = true,
				Begrenzung = static (o, wert) => wert && (o.VererbungsEltern is not UIElement vater || vater.IsEnabled) && (o is not UIElement e || e.IsEnabledCore),
				Geaendert = (o, _, neu) => { AutomationBeobachtung.Geaendert((UIElement)o); if (!neu) ((UIElement)o).VerliertEingabe(); }
			});
		FocusableProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(Focusable),
			new PropertyMetadata<bool>(false) { Geaendert = (o, _, neu) =>
			{
				AutomationBeobachtung.Geaendert((UIElement)o);
				// ein fokussiertes Element, das nicht mehr fokussierbar ist, gibt den Fokus ab
				if (!neu && o is UIElement e && e.IsFocused) EingabeVerwaltung.Von(e)?.GibFokusAb(e, e.VisualParent);
			} });
		IsTabStopProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(IsTabStop),
			new PropertyMetadata<bool>(true));
		TabIndexProperty = WellavikProperty.Register<UIElement, int>(
			nameof(TabIndex),
			new PropertyMetadata<int>(int.MaxValue));
		IsPointerOverPropertyKey = WellavikProperty.RegisterReadOnly<UIElement, bool>(
			nameof(IsPointerOver),
			new PropertyMetadata<bool>(false));
		IsPointerOverProperty = IsPointerOverPropertyKey.Property;
		IsFocusedPropertyKey = WellavikProperty.RegisterReadOnly<UIElement, bool>(
			nameof(IsFocused),
			new PropertyMetadata<bool>(false));
		IsFocusedProperty = IsFocusedPropertyKey.Property;

		PreviewPointerPressedEvent = EventManager.Register<PointerEventArgs>("PreviewPointerPressed", RoutingStrategy.Tunnel, typeof(UIElement));
		PointerPressedEvent = EventManager.Register<PointerEventArgs>(nameof(PointerPressed), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewPointerMovedEvent = EventManager.Register<PointerEventArgs>("PreviewPointerMoved", RoutingStrategy.Tunnel, typeof(UIElement));
		PointerMovedEvent = EventManager.Register<PointerEventArgs>(nameof(PointerMoved), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewPointerReleasedEvent = EventManager.Register<PointerEventArgs>("PreviewPointerReleased", RoutingStrategy.Tunnel, typeof(UIElement));
		PointerReleasedEvent = EventManager.Register<PointerEventArgs>(nameof(PointerReleased), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewPointerWheelChangedEvent = EventManager.Register<PointerWheelEventArgs>("PreviewPointerWheelChanged", RoutingStrategy.Tunnel, typeof(UIElement));
		PointerWheelChangedEvent = EventManager.Register<PointerWheelEventArgs>(nameof(PointerWheelChanged), RoutingStrategy.Bubble, typeof(UIElement));
		PointerEnteredEvent = EventManager.Register<PointerEventArgs>(nameof(PointerEntered), RoutingStrategy.Direct, typeof(UIElement));
		PointerExitedEvent = EventManager.Register<PointerEventArgs>(nameof(PointerExited), RoutingStrategy.Direct, typeof(UIElement));
		PointerCaptureLostEvent = EventManager.Register<PointerEventArgs>(nameof(PointerCaptureLost), RoutingStrategy.Direct, typeof(UIElement));

		PreviewKeyDownEvent = EventManager.Register<KeyEventArgs>("PreviewKeyDown", RoutingStrategy.Tunnel, typeof(UIElement));
		KeyDownEvent = EventManager.Register<KeyEventArgs>(nameof(KeyDown), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewKeyUpEvent = EventManager.Register<KeyEventArgs>("PreviewKeyUp", RoutingStrategy.Tunnel, typeof(UIElement));
		KeyUpEvent = EventManager.Register<KeyEventArgs>(nameof(KeyUp), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewTextInputEvent = EventManager.Register<TextInputEventArgs>("PreviewTextInput", RoutingStrategy.Tunnel, typeof(UIElement));
		TextInputEvent = EventManager.Register<TextInputEventArgs>(nameof(TextInput), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewTextCompositionEvent = EventManager.Register<TextCompositionEventArgs>("PreviewTextComposition", RoutingStrategy.Tunnel, typeof(UIElement));
		TextCompositionEvent = EventManager.Register<TextCompositionEventArgs>(nameof(TextComposition), RoutingStrategy.Bubble, typeof(UIElement));
		GotFocusEvent = EventManager.Register<RoutedEventArgs>(nameof(GotFocus), RoutingStrategy.Bubble, typeof(UIElement));
		LostFocusEvent = EventManager.Register<RoutedEventArgs>(nameof(LostFocus), RoutingStrategy.Bubble, typeof(UIElement));

		// Manipulationen und Gesten
		ManipulationModeProperty = WellavikProperty.Register<UIElement, ManipulationModes>(
			nameof(ManipulationMode),
			new PropertyMetadata<ManipulationModes>(ManipulationModes.None) {
				Validierung = static (ManipulationModes m) => (m & (ManipulationModes)0xFF00) == 0
			});
		ManipulationStartedEvent = EventManager.Register<ManipulationStartedEventArgs>(nameof(ManipulationStarted), RoutingStrategy.Bubble, typeof(UIElement));
		ManipulationDeltaEvent = EventManager.Register<ManipulationDeltaEventArgs>(nameof(ManipulationDelta), RoutingStrategy.Bubble, typeof(UIElement));
		ManipulationInertiaStartingEvent = EventManager.Register<ManipulationInertiaStartingEventArgs>(nameof(ManipulationInertiaStarting), RoutingStrategy.Bubble, typeof(UIElement));
		ManipulationCompletedEvent = EventManager.Register<ManipulationCompletedEventArgs>(nameof(ManipulationCompleted), RoutingStrategy.Bubble, typeof(UIElement));
		TappedEvent = EventManager.Register<TappedEventArgs>(nameof(Tapped), RoutingStrategy.Bubble, typeof(UIElement));
		DoubleTappedEvent = EventManager.Register<TappedEventArgs>(nameof(DoubleTapped), RoutingStrategy.Bubble, typeof(UIElement));
		GewischtEvent = EventManager.Register<GewischtEventArgs>(nameof(Gewischt), RoutingStrategy.Bubble, typeof(UIElement));
		GestenerkennerProperty = WellavikProperty.Register<UIElement, Eingabe.Gestenerkennerliste?>(
			"Gestenerkenner",
			null);

		// Ziehen und Ablegen (Zielbetrieb.md)
		AllowDropProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(AllowDrop),
			new PropertyMetadata<bool>(false));
		PreviewDragEnterEvent = EventManager.Register<DragEventArgs>(nameof(PreviewDragEnter), RoutingStrategy.Tunnel, typeof(UIElement));
		DragEnterEvent = EventManager.Register<DragEventArgs>(nameof(DragEnter), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewDragOverEvent = EventManager.Register<DragEventArgs>(nameof(PreviewDragOver), RoutingStrategy.Tunnel, typeof(UIElement));
		DragOverEvent = EventManager.Register<DragEventArgs>(nameof(DragOver), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewDragLeaveEvent = EventManager.Register<DragEventArgs>(nameof(PreviewDragLeave), RoutingStrategy.Tunnel, typeof(UIElement));
		DragLeaveEvent = EventManager.Register<DragEventArgs>(nameof(DragLeave), RoutingStrategy.Bubble, typeof(UIElement));
		PreviewDropEvent = EventManager.Register<DragEventArgs>(nameof(PreviewDrop), RoutingStrategy.Tunnel, typeof(UIElement));
		DropEvent = EventManager.Register<DragEventArgs>(nameof(Drop), RoutingStrategy.Bubble, typeof(UIElement));

		// «Zurück»
		PreviewZurueckEvent = EventManager.Register<RoutedEventArgs>(nameof(PreviewZurueck), RoutingStrategy.Tunnel, typeof(UIElement));
		ZurueckEvent = EventManager.Register<RoutedEventArgs>(nameof(Zurueck), RoutingStrategy.Bubble, typeof(UIElement));

		// Pixel-Rundung (Layout.md)
		UseLayoutRoundingProperty = WellavikProperty.Register<UIElement, bool>(
			nameof(UseLayoutRounding),
			new PropertyMetadata<bool>(true) { Inherits = true, Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange() });
		SkalierungProperty = WellavikProperty.Register<UIElement, double>(
			nameof(Skalierung),
			new PropertyMetadata<double>(1.0)
			{
				Inherits = true,
				Begrenzung = static (_, wert) => double.IsFinite(wert) && wert is > 0 ? System.Math.Clamp(wert, 0.25, 16) : 1,
				Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange()
			});

		// Eingabe-Bindungen laufen als Klassen-Handler von KeyDown.
		EventManager.RegisterClassHandler<KeyEventArgs>(
			typeof(UIElement), KeyDownEvent, new RoutedEventHandler<KeyEventArgs>(Eingabebindungen));
	}

	/// <summary>
	/// Die am Element angebundenen Eingabe-Bindungen; ein Klassen-Handler für KeyDown führt sie aus,
	/// ohne dass ein Widget sie registrieren muss.
	/// </summary>
	public InputBindingCollection InputBindings => _eingabebindungen ??= new();
	private InputBindingCollection? _eingabebindungen;

	private static void Eingabebindungen(object sender, KeyEventArgs e)
	{
		InputBindingCollection? sammlung = ((UIElement)sender)._eingabebindungen;
		if (sammlung is { Count: > 0 } && sammlung.Fuehre(e))
			e.Handled = true;
	}

	/// <summary>
	/// Welche Manipulationen das Element annimmt; Standard ohne.
	/// </summary>
	public ManipulationModes ManipulationMode
	{
		get => GetValue(ManipulationModeProperty);
		set => SetValue(ManipulationModeProperty, value);
	}

	/// <inheritdoc cref="ManipulationStartedEvent"/>
	public event RoutedEventHandler<ManipulationStartedEventArgs> ManipulationStarted
	{
		add => AddHandler(ManipulationStartedEvent, value);
		remove => RemoveHandler(ManipulationStartedEvent, value);
	}

	/// <inheritdoc cref="ManipulationDeltaEvent"/>
	public event RoutedEventHandler<ManipulationDeltaEventArgs> ManipulationDelta
	{
		add => AddHandler(ManipulationDeltaEvent, value);
		remove => RemoveHandler(ManipulationDeltaEvent, value);
	}

	/// <inheritdoc cref="ManipulationInertiaStartingEvent"/>
	public event RoutedEventHandler<ManipulationInertiaStartingEventArgs> ManipulationInertiaStarting
	{
		add => AddHandler(ManipulationInertiaStartingEvent, value);
		remove => RemoveHandler(ManipulationInertiaStartingEvent, value);
	}

	/// <inheritdoc cref="ManipulationCompletedEvent"/>
	public event RoutedEventHandler<ManipulationCompletedEventArgs> ManipulationCompleted
	{
		add => AddHandler(ManipulationCompletedEvent, value);
		remove => RemoveHandler(ManipulationCompletedEvent, value);
	}

	/// <inheritdoc cref="TappedEvent"/>
	public event RoutedEventHandler<TappedEventArgs> Tapped
	{
		add => AddHandler(TappedEvent, value);
		remove => RemoveHandler(TappedEvent, value);
	}

	/// <inheritdoc cref="DoubleTappedEvent"/>
	public event RoutedEventHandler<TappedEventArgs> DoubleTapped
	{
		add => AddHandler(DoubleTappedEvent, value);
		remove => RemoveHandler(DoubleTappedEvent, value);
	}

	/// <inheritdoc cref="GewischtEvent"/>
	public event RoutedEventHandler<GewischtEventArgs> Gewischt
	{
		add => AddHandler(GewischtEvent, value);
		remove => RemoveHandler(GewischtEvent, value);
	}

	/// <summary>Die am Element angebundenen Gestenerkenner; die Liste wird erst beim ersten Zugriff angelegt.</summary>
	public System.Collections.Generic.IList<Eingabe.GestureRecognizer> GestureRecognizers
	{
		get
		{
			Eingabe.Gestenerkennerliste? liste = GetValue(GestenerkennerProperty);
			if (liste is null)
				SetValue(GestenerkennerProperty, liste = new Eingabe.Gestenerkennerliste(this));
			return liste;
		}
	}

	// ---- Ziehen und Ablegen (Zielbetrieb.md) -------

	/// <summary>Ob das Element als Ablageziel in Frage kommt.</summary>
	public bool AllowDrop
	{
		get => GetValue(AllowDropProperty);
		set => SetValue(AllowDropProperty, value);
	}

	/// <inheritdoc cref="PreviewDragEnterEvent"/>
	public event RoutedEventHandler<DragEventArgs> PreviewDragEnter
	{
		add => AddHandler(PreviewDragEnterEvent, value);
		remove => RemoveHandler(PreviewDragEnterEvent, value);
	}

	/// <inheritdoc cref="DragEnterEvent"/>
	public event RoutedEventHandler<DragEventArgs> DragEnter
	{
		add => AddHandler(DragEnterEvent, value);
		remove => RemoveHandler(DragEnterEvent, value);
	}

	/// <inheritdoc cref="PreviewDragOverEvent"/>
	public event RoutedEventHandler<DragEventArgs> PreviewDragOver
	{
		add => AddHandler(PreviewDragOverEvent, value);
		remove => RemoveHandler(PreviewDragOverEvent, value);
	}

	/// <inheritdoc cref="DragOverEvent"/>
	public event RoutedEventHandler<DragEventArgs> DragOver
	{
		add => AddHandler(DragOverEvent, value);
		remove => RemoveHandler(DragOverEvent, value);
	}

	/// <inheritdoc cref="PreviewDragLeaveEvent"/>
	public event RoutedEventHandler<DragEventArgs> PreviewDragLeave
	{
		add => AddHandler(PreviewDragLeaveEvent, value);
		remove => RemoveHandler(PreviewDragLeaveEvent, value);
	}

	/// <inheritdoc cref="DragLeaveEvent"/>
	public event RoutedEventHandler<DragEventArgs> DragLeave
	{
		add => AddHandler(DragLeaveEvent, value);
		remove => RemoveHandler(DragLeaveEvent, value);
	}

	/// <inheritdoc cref="PreviewDropEvent"/>
	public event RoutedEventHandler<DragEventArgs> PreviewDrop
	{
		add => AddHandler(PreviewDropEvent, value);
		remove => RemoveHandler(PreviewDropEvent, value);
	}

	/// <inheritdoc cref="DropEvent"/>
	public event RoutedEventHandler<DragEventArgs> Drop
	{
		add => AddHandler(DropEvent, value);
		remove => RemoveHandler(DropEvent, value);
	}

	/// <inheritdoc cref="PreviewZurueckEvent"/>
	public event RoutedEventHandler<RoutedEventArgs> PreviewZurueck
	{
		add => AddHandler(PreviewZurueckEvent, value);
		remove => RemoveHandler(PreviewZurueckEvent, value);
	}

	/// <inheritdoc cref="ZurueckEvent"/>
	public event RoutedEventHandler<RoutedEventArgs> Zurueck
	{
		add => AddHandler(ZurueckEvent, value);
		remove => RemoveHandler(ZurueckEvent, value);
	}

	// ---- Layout (Zweiphasenlayout; siehe _docs/Layout.md) ----

	/// <summary>Die beim letzten Messen gewünschte Größe.</summary>
	public Size DesiredSize { get; private set; }
	/// <summary>
	/// Ob Größe und Lage auf ganze Pixel gerundet werden.</summary>
	public bool UseLayoutRounding
	{
		get => GetValue(UseLayoutRoundingProperty);
		set => SetValue(UseLayoutRoundingProperty, value);
	}

	/// <summary>Der Faktor Device-Pixel je Einheit; vererbt, mindestens 0.25 und höchstens 16.</summary>
	public double Skalierung
	{
		get => GetValue(SkalierungProperty);
		set => SetValue(SkalierungProperty, value);
	}

	/// <summary>Ob die letzte Messung noch gilt.</summary>
	public bool IsMeasureValid => !_messenUngueltig;
	/// <summary>Ob die letzte Anordnung noch gilt.</summary>
	public bool IsArrangeValid => !_anordnenUngueltig;

	private Size _letzteVerfuegbar;
	private Rect _letzteLage;
	private bool _gemessen;
	private bool _messenUngueltig = true;
	private bool _anordnenUngueltig = true;

	/// <summary>Wie oft diese Instanz gemessen hat.</summary>
	internal int MessAnzahl { get; private set; }
	internal int AnordnungsAnzahl { get; private set; }
	/// <summary>
	/// Fragt den gewünschten Platz an. <paramref name="verfuegbar"/> ist das Angebot des Elters; negative
	/// oder ungültige Angebote zählen als Null.
	/// Erst durch <see cref="Arrange"/> verbindlich.
	/// </summary>
	public void Measure(Size verfuegbar)
	{
		PruefeZugriff();
		verfuegbar = new Size(Platz(verfuegbar.Width), Platz(verfuegbar.Height));
		if (_gemessen && !_messenUngueltig && verfuegbar == _letzteVerfuegbar)
			return;

		_gemessen = false;
		if (Visibility == Visibility.Collapsed)
			DesiredSize = default;
		else
		{
			MessAnzahl++;
			Size gewuenscht = MeasureCore(verfuegbar);
			DesiredSize = new Size(Endlich(gewuenscht.Width), Endlich(gewuenscht.Height));
		}
		_letzteVerfuegbar = verfuegbar;
		_gemessen = true;
		_messenUngueltig = false;
		_anordnenUngueltig = true;
	}

	/// <summary>
	/// Verbindliche Anordnung im Rahmen. Negative Koordinaten sind zulässig.
	/// Ist das Element nicht gültig gemessen, wird zuerst gemessen.
	/// </summary>
	public void Arrange(Rect lage)
	{
		PruefeZugriff();
		if (!_gemessen || _messenUngueltig)
			Measure(_gemessen ? _letzteVerfuegbar : new Size(lage.Width, lage.Height));

		lage = new Rect(Endlich(lage.X, true), Endlich(lage.Y, true),
			double.IsPositiveInfinity(lage.Width) ? DesiredSize.Width : Endlich(lage.Width),
			double.IsPositiveInfinity(lage.Height) ? DesiredSize.Height : Endlich(lage.Height));
		if (!_anordnenUngueltig && lage == _letzteLage)
			return;

		_anordnenUngueltig = false;
		var verbindlich = false;
		try
		{
			if (Visibility != Visibility.Collapsed)
			{
				AnordnungsAnzahl++;
				ArrangeCore(lage);
			}
			verbindlich = true;
		}
		finally
		{
			if (!verbindlich) _anordnenUngueltig = true;
		}
		_letzteLage = lage;
		if (HatBadge) Wellavik.UI.Controls.Badge.Angeordnet(this);
	}
	/// <summary>Ob das Element ein Abzeichen trägt.</summary>
	internal bool HatBadge { get; set; }

	/// <summary>Erklärt die Messung dieses Elements und seiner Vorfahren für ungültig.</summary>
	public void InvalidateMeasure() => Markiere(messen: true);
	/// <summary>Erklärt nur die Anordnung dieses Elements und seiner Vorfahren für ungültig.</summary>
	public void InvalidateArrange() => Markiere(messen: false);

	/// <summary>Abgeleitete Widgets bringen ihr Inhaltsmaß ein; die Basis wünscht keinen Platz.</summary>
	private protected virtual Size MeasureCore(Size verfuegbar) => default;

	/// <summary>Die Basis legt die verbindliche Lage (ggf. auf Pixel gerundet) fest.</summary>
	private protected virtual void ArrangeCore(Rect lage) => SetzeLage(Runde(lage));

	/// <summary>Die Lage mit der <see cref="Skalierung"/> auf ganze Device-Pixel gerundet, sofern <see cref="UseLayoutRounding"/> gilt.</summary>
	private protected Rect Runde(Rect lage)
	{
		if (!UseLayoutRounding)
			return lage;

		// die Kanten werden einzeln gerundet, Breite und Höhe ergeben sich aus ihnen
		double skalierung = Skalierung;
		double links = AufPixel(lage.X, skalierung);
		double oben = AufPixel(lage.Y, skalierung);
		return new Rect(links, oben,
			Endlich(AufPixel(lage.X + lage.Width, skalierung) - links),
			Endlich(AufPixel(lage.Y + lage.Height, skalierung) - oben));
	}

	/// <summary>Rundet auf ganze Device-Pixel; ist das Ergebnis nicht endlich, bleibt der Wert unverändert.</summary>
	private static double AufPixel(double wert, double skalierung)
	{
		double ergebnis = System.Math.Round(wert * skalierung, System.MidpointRounding.AwayFromZero) / skalierung;
		return double.IsFinite(ergebnis) ? ergebnis : wert;
	}

	private protected override void SichtbarkeitGeaendert(Visibility alt, Visibility neu)
	{
		base.SichtbarkeitGeaendert(alt, neu);
		if (alt is Visibility.Collapsed || neu is Visibility.Collapsed)
			InvalidateMeasure();
		// ein nicht sichtbares Element verliert die Eingabe
		if (neu != Visibility.Visible)
			VerliertEingabe();
	}

	/// <summary>Markiert dieses Element und seine Vorfahren als ungültig und fordert an der Wurzel ein neues Bild an, sobald sich dabei etwas änderte.</summary>
	private void Markiere(bool messen)
	{
		PruefeZugriff();
		var volleAnmeldung = false;
		Visual? v = this;
		for (var k = 0; v is not null && k < MaxBaumTiefe; v = v.VisualParent, k++)
		{
			if (v is UIElement e)
			{
				volleAnmeldung |= (messen && !e._messenUngueltig) || !e._anordnenUngueltig;
				if (messen) e._messenUngueltig = true;
				e._anordnenUngueltig = true;
				if (volleAnmeldung && e.VisualParent is null) e.FordereBildAn();
			}
		}
	}

	/// <summary>Negativer oder ungültiger Messwert wird Null.</summary>
	private static double Platz(double wert) => wert >= 0 ? wert : 0;
	/// <summary>Nicht-endliche Koordinate/Größe wird zu Null; negative Werte bleiben nur bei <paramref name="negativErlaubt"/> (die Lage-Ecken).</summary>
	internal static double Endlich(double wert, bool negativErlaubt = false)
		=> double.IsFinite(wert) && (negativErlaubt || wert >= 0) ? wert : 0;

	// Overlays (Deckblatt): die von diesem Element ausgehenden Einträge zählen als seine Vererbungskinder.
	private System.Collections.Generic.List<OverlayEintrag>? _overlays;

	internal void MerkeOverlay(OverlayEintrag eintrag) => (_overlays ??= []).Add(eintrag);
	internal void VergissOverlay(OverlayEintrag eintrag) => _overlays?.Remove(eintrag);
	/// <summary>Kopie der offenen Overlay-Einträge, oder null.</summary>
	internal OverlayEintrag[]? OffeneOverlays { get { var l = _overlays; return l is { Count: > 0 } ? [.. l] : null; } }

	protected internal override int VererbungsKinderAnzahl => base.VererbungsKinderAnzahl + (_overlays?.Count ?? 0);
	protected internal override WellavikObject VererbungsKind(int index)
	{
		int n = base.VererbungsKinderAnzahl;
		return index < n ? base.VererbungsKind(index) : _overlays![index - n];
	}
	internal override KinderStand NimmVererbungsStand()
	{
		if (_overlays is not { Count: > 0 })
			return base.NimmVererbungsStand();
		using KinderStand a = base.NimmVererbungsStand();
		var anzahl = a.Gueltig ? a.Length : 0;
		var stand = new WellavikObject[anzahl + _overlays.Count];
		for (var i = 0; i < anzahl; i++) stand[i] = a[i];
		for (var i = 0; i < _overlays.Count; i++) stand[anzahl + i] = _overlays[i];
		return new KinderStand(this, stand, stand.Length, 0, 0);
	}
}
