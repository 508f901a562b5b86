using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Anbindung eines Kontextmenüs an eine Steuerung: als angehängtes <see cref="ContextMenuProperty"/> oder als
/// <see cref="FlyoutBase.ContextFlyoutProperty"/>, wobei das Flyout Vorrang hat. Gesucht wird von der Quelle aufwärts
/// bis zum ersten Kandidaten; ein deaktivierter Besitzer verhindert das Öffnen. Geöffnet wird per Rechtsklick am
/// Zeigerort, per Menütaste am fokussierten Element oder durch Halten der Primärtaste mit Berührung oder Stift.
/// </summary>
public static class ContextMenuService
{
	/// <summary>Die Haltedauer in Millisekunden, nach der das Menü öffnet.</summary>
	public const int HalteZeit = 500;

	/// <summary>Der Weg, den der Zeiger während des Haltens höchstens zurücklegen darf.</summary>
	public const double HalteWeg = 8d;

	/// <summary>Der angehängte Schlüssel: das Kontextmenü einer Steuerung.</summary>
	public static readonly WellavikProperty<ContextMenu> ContextMenuProperty =
		WellavikProperty.RegisterAttached<ContextMenu, ContextMenu>("ContextMenu", null);

	/// <summary>Die Halte-Erfassung je Fensterwurzel.</summary>
	private static readonly WellavikProperty<Halten> HaltenProperty =
		WellavikProperty.RegisterAttached<ContextMenu, Halten>("Halten", null);

	static ContextMenuService()
	{
		// Die Halte-Erfassung hängt an der Fensterwurzel statt an jeder Steuerung; sie hört auch auf bereits
		// behandelte Zeigerereignisse.
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PreviewPointerPressedEvent,
			static (s, e) => Halten.Beginne((Fensterwurzel)s, e), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PreviewPointerMovedEvent,
			static (s, e) => ((Fensterwurzel)s).GetValue(HaltenProperty)?.Bewegt(e), true);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PreviewPointerReleasedEvent,
			static (s, e) => ((Fensterwurzel)s).GetValue(HaltenProperty)?.Losgelassen(e), true);
		// Der Rechtsklick öffnet beim Loslassen am Zeigerort.
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(Fensterwurzel), UIElement.PointerReleasedEvent,
			static (_, e) =>
			{
				if (e.GeaenderteTaste == ZeigerTasten.Rechts
					&& e.Source is Visual ab && Finde(ab) is var (ziel, kontext))
				{
					e.Handled = true;
					Oeffne(kontext, ziel, PlacementMode.Absolute, e.Position);
				}
			}, true);
		// Die Menütaste und Umschalt+F10 öffnen am fokussierten Element.
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Fensterwurzel), UIElement.KeyDownEvent, static (s, e) =>
		{
			var umweg = e.Key == Key.Apps && e.Modifikatoren == ModifierKeys.None
				|| e.Key == Key.F10 && e.Modifikatoren == ModifierKeys.Shift;
			if (!e.Handled && umweg && EingabeVerwaltung.Von((Fensterwurzel)s)?.Fokus is { } fokus
				&& Finde(fokus) is var (ziel, kontext))
			{
				e.Handled = true;
				Oeffne(kontext, ziel, PlacementMode.Bottom, default);
			}
		});
	}

	/// <summary>Stößt den Klassenkonstruktor und damit die Registrierung der Handler an der Fensterwurzel an.</summary>
	internal static void Aktiviere()
	{
	}

	/// <summary>Das angehängte Kontextmenü einer Steuerung.</summary>
	public static ContextMenu? GetContextMenu(UIElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		return element.GetValue(ContextMenuProperty);
	}

	/// <summary>Hängt ein Kontextmenü an eine Steuerung.</summary>
	public static void SetContextMenu(UIElement element, ContextMenu? menue)
	{
		ArgumentNullException.ThrowIfNull(element);
		element.SetValue(ContextMenuProperty, menue);
	}

	/// <summary>
	/// Sucht von der Quelle aufwärts die erste Steuerung mit Kontext-Flyout oder Kontextmenü. <c>null</c> bedeutet:
	/// nichts gefunden, die Quelle liegt in einem Kontextmenü, oder der Besitzer ist deaktiviert.
	/// </summary>
	private static (UIElement Ziel, WellavikObject Kontext)? Finde(Visual quelle)
	{
		var weg = 0;
		for (Visual? sichtbar = quelle; sichtbar != null && weg < WellavikObject.MaxBaumTiefe; sichtbar = sichtbar.RoutenEltern, weg++)
		{
			// Innerhalb eines Kontextmenüs öffnet kein weiteres.
			if (sichtbar is ContextMenu)
			{
				return null;
			}
			if (sichtbar is not UIElement element)
			{
				continue;
			}
			if (element.GetValue(FlyoutBase.ContextFlyoutProperty) is { } flyout)
			{
				return element.IsEnabled ? (element, flyout) : null;
			}
			if (element.GetValue(ContextMenuProperty) is { } menue)
			{
				return element.IsEnabled ? (element, menue) : null;
			}
		}
		return null;
	}

	/// <summary>Öffnet den gefundenen Kandidaten am Ziel (die Tastaturwege) oder im Fenster am Zeigerort (Rechtsklick und Halten).</summary>
	private static void Oeffne(WellavikObject kontext, UIElement ziel, PlacementMode lage, Point punkt)
	{
		if (kontext is FlyoutBase flyout)
		{
			flyout.ZeigeAn(ziel, lage == PlacementMode.Absolute ? punkt : null);
			return;
		}
		var menue = (ContextMenu)kontext;
		if (menue.IsOpen)
		{
			// Ein noch offenes an einer anderen Steuerung schließt zuerst — sonst bliebe sein Rückruf aus.
			menue.IsOpen = false;
		}
		menue.PlacementTarget = ziel;
		menue.Placement = lage;
		menue.HorizontalOffset = lage == PlacementMode.Absolute ? punkt.X : 0d;
		menue.VerticalOffset = lage == PlacementMode.Absolute ? punkt.Y : 0d;
		menue.IsOpen = true;
	}

	/// <summary>
	/// Die Halte-Erfassung an der Fensterwurzel: beginnt mit der Primärtaste von Berührung oder Stift und öffnet das
	/// Menü am Startpunkt, wenn die Taste <see cref="HalteZeit"/> Millisekunden gehalten wird. Eine Bewegung über
	/// <see cref="HalteWeg"/> hinaus, ein Wechsel der Zeigererfassung oder das Loslassen brechen ab; das Loslassen nach
	/// dem Öffnen wird geschluckt.
	/// </summary>
	private sealed class Halten : ITaktTeilnehmer
	{
		private EingabeVerwaltung? _eingabe;
		private UIElement? _ziel;
		private WellavikObject? _menue;
		private UIElement? _fang;
		private uint _id;
		private Point _start;
		private long _beginn;
		private bool _laeuft;
		private bool _geoeffnet;
		private bool _fangErfasst;

		/// <summary>Beginnt die Erfassung bei gedrückter Primärtaste. Ein zweiter Zeiger während einer laufenden Erfassung bricht diese ab, ohne eine neue zu beginnen.</summary>
		public static void Beginne(Fensterwurzel wurzel, PointerEventArgs e)
		{
			// Die Maus hat den Rechtsklick; durch Halten öffnen nur Berührung und Stift mit der Primärtaste.
			if (e.ZeigerArt == ZeigerArt.Maus || e.GeaenderteTaste != ZeigerTasten.Links)
			{
				return;
			}
			var menue = wurzel.GetValue(HaltenProperty);
			if (menue != null)
			{
				if (e.ZeigerId == menue._id)
				{
					// Ein neuer Druck desselben Zeigers hebt das Schlucken des nächsten Loslassens auf.
					menue._geoeffnet = false;
				}
				if (menue._laeuft)
				{
					// Ein fremder Zeiger bricht die laufende Erfassung ab und beginnt keine neue.
					var fremd = e.ZeigerId != menue._id;
					menue.Beende();
					if (fremd)
					{
						return;
					}
				}
			}
			if (e.Source is not Visual quelle || Finde(quelle) is not var (ziel, kontext))
			{
				return;
			}
			if (EingabeVerwaltung.Von(wurzel) is not { } eingabe)
			{
				return;
			}
			if (menue == null)
			{
				menue = new Halten();
				wurzel.SetValue(HaltenProperty, menue);
			}
			menue._eingabe = eingabe;
			menue._ziel = ziel;
			menue._menue = kontext;
			menue._fang = null;
			menue._fangErfasst = false;
			menue._id = e.ZeigerId;
			menue._start = e.Position;
			menue._beginn = e.Zeit;
			menue._laeuft = true;
			menue._geoeffnet = false;
			eingabe.MeldeAnimation(menue);
		}

		/// <summary>Bewegung über den Halteweg hinaus bricht die laufende Erfassung ab.</summary>
		public void Bewegt(PointerEventArgs e)
		{
			if (_laeuft && e.ZeigerId == _id)
			{
				var dx = e.Position.X - _start.X;
				var dy = e.Position.Y - _start.Y;
				if (!(dx * dx + dy * dy <= HalteWeg * HalteWeg))
				{
					Beende();
				}
			}
		}

		/// <summary>Loslassen nach dem Öffnen wird geschluckt; eine laufende Erfassung endet.</summary>
		public void Losgelassen(PointerEventArgs e)
		{
			if (e.ZeigerId != _id)
			{
				return;
			}
			if (_geoeffnet)
			{
				_geoeffnet = false;
				e.Handled = true;
			}
			Beende();
		}

		/// <summary>Am Takt: bricht ab, wenn der Zeiger oder seine Erfassung verloren geht; ist die <see cref="HalteZeit"/> um, öffnet das Menü.</summary>
		public bool Takt(long zeit)
		{
			if (!_laeuft)
			{
				return false;
			}
			var eingabe = _eingabe;
			if (eingabe == null || eingabe.ZeigerUeber(_id) == null)
			{
				// Der Zeiger ist nicht mehr über dem Fenster.
				Beende();
				return false;
			}
			var erfasst = eingabe.Fang(_id);
			if (!_fangErfasst)
			{
				_fang = erfasst;
				_fangErfasst = true;
			}
			else if (erfasst != _fang)
			{
				// Die Zeigererfassung hat gewechselt: nicht öffnen.
				Beende();
				return false;
			}
			if (zeit - _beginn < HalteZeit)
			{
				return true;
			}
			return Oeffnen(eingabe);
		}

		/// <summary>Öffnet das Menü am Startpunkt, sofern das Ziel noch im Fenster sichtbar ist und noch zu demselben Menü führt; die Zeigererfassung wird vorher aufgehoben.</summary>
		private bool Oeffnen(EingabeVerwaltung eingabe)
		{
			var ziel = _ziel;
			var kontext = _menue;
			var start = _start;
			var id = _id;
			Beende();
			if (ziel == null || kontext == null || !ImFenster(ziel, eingabe)
				|| ContextMenuService.Finde(ziel) is not var (_, finder) || !ReferenceEquals(finder, kontext))
			{
				return false;
			}
			eingabe.Fang(id)?.ReleasePointerCapture(id);
			if (_laeuft)
			{
				// Beim Aufheben der Erfassung hat eine neue Erfassung begonnen; sie läuft weiter.
				return true;
			}
			if (!ImFenster(ziel, eingabe))
			{
				// Das Ziel hat das Fenster beim Aufheben der Erfassung verlassen.
				return false;
			}
			_geoeffnet = true;
			ContextMenuService.Oeffne(kontext, ziel, PlacementMode.Absolute, start);
			return false;
		}

		/// <summary>Ob das Ziel zu derselben Eingabeverwaltung gehört und samt seinen Vorfahren sichtbar ist.</summary>
		private static bool ImFenster(UIElement ziel, EingabeVerwaltung eingabe)
		{
			if (EingabeVerwaltung.Von(ziel) != eingabe)
			{
				return false;
			}
			var weg = 0;
			for (Visual? sichtbar = ziel; sichtbar != null && weg < WellavikObject.MaxBaumTiefe; sichtbar = sichtbar.VisualParent, weg++)
			{
				if (sichtbar.Visibility != Visibility.Visible)
				{
					return false;
				}
			}
			return true;
		}

		private void Beende()
		{
			_eingabe?.EntferneTaktTeilnehmer(this);
			_eingabe = null;
			_ziel = null;
			_menue = null;
			_fang = null;
			_fangErfasst = false;
			_laeuft = false;
		}
	}
}
