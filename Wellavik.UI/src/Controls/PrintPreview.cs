/*
 * Shows one page of a Druckauftrag at a time inside a scalable frame, with header controls for
 * paging, zoom, paper format, orientation and printing. The template is built in code by Baue.
 * OnApplyTemplate looks up its named parts, moves event handlers onto them and pushes the current
 * job and zoom into them. Changes to Auftrag, AktuelleSeite or Zoom flow through their property
 * callbacks into ZeigeSeite or ZoomGeaendert, and both end in Knoepfe to refresh which controls
 * are enabled. Format and orientation edits write a new Einrichtung into the job; _intern keeps
 * the controls from writing back while they are being synced from the job.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Dienste;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine seitenweise Vorschau eines Druckauftrags mit Blättern, Zoom, Papierformat, Ausrichtung und
/// Druckknopf. Format und Ausrichtung ändern die Einrichtung des angezeigten Auftrags.
/// </summary>
public class PrintPreview : Control
{
	public static readonly WellavikProperty<Druckauftrag?> AuftragProperty =
		WellavikProperty.Register<PrintPreview, Druckauftrag?>(nameof(Auftrag),
			new PropertyMetadata<Druckauftrag?>(null)
				{ Geaendert = (o, _, _) => ((PrintPreview)o).AuftragGeaendert() });

	/// <summary>
	/// The limit function keeps the page between 1 and the job's Seitenzahl, or at 1 without a job.
	/// With 3 pages a request for 5 becomes 3 and a request for 0 becomes 1, so the paging handlers
	/// can simply step up or down.
	/// </summary>
	public static readonly WellavikProperty<int> AktuelleSeiteProperty =
		WellavikProperty.Register<PrintPreview, int>(nameof(AktuelleSeite),
			new PropertyMetadata<int>(1)
			{
				Begrenzung = (o, w) => Math.Clamp(w, 1, ((PrintPreview)o).Auftrag?.Seitenzahl ?? 1),
				Geaendert = (o, _, _) => ((PrintPreview)o).ZeigeSeite()
			});

	/// <summary>
	/// Non-finite requests such as NaN or infinity fall back to 1.0 rather than to a bound; finite
	/// requests are clamped to MinZoom..MaxZoom.
	/// </summary>
	public static readonly WellavikProperty<double> ZoomProperty =
		WellavikProperty.Register<PrintPreview, double>(nameof(Zoom),
			new PropertyMetadata<double>(1.0)
			{
				Begrenzung = (_, w) => double.IsFinite(w) ? Math.Clamp(w, MinZoom, MaxZoom) : 1.0,
				Geaendert = (o, _, _) => ((PrintPreview)o).ZoomGeaendert()
			});

	public const double MinZoom = 0.1;
	public const double MaxZoom = 4.0;
	/// <summary>
	/// Factor per zoom click: from 1.0 one step up gives 1.25 and one step down gives 0.8.
	/// </summary>
	private const double Schritt = 1.25;

	public PrintPreview()
	{
		Focusable = true;
		Automation.Rolle = AutomationRolle.Gruppe;
		Automation.Name = Standardtexte.Text(Standardtext.Druckvorschau);
	}

	public Druckauftrag? Auftrag
	{
		get => GetValue(AuftragProperty);
		set => SetValue(AuftragProperty, value);
	}

	public int AktuelleSeite
	{
		get => GetValue(AktuelleSeiteProperty);
		set => SetValue(AktuelleSeiteProperty, value);
	}

	public double Zoom
	{
		get => GetValue(ZoomProperty);
		set => SetValue(ZoomProperty, value);
	}

	/// <summary>
	/// Meldet nach dem Druck, ob er abgeschlossen (<see langword="true"/>) oder aufgegeben
	/// (<see langword="false"/>) wurde.
	/// </summary>
	public event EventHandler<bool>? Gedruckt;

	// --- Vorlage ---

	private static readonly ControlTemplate Standard =
		ControlTemplate.Fuer<PrintPreview>((_, k) => Baue(k));

	protected override ControlTemplate StandardVorlage => Standard;

	private Button? _zurueck;
	private Button? _weiter;
	private Button? _kleiner;
	private Button? _groesser;
	private Button? _drucken;
	private TextBlock? _seitentext;
	private TextBlock? _zoomtext;
	private ComboBox? _format;
	private CheckBox? _quer;
	private Border? _rahmen;
	/// <summary>
	/// Set while AuftragGeaendert syncs the format box and checkbox from the job, so FormatGewaehlt
	/// and QuerGewechselt ignore the events that the syncing raises.
	/// </summary>
	private bool _intern;
	/// <summary>
	/// True while DruckeAsync awaits the print service; it blocks a second print and keeps the
	/// print button disabled.
	/// </summary>
	private bool _druckt;

	/// <summary>Die skalierende Fassung der Seite.</summary>
	internal LayoutTransformControl? Massstab { get; private set; }

	internal Button? ZurueckKnopf => _zurueck;
	internal Button? WeiterKnopf => _weiter;
	internal Button? KleinerKnopf => _kleiner;
	internal Button? GroesserKnopf => _groesser;
	internal Button? DruckenKnopf => _drucken;
	internal ComboBox? FormatAuswahl => _format;
	internal CheckBox? QuerKnopf => _quer;
	/// <summary>
	/// The page border that ZeigeSeite places inside the frame, or null while no page is shown.
	/// </summary>
	internal Border? Seitenblatt => _rahmen?.Child as Border;
	internal string Seitentext => _seitentext?.Text ?? "";
	internal string Zoomtext => _zoomtext?.Text ?? "";

	/// <summary>
	/// Builds the default tree: a wrapping header of named parts docked on top, and below it a
	/// shaded area whose ScrollViewer holds the scaling control, which holds the page frame. The
	/// part names are the ones OnApplyTemplate looks up.
	/// </summary>
	private static UIElement Baue(VorlagenKontext k)
	{
		WrapPanel kopf = new WrapPanel { Margin = new Thickness(8, 8, 0, 0) };
		kopf.Children.Add(Symbolknopf(k, "PART_Zurueck", Symbole.ChevronLinks));
		kopf.Children.Add(k.Teil<TextBlock>("PART_Seitentext", new TextBlock
			{ MinWidth = 90, VerticalAlignment = VerticalAlignment.Center }));
		kopf.Children.Add(Symbolknopf(k, "PART_Weiter", Symbole.ChevronRechts));
		kopf.Children.Add(Symbolknopf(k, "PART_Kleiner", Symbole.Minus));
		kopf.Children.Add(k.Teil<TextBlock>("PART_Zoomtext", new TextBlock
			{ MinWidth = 44, VerticalAlignment = VerticalAlignment.Center }));
		kopf.Children.Add(Symbolknopf(k, "PART_Groesser", Symbole.Plus));
		kopf.Children.Add(k.Teil<ComboBox>("PART_Format", new ComboBox { MinWidth = 96 }));
		kopf.Children.Add(k.Teil<CheckBox>("PART_Quer", new CheckBox
			{ Content = Standardtexte.Text(Standardtext.Querformat), VerticalAlignment = VerticalAlignment.Center }));
		kopf.Children.Add(k.Teil<Button>("PART_Drucken", new Button
			{ Content = Standardtexte.Text(Standardtext.Drucken), Padding = new Thickness(12, 6, 12, 6) }));

		Border rahmen = k.Teil<Border>("PART_Rahmen", new Border
		{
			Margin = new Thickness(16),
			BorderThickness = new Thickness(1),
			BorderBrush = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top
		});
		LayoutTransformControl massstab = k.Teil<LayoutTransformControl>("PART_Massstab",
			new LayoutTransformControl { Child = rahmen });
		Border flaeche = new Border
		{
			Background = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0)),
			Child = new ScrollViewer
			{
				Content = massstab,
				HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
			}
		};

		DockPanel kern = new DockPanel();
		// Gives every header item the same right and bottom gap, so wrapped rows stay spaced.
		foreach (var kind in kopf.Children)
		{
			((FrameworkElement)kind).Margin = new Thickness(0, 0, 8, 8);
		}

		DockPanel.SetDock(kopf, Dock.Top);
		kern.Children.Add(kopf);
		kern.Children.Add(flaeche);
		return kern;
	}

	internal static Button Symbolknopf(VorlagenKontext k, string name, PathGeometry symbol) =>
		k.Teil<Button>(name, new Button
		{
			Content = new PathIcon { Data = symbol, Width = 12, Height = 12 },
			Padding = new Thickness(8, 6, 8, 6)
		});

	protected override void OnApplyTemplate()
	{
		base.OnApplyTemplate();
		// Detaches handlers from the previous template's parts before the fields are overwritten;
		// without this, re-applying a template would leave old parts wired to this control.
		Abmelden();

		// Every part is looked up as optional, and each later use checks for null, so a template
		// can leave out any of them.
		_zurueck = GetTemplateChild<Button>("PART_Zurueck", false);
		_weiter = GetTemplateChild<Button>("PART_Weiter", false);
		_kleiner = GetTemplateChild<Button>("PART_Kleiner", false);
		_groesser = GetTemplateChild<Button>("PART_Groesser", false);
		_drucken = GetTemplateChild<Button>("PART_Drucken", false);
		_seitentext = GetTemplateChild<TextBlock>("PART_Seitentext", false);
		_zoomtext = GetTemplateChild<TextBlock>("PART_Zoomtext", false);
		_format = GetTemplateChild<ComboBox>("PART_Format", false);
		_quer = GetTemplateChild<CheckBox>("PART_Quer", false);
		_rahmen = GetTemplateChild<Border>("PART_Rahmen", false);
		Massstab = GetTemplateChild<LayoutTransformControl>("PART_Massstab", false);

		if (_zurueck != null) { _zurueck.Automation.Name = Standardtexte.Text(Standardtext.VorherigeSeite); }
		if (_weiter != null) { _weiter.Automation.Name = Standardtexte.Text(Standardtext.NaechsteSeite); }
		if (_kleiner != null) { _kleiner.Automation.Name = Standardtexte.Text(Standardtext.Verkleinern); }
		if (_groesser != null) { _groesser.Automation.Name = Standardtexte.Text(Standardtext.Vergroessern); }

		if (_format != null)
		{
			_format.Automation.Name = Standardtexte.Text(Standardtext.Papierformat);
			_format.Items.Clear();
			// The box lists Seitenformat.Alle in order, so a box index is also an index into Alle;
			// FormatGewaehlt and AuftragGeaendert rely on this.
			foreach (Seitenformat format in Seitenformat.Alle)
			{
				_format.Items.Add(format.Name);
			}
		}

		// Pushes the current zoom and job into the new parts, since values set before the template
		// was applied had no parts to reach.
		Anmelden();
		ZoomGeaendert();
		AuftragGeaendert();
	}

	private void Anmelden()
	{
		if (_zurueck != null) { _zurueck.Click += SeiteZurueck; }
		if (_weiter != null) { _weiter.Click += SeiteWeiter; }
		if (_kleiner != null) { _kleiner.Click += Kleiner; }
		if (_groesser != null) { _groesser.Click += Groesser; }
		if (_drucken != null) { _drucken.Click += DruckenGeklickt; }
		if (_format != null) { _format.SelectionChanged += FormatGewaehlt; }
		if (_quer != null)
		{
			_quer.Checked += QuerGewechselt;
			_quer.Unchecked += QuerGewechselt;
		}
	}

	private void Abmelden()
	{
		if (_zurueck != null) { _zurueck.Click -= SeiteZurueck; }
		if (_weiter != null) { _weiter.Click -= SeiteWeiter; }
		if (_kleiner != null) { _kleiner.Click -= Kleiner; }
		if (_groesser != null) { _groesser.Click -= Groesser; }
		if (_drucken != null) { _drucken.Click -= DruckenGeklickt; }
		if (_format != null) { _format.SelectionChanged -= FormatGewaehlt; }
		if (_quer != null)
		{
			_quer.Checked -= QuerGewechselt;
			_quer.Unchecked -= QuerGewechselt;
		}
	}

	// --- Blättern und Zoom ---

	private void SeiteZurueck(object? sender, RoutedEventArgs e) => AktuelleSeite--;
	private void SeiteWeiter(object? sender, RoutedEventArgs e) => AktuelleSeite++;
	private void Kleiner(object? sender, RoutedEventArgs e) => Zoom /= Schritt;
	private void Groesser(object? sender, RoutedEventArgs e) => Zoom *= Schritt;

	/// <summary>Bild auf und Bild ab blättern; andere Tasten bleiben unbehandelt.</summary>
	private void TasteRunter(KeyEventArgs e)
	{
		if (e.Handled || Auftrag == null)
		{
			return;
		}

		// Paging goes through the page limit, so PageDown on the last page leaves the page
		// unchanged but still marks the key handled.
		if (e.Key == Key.PageDown) { AktuelleSeite++; }
		else if (e.Key == Key.PageUp) { AktuelleSeite--; }
		else { return; }

		e.Handled = true;
	}

	static PrintPreview()
	{
		// Registered once for the type, so every instance receives key-down through TasteRunter
		// without subscribing per instance.
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(PrintPreview), KeyDownEvent,
			(s, e) => ((PrintPreview)s).TasteRunter(e));
	}

	private void AuftragGeaendert()
	{
		_intern = true;
		try
		{
			Seiteneinrichtung? einrichtung = Auftrag?.Einrichtung;
			if (_format != null)
			{
				// Selects the entry equal to the job's format. With no job or no match it stays -1
				// and clears the selection; with several matches the loop keeps the last one.
				int index = -1;
				if (einrichtung != null)
				{
					for (int i = 0; i < Seitenformat.Alle.Count; i++)
					{
						if (Seitenformat.Alle[i] == einrichtung.Format)
						{
							index = i;
						}
					}
				}

				_format.SelectedIndex = index;
			}

			if (_quer != null)
			{
				_quer.IsChecked = einrichtung?.Quer ?? false;
			}
		}
		finally
		{
			// Reset in finally, so an exception from the controls cannot leave the edit handlers
			// muted.
			_intern = false;
		}

		// Any new job starts on page 1. When the page is already 1, ZeigeSeite is called directly
		// so the new job's page is built even though the number does not change.
		if (AktuelleSeite != 1)
		{
			AktuelleSeite = 1;
		}
		else
		{
			ZeigeSeite();
		}
	}

	private void FormatGewaehlt(object? sender, SelectionChangedEventArgs e)
	{
		// The uint cast folds both bounds into one test: SelectedIndex -1 becomes 4294967295 and
		// fails just like an index past the end.
		if (_intern || Auftrag is not { } a || _format == null ||
			(uint)_format.SelectedIndex >= (uint)Seitenformat.Alle.Count)
		{
			return;
		}

		// Einrichtung is replaced by a with-copy rather than edited in place, and the shown page
		// is then checked again.
		a.Einrichtung = a.Einrichtung with { Format = Seitenformat.Alle[_format.SelectedIndex] };
		NachEinrichtung(a);
	}

	private void QuerGewechselt(object? sender, RoutedEventArgs e)
	{
		if (_intern || Auftrag is not { } a || _quer == null)
		{
			return;
		}

		a.Einrichtung = a.Einrichtung with { Quer = _quer.IsChecked ?? false };
		NachEinrichtung(a);
	}

	/// <summary>Eine geänderte Einrichtung ordnet die Seiten neu; dabei bleibt möglichst dieselbe Seite.</summary>
	private void NachEinrichtung(Druckauftrag a)
	{
		// If the new layout has fewer pages, the page moves to the last one; for example, 7 pages
		// shrinking to 5 while on page 7 shows page 5. Otherwise the same number is rebuilt,
		// because it may now hold different content.
		if (AktuelleSeite > a.Seitenzahl)
		{
			AktuelleSeite = a.Seitenzahl;
		}
		else
		{
			ZeigeSeite();
		}
	}

	private void ZeigeSeite()
	{
		Druckauftrag? a = Auftrag;
		int nummer = AktuelleSeite;
		if (_rahmen != null)
		{
			// The old page is removed first, so without a job the frame stays empty.
			_rahmen.Child = null;
			if (a != null)
			{
				// BaueSeite takes a zero-based index, hence nummer - 1.
				Border seite = a.BaueSeite(nummer - 1);
				// The page's accessible name uses the same page-of text as the header.
				seite.Automation.Name = string.Format(CultureInfo.CurrentCulture,
					Standardtexte.Text(Standardtext.SeiteVon), nummer, a.Seitenzahl);
				_rahmen.Child = seite;
			}
		}

		if (_seitentext != null)
		{
			_seitentext.Text = a == null ? "" : string.Format(CultureInfo.CurrentCulture,
				Standardtexte.Text(Standardtext.SeiteVon), nummer, a.Seitenzahl);
		}

		Knoepfe();
	}

	private void ZoomGeaendert()
	{
		double z = Zoom;
		if (Massstab != null)
		{
			Massstab.LayoutTransform = Matrix.CreateScale(z, z);
		}

		if (_zoomtext != null)
		{
			// Rounded to whole percent with invariant digits; for example, 1.5625 shows as "156
			// %".
			_zoomtext.Text = Math.Round(z * 100).ToString(CultureInfo.InvariantCulture) + " %";
		}

		Knoepfe();
	}

	private void Knoepfe()
	{
		Druckauftrag? a = Auftrag;
		// Back and forward are enabled only inside the job's page range. The zoom buttons switch
		// off at the clamp bounds; from 1.0, seven up-steps reach 4.0 (1.25^7 ≈ 4.77, clamped).
		if (_zurueck != null) { _zurueck.IsEnabled = a != null && AktuelleSeite > 1; }
		if (_weiter != null) { _weiter.IsEnabled = a != null && AktuelleSeite < a.Seitenzahl; }
		if (_kleiner != null) { _kleiner.IsEnabled = Zoom > MinZoom; }
		if (_groesser != null) { _groesser.IsEnabled = Zoom < MaxZoom; }
		if (_drucken != null)
		{
			// Printing needs a job, no print in progress and a print service from
			// EingabeVerwaltung that reports KannDrucken.
			_drucken.IsEnabled = a != null && !_druckt &&
				EingabeVerwaltung.Von(this)?.Druckdienst is { KannDrucken: true };
		}

		if (_format != null) { _format.IsEnabled = a != null; }
		if (_quer != null) { _quer.IsEnabled = a != null; }
	}

	// --- Drucken ---

	private void DruckenGeklickt(object? sender, RoutedEventArgs e) => DruckeAsync();

	/// <summary>
	/// Checks again the conditions the button state encodes, because that state may be stale by the
	/// time of the click. Gedruckt is raised only when the service returns a result. Cancellation
	/// stays silent, and other exceptions are swallowed only when Anwendung.MeldeAusnahme returns
	/// true; otherwise they fault the returned task.
	/// </summary>
	private async Task DruckeAsync()
	{
		Druckauftrag? a = Auftrag;
		if (a == null || _druckt || EingabeVerwaltung.Von(this)?.Druckdienst is not { KannDrucken: true } d)
		{
			return;
		}

		// Set and shown before awaiting, so the button is already disabled while the print runs;
		// finally clears it on every path.
		_druckt = true;
		Knoepfe();
		try
		{
			bool ergebnis = await d.DruckeAsync(a);
			Gedruckt?.Invoke(this, ergebnis);
		}
		catch (Exception ausnahme) when (ausnahme is not OperationCanceledException &&
			Anwendung.MeldeAusnahme(ausnahme))
		{
			// Eine gemeldete Ausnahme wird geschluckt.
		}
		catch (OperationCanceledException)
		{
			// Ein abgebrochener Druck bleibt ohne Meldung.
		}
		finally
		{
			_druckt = false;
			Knoepfe();
		}
	}
}
