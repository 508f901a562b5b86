/*
 * Draws progress as an indicator inside a track, and both are positioned in ArrangeOverride. In
 * determinate mode the indicator's width is the value's share of Minimum..Maximum. In
 * indeterminate mode a segment of fixed relative width slides across a clipped track. The motion
 * is driven by the nested Lauf, which a clock calls through Schritt. Schritt turns elapsed time
 * into _phase and requests an arrange, which reads _phase and registers Lauf again. Ticks stop
 * when the bar is determinate, motion is reduced, the bar or an ancestor is hidden, or there is no
 * EingabeVerwaltung; SichtbarWieder starts them again.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Fortschrittsanzeige: bestimmt als gefüllter Balken entlang des Bereichs, unbestimmt als
/// gleitender Bereich mit laufendem Segment. Die unbestimmte Anzeige läuft nur, solange sie sichtbar
/// ist und die Bewegung zugelassen ist.
/// </summary>
public class ProgressBar : RangeBase
{
	public static readonly WellavikProperty<bool> IsIndeterminateProperty =
		WellavikProperty.Register<ProgressBar, bool>(nameof(IsIndeterminate),
			new PropertyMetadata<bool>(false)
			{
				Geaendert = (o, _, _) => ((ProgressBar)o).ArtGeaendert()
			});

	/// <summary>Dauer eines Laufdurchgangs in Millisekunden.</summary>
	public const int Periode = 2000;
	/// <summary>Breite des laufenden Segments als Anteil am Balken.</summary>
	public const double LaufAnteil = 0.4;

	private static readonly SolidColorBrush Grau = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128));

	static ProgressBar()
	{
		// Bars take no focus, and Maximum defaults to 100 for this type.
		UIElement.FocusableProperty.OverrideMetadata(typeof(ProgressBar), false);
		RangeBase.MaximumProperty.OverrideMetadata(typeof(ProgressBar), 100.0);
	}

	public ProgressBar()
	{
		_lauf = new Lauf(this);
		Automation.Rolle = AutomationRolle.Fortschritt;
	}

	/// <summary>Ob die Anzeige unbestimmt ist und als gleitender Bereich läuft.</summary>
	public bool IsIndeterminate
	{
		get => GetValue(IsIndeterminateProperty);
		set => SetValue(IsIndeterminateProperty, value);
	}

	protected override AutomationPeer OnCreateAutomationPeer() => new ProgressBarAutomationPeer(this);

	// --- Darstellung ---

	/// <summary>Die Lage des laufenden Segments als Anteil am Balken, einen Laufdurchgang lang.</summary>
	public double LaufPhase => _phase;

	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ProgressBar>((_, k) =>
	{
		Border bahn = k.Teil<Border>("PART_Track", new Border { MinHeight = 4 });
		// Falls back to the translucent grey when no Background is set.
		k.Binde(bahn, Border.BackgroundProperty, c => c.Background ?? Grau, null, Control.BackgroundProperty);
		k.Binde(bahn, Border.CornerRadiusProperty, Control.CornerRadiusProperty);

		Border anzeiger = k.Teil<Border>("PART_Indicator", new Border
		{
			HorizontalAlignment = HorizontalAlignment.Left
		});
		k.Binde(anzeiger, Border.BackgroundProperty, c => TextElement.WirksamerVordergrund(c),
			null, TextElement.ForegroundProperty);
		k.Binde(anzeiger, Border.CornerRadiusProperty, Control.CornerRadiusProperty);

		bahn.Child = anzeiger;
		return bahn;
	});

	protected override ControlTemplate StandardVorlage => Standard;

	private FrameworkElement? _bahn;
	private FrameworkElement? _anzeiger;

	protected override void OnApplyTemplate()
	{
		// Both parts are looked up as required, yet ArrangeOverride still skips its work while
		// either field is null.
		_bahn = GetTemplateChild<FrameworkElement>("PART_Track", required: true);
		_anzeiger = GetTemplateChild<FrameworkElement>("PART_Indicator", required: true);
		// Clears the cached clip size, so the new track receives a clip on the next indeterminate
		// arrange.
		_beschnitten = default;
	}

	protected override void OnValueChanged(double alt, double neu)
	{
		// The indicator width is computed in ArrangeOverride, so a value change only needs a new
		// arrange.
		InvalidateArrange();
		base.OnValueChanged(alt, neu);
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		Size groesse = base.ArrangeOverride(endgroesse);
		if (_bahn == null || _anzeiger == null)
		{
			return groesse;
		}

		double breite = _bahn.Bounds.Width;
		if (IsIndeterminate)
		{
			bool reduziert = Bewegung.GetReduziert(this);
			// Ohne laufende Zeit steht das Segment mittig — die statische Ersatzform.
			if (reduziert)
			{
				_phase = 0.5;
			}

			// The segment is 40% of the track, and its offset (-0.4 + 1.4·phase)·width runs from
			// -0.4·width at phase 0 (fully left of the track) to 1.0·width at phase 1 (fully
			// right). At phase 0.5 it is 0.3·width, so the segment covers 0.3 to 0.7, the middle.
			Setze(_anzeiger, LaufAnteil * breite,
				Matrix.CreateTranslation((-LaufAnteil + (1 + LaufAnteil) * _phase) * breite, 0));

			Size gesehene = new Size(breite, _bahn.Bounds.Height);
			// The clip hides the parts of the segment outside the track. Its geometry is rebuilt
			// only when the track size changes.
			if (gesehene != _beschnitten)
			{
				_bahn.Clip = PathGeometry.Rectangle(new Rect(0, 0, gesehene.Width, gesehene.Height));
				_beschnitten = gesehene;
			}

			if (!reduziert)
			{
				EingabeVerwaltung.Von(this)?.MeldeAnimation(_lauf);
			}
		}
		else
		{
			double bereich = Maximum - Minimum;
			// With the default 0..100 range and Value 25, the indicator gets a quarter of the
			// width. An empty or inverted range gives 0, and the clamp keeps out-of-range values
			// inside the track.
			double anteil = bereich > 0 ? (Value - Minimum) / bereich : 0;
			Setze(_anzeiger, Math.Clamp(anteil, 0, 1) * breite, Matrix.Identity);
		}

		return groesse;
	}

	private static void Setze(FrameworkElement anzeiger, double breite, Matrix lage)
	{
		// Only changed values are written, so repeated arranges with unchanged state leave the
		// indicator's properties untouched.
		if (anzeiger.Width != breite) { anzeiger.Width = breite; }
		if (anzeiger.RenderTransform != lage) { anzeiger.RenderTransform = lage; }
	}

	// --- Laufschritt ---

	private readonly Lauf _lauf;
	/// <summary>
	/// -1 means no run has started; the next tick takes its time as the start.
	/// </summary>
	private long _start = -1;
	private double _phase;
	private Size _beschnitten;

	private void ArtGeaendert()
	{
		// Switching mode restarts the run at phase 0. Leaving indeterminate mode also removes the
		// clip, which the determinate fill does not use.
		_start = -1;
		_phase = 0;
		if (_bahn != null && !IsIndeterminate)
		{
			_bahn.ClearValue(Visual.ClipProperty);
			_beschnitten = default;
		}

		InvalidateArrange();
	}

	/// <summary>Liefert, ob der Lauf seinen Takt weiterhin benötigt.</summary>
	private bool Schritt(long zeit)
	{
		// Each stop condition resets _start and returns false, which tells the clock this
		// participant needs no more ticks.
		if (!IsIndeterminate || Bewegung.GetReduziert(this) || !IstSichtbar() ||
			EingabeVerwaltung.Von(this) == null)
		{
			_start = -1;
			return false;
		}

		if (_start < 0)
		{
			_start = zeit;
		}

		// The double modulo keeps the phase in [0, 1) even if zeit precedes _start: 2500 ms
		// elapsed gives 0.25, and -500 ms gives 0.75.
		_phase = ((zeit - _start) % Periode + Periode) % Periode / (double)Periode;
		InvalidateArrange();
		return true;
	}

	private protected override void SichtbarWieder()
	{
		if (!IsIndeterminate)
		{
			return;
		}

		// Restarts timing from the next tick and registers Lauf again, because Schritt returned
		// false while the bar was hidden.
		_start = -1;
		EingabeVerwaltung.Von(this)?.MeldeAnimation(_lauf);
	}

	/// <summary>Liefert, ob die Anzeige samt allen Vorfahren sichtbar ist.</summary>
	private bool IstSichtbar()
	{
		int tiefe = 0;
		// The walk stops after MaxBaumTiefe levels, and ancestors beyond that depth count as
		// visible.
		for (Visual? v = this; v != null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
		{
			if (v.Visibility != Visibility.Visible)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>Reicht die Takte des Anwendungstaktgebers an die Anzeige weiter.</summary>
	private sealed class Lauf : ITaktTeilnehmer
	{
		private ProgressBar _besitzer;

		public Lauf(ProgressBar besitzer) => _besitzer = besitzer;
		/// <summary>
		/// Forwards each tick to the owner and returns Schritt's answer on whether more ticks are
		/// needed.
		/// </summary>
		public bool Takt(long zeit) => _besitzer.Schritt(zeit);
	}
}
