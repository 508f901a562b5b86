/*
 * Shows a child element above other content: the Popup takes no layout space and is hidden from
 * hit testing, while an inner overlay entry that holds the Child is opened on the overlay layer
 * found from the Popup. Setting IsOpen drives showing and hiding. When no layer is reachable yet,
 * opening is retried on the next measure pass. The entry asks the Popup for its position through
 * Lage, and placement properties only re-arrange an entry that is already open. If focus sat
 * inside the entry when it closes, it goes back to the element that held it before opening.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein <i>fließender Aufsatz</i>: Trägerelement für Werkzeughinweise und Kopfdialoge.
/// </summary>
[Markup.ContentProperty(nameof(Child))]
public partial class Popup : FrameworkElement
{
	/// <summary>
	/// Owns the Child and the open state; it is created once per Popup and reused for every open
	/// and close.
	/// </summary>
	private readonly PopupEintrag _eintrag;
	/// <summary>
	/// Set in Zeige and cleared in Verberge, so a focus target is restored at most once per
	/// opening.
	/// </summary>
	private UIElement _vorherFokus;

	public Popup()
	{
		_eintrag = new PopupEintrag(this);
	}

	public static readonly WellavikProperty<bool> IsOpenProperty =
		WellavikProperty.Register<Popup, bool>(nameof(IsOpen), new PropertyMetadata<bool>(false)
		{
			Geaendert = (o, _, neu) => ((Popup)o).OffenGeaendert(neu),
		});
	public static readonly WellavikProperty<PlacementMode> PlacementProperty =
		WellavikProperty.Register<Popup, PlacementMode>(nameof(Placement), new PropertyMetadata<PlacementMode>(PlacementMode.Bottom)
		{
			Validierung = p => p <= PlacementMode.Absolute,
			Geaendert = (o, _, _) => ((Popup)o).Neu(),
		});
	public static readonly WellavikProperty<UIElement> PlacementTargetProperty =
		WellavikProperty.Register<Popup, UIElement>(nameof(PlacementTarget),
			new PropertyMetadata<UIElement>(null) { Geaendert = (o, _, _) => ((Popup)o).Neu() });
	public static readonly WellavikProperty<double> HorizontalOffsetProperty =
		WellavikProperty.Register<Popup, double>(nameof(HorizontalOffset), new PropertyMetadata<double>(0.0)
		{
			Validierung = double.IsFinite,
			Geaendert = (o, _, _) => ((Popup)o).Neu(),
		});
	public static readonly WellavikProperty<double> VerticalOffsetProperty =
		WellavikProperty.Register<Popup, double>(nameof(VerticalOffset), new PropertyMetadata<double>(0.0)
		{
			Validierung = double.IsFinite,
			Geaendert = (o, _, _) => ((Popup)o).Neu(),
		});
	/// <summary>
	/// With StaysOpen false the entry becomes light-dismissable, and a dismissal comes back through
	/// OnSchliessenVerlangt as IsOpen = false.
	/// </summary>
	public static readonly WellavikProperty<bool> StaysOpenProperty =
		WellavikProperty.Register<Popup, bool>(nameof(StaysOpen), new PropertyMetadata<bool>(true)
		{
			Geaendert = (o, _, neu) => ((Popup)o)._eintrag.LeichtSchliessbar = !neu,
		});

	public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
	public PlacementMode Placement { get => GetValue(PlacementProperty); set => SetValue(PlacementProperty, value); }
	public UIElement PlacementTarget { get => GetValue(PlacementTargetProperty); set => SetValue(PlacementTargetProperty, value); }
	public double HorizontalOffset { get => GetValue(HorizontalOffsetProperty); set => SetValue(HorizontalOffsetProperty, value); }
	public double VerticalOffset { get => GetValue(VerticalOffsetProperty); set => SetValue(VerticalOffsetProperty, value); }
	public bool StaysOpen { get => GetValue(StaysOpenProperty); set => SetValue(StaysOpenProperty, value); }
	/// <summary>
	/// The entry holds the child, so the child hangs under the overlay layer and not under the
	/// Popup in the visual tree.
	/// </summary>
	public UIElement Child { get => _eintrag.Child; set => _eintrag.Child = value; }

	internal UIElement Durchlass { get => _eintrag.Durchlass; set => _eintrag.Durchlass = value; }

	/// <summary>Ob der Aufsatz gerade offen ist.</summary>
	public bool IstSichtbar => _eintrag.IstOffen;

	public event EventHandler Opened;
	public event EventHandler Closed;

	protected override Size MeasureOverride(Size verfuegbar)
	{
		// IsOpen kann gesetzt worden sein, bevor der Aufsatz an einer Ebene hängt — beim Messen
		// wird das Öffnen nachgeholt.
		if (IsOpen && !_eintrag.IstOffen)
			Zeige();
		// Der Aufsatz selbst nimmt keinen Platz ein
		return new Size();
	}

	protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

	protected override bool HitTestCore(Point lokal) => false;

	private void OffenGeaendert(bool offen)
	{
		if (offen)
			Zeige();
		else
			Verberge();
	}

	private void Zeige()
	{
		if (_eintrag.IstOffen)
			return;
		OverlayEbene ebene = OverlayEbene.Von(this);
		if (ebene == null)
		{
			// Noch an keiner Ebene: beim nächsten Messen erneut versuchen
			InvalidateMeasure();
			return;
		}
		_vorherFokus = EingabeVerwaltung.Von(this)?.Fokus;
		// Scheitert das Öffnen, wird IsOpen zurückgenommen und die Ausnahme gemeldet
		try
		{
			ebene.Oeffne(_eintrag);
		}
		catch (InvalidOperationException ex)
		{
			// Resetting IsOpen re-enters OffenGeaendert(false), and Verberge returns at once
			// because the entry never opened.
			IsOpen = false;
			// If the application does not take the exception, it is rethrown with IsOpen already
			// reset.
			if (!Anwendung.MeldeAusnahme(ex))
				throw;
			return;
		}
		Opened?.Invoke(this, EventArgs.Empty);
	}

	private void Verberge()
	{
		if (!_eintrag.IstOffen)
			return;
		// While the entry is open, its visual parent is the layer it was opened on.
		OverlayEbene ebene = (OverlayEbene)_eintrag.VisualParent;
		EingabeVerwaltung eingabe = EingabeVerwaltung.Von(this);
		var vorher = _vorherFokus;
		_vorherFokus = null;
		// Lag der Fokus im Aufsatz, geht er an das Element zurück, das ihn vor dem Öffnen hatte
		UIElement fokus = eingabe?.Fokus;
		// This check runs before Schliesse, while the entry still sits in the layer.
		bool fokusImAufsatz = fokus != null && IstIn(fokus, _eintrag);
		ebene.Schliesse(_eintrag);
		if (fokusImAufsatz && vorher != null)
			eingabe.Fokussiere(vorher);
		Closed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Called by the placement properties; arranging the entry calls Platziere and thus Lage again.
	/// </summary>
	private void Neu()
	{
		if (_eintrag.IstOffen)
			_eintrag.InvalidateArrange();
	}

	private static bool IstIn(Visual element, Visual teil)
	{
		// The walk stops at the root or after MaxBaumTiefe parents, so a focus element nested
		// deeper than that counts as outside.
		for (int i = 0; element != null && i < MaxBaumTiefe; i++, element = element.VisualParent)
			if (ReferenceEquals(element, teil))
				return true;
		return false;
	}

	/// <summary>
	/// Returns the child's top-left corner in root coordinates from the window size and the child's
	/// measured size; Absolute uses the two offsets directly as that corner.
	/// </summary>
	private Point Lage(Size fenster, Size kind)
	{
		double h = HorizontalOffset;
		double v = VerticalOffset;
		if (Placement == PlacementMode.Absolute)
			return new Point(h, v);

		// Without a PlacementTarget the visual parent is used, and the Popup itself as a last
		// resort.
		UIElement ziel = PlacementTarget ?? VisualParent as UIElement ?? this;
		Rect huelle = Huelle(ziel);
		bool rechtsNachLinks = (ziel as FrameworkElement ?? this).FlowDirection == FlowDirection.RightToLeft;

		switch (Placement)
		{
			case PlacementMode.Bottom:
			case PlacementMode.Top:
			{
				double unten = huelle.Bottom + v;
				double oben = huelle.Top - kind.Height - v;
				bool passtUnten = unten + kind.Height <= fenster.Height;
				bool passtOben = oben >= 0;
				// Die gewünschte Seite, außer sie ist zu knapp und die andere passt
				bool nachUnten = Placement == PlacementMode.Bottom ? passtUnten || !passtOben : !passtOben && passtUnten;
				// In right-to-left flow the child's right edge lines up with the target's right
				// edge, and HorizontalOffset moves it further left. Example for Bottom: window
				// height 600, target from 520 to 550, child 100 high; below would end at 650 and
				// does not fit, while above starts at 420 and fits, so the child opens upward at
				// 420. If neither side fits, Bottom stays below and Top stays above.
				return new Point(rechtsNachLinks
					? huelle.Right - kind.Width - h
					: huelle.Left + h, nachUnten ? unten : oben);
			}
			case PlacementMode.Left:
			case PlacementMode.Right:
			{
				double rechts = huelle.Right + h;
				double links = huelle.Left - kind.Width - h;
				bool passtRechts = rechts + kind.Width <= fenster.Width;
				bool passtLinks = links >= 0;
				// Right-to-left swaps the preferred side: Right then prefers the left and Left
				// prefers the right, and the fit test flips the side just as for Bottom and Top.
				bool nachRechts = (Placement == PlacementMode.Right) != rechtsNachLinks ? passtRechts || !passtLinks : !passtLinks && passtRechts;
				return new Point(nachRechts ? rechts : links, huelle.Top + v);
			}
			// Puts the child's middle on the target's middle, then adds both offsets.
			default: // Center
				return new Point(
					huelle.Left + (huelle.Width - kind.Width) / 2 + h,
					huelle.Top + (huelle.Height - kind.Height) / 2 + v);
		}
	}

	/// <summary>
	/// Transforms the four corners of the target into root coordinates and returns the axis-aligned
	/// box around them, so a rotated or mirrored target still yields a box with non-negative width
	/// and height.
	/// </summary>
	private static Rect Huelle(UIElement ziel)
	{
		Matrix m = ziel.LokalZuWurzel;
		double w = ziel.Bounds.Width;
		double hoehe = ziel.Bounds.Height;
		Point p0 = m.Transform(new Point(0, 0));
		Point p1 = m.Transform(new Point(w, 0));
		Point p2 = m.Transform(new Point(0, hoehe));
		Point p3 = m.Transform(new Point(w, hoehe));
		double links = Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X));
		double oben = Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y));
		double rechts = Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X));
		double unten = Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y));
		return new Rect(links, oben, rechts - links, unten - oben);
	}

	private sealed partial class PopupEintrag(Popup besitzer) : OverlayEintrag(besitzer)
	{
		private Popup _besitzer = besitzer;

		protected override Point Platziere(Size fenster, Size kind) => _besitzer.Lage(fenster, kind);
		/// <summary>
		/// A close request from the layer goes through IsOpen, so Verberge runs, focus is restored
		/// and Closed is raised as for any other close.
		/// </summary>
		protected override void OnSchliessenVerlangt() => _besitzer.IsOpen = false;

		/// <summary>
		/// Losing the owner is handled the same way, through IsOpen.
		/// </summary>
		protected override void OnBesitzerVerloren() => _besitzer.IsOpen = false;
	}
}
