using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein frei schwebendes Kontextmenü: beim Öffnen wird es als Blatt in die Overlay-Ebene des Fensters seines Ziels
/// gelegt und dort relativ zum Ziel oder frei positioniert.
/// </summary>
public class ContextMenu : MenuBase
{
	/// <summary>Die Anzeige: ob das Menü offen ist.</summary>
	public static readonly WellavikProperty<bool> IsOpenProperty = WellavikProperty.Register<ContextMenu, bool>(
		nameof(IsOpen),
		new PropertyMetadata<bool>(false) { Geaendert = static (o, _, neu) => ((ContextMenu)o).OffenGeaendert(neu) });

	/// <summary>Das Ziel für die Lage; ohne Ziel lässt sich das Menü nicht öffnen.</summary>
	public static readonly WellavikProperty<UIElement> PlacementTargetProperty = WellavikProperty.Register<ContextMenu, UIElement>(
		nameof(PlacementTarget), null);

	/// <summary>Die Lage relativ zum Ziel (siehe <see cref="PlacementMode"/>).</summary>
	public static readonly WellavikProperty<PlacementMode> PlacementProperty = WellavikProperty.Register<ContextMenu, PlacementMode>(
		nameof(Placement),
		new PropertyMetadata<PlacementMode>(PlacementMode.Absolute) { Validierung = static p => (byte)p <= 5 });

	/// <summary>Der zusätzliche horizontale Abstand von der Lage.</summary>
	public static readonly WellavikProperty<double> HorizontalOffsetProperty = WellavikProperty.Register<ContextMenu, double>(
		nameof(HorizontalOffset),
		new PropertyMetadata<double>(0) { Validierung = static v => double.IsFinite(v) });

	/// <summary>Der zusätzliche vertikale Abstand von der Lage.</summary>
	public static readonly WellavikProperty<double> VerticalOffsetProperty = WellavikProperty.Register<ContextMenu, double>(
		nameof(VerticalOffset),
		new PropertyMetadata<double>(0) { Validierung = static v => double.IsFinite(v) });

	/// <summary>Die Standardvorlage: ein Rand, an die Rand- und Hintergrundwerte des Steuerelements gebunden.</summary>
	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ContextMenu>((_, k) =>
	{
		var rand = new Border { Child = ItemsControl.ElementPanel(k) };
		k.Binde(rand, Border.BackgroundProperty, BackgroundProperty);
		k.Binde(rand, Border.BorderBrushProperty, BorderBrushProperty);
		k.Binde(rand, Border.BorderThicknessProperty, BorderThicknessProperty);
		k.Binde(rand, Border.CornerRadiusProperty, CornerRadiusProperty);
		k.Binde(rand, Border.PaddingProperty, PaddingProperty);
		return rand;
	});

	/// <summary>Das bei offenem Menü in der Overlay-Ebene liegende Blatt.</summary>
	private KontextEintrag? _eintrag;

	/// <summary>Prüft die Anmeldung nur, solange das Menü geschlossen ist.</summary>
	internal override void PruefeAnmeldung()
	{
		// While open, the menu was already registered by Zeige, so the check applies only to a
		// closed menu.
		if (!IsOpen)
		{
			base.PruefeAnmeldung();
		}
	}

	static ContextMenu()
	{
		// Die Tasten des offenen Menüs: Escape schließt alles, die Buchstabentasten lösen Zugriffstasten aus,
		// die Pfeiltasten springen an den ersten oder letzten aktiven Eintrag. Gehört wird nur ohne Modifikatoren.
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ContextMenu), KeyDownEvent, static (s, e) => ((ContextMenu)s).TasteRunter(e));
		EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(ContextMenu), TextInputEvent, static (s, e) => ((ContextMenu)s).TextRunter(e));
	}

	/// <summary>Die Anzeige: ob das Menü offen ist.</summary>
	public bool IsOpen
	{
		get => GetValue(IsOpenProperty);
		set => SetValue(IsOpenProperty, value);
	}

	/// <summary>Das Ziel für die Lage; ohne Ziel lässt sich das Menü nicht öffnen.</summary>
	public UIElement? PlacementTarget
	{
		get => GetValue(PlacementTargetProperty);
		set => SetValue(PlacementTargetProperty, value);
	}

	/// <summary>Die Lage relativ zum Ziel (siehe <see cref="PlacementMode"/>).</summary>
	public PlacementMode Placement
	{
		get => GetValue(PlacementProperty);
		set => SetValue(PlacementProperty, value);
	}

	/// <summary>Der zusätzliche horizontale Abstand von der Lage.</summary>
	public double HorizontalOffset
	{
		get => GetValue(HorizontalOffsetProperty);
		set => SetValue(HorizontalOffsetProperty, value);
	}

	/// <summary>Der zusätzliche vertikale Abstand von der Lage.</summary>
	public double VerticalOffset
	{
		get => GetValue(VerticalOffsetProperty);
		set => SetValue(VerticalOffsetProperty, value);
	}

	/// <summary>Wird ausgelöst, wenn das Menü schwebt.</summary>
	public event EventHandler? Opened;

	/// <summary>Wird ausgelöst, wenn das Menü wieder geschlossen wird.</summary>
	public event EventHandler? Closed;

	/// <inheritdoc/>
	protected override ControlTemplate StandardVorlage => Standard;

	/// <inheritdoc/>
	public override void SchliesseAlle(bool fokusZurueck = true)
	{
		// Focus is checked before anything closes, because hiding the sheet drops it. The base
		// call gets false so focus is returned only once, here.
		var retour = fokusZurueck && HatFokus;
		base.SchliesseAlle(false);
		IsOpen = false;
		if (retour)
		{
			FocusManager.FokusZurueck(this);
		}
	}

	/// <summary>Der Anzeigerückruf: öffnet das Blatt im Fenster oder nimmt es wieder dort ab.</summary>
	private void OffenGeaendert(bool offen)
	{
		if (offen)
		{
			Zeige();
		}
		else
		{
			Verberge();
		}
	}

	/// <summary>
	/// Sucht die Overlay-Ebene des Ziels und legt das Menü als Blatt hinein. Ohne beides springt die Anzeige zurück
	/// und die Ausnahme wird gemeldet.
	/// </summary>
	private void Zeige()
	{
		// A repeated open while already showing must not create a second sheet.
		if (_eintrag != null)
		{
			return;
		}
		var ziel = PlacementTarget;
		var ebene = ziel != null ? OverlayEbene.Von(ziel) : null;
		if (ebene == null)
		{
			var ausnahme = new InvalidOperationException(
				"Das Kontextmenü braucht ein PlacementTarget in einem Fenster.");
			// Resetting IsOpen runs Verberge, which returns at once because _eintrag is still
			// null.
			IsOpen = false;
			if (!Anwendung.MeldeAusnahme(ausnahme))
			{
				throw ausnahme;
			}
			return;
		}
		// Safe to assert non-null: a layer is only found when a target exists.
		var eintrag = new KontextEintrag(this, ziel!);
		try
		{
			eintrag.Child = this;
			ebene.Oeffne(eintrag);
		}
		catch (InvalidOperationException ex)
		{
			// Nichts geöffnet: das Menü wieder vom Blatt lösen und die Anzeige zurücksetzen.
			eintrag.Child = null;
			IsOpen = false;
			if (!Anwendung.MeldeAusnahme(ex))
			{
				throw;
			}
			return;
		}
		// Set only after a successful Oeffne, so a failed open leaves nothing for Verberge to
		// remove.
		_eintrag = eintrag;
		Angemeldet();
		// Ohne diesen Aufruf bliebe der Eingabefokus beim auslösenden Element.
		Focus();
		Opened?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Nimmt das Blatt wieder aus dem Fenster ab.</summary>
	private void Verberge()
	{
		var eintrag = _eintrag;
		if (eintrag == null)
		{
			return;
		}
		// Read before the submenus close, because closing them can move focus away from this menu.
		var retour = HatFokus;
		// Cleared before anything else, so a nested change of IsOpen during closing returns early
		// instead of closing twice.
		_eintrag = null;
		// Offene Untermenüs schließen, ohne den Fokus dort zurückzugeben.
		base.SchliesseAlle(false);
		if (retour)
		{
			FocusManager.FokusZurueck(this);
		}
		// The sheet may already have left the overlay layer; then it is only detached from the
		// menu.
		if (eintrag.VisualParent is OverlayEbene ebene)
		{
			ebene.Schliesse(eintrag);
		}
		eintrag.Child = null;
		Closed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>Escape schließt die ganze Kette, Zugriffstasten lösen Einträge aus, die Pfeiltasten fokussieren den ersten oder letzten aktiven Eintrag.</summary>
	private void TasteRunter(KeyEventArgs e)
	{
		// Nur unbehandelte Tasten, die das Menü selbst erreichen.
		if (e.Handled || e.Source != (object)this || e.Modifikatoren != ModifierKeys.None)
		{
			return;
		}
		if (e.Key == Key.Escape)
		{
			e.Handled = true;
			SchliesseAlle();
			return;
		}
		var zeichen = MenuItem.Zeichen(e.Key);
		if (zeichen is { } taste)
		{
			// Marked handled only when some entry actually took the access key.
			e.Handled = MenuItem.ZugriffstasteDruecken(this, taste);
			return;
		}
		if (e.Key != Key.Up && e.Key != Key.Down)
		{
			return;
		}
		MenuItem? ziel = null;
		// Down stops at the first enabled entry, while Up keeps going to the last one. With no
		// enabled entry, the key stays unhandled.
		foreach (var eintrag in Eintraege())
		{
			if (!eintrag.IsEnabled)
			{
				continue;
			}
			ziel = eintrag;
			if (e.Key == Key.Down)
			{
				break;
			}
		}
		if (ziel != null)
		{
			e.Handled = true;
			ziel.Focus();
		}
	}

	/// <summary>Der aufgelöste Hotkey: das eingetippte Zeichen, unabhängig von seiner Tastenkombination.</summary>
	private void TextRunter(TextInputEventArgs e)
	{
		if (!e.Handled && e.Source == (object)this && e.Modifikatoren == ModifierKeys.None
			&& MenuItem.ZeichenAusText(e.Zeichen) is { } taste)
		{
			e.Handled = MenuItem.ZugriffstasteDruecken(this, taste);
		}
	}

	/// <summary>Die Lage im Fenster: je <see cref="PlacementMode"/> relativ zum Ziel, mit den Versätzen.</summary>
	internal Point Lage(Size fenster, Size kind)
	{
		var x = HorizontalOffset;
		var y = VerticalOffset;
		if (Placement != PlacementMode.Absolute && PlacementTarget is { } ziel)
		{
			var zu = ziel.LokalZuWurzel;
			var oben = zu.Transform(new Point(0, 0));
			var unten = zu.Transform(new Point(ziel.Bounds.Width, ziel.Bounds.Height));
			// The transform may mirror the target, so the corners are normalized with Min/Max
			// before use.
			var links = Math.Min(oben.X, unten.X);
			var rechts = Math.Max(oben.X, unten.X);
			var oberer = Math.Min(oben.Y, unten.Y);
			var unterer = Math.Max(oben.Y, unten.Y) + y;
			// Flip above the target only when the menu overflows the window bottom and fits above.
			// The vertical offset is then applied upward. Example: window height 600, target
			// spanning 500 to 550, menu height 120, offset 0: 550 + 120 = 670 > 600, and 500 - 120
			// = 380 ≥ 0, so the menu sits at 380.
			if (unterer + kind.Height > fenster.Height && oberer - kind.Height - y >= 0)
			{
				unterer = oberer - kind.Height - y;
			}
			// From right to left, the menu's right edge lines up with the target's right edge, and
			// the offset moves it leftward.
			return new Point(FlowDirection == FlowDirection.RightToLeft ? rechts - kind.Width - x : links + x, unterer);
		}
		// Ohne Ziel oder bei Absolute gelten die Versätze als Fensterkoordinaten; von rechts nach links hängt das
		// Menü links vom Punkt, sofern es dort Platz hat.
		return new Point(FlowDirection == FlowDirection.RightToLeft && x - kind.Width >= 0 ? x - kind.Width : x, y);
	}

	/// <summary>Das Blatt des Menüs; verlangt es das Schließen oder verliert es seinen Besitzer, schließt es das Menü.</summary>
	private sealed class KontextEintrag(ContextMenu menue, UIElement besitzer) : OverlayEintrag(besitzer)
	{
		/// <summary>
		/// Every way the overlay ends the sheet goes through IsOpen, so Verberge always does the
		/// cleanup.
		/// </summary>
		protected override Point Platziere(Size fenster, Size kind) => menue.Lage(fenster, kind);
		protected override void OnSchliessenVerlangt() => menue.IsOpen = false;
		protected override void OnBesitzerVerloren() => menue.IsOpen = false;
	}
}
