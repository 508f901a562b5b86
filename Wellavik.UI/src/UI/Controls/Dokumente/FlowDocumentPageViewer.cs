namespace Wellavik.UI.Controls.Dokumente;

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

/// <summary>
/// Ein Dokument, das wie Papier in festen, lesbaren Seiten nebeneinanderliegt.
/// </summary>
public partial class FlowDocumentPageViewer : Control
{
	/// <summary>
	/// Das Standardblatt: A4 hoch bei 96 Bildpunkt je Zoll.
	/// </summary>
	public static readonly Wellavik.UI.Media.Size A4 = new(794, 1123);

	/// <summary>
	/// Das Blatt des Dokuments: seine Seitenbreite und -höhe, wo sie gesetzt sind, sonst die von <see cref="A4"/>.
	/// </summary>
	private static Wellavik.UI.Media.Size Blatt(FlowDocument dokument) =>
		new(double.IsNaN(dokument.PageWidth) ? A4.Width : dokument.PageWidth,
			double.IsNaN(dokument.PageHeight) ? A4.Height : dokument.PageHeight);
	/// <summary>
	/// Das Dokument, dessen Seiten gezeigt werden.
	/// </summary>
	public static readonly WellavikProperty<FlowDocument?> DocumentProperty = WellavikProperty.Register<FlowDocumentPageViewer, FlowDocument?>(
		nameof(Document),
		new PropertyMetadata<FlowDocument?>(null)
		{
			Geaendert = (o, alt, neu) => ((FlowDocumentPageViewer)o).DokumentGewechselt(alt, neu)
		});

	/// <summary>
	/// Der Zoomfaktor, also die Vergrösserung der Anzeige.
	/// </summary>
	public static readonly WellavikProperty<double> ZoomProperty = WellavikProperty.Register<FlowDocumentPageViewer, double>(
		nameof(Zoom),
		new PropertyMetadata<double>(1)
		{
			Begrenzung = static (_, z) => double.IsFinite(z) ? Math.Clamp(z, 0.1, 10) : 1,
			Geaendert = static (o, _, _) => ((FlowDocumentPageViewer)o).InvalidateMeasure()
		});

	/// <summary>
	/// Ob immer zwei Seiten nebeneinander gezeigt werden, wie bei aufgeschlagenem Buch.
	/// </summary>
	public static readonly WellavikProperty<bool> ZweiSeitenProperty = WellavikProperty.Register<FlowDocumentPageViewer, bool>(
		nameof(ZweiSeiten),
		new PropertyMetadata<bool>(false)
		{
			Geaendert = static (o, _, _) => ((FlowDocumentPageViewer)o).Neu()
		});

	private readonly SeitenFlaeche _links;
	private readonly SeitenFlaeche _rechts;
	private readonly Wellavik.UI.Layout.LayoutTransformControl _zoom;
	private readonly Wellavik.UI.Layout.StackPanel _blaetter;
	private List<DokumentSeite> _seiten = new();
	private DokumentSatz? _satz;
	private int _stand = -1;
	private int _seite = 1;

	static FlowDocumentPageViewer()
	{
		UIElement.FocusableProperty.OverrideMetadata(typeof(FlowDocumentPageViewer), true);
		Wellavik.UI.Ereignisse.EventManager.RegisterClassHandler<Wellavik.UI.Eingabe.KeyEventArgs>(typeof(FlowDocumentPageViewer), UIElement.KeyDownEvent,
			static (s, e) => ((FlowDocumentPageViewer)s).Taste(e));
	}

	// <summary>
	// Erstellt einen Seitenweiser.
	// </summary>
	public FlowDocumentPageViewer()
	{
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Gruppe;
		using (Wellavik.UI.Lizenzierung.Lizenzwaechter.Innen())
		{
			_links = new SeitenFlaeche();
			_rechts = new SeitenFlaeche();
			_zoom = new Wellavik.UI.Layout.LayoutTransformControl();
			_blaetter = new Wellavik.UI.Layout.StackPanel { Orientation = Wellavik.UI.Layout.Orientation.Horizontal, Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };
		}
		_blaetter.Children.Add(_links);
		_blaetter.Children.Add(_rechts);
		_zoom.Child = _blaetter;
		AddVisualChild(_zoom);
		Neu();
	}

	/// <summary>
	/// Das Dokument, dessen Seiten gezeigt werden.
	/// </summary>
	/// <value>
	/// Das Dokument oder <c>null</c>.
	/// </value>
	public FlowDocument? Document
	{
		get => GetValue<FlowDocument?>(DocumentProperty);
		set => SetValue(DocumentProperty, value);
	}

	/// <summary>
	/// Der Zoomfaktor, also die Vergrösserung der Anzeige.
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
	/// Ob immer zwei Seiten nebeneinander gezeigt werden, wie bei aufgeschlagenem Buch.
	/// </summary>
	/// <value>
	/// <c>true</c> falls Doppelseiten gezeigt werden, sonst <c>false</c>.
	/// </value>
	public bool ZweiSeiten
	{
		get => GetValue<bool>(ZweiSeitenProperty);
		set => SetValue(ZweiSeitenProperty, value);
	}

	/// <summary>
	/// Die Anzahl der Seiten des Dokuments.
	/// </summary>
	/// <value>
	/// Die Anzahl der Seiten.
	/// </value>
	public int PageCount => _seiten.Count;

	/// <summary>
	/// Die Nummer der ersten der angezeigten Seiten.
	/// </summary>
	/// <value>
	/// Die Seitennummer von 1 an.
	/// </value>
	public int MasterPageNumber => _seite;

	/// <summary>
	/// Die Seiten des Dokuments.
	/// </summary>
	/// <value>
	/// Die Seiten.
	/// </value>
	public IReadOnlyList<DokumentSeite> Seiten => _seiten;

	/// <summary>
	/// Tritt ein, sobald eine andere Doppelseite aufgeschlagen ist.
	/// </summary>
	public event System.EventHandler? SeiteGewechselt;

	/// <summary>
	/// Ob sich blättern lässt.
	/// </summary>
	/// <returns>
	/// <c>true</c> falls es weitere Seiten gibt.
	/// </returns>
	public bool CanGoToNextPage => _seite + (ZweiSeiten ? 2 : 1) <= _seiten.Count;

	/// <summary>
	/// Ob sich zurückblättern lässt.
	/// </summary>
	/// <returns>
	/// <c>true</c> falls es vorhergehende Seiten gibt.
	/// </returns>
	public bool CanGoToPreviousPage => _seite > 1;

	/// <summary>
	/// Schlägt die nächste Doppelseite auf.
	/// </summary>
	public void NextPage()
	{
		if (CanGoToNextPage)
			GoToPage(_seite + (ZweiSeiten ? 2 : 1));
	}

	/// <summary>
	/// Schlägt die vorhergehende Doppelseite auf.
	/// </summary>
	public void PreviousPage()
	{
		if (CanGoToPreviousPage)
			GoToPage(_seite - (ZweiSeiten ? 2 : 1));
	}

	/// <summary>
	/// Schlägt die erste Seite auf.
	/// </summary>
	public void FirstPage() => GoToPage(1);

	/// <summary>
	/// Schlägt die letzte Seite auf.
	/// </summary>
	public void LastPage() => GoToPage(_seiten.Count);

	/// <summary>
	/// Druckt das Dokument.
	/// </summary>
	public Task<bool> PrintAsync() => FlowDocumentPaginator.Drucke(this, Document);

	/// <summary>
	/// Schlägt die Seite mit der angegebenen Nummer auf.
	/// </summary>
	/// <param name="nummer">Die Seitennummer von 1 an.</param>
	public void GoToPage(int nummer)
	{
		int ziel = Math.Clamp(nummer, 1, Math.Max(1, _seiten.Count));
		if (ZweiSeiten && ziel % 2 == 0)
			ziel--;
		if (ziel == _seite)
			return;
		_seite = ziel;
		Neu();
		SeiteGewechselt?.Invoke(this, System.EventArgs.Empty);
	}

	// <summary>
	// Die Nummer der Seite, in deren senkrechtem Bereich ein Punkt liegt.
	// </summary>
	internal int SeiteBei(double y)
	{
		foreach (DokumentSeite s in _seiten)
			if (y >= s.Oben && y < s.Unten)
				return s.Nummer;
		return _seiten.Count;
	}

	// <summary>
	// Der zuletzt berechnete Satz des Dokuments.
	// </summary>
	internal DokumentSatz? Satz => _satz;

	private void DokumentGewechselt(FlowDocument? alt, FlowDocument? neu)
	{
		if (alt != null)
			alt.Geaendert -= Geaendert;
		if (neu != null)
			neu.Geaendert += Geaendert;
		_satz = null;
		_stand = -1;
		_seite = 1;
		InvalidateMeasure();
	}

	private void Geaendert(object? s, System.EventArgs e) => InvalidateMeasure();

	private protected override void SchreibrichtungGeaendert()
	{
		_stand = -1;
		InvalidateMeasure();
	}

	/// <summary>
	/// Ermittelt die wünschenswerte Grösse anhand des Platzbedarfs der Seiten.
	/// </summary>
	/// <param name="verfuegbar">Die verfügbare Grösse.</param>
	/// <returns>
	/// Die wünschenswerte Grösse.
	/// </returns>
	protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
	{
		FlowDocument? dokument = Document;
		if (dokument != null && (_satz == null || _stand != dokument.Stand))
		{
			Wellavik.UI.Media.Size blatt = Blatt(dokument);
			Thickness rand = dokument.PagePadding;
			DokumentSatz satz = DokumentSatz.Setze(this, dokument, blatt.Width, false);
			_satz = satz;
			_seiten = FlowDocumentPaginator.Seiten(satz, Math.Max(1, blatt.Height - rand.Top - rand.Bottom));
			_stand = dokument.Stand;
			_seite = Math.Clamp(_seite, 1, Math.Max(1, _seiten.Count));
			Neu();
		}
		else if (dokument == null && _seiten.Count > 0)
		{
			_satz = null;
			_seiten = new List<DokumentSeite>();
			Neu();
		}

		_zoom.LayoutTransform = Wellavik.UI.Media.Matrix.CreateScale(Zoom, Zoom);
		_zoom.Measure(verfuegbar);
		return new Wellavik.UI.Media.Size(
			double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : _zoom.DesiredSize.Width,
			double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : _zoom.DesiredSize.Height);
	}

	/// <summary>
	/// Teilt einem Kindelement den zugewiesenen Platz zu.
	/// </summary>
	/// <param name="endgroesse">Die endgültige Grösse.</param>
	/// <returns>
	/// Die tatsächlich verwendete Grösse.
	/// </returns>
	protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
	{
		_zoom.Arrange(new Wellavik.UI.Media.Rect(0, 0, endgroesse.Width, endgroesse.Height));
		return endgroesse;
	}

	private void Neu()
	{
		FlowDocument? dokument = Document;
		Wellavik.UI.Media.Size blatt = dokument != null ? Blatt(dokument) : A4;
		Thickness rand = dokument?.PagePadding ?? default;
		Stelle(_links, _seite, blatt, rand);
		Stelle(_rechts, _seite + 1, blatt, rand);
		_rechts.Visibility = ZweiSeiten && _seite + 1 <= _seiten.Count ? Visibility.Visible : Visibility.Collapsed;
		Automation.Name = _seiten.Count > 0
			? string.Format(System.Globalization.CultureInfo.InvariantCulture, Standardtexte.Text(Standardtext.SeiteVon), _seite, _seiten.Count)
			: "";
	}

	private void Stelle(SeitenFlaeche f, int nummer, Wellavik.UI.Media.Size blatt, Thickness rand)
	{
		f.Satz = _satz;
		f.Seite = nummer >= 1 && nummer <= _seiten.Count ? _seiten[nummer - 1] : default;
		f.Blatt = blatt;
		f.Rand = rand;
		f.InvalidateMeasure();
		f.InvalidateVisual();
	}

	private void Taste(Wellavik.UI.Eingabe.KeyEventArgs e)
	{
		if (e.Handled || e.Modifikatoren != Wellavik.UI.Eingabe.ModifierKeys.None)
			return;
		switch (e.Key)
		{
			case Wellavik.UI.Eingabe.Key.PageDown:
			case Wellavik.UI.Eingabe.Key.Right:
				NextPage();
				break;
			case Wellavik.UI.Eingabe.Key.PageUp:
			case Wellavik.UI.Eingabe.Key.Left:
				PreviousPage();
				break;
			case Wellavik.UI.Eingabe.Key.Home:
				FirstPage();
				break;
			case Wellavik.UI.Eingabe.Key.End:
				LastPage();
				break;
			default:
				return;
		}
		e.Handled = true;
	}
}
