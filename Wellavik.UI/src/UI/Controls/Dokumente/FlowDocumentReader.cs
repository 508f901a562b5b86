namespace Wellavik.UI.Controls.Dokumente;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Zeigt ein Flussdokument umbrochen, als Seiten oder fortlaufend.
/// </summary>
public class FlowDocumentReader : Control
{
	/// <summary>
	/// Das anzuzeigende Dokument.
	/// </summary>
	public static readonly WellavikProperty<FlowDocument?> DocumentProperty = WellavikProperty.Register<FlowDocumentReader, FlowDocument?>(
		nameof(Document),
		new PropertyMetadata<FlowDocument?>(null)
		{
			Geaendert = static (o, _, _) => ((FlowDocumentReader)o).Uebernimm()
		});

	/// <summary>
	/// Die Darstellung des Dokuments.
	/// </summary>
	public static readonly WellavikProperty<FlowDocumentReaderViewingMode> ViewingModeProperty = WellavikProperty.Register<FlowDocumentReader, FlowDocumentReaderViewingMode>(
		nameof(ViewingMode),
		new PropertyMetadata<FlowDocumentReaderViewingMode>(FlowDocumentReaderViewingMode.Page)
		{
			Validierung = static m => (byte)m <= 2,
			Geaendert = static (o, _, _) => ((FlowDocumentReader)o).Uebernimm()
		});

	/// <summary>
	/// Der Zoomfaktor der Ansicht.
	/// </summary>
	public static readonly WellavikProperty<double> ZoomProperty = WellavikProperty.Register<FlowDocumentReader, double>(
		nameof(Zoom),
		new PropertyMetadata<double>(1)
		{
			Begrenzung = static (_, z) => double.IsFinite(z) ? Math.Clamp(z, 0.2, 5) : 1,
			Geaendert = static (o, _, _) => ((FlowDocumentReader)o).Uebernimm()
		});

	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<FlowDocumentReader>((c, k) => c.Aufbau(k));

	private FlowDocumentPageViewer? _seiten;
	private FlowDocumentScrollViewer? _rollend;
	private TextBox? _suchfeld;
	private (Paragraph Absatz, int Anfang, int Länge)? _fund;

	static FlowDocumentReader()
	{
		Wellavik.UI.Ereignisse.EventManager.RegisterClassHandler<Wellavik.UI.Eingabe.KeyEventArgs>(typeof(FlowDocumentReader), UIElement.KeyDownEvent,
			static (s, e) =>
			{
				FlowDocumentReader r = (FlowDocumentReader)s;
				// Keys already handled elsewhere are left alone.
				if (e.Handled)
					return;
				// An empty search text makes Find return false, so F3 then stays unhandled.
				if (e.Key == Wellavik.UI.Eingabe.Key.F && e.Modifikatoren == Wellavik.UI.Eingabe.ModifierKeys.Control)
					e.Handled = r._suchfeld?.Focus() == true;
				else if (e.Key == Wellavik.UI.Eingabe.Key.F3 && e.Modifikatoren == Wellavik.UI.Eingabe.ModifierKeys.None)
					e.Handled = r.Find(r._suchfeld?.Text ?? "");
				else if (e.Key == Wellavik.UI.Eingabe.Key.Enter && e.Source == r._suchfeld)
					e.Handled = r.Find(r._suchfeld!.Text);
			});
	}

	/// <summary>
	/// Erstellt einen Leser für Flussdokumente.
	/// </summary>
	public FlowDocumentReader()
	{
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Gruppe;
	}

	/// <summary>
	/// Das anzuzeigende Dokument.
	/// </summary>
	/// <value>
	/// Das Dokument.
	/// </value>
	public FlowDocument? Document
	{
		get => GetValue<FlowDocument?>(DocumentProperty);
		set => SetValue(DocumentProperty, value);
	}

	/// <summary>
	/// Die Darstellung des Dokuments.
	/// </summary>
	/// <value>
	/// Die Darstellung.
	/// </value>
	public FlowDocumentReaderViewingMode ViewingMode
	{
		get => GetValue<FlowDocumentReaderViewingMode>(ViewingModeProperty);
		set => SetValue(ViewingModeProperty, value);
	}

	/// <summary>
	/// Der Zoomfaktor der Ansicht.
	/// </summary>
	/// <value>
	/// Der Zoomfaktor.
	/// </value>
	public double Zoom
	{
		get => GetValue<double>(ZoomProperty);
		set => SetValue(ZoomProperty, value);
	}

	/// <summary>
	/// Die Seitenansicht des Lesers.
	/// </summary>
	/// <value>
	/// Die Seitenansicht oder <c>null</c>.
	/// </value>
	public FlowDocumentPageViewer? Seitenansicht => _seiten;

	/// <summary>
	/// Die Rollansicht des Lesers.
	/// </summary>
	/// <value>
	/// Die Rollansicht oder <c>null</c>.
	/// </value>
	public FlowDocumentScrollViewer? Rollansicht => _rollend;

	/// <summary>
	/// Der letzte Treffer der Suche.
	/// </summary>
	/// <value>
	/// Absatz, Anfang und Länge des Treffers oder <c>null</c>.
	/// </value>
	public (Paragraph Absatz, int Anfang, int Länge)? Fund => _fund;

	/// <summary>
	/// Die standardmässige Gestalt des Steuerelements, falls keine besondere gesetzt ist.
	/// </summary>
	/// <value>
	/// Die standardmässige Gestalt.
	/// </value>
	protected override ControlTemplate StandardVorlage => Standard;

	private UIElement Aufbau(VorlagenKontext k)
	{
		_seiten = new FlowDocumentPageViewer();
		_rollend = new FlowDocumentScrollViewer();
		_suchfeld = new TextBox { Width = 200, PlaceholderText = Standardtexte.Text(Standardtext.Suchen) };
		_suchfeld.Automation.Name = Standardtexte.Text(Standardtext.Suchen);
		var suche = new Wellavik.UI.Layout.StackPanel { Orientation = Wellavik.UI.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(4), Children = { _suchfeld } };
		Wellavik.UI.Layout.DockPanel.SetDock(suche, Wellavik.UI.Layout.Dock.Top);
		var mitte = new Wellavik.UI.Layout.Grid { Children = { _seiten, _rollend } };
		Uebernimm();
		return new Wellavik.UI.Layout.DockPanel { Children = { suche, mitte } };
	}

	private void Uebernimm()
	{
		// Property changes can arrive before the template is applied. They are ignored here and
		// picked up when Aufbau calls this method.
		if (_seiten == null || _rollend == null)
			return;
		bool rollend = ViewingMode == FlowDocumentReaderViewingMode.Scroll;
		// Only the visible viewer holds the document and the other gets null, so one document is
		// never attached to both at once.
		_seiten.Document = rollend ? null : Document;
		_rollend.Document = rollend ? Document : null;
		_seiten.ZweiSeiten = ViewingMode == FlowDocumentReaderViewingMode.TwoPage;
		_seiten.Visibility = rollend ? Visibility.Collapsed : Visibility.Visible;
		_rollend.Visibility = rollend ? Visibility.Visible : Visibility.Collapsed;
		// Zoom is already clamped to 0.2..5, with non-finite values replaced by 1.
		_seiten.Zoom = Zoom;
		_rollend.Zoom = Zoom;
	}

	/// <summary>
	/// Druckt das Dokument.
	/// </summary>
	public Task<bool> PrintAsync() => FlowDocumentPaginator.Drucke(this, Document);

	/// <summary>
	/// Sucht ausgehend von der letzten Stelle nach dem Text.
	/// </summary>
	/// <param name="text">Der gesuchte Text.</param>
	/// <returns>
	/// <c>true</c> falls ein Treffer gefunden wurde, sonst <c>false</c>.
	/// </returns>
	public bool Find(string text)
	{
		if (string.IsNullOrEmpty(text) || Document is not { } dokument)
			return false;
		List<Paragraph> absaetze = new();
		Sammle(dokument.Blocks, absaetze, 0);
		// If the last hit's paragraph is gone, IndexOf gives -1 and the search starts at paragraph
		// 0.
		int beginn = _fund is { } f ? absaetze.IndexOf(f.Absatz) : 0;
		// Starting one past the last hit makes repeated searches move on instead of finding it
		// again.
		int ab = _fund is { } g ? g.Anfang + 1 : 0;
		// This makes Count + 1 passes, so the start paragraph is searched again at the end from
		// position 0 to catch hits before the old one. With 3 paragraphs and beginn 1 the order is
		// 1, 2, 0, 1.
		for (int v = 0; v <= absaetze.Count; v++)
		{
			// Math.Max(1, …) keeps the modulo from dividing by zero before the empty check below.
			int index = (Math.Max(0, beginn) + v) % Math.Max(1, absaetze.Count);
			if (absaetze.Count == 0)
				break;
			string alles = absaetze[index].Sammle(new List<(int, int, Inline)>());
			// Only the first pass starts at ab. Math.Min keeps that start within the text if the
			// paragraph got shorter, since IndexOf throws past the length.
			int treffer = alles.IndexOf(text, v == 0 ? Math.Min(ab, alles.Length) : 0, StringComparison.OrdinalIgnoreCase);
			if (treffer >= 0)
			{
				_fund = (absaetze[index], treffer, text.Length);
				InSicht(absaetze[index]);
				return true;
			}
		}
		// Clearing the hit makes the next search start again at the first paragraph.
		_fund = null;
		return false;
	}

	private void InSicht(Paragraph absatz)
	{
		if (ViewingMode == FlowDocumentReaderViewingMode.Scroll)
		{
			if (_rollend?.Ansicht is { } ansicht && _rollend.Rollbereich is { } bereich)
				bereich.ScrollToVerticalOffset(ansicht.AbsatzRechteck(absatz).Y * Zoom);
			return;
		}
		if (_seiten?.Satz is not { } s)
			return;
		// There is no break, so if the paragraph has several layout entries, the last one decides
		// the page.
		foreach (SatzAbsatz sa in s.Absaetze)
			if (ReferenceEquals(sa.Absatz, absatz))
				_seiten.GoToPage(_seiten.SeiteBei(sa.Ursprung.Y));
	}

	private static void Sammle(BlockCollection bloecke, List<Paragraph> ziel, int tiefe)
	{
		// Nesting deeper than 64 levels is not searched, which bounds the recursion.
		if (tiefe >= 64)
			return;
		// Paragraphs are collected in document order, and block kinds other than these four are
		// skipped.
		foreach (Block b in bloecke)
		{
			switch (b)
			{
				case Paragraph p:
					ziel.Add(p);
					break;
				case Section s:
					Sammle(s.Blocks, ziel, tiefe + 1);
					break;
				case List l:
					foreach (ListItem i in l.ListItems)
						Sammle(i.Blocks, ziel, tiefe + 1);
					break;
				case Table t:
					foreach (TableRowGroup g in t.RowGroups)
						foreach (TableRow z in g.Rows)
							foreach (TableCell c in z.Cells)
								Sammle(c.Blocks, ziel, tiefe + 1);
					break;
			}
		}
	}
}
