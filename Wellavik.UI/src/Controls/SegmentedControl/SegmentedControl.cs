using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Satzgruppe: mehrere Segmente nebeneinander, von denen je nach <see cref="SelectionMode"/> eines oder mehrere gedrückt sein dürfen.
/// Die Pfeiltasten holen das nächste Segment in den Fokus und wählen es im Einzelmodus zugleich, so steht im Tastenbetrieb stets ein Segment vor.
/// Ob sich die Segmente die Breite der Satzgruppe zu gleichen Teilen teilen, regelt <see cref="IsEqualWidth"/>.
/// </summary>
/// <remarks>
/// <see cref="SegmentedControlItem.Lage"/> zeigt dem Segment, wo es steht, der Rahmen der Satzgruppe legt die Ecken an.
/// </remarks>
[DefaultEvent(nameof(SelectionChanged))]
public class SegmentedControl : Selector
{
	/// <summary>Wie viele Segmente gedrückt sein dürfen; <see cref="SelectionMode.Extended"/> gilt wie <see cref="SelectionMode.Multiple"/>.</summary>
	public static readonly WellavikProperty<SelectionMode> SelectionModeProperty = WellavikProperty.Register<SegmentedControl, SelectionMode>(
		   name: "SelectionMode",
		   metadata: new PropertyMetadata<SelectionMode>(SelectionMode.Single)
		   {
			   Validierung = wert => wert <= SelectionMode.Extended,
			  
			   Geaendert = (o, _, neu) => ((SegmentedControl)o).ModusGewechselt(neu),
		   });

	/// <summary>Ob im Einzelwahl-Modus mindestens ein Segment gedrückt sein muss.</summary>
	public static readonly WellavikProperty<bool> IsSelectionRequiredProperty = WellavikProperty.Register<SegmentedControl, bool>(
		 name: "IsSelectionRequired",
		 metadata: new PropertyMetadata<bool>(true));

	/// <summary>Ob sich die Segmente die Breite der Satzgruppe zu gleichen Teilen teilen.</summary>
	public static readonly WellavikProperty<bool> IsEqualWidthProperty = WellavikProperty.Register<SegmentedControl, bool>(
		  name: "IsEqualWidth" ,
		  metadata: new PropertyMetadata<bool>(true)
		  {
			  Geaendert = (o, _ , _) => ((SegmentedControl)o).ItemsHost?.InvalidateMeasure(),
		  });

	/// <summary>Die Satzreihe, die ihre Segmente nebeneinander stellt.</summary>
	private static readonly ItemsPanelTemplate Reihe = new ItemsPanelTemplate(() => new Segmentreihe());

	/// <summary>Das Schild der Satzgruppe um die Satzreihe.</summary>
	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SegmentedControl>((_, k) => Baue(k));



	static SegmentedControl()
	{
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(SegmentedControl), KeyDownEvent, (object s, KeyEventArgs e) => ((SegmentedControl)s).TasteRunter(e));
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SegmentedControl), PointerPressedEvent, (object s, PointerEventArgs e) => ((SegmentedControl)s).Gedrueckt(e));
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SegmentedControl), PointerMovedEvent, (object s, PointerEventArgs e) => ((SegmentedControl)s).Bewegt(e));
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SegmentedControl), PointerReleasedEvent, (object s, PointerEventArgs e) => ((SegmentedControl)s).Losgelassen(e));
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(SegmentedControl), PointerCaptureLostEvent, (object s, PointerEventArgs e) => ((SegmentedControl)s).FangVerloren(e));
	}

	/// <summary>Die leere Satzgruppe. Die Segmente reiht die Satzreihe, der Schalter selbst nimmt den Fokus nicht (<see cref="Control.Focusable"/>), der steht an den Segmenten.</summary>
	public SegmentedControl()
	{
		SetValue(ItemsControl.ItemsPanelProperty, Reihe, Vorrang.Stil);

		Focusable = false;
		Automation.Rolle = AutomationRolle.Optionsgruppe;
	}

	/// <summary>Wie viele Segmente gedrückt sein dürfen; <see cref="SelectionMode.Extended"/> gilt wie <see cref="SelectionMode.Multiple"/>.</summary>
	public SelectionMode SelectionMode
	{
		get => GetValue(SelectionModeProperty);
		set => SetValue(SelectionModeProperty, value);
	}

	/// <summary>Ob im Einzelwahl-Modus mindestens ein Segment gedrückt sein muss.</summary>
	public bool IsSelectionRequired
	{
		get => GetValue(IsSelectionRequiredProperty);
		set => SetValue(IsSelectionRequiredProperty, value);
	}

	/// <summary>Ob sich die Segmente die Breite der Satzgruppe zu gleichen Teilen teilen.</summary>
	public bool IsEqualWidth
	{
		get => GetValue(IsEqualWidthProperty);
		set => SetValue(IsEqualWidthProperty, value);
	}

	/// <inheritdoc />
	protected override ControlTemplate StandardVorlage => Standard;

	protected override AutomationPeer OnCreateAutomationPeer() => new SegmentedControlAutomationPeer(this);

	/// <summary>Die Satzgruppe mit einer Satzreihe im Schild, dessen Hintergrund, Rahmen, Ecken und Polsterung dem Schalter folgen.</summary>
	public static Border Baue(VorlagenKontext k)
	{
		ArgumentNullException.ThrowIfNull(k);

		Border schild = new Border
		{
			Child = ItemsControl.ElementPanel(k)
		};

		k.Binde(schild, Border.BackgroundProperty, Control.BackgroundProperty);
		k.Binde(schild, Border.BorderBrushProperty, Control.BorderBrushProperty);
		k.Binde(schild, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
		k.Binde(schild, Border.CornerRadiusProperty, Control.CornerRadiusProperty);
		
		k.Binde(schild, Border.PaddingProperty, Control.PaddingProperty);
		return schild;
	}

	/// <summary>Ob der Schalter in der Einzelwahl steht.</summary>
	internal bool Einzelwahl => SelectionMode == SelectionMode.Single;




#region Segmente


	protected override bool IsItemItsOwnContainerOverride(object item) => item is SegmentedControlItem;

	protected override UIElement GetContainerForItemOverride() => new SegmentedControlItem();

	protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
	{
		base.OnItemsChanged(e);

		if (e.OldItems is { } alleAlte)
		{
			foreach (object alt in alleAlte)
			{
				if (alt is SegmentedControlItem altesSegment && altesSegment.Eingetragen == this)
				{
					altesSegment.Eingetragen = null;
				}
			}
		}

		if (e.NewItems is { } alleNeue)
		{
			foreach (object neu in alleNeue)
			{
				if (neu is SegmentedControlItem neuesSegment)
				{
					neuesSegment.Eingetragen = this;

					// ein als gewählt angelegtes Segment wird in die Auswahl nachgeholt
					if (neuesSegment.IsSelected)
					{
						Vorgewaehlt(neuesSegment);
					}
				}
			}
		}
	}

	/// <summary>Holt ein als gewählt angelegtes Segment in die Auswahl nach, sofern es in den Einträgen steht und noch nicht gewählt ist.</summary>
	internal void Vorgewaehlt(SegmentedControlItem segment)
	{
		// schon gewählte werden nicht nachgetragen
		if (!Auswahl.IstAusgewaehlt(segment) && Items.IndexOf(segment) >= 0)
		{
			Auswahl.Fuege(segment);
		}
	}

	protected override void PrepareContainerForItemOverride(UIElement container, object item)
	{
		bool nachholen = container == item && Selector.GetIsSelected(container)
			&& !Auswahl.IstAusgewaehlt(item);

		base.PrepareContainerForItemOverride(container, item);

		// ein als gewählt angelegtes Segment wird in die Auswahl nachgeholt
		if (nachholen)
		{
			Auswahl.Fuege(item);
			SetIsSelected(container, true);
		}
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		Size ergebnis = base.ArrangeOverride(endgroesse);

		if (ItemsHost is not { } reihe)
		{
			return ergebnis;
		}

		int zahl = reihe.Children.Count;
		SegmentedControlItem halt = Halt();

		for (int i = 0; i < zahl; i++)
		{
			if (reihe.Children[i] is SegmentedControlItem segment)
			{
				segment.SetzeLage(zahl == 1 ? SegmentLage.Einzeln
					: i == 0 ? SegmentLage.Erstes
					: i == zahl - 1 ? SegmentLage.Letztes
					: SegmentLage.Mitte);

				segment.SetValue(IsTabStopProperty, segment == halt, Vorrang.Stil);
			}
		}

		return ergebnis;
	}

	/// <summary>Das Segment, über das der Schalter den Fokus holt: das gewählte, sonst das im Fokus, sonst das erste freie.</summary>
	private SegmentedControlItem Halt()
	{
		if (SelectedIndex >= 0 && ItemContainerGenerator.ContainerFromIndex(SelectedIndex) is SegmentedControlItem gewaehltes
			&& gewaehltes.IsEnabled)
		{
			return gewaehltes;
		}

		if (EingabeVerwaltung.Von(this)?.Fokus is SegmentedControlItem imFokus
			&& ItemsControl.ItemsControlFromItemContainer(imFokus) == this)
		{
			return imFokus;
		}

		int erstes = Naechstes(-1, 1);
		return erstes >= 0 ? ItemContainerGenerator.ContainerFromIndex(erstes) as SegmentedControlItem : null;
	}

	protected override void OnSelectionChanged(SelectionChangedEventArgs e)
	{
		base.OnSelectionChanged(e);
		InvalidateArrange();
	}

	/// <summary>Der Schalter trägt nur die Einzel- und die Mehrfachwahl, die erweiterte wird zur Mehrfachwahl.</summary>
	private void ModusGewechselt(SelectionMode neu)
	{
		Auswahl.Modus = neu == SelectionMode.Extended ? SelectionMode.Multiple : neu;
		Automation.Rolle = neu == SelectionMode.Single ? AutomationRolle.Optionsgruppe : AutomationRolle.Gruppe;
	}
#endregion

	/// <summary>Schaltet ein Segment um: ein gedrücktes wird nur gelöst, wenn die Mindestauswahl es erlaubt, die <see cref="SelectionMode"/> regelt, wie viele neben ihm gedrückt sein dürfen.</summary>
	internal void Schalte(SegmentedControlItem segment)
	{
		int index = ItemContainerGenerator.IndexFromContainer(segment);
		if (index < 0 || !segment.IsEnabled)
		{
			return;
		}

		object eintrag = ItemContainerGenerator.ItemFromContainer(segment);

		if (Auswahl.IstAusgewaehlt(eintrag))
		{
			if (Auswahlknopfgruppe.DarfAbwaehlen(IsSelectionRequired, SelectedItems.Count))
			{
				Auswahl.Entferne(eintrag);
			}
		}
		else if (Einzelwahl)
		{
			Auswahl.Waehle(eintrag, index);
		}
		else
		{
			Auswahl.Fuege(eintrag);
		}
	}

	/// <summary>Wählt ein Segment, fügt in der Mehrfachwahl dazu und wählt im Einzelmodus neu.</summary>
	internal void Waehle(SegmentedControlItem segment, bool hinzu)
	{
		int index = ItemContainerGenerator.IndexFromContainer(segment);
		if (index < 0)
		{
			return;
		}

		object eintrag = ItemContainerGenerator.ItemFromContainer(segment);

		if (Einzelwahl || !hinzu)
		{
			Auswahl.Waehle(eintrag, index);
		}
		else
		{
			Auswahl.Fuege(eintrag);
		}
	}

	/// <summary>Wählt ein Segment ab, wenn die Mindestauswahl es erlaubt. <see langword="false"/>, wenn die Mindestauswahl hält.</summary>
	internal bool WaehleAb(SegmentedControlItem segment)
	{
		object eintrag = ItemContainerGenerator.ItemFromContainer(segment);
		if (!Auswahl.IstAusgewaehlt(eintrag))
		{
			return true;
		}

		if (!Auswahlknopfgruppe.DarfAbwaehlen(IsSelectionRequired, SelectedItems.Count))
		{
			return false;
		}

		Auswahl.Entferne(eintrag);
		return true;
	}

	/// <summary>Das nächste sichtbare und freie Segment vom Start aus, im Kreis.</summary>
	private int Naechstes(int start, int schritt)
	{
		int zahl = Items.Count;
		int suche = start;
		for (int i = 0; i < zahl; i++)
		{
			suche = (suche + schritt) % zahl;
			if (suche < 0) suche += zahl;

			if (ItemContainerGenerator.ContainerFromIndex(suche) is SegmentedControlItem { IsEnabled: true, Visibility: Visibility.Visible })
			{
				return suche;
			}
		}

		return -1;
	}

	private void TasteRunter(KeyEventArgs e)
	{
		Key taste = Schreibrichtung.Waagrecht(this, e.Key);

		// nur ungehandelte Tasten ohne Modifikatoren auf eigenen Segmenten
		if (e.Handled || e.Modifikatoren != ModifierKeys.None
			|| e.Source is not SegmentedControlItem gedrueckt
			|| ItemsControl.ItemsControlFromItemContainer(gedrueckt) != this)
		{
			return;
		}

		int index = ItemContainerGenerator.IndexFromContainer(gedrueckt);
		int ziel = taste switch
		{
			// zurück
			Key.Left or Key.Up => Naechstes(index, -1),
			// vor
			Key.Right or Key.Down => Naechstes(index, +1),
			// an den Anfang, ans Ende
			Key.Home => Naechstes(-1, +1),
			Key.End => Naechstes(0, -1),
			_ => -2
		};

		if (ziel == -2)
		{
			// die Leertaste schaltet wie bei einem anderen Knopf
			if (taste != Key.Space)
			{
				return;
			}

			e.Handled = true;
			if (!e.Wiederholung)
			{
				Schalte(gedrueckt);
			}

			return;
		}

		e.Handled = true;

		if (ziel >= 0 && ItemContainerGenerator.ContainerFromIndex(ziel) is SegmentedControlItem ziels)
		{
			ziels.Focus();

			// im Einzelwahl-Modus wählt der Pfeil zugleich, so steht im Tastenbetrieb stets ein Segment vor
			if (Einzelwahl && !Auswahl.IstAusgewaehlt(ItemContainerGenerator.ItemFromContainer(ziels)))
			{
				Auswahl.Waehle(ItemContainerGenerator.ItemFromContainer(ziels), ziel);
			}
		}
	}

	// -------------------------------------------------------------------------
	//  Zeiger: unter ihm gedrückt, samt Schieber
	// -------------------------------------------------------------------------

	/// <summary>Der Zeiger, der auf einem Segment gedrückt ist, der erste, ein zweiter stört nicht.</summary>
	private uint? _zeiger;

	/// <summary>Das Segment, auf dem der Zeiger gedrückt ist, gehalten, solange er gedrückt bleibt.</summary>
	private SegmentedControlItem _gedrueckt;

	private void Gedrueckt(PointerEventArgs e)
	{
		if (e.Handled || _zeiger != null || e.GeaenderteTaste != ZeigerTasten.Links
			|| SegmentUnter(e) is not { IsEnabled: true } segment)
		{
			return;
		}
		e.Handled = true;
		segment.Focus();

		if (!CapturePointer(e.ZeigerId))
		{
			return;
		}

		_zeiger = e.ZeigerId;
		Druecke(segment);
	}

	private void Bewegt(PointerEventArgs e)
	{
		if (_zeiger != e.ZeigerId)
		{
			return;
		}
		e.Handled = true;

		SegmentedControlItem unter = SegmentUnter(e);

		// der Schieber führt die Fingerbewegung mit, nur wer an ihm hängt liegt unter ihr
		if (ZiehtMitSchieber(e))
		{
			Druecke(unter is { IsEnabled: true } ? unter : _gedrueckt);
		}
		else
		{
			_gedrueckt?.SetzeGedrueckt(unter == _gedrueckt);
		}
	}

	private void Losgelassen(PointerEventArgs e)
	{
		if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
		{
			return;
		}

		e.Handled = true;

		SegmentedControlItem unter = SegmentUnter(e);

		// der Schieber ruht dort, wo der Zeiger losgelassen wird, der normale Schalter nur dort, wo er gedrückt wurde
		SegmentedControlItem wahl = ZiehtMitSchieber(e) ? unter : unter == _gedrueckt ? unter : null;

		Beende();
		ReleasePointerCapture(e.ZeigerId);

		if (wahl is { IsEnabled: true })
		{
			Schalte(wahl);
		}
	}

	private void FangVerloren(PointerEventArgs e)
	{
		if (_zeiger == e.ZeigerId)
		{
			Beende();
		}
	}

	/// <summary>Hebt das gedrückte Segment, das neue hinzu.</summary>
	private void Druecke(SegmentedControlItem segment)
	{
		if (segment == _gedrueckt)
		{
			return;
		}

		_gedrueckt?.SetzeGedrueckt(false);
		_gedrueckt = segment;
		segment?.SetzeGedrueckt(true);
	}

	private void Beende()
	{
		_zeiger = null;
		Druecke(null);
	}

	/// <summary>Ob ein Finger den Schieber über die Segmente mitzieht; das Thema schaltet das über <see cref="ThemeMasse.SegmentSchieber"/> ein.</summary>
	private bool ZiehtMitSchieber(PointerEventArgs e) => e.ZeigerArt == ZeigerArt.Touch
		&& FindResource<bool>(ThemeMasse.SegmentSchieber, false);

	/// <summary>Das sichtbare Segment, in dessen Grenzen der Zeiger liegt, sonst <see langword="null"/>.</summary>
	private SegmentedControlItem SegmentUnter(PointerEventArgs e)
	{
		if (ItemsHost is not { } reihe)
		{
			return null;
		}

		foreach (UIElement kind in reihe.Children)
		{
			if (kind is SegmentedControlItem segment && segment.Visibility == Visibility.Visible)
			{
				Point punkt = e.PositionIn(segment);
				if (punkt.X >= 0 && punkt.Y >= 0
					&& punkt.X < segment.Bounds.Width
					&& punkt.Y < segment.Bounds.Height)
				{
					return segment;
				}
			}
		}

		return null;
	}
}

/// <summary>Die Satzreihe: misst die Segmente wie eine <see cref="StackPanel"/>-Zeile, nur teilt sie, wenn die Satzgruppe gleiche Breiten verlangt, die Breite der Satzgruppe zu gleich vielen Teilen.</summary>
internal sealed class Segmentreihe : Panel
{
	private bool GleicheBreite => !((ItemsControl.GetItemsOwner(this) as SegmentedControl) is { IsEqualWidth: false });

	protected override Size MeasureOverride(Size verfuegbar)
	{
		double gesamtBreite = 0, breiteste = 0, hoch = 0;
		int zahl = 0;

		using (KinderStand kinder = NimmKinderStand())
		{
			// jedes misst, soviel es will
			for (int i = 0; i < kinder.Length; i++)
			{
				if (kinder[i] is UIElement kind)
				{
					kind.Measure(new Size(double.PositiveInfinity, verfuegbar.Height));

					if (kind.Visibility != Visibility.Collapsed)
					{
						zahl++;
						gesamtBreite += kind.DesiredSize.Width;
						breiteste = Math.Max(breiteste, kind.DesiredSize.Width);
						hoch = Math.Max(hoch, kind.DesiredSize.Height);
					}
				}
			}

			return new Size(GleicheBreite ? breiteste * zahl : gesamtBreite, hoch);
		}
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		bool gleich = GleicheBreite;

		int zahl = 0;
		double gesamtBreite = 0;

		using (KinderStand kinder = NimmKinderStand())
		{
			for (int i = 0; i < kinder.Length; i++)
			{
				if (kinder[i] is UIElement kind && kind.Visibility != Visibility.Collapsed)
				{
					zahl++;
					gesamtBreite += kind.DesiredSize.Width;
				}
			}

			double gleiche = zahl > 0 ? endgroesse.Width / zahl : 0;

			// ohne gleiche Breiten wird die überschüssige Breite gleichmäßig verteilt
			double zuschlag = !gleich && zahl > 0 && endgroesse.Width > gesamtBreite ? (endgroesse.Width - gesamtBreite) / zahl : 0;

			double x = 0;

			for (int i = 0; i < kinder.Length; i++)
			{
				if (kinder[i] is UIElement kind)
				{
					if (kind.Visibility == Visibility.Collapsed)
					{
						kind.Arrange(default);
						continue;
					}

					double breite = gleich ? gleiche : kind.DesiredSize.Width + zuschlag;

					kind.Arrange(new Rect(x, 0, breite, endgroesse.Height));
					x += breite;
				}
			}

			return endgroesse;
		}
	}
}
