using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Tests;

public class LayoutTests
{
	private static Border Kasten(double breite, double hoehe) => new() { Width = breite, Height = hoehe };

	private static void Ordne(UIElement element, double breite, double hoehe)
	{
		element.Measure(new Size(breite, hoehe));
		element.Arrange(new Rect(0, 0, breite, hoehe));
	}

	/// <summary>Ein Fenster mit <paramref name="inhalt"/> an einer Wurzel, mit einem ersten Bild.</summary>
	private static Fensterwurzel Fenster(UIElement inhalt)
	{
		var wurzel = new Fensterwurzel(new Window { Content = inhalt });
		wurzel.Bild(0, new Size(800, 600));
		return wurzel;
	}

	// ---- Panels ----

	[Fact]
	public void StackPanel_reiht_die_Kinder_mit_Abstand()
	{
		var kinder = new[] { Kasten(50, 20), Kasten(50, 20), Kasten(50, 20) };
		var stapel = new StackPanel { Spacing = 8 };
		foreach (var kind in kinder) stapel.Children.Add(kind);

		Ordne(stapel, 200, 200);

		Assert.Equal([0d, 28d, 56d], kinder.Select(k => k.Bounds.Y));
		Assert.Equal(76, stapel.DesiredSize.Height);
	}

	[Fact]
	public void Grid_teilt_Sterne_nach_Gewicht_und_Auto_nach_dem_Inhalt()
	{
		var raster = new Grid();
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Pixel(100) });
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star() });
		raster.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star(2) });
		raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star() });
		var oben = Kasten(10, 30);
		var unten = new Border();
		Grid.SetColumn(unten, 2);
		Grid.SetRow(unten, 1);
		raster.Children.Add(oben);
		raster.Children.Add(unten);

		Ordne(raster, 400, 300);

		Assert.Equal([100d, 100d, 200d], raster.ColumnDefinitions.Select(c => c.ActualWidth));
		Assert.Equal(new Rect(200, 30, 200, 270), unten.Bounds);
	}

	[Fact]
	public void Grid_weist_eine_Spanne_unter_eins_ab()
	{
		Assert.ThrowsAny<ArgumentException>(() => Grid.SetColumnSpan(new Border(), 0));
	}

	[Fact]
	public void DockPanel_gibt_dem_letzten_Kind_den_Rest()
	{
		var kopf = new Border { Height = 20 };
		var seite = new Border { Width = 50 };
		var rest = new Border();
		DockPanel.SetDock(kopf, Dock.Top);
		DockPanel.SetDock(seite, Dock.Left);
		var dock = new DockPanel();
		dock.Children.Add(kopf);
		dock.Children.Add(seite);
		dock.Children.Add(rest);

		Ordne(dock, 300, 200);

		Assert.Equal(new Rect(0, 0, 300, 20), kopf.Bounds);
		Assert.Equal(new Rect(0, 20, 50, 180), seite.Bounds);
		Assert.Equal(new Rect(50, 20, 250, 180), rest.Bounds);
	}

	[Fact]
	public void WrapPanel_bricht_um_wenn_die_Zeile_voll_ist()
	{
		var kinder = new[] { Kasten(100, 20), Kasten(100, 20), Kasten(100, 20) };
		var umbruch = new WrapPanel();
		foreach (var kind in kinder) umbruch.Children.Add(kind);

		Ordne(umbruch, 250, 100);

		Assert.Equal([new Point(0, 0), new Point(100, 0), new Point(0, 20)], kinder.Select(k => new Point(k.Bounds.X, k.Bounds.Y)));
	}

	[Fact]
	public void UniformGrid_teilt_den_Platz_in_gleiche_Zellen()
	{
		var kinder = new[] { new Border(), new Border(), new Border() };
		var raster = new UniformGrid { Columns = 2 };
		foreach (var kind in kinder) raster.Children.Add(kind);

		Ordne(raster, 400, 200);

		Assert.Equal([new Rect(0, 0, 200, 100), new Rect(200, 0, 200, 100), new Rect(0, 100, 200, 100)], kinder.Select(k => k.Bounds));
	}

	[Fact]
	public void FlexLayout_verteilt_den_Rest_nach_Grow()
	{
		var eins = new Border { Height = 10 };
		var zwei = new Border { Height = 10 };
		FlexLayout.SetGrow(eins, 1);
		FlexLayout.SetGrow(zwei, 2);
		var flex = new FlexLayout();
		flex.Children.Add(eins);
		flex.Children.Add(zwei);

		Ordne(flex, 300, 50);

		Assert.Equal([100d, 200d], new[] { eins.Bounds.Width, zwei.Bounds.Width });
	}

	[Fact]
	public void RelativePanel_setzt_ein_Kind_rechts_neben_sein_Bezugselement()
	{
		var a = Kasten(50, 20);
		var b = Kasten(30, 20);
		RelativePanel.SetRightOf(b, a);
		var feld = new RelativePanel();
		feld.Children.Add(b);
		feld.Children.Add(a);

		Ordne(feld, 300, 100);

		Assert.Equal(a.Bounds.Right, b.Bounds.X);
	}

	[Fact]
	public void Canvas_nimmt_Links_vor_Rechts()
	{
		var kind = Kasten(20, 20);
		Canvas.SetLeft(kind, 10);
		Canvas.SetRight(kind, 10);
		var leinwand = new Canvas();
		leinwand.Children.Add(kind);

		Ordne(leinwand, 200, 100);

		Assert.Equal(new Rect(10, 0, 20, 20), kind.Bounds);
	}

	[Fact]
	public void Border_rueckt_das_Kind_um_Rand_und_Innenabstand_ein()
	{
		var kind = new Border();
		var rahmen = new Border { Padding = new Thickness(10), BorderThickness = new Thickness(1), Child = kind };

		Ordne(rahmen, 200, 100);

		Assert.Equal(new Rect(11, 11, 178, 78), kind.Bounds);
	}

	[Fact]
	public void Viewbox_skaliert_das_Kind_einheitlich_auf_den_Platz()
	{
		var kind = Kasten(200, 100);
		var box = new Viewbox { Child = kind };

		Ordne(box, 100, 100);

		Matrix zuBox = kind.LokalZuWurzel * Umkehr(box.LokalZuWurzel);
		Point a = zuBox.Transform(new Point(0, 0));
		Point b = zuBox.Transform(new Point(200, 100));
		Assert.Equal(new Point(100, 50), new Point(b.X - a.X, b.Y - a.Y));
	}

	// ---- ScrollViewer ----

	[Fact]
	public void ScrollViewer_begrenzt_den_Versatz_und_meldet_die_Aenderung()
	{
		var inhalt = Kasten(100, 2000);
		var bereich = new ScrollViewer { Content = inhalt, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
		var meldungen = new List<ScrollChangedEventArgs>();
		bereich.ScrollChanged += (_, e) => meldungen.Add(e);
		Ordne(bereich, 300, 500);
		meldungen.Clear();

		bereich.ScrolleZu(new Point(50, 5000));
		Ordne(bereich, 300, 500);

		Assert.Equal(new Size(100, 2000), bereich.ExtentSize);
		Assert.Equal(new Size(300, 500), bereich.ViewportSize);
		Assert.Equal(new Point(0, 1500), bereich.Offset); // waagrecht abgeschaltet, senkrecht bis zum Ende
		Assert.Equal(-1500, inhalt.Bounds.Y);
		Assert.Equal(1500, Assert.Single(meldungen).VerticalChange);

		bereich.ScrolleUm(0, -2000);
		Assert.Equal(0, bereich.Offset.Y);
	}

	[Fact]
	public void ScrollViewer_zeigt_bei_Ueberlauf_eine_Leiste_die_mit_dem_Versatz_geht()
	{
		var bereich = new ScrollViewer { Content = new Border { Height = 2000 } };
		Ordne(bereich, 300, 500);
		var leiste = Assert.Single(Enumerable.Range(0, bereich.VisualChildrenCount)
			.Select(bereich.GetVisualChild).OfType<ScrollBar>());

		Assert.Equal(new Rect(284, 0, 16, 500), leiste.Bounds);
		Assert.Equal(284, bereich.ViewportWidth);
		Assert.Equal(1500, leiste.Maximum);

		leiste.Value = 300;
		Assert.Equal(300, bereich.VerticalOffset);
		bereich.ScrolleZu(new Point(0, 700));
		Ordne(bereich, 300, 500);
		Assert.Equal(700, leiste.Value);
	}

	[Fact]
	public void ScrollViewer_rollt_einen_Bereich_so_wenig_wie_noetig_ins_Bild()
	{
		var bereich = new ScrollViewer { Content = Kasten(100, 2000), VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
		Ordne(bereich, 300, 500);

		bereich.ScrollIntoView(new Rect(0, 900, 10, 50));
		Assert.Equal(450, bereich.VerticalOffset);

		bereich.ScrollIntoView(new Rect(0, 600, 10, 50));
		Assert.Equal(450, bereich.VerticalOffset);

		bereich.ScrollIntoView(new Rect(0, 100, 10, 50));
		Assert.Equal(100, bereich.VerticalOffset);
	}

	[Fact]
	public void ScrollViewer_rollt_im_Fenster_mit_Rad_und_Tasten()
	{
		var bereich = new ScrollViewer { Content = Kasten(100, 2000), VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Focusable = true };
		var wurzel = Fenster(bereich);

		wurzel.Eingabe.Verarbeite(EingabeEreignis.Rad(1, new Point(50, 50), 0, -1));
		Assert.Equal(48, bereich.VerticalOffset);

		Assert.True(bereich.Focus());
		wurzel.Eingabe.Verarbeite(EingabeEreignis.Taste(true, Key.PageDown));
		Assert.Equal(48 + bereich.ViewportHeight, bereich.VerticalOffset);
		wurzel.Eingabe.Verarbeite(EingabeEreignis.Taste(true, Key.End));
		Assert.Equal(2000 - bereich.ViewportHeight, bereich.VerticalOffset);
	}

	[Fact]
	public void Virtualisierte_Liste_erzeugt_nur_die_sichtbaren_Container()
	{
		var liste = new ListBox
		{
			ItemsSource = Enumerable.Range(0, 100_000).Select(i => $"Zeile {i}").ToList(),
			ItemsPanel = new ItemsPanelTemplate(() => new VirtualizingStackPanel { Zeilenhoehe = 20 }),
		};
		var wurzel = Fenster(liste);
		var panel = Assert.IsType<VirtualizingStackPanel>(liste.ItemsHost);
		Assert.InRange(panel.Children.Count, 1, 60);

		liste.BringIndexIntoView(50_000);
		wurzel.Bild(16, new Size(800, 600));

		Assert.NotNull(liste.ItemContainerGenerator.ContainerFromIndex(50_000));
		Assert.Null(liste.ItemContainerGenerator.ContainerFromIndex(0));
		Assert.InRange(panel.Children.Count, 1, 60);
	}

	[Fact]
	public void Seitenweise_Liste_zeigt_aus_einer_Million_nur_die_sichtbaren_Zeilen()
	{
		var panel = new VirtualizingStackPanel<int>(new Zahlenquelle(), () => new Zahlzeile()) { Zeilenhoehe = 20 };
		var bereich = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
		Ordne(bereich, 300, 200);

		Assert.Equal(20_000_000, bereich.ExtentSize.Height);
		Assert.InRange(panel.ErzeugteZeilen, 10, 60);

		panel.SpringeZu(500_000);
		Ordne(bereich, 300, 200);

		Assert.Equal(500_000, panel.SichtbareZeilen[0].Index);
		Assert.Equal(ZeilenZustand.Geladen, panel.SichtbareZeilen[0].Zustand);
		Assert.Equal(10_000_000, bereich.VerticalOffset);
		Assert.ThrowsAny<ArgumentException>(() => panel.Zeilenhoehe = 0);
	}

	private sealed class Zahlenquelle : IVirtualDataSource<int>
	{
		public DatenAnzahl Anzahl => DatenAnzahl.Bekannt(1_000_000);

		public ValueTask<Seite<int>> LadeAsync(int start, int anzahl, CancellationToken ct)
			=> new(new Seite<int>(Enumerable.Range(start, anzahl).ToList()));
	}

	private sealed class Zahlzeile : VirtuelleZeile<int>;

	// ---- Fensterwurzel und Overlay ----

	[Fact]
	public void Fensterwurzel_zeichnet_ein_Bild_des_Fensters()
	{
		var fenster = new Window { Background = new SolidColorBrush(Color.FromRgb(10, 20, 30)), Content = Kasten(100, 100) };
		var wurzel = new Fensterwurzel(fenster);

		var (bild, schmutz) = wurzel.Bild(0, new Size(800, 600));

		Assert.Contains(Befehle(bild), b => b is RechteckBefehl { Fuellung: SolidColorBrush });
		Assert.False(schmutz.IsEmpty);
		Assert.Equal(new Rect(0, 0, 800, 600), fenster.Bounds);
	}

	[Fact]
	public void Fensterwurzel_legt_den_Inhalt_in_den_sicheren_Bereich_oder_reicht_ihn_randlos_weiter()
	{
		var fenster = new Window();
		var wurzel = new Fensterwurzel(fenster) { SichereZone = new Thickness(0, 44, 0, 0), Tastatur = new Thickness(0, 0, 0, 300) };

		wurzel.Bild(0, new Size(800, 600));
		Assert.Equal(new Rect(0, 44, 800, 256), fenster.Bounds); // Notch oben, Tastatur verkleinert

		SichererBereich.SetRandZuRand(fenster, true);
		wurzel.Bild(16, new Size(800, 600));
		Assert.Equal(new Rect(0, 0, 800, 600), fenster.Bounds);
		Assert.Equal(new Thickness(0, 44, 0, 300), SichererBereich.GetEinzuege(fenster));
	}

	[Fact]
	public void Overlay_Eintrag_bleibt_im_Fenster_und_schliesst_mit_seinem_Besitzer()
	{
		var besitzer = Kasten(10, 10);
		var stapel = new StackPanel();
		stapel.Children.Add(besitzer);
		var wurzel = Fenster(stapel);
		var kind = Kasten(100, 50);
		var eintrag = new OverlayEintrag(besitzer) { Child = kind, Lage = new Point(790, 590) };

		wurzel.Overlay.Oeffne(eintrag);
		wurzel.Bild(16, new Size(800, 600));

		Assert.True(eintrag.IstOffen);
		Assert.Same(wurzel.Overlay, OverlayEbene.Von(kind));
		Assert.Equal(new Rect(700, 550, 100, 50), kind.Bounds); // an den Fensterrand gerückt
		Assert.Throws<InvalidOperationException>(() => wurzel.Overlay.Oeffne(eintrag));

		stapel.Children.Remove(besitzer);

		Assert.False(eintrag.IstOffen);
		Assert.Equal(0, wurzel.Overlay.Anzahl);
	}

	[Fact]
	public void Popup_steht_unter_dem_Ziel_und_schliesst_bei_Druck_ausserhalb()
	{
		var ziel = new Border { Height = 40 };
		var kind = Kasten(100, 50);
		var popup = new Popup { PlacementTarget = ziel, StaysOpen = false, Child = kind };
		var stapel = new StackPanel();
		stapel.Children.Add(ziel);
		stapel.Children.Add(popup);
		var wurzel = Fenster(stapel);
		int geschlossen = 0;
		popup.Closed += (_, _) => geschlossen++;

		popup.IsOpen = true;
		wurzel.Bild(16, new Size(800, 600));
		Rect unter = ImFenster(ziel);
		Assert.Equal(new Rect(unter.X, unter.Bottom, 100, 50), ImFenster(kind));

		wurzel.Eingabe.Verarbeite(EingabeEreignis.Zeiger(EingabeArt.ZeigerGedrueckt, 1, ZeigerArt.Maus,
			new Point(600, 400), ZeigerTasten.Links, ZeigerTasten.Links));

		Assert.False(popup.IsOpen);
		Assert.Equal(1, geschlossen);
		Assert.Equal(0, wurzel.Overlay.Anzahl);
	}

	[Fact]
	public void Adorner_liegt_ueber_seinem_Element_und_folgt_ihm()
	{
		var element = Kasten(50, 20);
		var stapel = new StackPanel();
		stapel.Children.Add(element);
		var wurzel = Fenster(stapel);
		var ebene = AdornerLayer.GetAdornerLayer(element);
		var schmuck = new Markierung(element);

		Assert.Same(wurzel.Schmuckebene, ebene);
		ebene!.Add(schmuck);
		wurzel.Bild(16, new Size(800, 600));
		Assert.Equal(ImFenster(element), ImFenster(schmuck));

		element.Margin = new Thickness(0, 30, 0, 0);
		wurzel.Bild(32, new Size(800, 600));
		Assert.Equal(ImFenster(element), ImFenster(schmuck));
		Assert.Throws<InvalidOperationException>(() => ebene.Add(schmuck));
	}

	// ---- Fenster ----

	[Fact]
	public void Fenster_mit_Dialog_und_abgebrochenem_Schliessen()
	{
		Dispatcher? eigener = Dispatcher.Aktuell is null ? Dispatcher.Erzeuge() : null;
		try
		{
			var host = new HeadlessFensterHost();
			var haupt = new Window { Title = "Haupt" };
			haupt.Show(host);
			var dialog = new Window { Owner = haupt };

			Task<bool?> ergebnis = dialog.ZeigeDialogAsync();
			Assert.Equal([dialog], haupt.OwnedWindows);
			dialog.DialogResult = true;

			Assert.True(ergebnis.IsCompletedSuccessfully);
			Assert.True(ergebnis.Result);
			Assert.Throws<InvalidOperationException>(() => dialog.Show(host)); // geschlossen bleibt geschlossen

			haupt.Closing += (_, e) => e.Cancel = true;
			Assert.False(haupt.Close());
			Assert.True(haupt.IstOffen);
		}
		finally
		{
			eigener?.Dispose();
		}
	}

	private sealed class Markierung(UIElement element) : Adorner(element);

	private static Rect ImFenster(UIElement element)
	{
		Point lage = element.LokalZuWurzel.Transform(new Point(0, 0));
		return new Rect(lage.X, lage.Y, element.Bounds.Width, element.Bounds.Height);
	}

	private static Matrix Umkehr(Matrix m) => m.TryInvert(out Matrix umgekehrt) ? umgekehrt : throw new InvalidOperationException();

	private static IEnumerable<Zeichenbefehl> Befehle(DrawingList liste)
	{
		foreach (var befehl in liste.Befehle)
		{
			yield return befehl;
			if (befehl is ZeichnungBefehl { Zeichnung: var innen })
			{
				foreach (var tiefer in Befehle(innen)) yield return tiefer;
			}
		}
	}

	[Fact]
	public void Kopfloses_Fenster_schrumpft_mit_Notch_und_Tastatur_und_waechst_ohne_wieder()
	{
		using KopflosesFenster k = new();
		var fenster = new Window { Width = 1000, Height = 700, Content = Kasten(100, 100) };
		HeadlessFenster f = k.Zeige(fenster);

		f.Wurzel.SichereZone = new Thickness(0, 44, 0, 0);
		f.Wurzel.Tastatur = new Thickness(0, 0, 0, 300);
		k.Bild();
		Assert.Equal(new Rect(0, 44, 1000, 356), fenster.Bounds);

		f.Wurzel.SichereZone = default;
		f.Wurzel.Tastatur = default;
		k.Bild();
		Assert.Equal(new Rect(0, 0, 1000, 700), fenster.Bounds);
	}

	[Fact]
	public void ScrollViewer_rollt_mit_dem_naechsten_Finger_nach_einem_daneben_abgehobenen()
	{
		using KopflosesFenster k = new();
		var bereich = new ScrollViewer { Width = 200, Content = new Border { Height = 2000, Background = new SolidColorBrush(Color.FromRgb(255, 0, 0)) }, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden };
		var daneben = new Border { Background = new SolidColorBrush(Color.FromRgb(0, 0, 255)) };
		k.Zeige(new Window { Width = 400, Height = 400, Content = new DockPanel { Children = { bereich, daneben } } });

		k.Zeile("finger 1 druecke 100 100", "finger 1 ziehe 300 100", "finger 1 lasse 300 100",
			"finger 2 druecke 100 300", "finger 2 ziehe 100 290", "finger 2 ziehe 100 90", "finger 2 lasse 100 90");

		Assert.Equal(200, bereich.VerticalOffset, 3);
	}
}
