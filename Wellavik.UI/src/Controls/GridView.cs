/*
 * Provides the grid view of a ListView: a set of columns, a presenter that lays out one row's
 * cells, and a header row whose column boundaries can be dragged and whose headers can be clicked.
 * Rows and headers both size each column by its ActualWidth, so cells stay aligned under their
 * header. Any change to a column property reaches GridView.Geaendert through the column's Besitzer
 * link, and from there the owning ListView through ViewBase. The header row draws itself shifted
 * left by a horizontal offset set with SetzeVersatz, and a drag on it changes Width directly,
 * which starts the same change notification.
 */
using System.Collections.ObjectModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>Eine Spalte der <see cref="GridView"/>.</summary>
public sealed class GridViewColumn : WellavikObject
{
	/// <summary>Größte im Raster wirksame Breite einer Spalte.</summary>
	public const double MaxBreite = 100000;

	/// <summary>
	/// Each of the four column properties uses the same change callback, so editing any of them
	/// notifies the owning GridView, if there is one.
	/// </summary>
	public static readonly WellavikProperty<object?> HeaderProperty =
		WellavikProperty.Register<GridViewColumn, object?>(nameof(Header), new PropertyMetadata<object?>(null)
		{
			Geaendert = (o, _, _) => ((GridViewColumn)o).Geaendert(),
		});
	/// <summary>
	/// Validation rejects NaN, infinities and negative values; a width of 0 is allowed and defaults
	/// to 100.
	/// </summary>
	public static readonly WellavikProperty<double> WidthProperty =
		WellavikProperty.Register<GridViewColumn, double>(nameof(Width), new PropertyMetadata<double>(100)
		{
			Validierung = w => double.IsFinite(w) && w >= 0,
			Geaendert = (o, _, _) => ((GridViewColumn)o).Geaendert(),
		});
	public static readonly WellavikProperty<Func<object?, object?>?> DisplayMemberBindingProperty =
		WellavikProperty.Register<GridViewColumn, Func<object?, object?>?>(nameof(DisplayMemberBinding),
			new PropertyMetadata<Func<object?, object?>?>(null)
			{
				Geaendert = (o, _, _) => ((GridViewColumn)o).Geaendert(),
			});
	public static readonly WellavikProperty<DataTemplate?> CellTemplateProperty =
		WellavikProperty.Register<GridViewColumn, DataTemplate?>(nameof(CellTemplate), new PropertyMetadata<DataTemplate?>(null)
		{
			Geaendert = (o, _, _) => ((GridViewColumn)o).Geaendert(),
		});

	/// <summary>Besitzende Ansicht.</summary>
	internal GridView? Besitzer { get; set; }
	/// <summary>Kopf der Spalte.</summary>
	public object? Header
	{
		get => GetValue(HeaderProperty);
		set => SetValue(HeaderProperty, value);
	}
	/// <summary>Breite der Spalte; endlich und nicht negativ.</summary>
	public double Width
	{
		get => GetValue(WidthProperty);
		set => SetValue(WidthProperty, value);
	}
	/// <summary>Der dargestellte Wert eines Zeilenobjekts in dieser Spalte.</summary>
	public Func<object?, object?>? DisplayMemberBinding
	{
		get => GetValue(DisplayMemberBindingProperty);
		set => SetValue(DisplayMemberBindingProperty, value);
	}
	/// <summary>Vorlage der Zelle; sie setzt <see cref="DisplayMemberBinding"/> außer Kraft.</summary>
	public DataTemplate? CellTemplate
	{
		get => GetValue(CellTemplateProperty);
		set => SetValue(CellTemplateProperty, value);
	}

	/// <summary>Im Raster wirksame Breite: die auf <see cref="MaxBreite"/> begrenzte Breite.</summary>
	public double ActualWidth => Math.Min(Width, MaxBreite);

	/// <summary>
	/// A column not yet added to a GridView has no Besitzer, and the change is then dropped.
	/// </summary>
	private void Geaendert() => Besitzer?.Geaendert();
}

/// <summary>Ansicht einer ListView als Raster mit Kopfzeile.</summary>
public sealed class GridView : ViewBase
{
	public ObservableCollection<GridViewColumn> Columns { get; } = [];

	public GridView()
	{
		// Every column still in the list is reassigned this view as owner after each change, which
		// covers additions, moves and replacements alike; only the removed items have their owner
		// cleared.
		Columns.CollectionChanged += (_, e) =>
		{
			if (e.OldItems is not null)
				foreach (GridViewColumn spalte in e.OldItems)
					spalte.Besitzer = null;
			foreach (GridViewColumn spalte in Columns)
				spalte.Besitzer = this;
			Geaendert();
		};
	}

	/// <summary>Gesamtbreite aller Spalten.</summary>
	internal double Gesamtbreite
	{
		get
		{
			// Sums the capped widths, so columns of 100, 200 and 150000 give 100 + 200 + 100000 =
			// 100300.
			double summe = 0;
			foreach (GridViewColumn spalte in Columns)
				summe += spalte.ActualWidth;
			return summe;
		}
	}

	/// <summary>
	/// Makes the protected base notification reachable as internal, so GridViewColumn can forward
	/// its changes.
	/// </summary>
	internal new void Geaendert() => base.Geaendert();
}

/// <summary>Darstellung einer Zeile einer Rasteransicht: eine Zelle je Spalte.</summary>
internal sealed class GridViewRowPresenter : FrameworkElement
{
	/// <summary>Abstand zwischen zwei benachbarten Zellen.</summary>
	public const double Abstand = 6;

	/// <summary>
	/// _zellen and _spalten are parallel lists: index i holds the cell for the column at index i,
	/// and both always have the same length.
	/// </summary>
	private readonly List<UIElement> _zellen = [];
	private readonly List<GridViewColumn> _spalten = [];
	private GridView? _ansicht;

	/// <summary>Stellt je Spalte eine Zelle für das Zeilenobjekt bereit; überzählige Zellen
	/// werden entfernt.</summary>
	public void Zeige(GridView? ansicht, object? item)
	{
		_ansicht = ansicht;
		ObservableCollection<GridViewColumn>? spalten = ansicht?.Columns;
		int anzahl = spalten?.Count ?? 0;
		// Trims surplus cells from the end first, so the loop below only reuses or appends.
		while (_zellen.Count > anzahl)
		{
			RemoveVisualChild(_zellen[^1]);
			_zellen.RemoveAt(_zellen.Count - 1);
			_spalten.RemoveAt(_spalten.Count - 1);
		}
		for (int i = 0; i < anzahl; i++)
		{
			GridViewColumn spalte = spalten![i];
			UIElement zelle;
			// An existing ContentPresenter is reused only when it already carries the same
			// template; otherwise a new presenter replaces it.
			if (spalte.CellTemplate is { } vorlage)
			{
				zelle = (_zellen.Count > i && _zellen[i] is ContentPresenter vorhanden
					&& vorhanden.ContentTemplate == vorlage)
					? vorhanden : new ContentPresenter { ContentTemplate = vorlage };
				((ContentPresenter)zelle).Content = item;
			}
			else
			{
				// The text branch reuses an existing Zelltext at this index; a ContentPresenter
				// left over from a template column is replaced.
				zelle = _zellen.Count > i && _zellen[i] is Zelltext text ? text
					: new Zelltext { TextAlignment = TextAusrichtung.Links | TextAusrichtung.OsKonform | TextAusrichtung.Begrenzen };
				string wert = "";
				// A null item or a column without a binding shows an empty cell.
				if (item is not null && spalte.DisplayMemberBinding is { } binding)
				{
					// The exception filter swallows the error only when Anwendung.Melde returns
					// true, leaving the cell empty; otherwise the exception propagates.
					try { wert = Convert.ToString(binding(item), System.Globalization.CultureInfo.CurrentCulture) ?? ""; }
					catch (Exception fehler) when (Anwendung.Melde(fehler)) { }
				}
				((Zelltext)zelle).Text = wert;
			}

			// The visual tree is touched only when the cell object actually changed, so re-showing
			// the same row keeps its children.
			if (i < _zellen.Count)
			{
				if (_zellen[i] != zelle)
				{
					RemoveVisualChild(_zellen[i]);
					_zellen[i] = zelle;
					AddVisualChild(zelle);
				}
				_spalten[i] = spalte;
			}
			else
			{
				_zellen.Add(zelle);
				_spalten.Add(spalte);
				AddVisualChild(zelle);
			}
		}
		InvalidateMeasure();
	}

	protected override Size MeasureOverride(Size verfuegbar)
	{
		double hoehe = 0, breite = 0;
		for (int i = 0; i < _zellen.Count; i++)
		{
			double spaltenBreite = _spalten[i].ActualWidth;
			// Each cell gets the column width minus Abstand on both sides: a 100-wide column gives
			// 88, and a 10-wide column is clamped to 0 rather than -2.
			_zellen[i].Measure(new Size(Math.Max(0, spaltenBreite - Abstand * 2), verfuegbar.Height));
			hoehe = Math.Max(hoehe, _zellen[i].DesiredSize.Height);
			breite += spaltenBreite;
		}
		// The desired size is the sum of the column widths by the tallest cell, the same total as
		// GridView.Gesamtbreite.
		return new(breite, hoehe);
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		double x = 0;
		for (int i = 0; i < _zellen.Count; i++)
		{
			double spaltenBreite = _spalten[i].ActualWidth;
			// Cells start Abstand inside their column: with columns of 100 and 50, the first cell
			// sits at x 6 with width 88 and the second at x 106 with width 38.
			_zellen[i].Arrange(new(x + Abstand, 0, Math.Max(0, spaltenBreite - Abstand * 2), endgroesse.Height));
			x += spaltenBreite;
		}
		return endgroesse;
	}
}

/// <summary>Kopfzeile einer Rasteransicht mit verschiebbaren Spaltengrenzen.</summary>
public sealed class GridViewHeaderRowPresenter : FrameworkElement
{
	/// <summary>Breite der an der Spaltengrenze liegenden Zugzone.</summary>
	public const double KantenBreite = 4.0;
	/// <summary>
	/// Fallback brushes, used only when the theme resource lookup in OnRender finds nothing.
	/// </summary>
	private static readonly SolidColorBrush Grund = new(Color.FromRgb(0xF5, 0xF5, 0xF5));
	private static readonly SolidColorBrush Linie = new(Color.FromRgb(0xC8, 0xC8, 0xC8));

	private readonly List<GridViewColumnHeader> _koepfe = [];
	private ListView? _liste;
	private double _versatz;
	/// <summary>
	/// Drag state: _ziehen is the column being resized, while _startX and _startBreite record the
	/// pointer X and the column width at the press.
	/// </summary>
	private GridViewColumn? _ziehen;
	private double _startX;
	private double _startBreite;
	/// <summary>
	/// Header under the press, set only when the press was not on a boundary; Losgelassen decides
	/// from it whether a click happened.
	/// </summary>
	private GridViewColumnHeader? _gedrueckt;

	public GridViewHeaderRowPresenter()
	{
		ClipToBounds = true;
		// Stays hidden until Verbinde finds that the list's view is a GridView.
		Visibility = Visibility.Collapsed;
	}

	static GridViewHeaderRowPresenter()
	{
		// Class handlers on the preview pointer events let the presenter catch a press before its
		// header children handle it.
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GridViewHeaderRowPresenter),
			UIElement.PreviewPointerPressedEvent,
			new RoutedEventHandler<PointerEventArgs>((s, e) => ((GridViewHeaderRowPresenter)s).Gedrueckt(e)), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GridViewHeaderRowPresenter),
			UIElement.PreviewPointerMovedEvent,
			new RoutedEventHandler<PointerEventArgs>((s, e) => ((GridViewHeaderRowPresenter)s).Bewegt(e)), false);
		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(GridViewHeaderRowPresenter),
			UIElement.PreviewPointerReleasedEvent,
			new RoutedEventHandler<PointerEventArgs>((s, e) => ((GridViewHeaderRowPresenter)s).Losgelassen(e)), false);
	}

	private GridView? Ansicht => _liste?.View as GridView;

	/// <summary>Verbindet den Darsteller mit der Liste.</summary>
	internal void Verbinde(ListView liste)
	{
		// Existing header cells are reused in order, surplus ones removed and missing ones
		// appended, then each is pointed at its column.
		_liste = liste;
		ObservableCollection<GridViewColumn>? spalten = Ansicht?.Columns;
		int anzahl = spalten?.Count ?? 0;
		while (_koepfe.Count > anzahl)
		{
			RemoveVisualChild(_koepfe[^1]);
			_koepfe.RemoveAt(_koepfe.Count - 1);
		}
		for (int i = 0; i < anzahl; i++)
		{
			if (i == _koepfe.Count)
			{
				GridViewColumnHeader kopf = new();
				_koepfe.Add(kopf);
				AddVisualChild(kopf);
			}
			_koepfe[i].Zeige(spalten![i]);
		}
		Visibility = Ansicht is null ? Visibility.Collapsed : Visibility.Visible;
		InvalidateMeasure();
	}

	internal void SetzeVersatz(double versatz)
	{
		// Skips the re-arrange when the offset did not change.
		if (versatz == _versatz)
			return;
		_versatz = versatz;
		InvalidateArrange();
	}

	public IReadOnlyList<GridViewColumnHeader> Koepfe => _koepfe;

	// ----- Layout -----------------------------------------------------------------------------

	protected override Size MeasureOverride(Size verfuegbar)
	{
		double hoehe = 0, breite = 0;
		foreach (GridViewColumnHeader kopf in _koepfe)
		{
			// Each header is measured at its column width with unbounded height, so the row is as
			// tall as the tallest header.
			kopf.Measure(new Size(kopf.Spalte?.ActualWidth ?? 0, double.PositiveInfinity));
			hoehe = Math.Max(hoehe, kopf.DesiredSize.Height);
			breite += kopf.Spalte?.ActualWidth ?? 0;
		}
		// Unbegrenzt gemessen wird die Gesamtbreite der Spalten statt der unendlichen
		// Anforderung zurückgegeben.
		return new(double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : breite, hoehe);
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		// Headers are laid out starting at minus the offset so they scroll horizontally with the
		// rows; ClipToBounds hides whatever is shifted past the edges.
		double x = -_versatz;
		foreach (GridViewColumnHeader kopf in _koepfe)
		{
			double spaltenBreite = kopf.Spalte?.ActualWidth ?? 0;
			kopf.Arrange(new(x, 0, spaltenBreite, endgroesse.Height));
			x += spaltenBreite;
		}
		return endgroesse;
	}

	protected override void OnRender(DrawingContext dc)
	{
		double breite = Bounds.Width, hoehe = Bounds.Height;
		if (breite <= 0 || hoehe <= 0)
			return;
		dc.DrawRectangle(this.FindResource<Brush>(ThemeFarben.GitterKopf) ?? Grund, null, new(0, 0, breite, hoehe));
		dc.DrawRectangle(this.FindResource<Brush>(ThemeFarben.GitterLinie) ?? Linie, null, new(0, hoehe - 1, breite, 1));
	}

	// ----- Spaltengrenzen ---------------------------------------------------------------------

	/// <summary>Liefert den Index der Kopfzelle, deren rechte Grenze unter dem Mauszeiger liegt.</summary>
	private int KanteBei(double x)
	{
		// Walks the right boundaries of the columns and accepts a pointer within KantenBreite on
		// either side. With offset 0 and widths 100 and 80, x 103 gives index 0 and x 178 gives
		// index 1. When boundaries lie closer together than that, the lower index wins.
		double grenze = -_versatz;
		for (int i = 0; i < _koepfe.Count; i++)
		{
			grenze += _koepfe[i].Spalte?.ActualWidth ?? 0;
			if (Math.Abs(x - grenze) <= KantenBreite)
				return i;
		}
		return -1;
	}

	private void Gedrueckt(PointerEventArgs e)
	{
		// Only an unhandled left-button press is used.
		if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
			return;
		Point p = e.PositionIn(this);
		int index = KanteBei(p.X);
		if (index >= 0 && _koepfe[index].Spalte is { } spalte)
		{
			(_ziehen, _startX, _startBreite) = (spalte, p.X, spalte.Width);
		}
		else
		{
			_gedrueckt = null;
			// Walks up from the event source to this presenter; the last header met, the one
			// nearest the presenter, becomes the pressed header.
			for (Visual? element = e.Source as Visual; element is not null && element != this; element = element.VisualParent)
				if (element is GridViewColumnHeader kopf)
					_gedrueckt = kopf;
		}
		// Capture keeps move and release events coming here while the pointer leaves the row; the
		// press is marked handled only if capture succeeded.
		if (CapturePointer(e.ZeigerId))
			e.Handled = true;
	}

	private void Bewegt(PointerEventArgs e)
	{
		Point p = e.PositionIn(this);
		if (_ziehen is { } spalte)
		{
			// The new width is the start width plus the pointer's travel, clamped to 0..MaxBreite:
			// starting at 100 and pressed at x 200, moving to x 150 gives 50.
			spalte.Width = Math.Clamp(_startBreite + (p.X - _startX), 0, GridViewColumn.MaxBreite);
			e.Handled = true;
			return;
		}
		// With no drag active, only the cursor changes, to the resize shape while the pointer is
		// over a boundary.
		Cursor = KanteBei(p.X) >= 0 ? Eingabe.Cursors.SizeWE : null;
	}

	private void Losgelassen(PointerEventArgs e)
	{
		// The pressed header is kept in a local because the fields are reset before the click
		// test.
		GridViewColumnHeader? gedrueckt = _gedrueckt;
		_ziehen = null;
		_gedrueckt = null;
		ReleasePointerCapture(e.ZeigerId);
		if (gedrueckt?.Spalte is not { } spalte)
			return;
		// A click is reported only if the release lands inside the pressed header, so dragging off
		// the header before releasing produces no click.
		Point p = e.PositionIn(gedrueckt);
		if (p.X >= 0 && p.Y >= 0 && p.X < gedrueckt.Bounds.Width && p.Y < gedrueckt.Bounds.Height)
			_liste?.KopfGeklickt(spalte);
		e.Handled = true;
	}
}

/// <summary>Kopfzelle einer Rasteransicht.</summary>
public sealed class GridViewColumnHeader : FrameworkElement
{
	private readonly Zelltext _text = new();
	private UIElement? _element;

	public GridViewColumnHeader()
	{
		// The text child is always present; an element header is added next to it, and measure and
		// arrange use whichever of the two is active.
		AddVisualChild(_text);
		Automation.Rolle = AutomationRolle.Spaltenkopf;
	}

	/// <summary>Die von der Kopfzelle dargestellte Spalte.</summary>
	public GridViewColumn? Spalte { get; private set; }
	/// <summary>Darstellungstext des Kopfes.</summary>
	public string Text => _text.Text;

	internal void Zeige(GridViewColumn spalte)
	{
		Spalte = spalte;
		object? header = spalte.Header;
		if (header is UIElement element)
		{
			if (_element != element)
			{
				if (_element is not null)
					RemoveVisualChild(_element);
				// The element is added only if it has no visual parent yet.
				if (element.VisualParent is null)
					AddVisualChild(element);
				_element = element;
			}
			_text.Text = "";
		}
		else
		{
			if (_element is not null)
				RemoveVisualChild(_element);
			_element = null;
			// Non-element headers are shown as text; a null header becomes an empty string.
			_text.Text = Convert.ToString(header, System.Globalization.CultureInfo.CurrentCulture) ?? "";
		}
		// Element headers leave the text empty, so their automation name is empty too.
		Automation.Name = _text.Text;
		InvalidateMeasure();
	}

	/// <summary>
	/// The whole rectangle counts as a hit, including the parts where nothing is drawn, so the
	/// press walk in the header row can find this header.
	/// </summary>
	protected override bool HitTestCore(Point lokal) =>
		lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

	protected override Size MeasureOverride(Size verfuegbar)
	{
		UIElement inhalt = _element ?? _text;
		// Content gets 6 units of padding on each side and 8 units of extra height: a 100-wide
		// header measures its content at 88.
		inhalt.Measure(new Size(Math.Max(0, verfuegbar.Width - 12), verfuegbar.Height));
		return new(verfuegbar.Width, inhalt.DesiredSize.Height + 8);
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		(_element ?? _text).Arrange(new(6, 0, Math.Max(0, endgroesse.Width - 12), endgroesse.Height));
		return endgroesse;
	}

	protected override void OnRender(DrawingContext dc)
	{
		// Trennstrich am rechten Rand der Kopfzelle.
		if (Bounds.Width > 1)
			dc.DrawRectangle(this.FindResource<Brush>(ThemeFarben.GitterLinie)
				?? new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8)),
				null, new(Bounds.Width - 1, 0, 1, Bounds.Height));
	}
}
