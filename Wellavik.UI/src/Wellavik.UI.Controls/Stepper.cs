/*
 * Steps a RangeBase value down or up by Increment, using two side-by-side buttons or the arrow
 * keys. Both routes go through Schritt. Sperre keeps each button enabled only while Value is
 * strictly inside its bound, and it is re-run whenever Value, Minimum or Maximum changes.
 */
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Wert um ein Inkrement weiterdrehen; die Dekrement- und Inkrement-<see cref="Button"/>s stehen seitlich im Gehäuse. Am Rand ist der jeweilige Knopf gesperrt.</summary>
public sealed class Stepper : RangeBase
{
	//ERSTER ZUGRIFF: Spezialisierung angleichen, Waagrecht-Taste über Schreibrichtung.
	static Stepper()
	{
		// These are class-specific defaults: Maximum 100, a step of 1, and focusable so the arrow
		// keys handled below can reach the control.
		MaximumProperty.OverrideMetadata(typeof(Stepper), 100d);
		SmallChangeProperty.OverrideMetadata(typeof(Stepper), 1d);
		FocusableProperty.OverrideMetadata(typeof(Stepper), true);
		Ereignisse.EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Stepper), KeyDownEvent, (s, e) =>
		{
			if (e.Handled || e.Modifikatoren != ModifierKeys.None)
				return;
			// Up and Right step up and Left and Down step down, after Schreibrichtung.Waagrecht
			// maps the key. Other keys, any modifier and already handled events are left alone.
			int richtung = Schreibrichtung.Waagrecht((Stepper)s, e.Key) switch { Key.Up or Key.Right => 1, Key.Left or Key.Down => -1, _ => 0 };
			if (richtung == 0)
				return;
			((Stepper)s).Schritt(richtung);
			e.Handled = true;
		});
	}

	/// <summary>Erstellt einen Stepper.</summary>
	public Stepper()
	{
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Drehfeld;
		using (Lizenzierung.Lizenzwaechter.Innen())
		{
			// The buttons cannot take focus, so clicking them leaves keyboard focus on the Stepper
			// itself.
			DecrementButton = new Button { Content = "−", MinWidth = 40, Focusable = false };
			IncrementButton = new Button { Content = "+", MinWidth = 40, Focusable = false };
			DecrementButton.Automation.Name = "−";
			IncrementButton.Automation.Name = "+";
			DecrementButton.Click += (_, _) => Schritt(-1);
			IncrementButton.Click += (_, _) => Schritt(1);
			_knoepfe = new Layout.StackPanel { Orientation = Layout.Orientation.Horizontal, Spacing = 1, Children = { DecrementButton, IncrementButton } };
			// The panel is added as this control's own visual child, and the overrides below
			// measure and arrange it directly.
			AddVisualChild(_knoepfe);
			// Changes to Minimum or Maximum re-run Sperre, because each button's state depends on
			// both bounds as well as on Value.
			Abonniere(MinimumProperty, (o, _, _) => ((Stepper)o).Sperre());
			Abonniere(MaximumProperty, (o, _, _) => ((Stepper)o).Sperre());
			// This first pass covers the default values, which raise no change events.
			Sperre();
		}
	}

	/// <summary>Schrittweite; Spiegel zu <see cref="RangeBase.SmallChange"/>.</summary>
	public double Increment { get => SmallChange; set => SmallChange = value; }

	/// <summary>Dekrement-Schaltfläche.</summary>
	public Button DecrementButton { get; }

	/// <summary>Inkrement-Schaltfläche.</summary>
	public Button IncrementButton { get; }

	private readonly Layout.StackPanel _knoepfe;

	/// <summary>
	/// The button states are updated before the base handler runs.
	/// </summary>
	protected override void OnValueChanged(double alt, double neu)
	{
		Sperre();
		base.OnValueChanged(alt, neu);
	}

	protected override Size MeasureOverride(Size verfuegbar)
	{
		_knoepfe.Measure(verfuegbar);
		// The desired size is exactly that of the button panel.
		return _knoepfe.DesiredSize;
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		_knoepfe.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
		return endgroesse;
	}

	/// <summary>
	/// The signed Increment is added to Value. Example: Value 3, Increment 0.5 and direction −1
	/// give 2.5.
	/// </summary>
	private void Schritt(int richtung) => Value += richtung * Increment;

	private void Sperre()
	{
		// The strict comparisons disable a button once Value reaches its bound. Example: Value 100
		// with Maximum 100 disables the + button.
		DecrementButton.IsEnabled = Value > Minimum;
		IncrementButton.IsEnabled = Value < Maximum;
	}
}
