using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Kleines abgesetztes Stück mit Beschriftung, wahlweise schaltbar, mit Symbol und Schließknopf.
/// </summary>
[DefaultEvent("Click")]
public partial class Chip : ToggleButton
{
	/// <summary>Der Klick aufs Schließsymbol.</summary>
	public static readonly RoutedEvent<RoutedEventArgs>      CloseIconClickEvent       = EventManager.Register<RoutedEventArgs>(nameof(CloseIconClick), RoutingStrategy.Bubble, typeof(Chip));

	/// <summary>
	/// Ob ein Chip schaltet oder nur den Klick gibt.
	/// </summary>
	public static readonly WellavikProperty<bool>              IsCheckableProperty       = WellavikProperty.Register<Chip, bool>(nameof(IsCheckable), new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((Chip)o).Nachfuehren () });

	/// <summary>
	/// Ein anderes Symbol, als das dem Haken vorbehaltene. Der Haken bleibt sein Sonderfall: wo er stehen
	/// soll, kommt er, nicht dieses.
	/// </summary>
	public static readonly WellavikProperty<PathGeometry>      IconProperty              = WellavikProperty.Register<Chip, PathGeometry>(nameof(Icon), null);

	/// <summary>
	/// Ob das Symbol einen geschalteten Chip anzeigt.
	/// </summary>
	public static readonly WellavikProperty<bool>              IsCheckedIconVisibleProperty = WellavikProperty.Register<Chip, bool>(nameof(IsCheckedIconVisible), new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((Chip) o).Nachfuehren () });

	/// <summary>
	/// Ob der Chip einen Schließknopf zeigt.
	/// </summary>
	public static readonly WellavikProperty<bool>              IsCloseIconVisibleProperty = WellavikProperty.Register<Chip, bool>(nameof(IsCloseIconVisible));

	/// <summary>
	/// Ob der Chip wirklich geschaltet ist <i>und</i> der Schalter das Symbol überhaupt zeigt — was die
	/// Vorlage als den Haken nimmt. Die Möglichkeit steckt in
	/// <see cref="IsCheckable"/>, der Beschluss in <see cref="IsCheckedIconVisible"/>.
	/// </summary>
	private static readonly WellavikPropertyKey<bool>          HakenSichtbarKey          = WellavikProperty.RegisterReadOnly<Chip, bool>(nameof(HakenSichtbar));

	/// <summary>
	/// Ob der Chip wirklich geschaltet ist <i>und</i> der Schalter das Symbol überhaupt zeigt — was die
	/// Vorlage als den Haken nimmt. Die Möglichkeit steckt in
	/// <see cref="IsCheckable"/>, der Beschluss in <see cref="IsCheckedIconVisible"/>.
	/// </summary>
	public static readonly WellavikProperty<bool>              HakenSichtbarProperty      = HakenSichtbarKey.Property;

	/// <summary>
	/// Die Standardvorlage des Chips.
	/// </summary>
	private static readonly ControlTemplate                  Standard                  = ControlTemplate.Fuer<Chip>(static (_, k) => Baue(k));

	private Button _schliess;

	/// <summary>
	/// Registered once for the type, so every Chip sends KeyDown to TasteRunter without a handler
	/// per instance.
	/// </summary>
	static Chip()
	{
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof (Chip), KeyDownEvent, static (s, e) => ((Chip)s).TasteRunter (e), false);
	}

	/// <summary>
	/// Screen readers see a button with an invoke action even when IsCheckable makes the chip
	/// toggle.
	/// </summary>
	public Chip ()
	{
		Automation.Rolle    = AutomationRolle.Schaltflaeche;
		Automation.Aktionen = AutomationAktionen.Ausloesen;
	}

	/// <summary>
	/// Ob ein Chip schaltet oder nur den Klick gibt.
	/// </summary>
	public bool IsCheckable
	{
		get => GetValue (IsCheckableProperty);
		// The change callback runs Nachfuehren, the same one used by IsCheckedIconVisible. Both
		// settings therefore go through one path.
		set => SetValue (IsCheckableProperty, value);
	}

	/// <summary>
	/// Ein anderes Symbol, als das dem Haken vorbehaltene. Der Haken bleibt sein Sonderfall: wo er stehen
	/// soll, kommt er, nicht dieses.
	/// </summary>
	public PathGeometry Icon
	{
		get => GetValue (IconProperty);
		// There is no change callback here. The template binds IconProperty directly, and while
		// HakenSichtbar is true the template shows the check mark instead.
		set => SetValue (IconProperty, value);
	}

	/// <summary>
	/// Ob das Symbol einen geschalteten Chip anzeigt.
	/// </summary>
	public bool IsCheckedIconVisible
	{
		get => GetValue (IsCheckedIconVisibleProperty);
		// A change here also runs Nachfuehren, so turning this off with IsCheckable still on goes
		// through the same path.
		set => SetValue (IsCheckedIconVisibleProperty, value);
	}

	/// <summary>
	/// Ob der Chip einen Schließknopf zeigt.
	/// </summary>
	public bool IsCloseIconVisible
	{
		get => GetValue (IsCloseIconVisibleProperty);
		// There is no change callback. Only the template's visibility binding reacts to this
		// value.
		set => SetValue (IsCloseIconVisibleProperty, value);
	}

	/// <summary>
	/// Ob der Chip wirklich geschaltet ist <i>und</i> der Schalter das Symbol überhaupt zeigt — was die
	/// Vorlage als den Haken nimmt. Die Möglichkeit steckt in
	/// <see cref="IsCheckable"/>, der Beschluss in <see cref="IsCheckedIconVisible"/>.
	/// </summary>
	public bool HakenSichtbar => GetValue (HakenSichtbarProperty);

	/// <summary>
	/// Der Schließknopf aus der Vorlage (<c>PART_Schliessknopf</c>), sobald sie angewendet ist.
	/// </summary>
	public Button Schliessknopf => _schliess;

	/// <summary>
	/// Der Klick aufs Schließsymbol.
	/// </summary>
	public event RoutedEventHandler<RoutedEventArgs> CloseIconClick { add => AddHandler (CloseIconClickEvent, value); remove => RemoveHandler (CloseIconClickEvent, value); }

	/// <inheritdoc />
	protected override ControlTemplate StandardVorlage => Standard;

	/// <inheritdoc />
	protected override AutomationPeer OnCreateAutomationPeer () => new ChipAutomationPeer (this);
}
