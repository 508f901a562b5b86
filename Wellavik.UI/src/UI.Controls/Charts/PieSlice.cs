/*
 * Describes one slice of a PieChart as a WellavikObject with four registered properties. Changing
 * any of them calls DatenGeaendert on the owning chart through Besitzer, so a slice outside any
 * chart notifies nobody. PieSliceCollection sets and clears Besitzer as slices join or leave it.
 */
namespace Wellavik.UI.Controls.Charts;

using Wellavik.UI.Media;

/// <summary>Ein Stück eines Kreis-/Donut-Diagramms (<see cref="PieChart"/>); der Anteil ist
/// <see cref="Value"/> geteilt durch die Summe aller sichtbaren Stücke.</summary>
public sealed class PieSlice : WellavikObject
{
	public static readonly WellavikProperty<string?> TitleProperty = WellavikProperty.Register<PieSlice, string?>(
		nameof(Title), new PropertyMetadata<string?>(null) { Geaendert = static (o, _, _) => ((PieSlice)o).Besitzer?.DatenGeaendert() });

	public static readonly WellavikProperty<double> ValueProperty = WellavikProperty.Register<PieSlice, double>(
		nameof(Value), new PropertyMetadata<double>(0.0) { Geaendert = static (o, _, _) => ((PieSlice)o).Besitzer?.DatenGeaendert() });

	public static readonly WellavikProperty<Brush?> FillProperty = WellavikProperty.Register<PieSlice, Brush?>(
		nameof(Fill), new PropertyMetadata<Brush?>(null) { Geaendert = static (o, _, _) => ((PieSlice)o).Besitzer?.DatenGeaendert() });

	/// <summary>Ein nicht sichtbares Stück zählt nicht zur Summe (andere Stücke wachsen entsprechend).</summary>
	public static readonly WellavikProperty<bool> IsVisibleProperty = WellavikProperty.Register<PieSlice, bool>(
		nameof(IsVisible), new PropertyMetadata<bool>(true) { Geaendert = static (o, _, _) => ((PieSlice)o).Besitzer?.DatenGeaendert() });

	public PieSlice() { }

	/// <summary>
	/// Besitzer is still null here, so setting Title and Value raises no notification.
	/// </summary>
	public PieSlice(string? title, double value) { Title = title; Value = value; }

	public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
	public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

	public Brush? Fill { get => GetValue(FillProperty); set => SetValue(FillProperty, value); }

	public bool IsVisible { get => GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }

	/// <summary>
	/// Set by PieSliceCollection on insert and cleared on remove, replace or clear.
	/// </summary>
	internal PieChart? Besitzer { get; set; }

	/// <summary>
	/// A slice counts only when it is visible and its value is finite and positive. For example, a
	/// Value of 0, -5, NaN or infinity gives false.
	/// </summary>
	internal bool Zaehlt => IsVisible && double.IsFinite(Value) && Value > 0;
}
