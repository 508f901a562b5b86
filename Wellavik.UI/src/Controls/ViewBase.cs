using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Grundklasse der ListView-Ansichten.</summary>
public abstract class ViewBase : WellavikObject
{
	private ListView? _besitzer;

	/// <summary>Liste, zu der die Ansicht gehört.</summary>
	internal ListView? Besitzer
	{
		get => _besitzer;
		// Setting the same list again passes without effect; moving the view to another list needs
		// a null first, otherwise the throw below fires.
		set
		{
			// Eine Ansicht gehört höchstens zu einer Liste. Zurücknehmen (null) bleibt zulässig.
			if (value is not null && _besitzer is not null && value != _besitzer)
				throw new InvalidOperationException("Die Ansicht gehört schon zu einer anderen ListView.");
			// While the owner is null, changes reported by Geaendert reach no list and are
			// dropped.
			_besitzer = value;
		}
	}

	/// <summary>Gibt an, ob die Ansicht ein Raster aus gleich großen Zellen bildet.</summary>
	internal virtual bool Raster => false;
	/// <summary>Zellengröße der rasternden Ansicht.</summary>
	internal virtual Size Zelle => default;
	/// <summary>Ausrichtung des Inhalts innerhalb einer Zelle.</summary>
	internal virtual HorizontalAlignment Ausrichtung => HorizontalAlignment.Stretch;

	/// <summary>Meldet der besitzenden Liste eine Änderung der Ansicht.</summary>
	protected void Geaendert() => _besitzer?.AnsichtGeaendert();

	/// <summary>Registriert ein positives Maß mit Rückmeldung.</summary>
	internal static WellavikProperty<double> Mass<TBesitzer>(string name, double vorgabe)
		where TBesitzer : ViewBase =>
		WellavikProperty.Register<TBesitzer, double>(name, new PropertyMetadata<double>(vorgabe)
		{
			Validierung = w => double.IsFinite(w) && w > 0,
			Geaendert = (o, _, _) => ((ViewBase)o).Geaendert(),
		});
}

/// <summary>Ansicht als zentrierte Kacheln.</summary>
public sealed class IconView : ViewBase
{
	/// <summary>Breite einer Kachel.</summary>
	public static readonly WellavikProperty<double> ItemWidthProperty =
		Mass<IconView>(nameof(ItemWidth), 96);
	/// <summary>Höhe einer Kachel.</summary>
	public static readonly WellavikProperty<double> ItemHeightProperty =
		Mass<IconView>(nameof(ItemHeight), 96);

	/// <summary>Breite einer Kachel.</summary>
	public double ItemWidth { get => GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
	/// <summary>Höhe einer Kachel.</summary>
	public double ItemHeight { get => GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

	internal override bool Raster => true;
	/// <summary>
	/// Both sizes pass the Mass validation (finite and above zero), so the cell is never empty or
	/// infinite; with the defaults it is 96 × 96.
	/// </summary>
	internal override Size Zelle => new(ItemWidth, ItemHeight);
	internal override HorizontalAlignment Ausrichtung => HorizontalAlignment.Center;
}

/// <summary>Ansicht als linksbündige Kacheln.</summary>
public sealed class TileView : ViewBase
{
	/// <summary>Breite einer Kachel.</summary>
	public static readonly WellavikProperty<double> ItemWidthProperty =
		Mass<TileView>(nameof(ItemWidth), 240);
	/// <summary>Höhe einer Kachel.</summary>
	public static readonly WellavikProperty<double> ItemHeightProperty =
		Mass<TileView>(nameof(ItemHeight), 64);

	/// <summary>Breite einer Kachel.</summary>
	public double ItemWidth { get => GetValue(ItemWidthProperty); set => SetValue(ItemWidthProperty, value); }
	/// <summary>Höhe einer Kachel.</summary>
	public double ItemHeight { get => GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

	internal override bool Raster => true;
	/// <summary>
	/// With the defaults this gives 240 × 64; changing either size reports to the owning list
	/// through Geaendert.
	/// </summary>
	internal override Size Zelle => new(ItemWidth, ItemHeight);
	internal override HorizontalAlignment Ausrichtung => HorizontalAlignment.Left;
}

/// <summary>Ereignisdaten des Klickens auf eine Spaltenkopfzelle.</summary>
public sealed class GridViewColumnHeaderClickEventArgs : RoutedEventArgs
{
	/// <summary>
	/// A null column throws ArgumentNullException, so Column is never null for handlers.
	/// </summary>
	public GridViewColumnHeaderClickEventArgs(RoutedEvent routedEvent, GridViewColumn spalte)
		: base(routedEvent) => Column = spalte ?? throw new ArgumentNullException(nameof(spalte));

	/// <summary>Die angeklickte Spalte.</summary>
	public GridViewColumn Column { get; }
}
