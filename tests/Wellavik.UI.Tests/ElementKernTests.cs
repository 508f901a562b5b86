using Wellavik.UI.Controls;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;
using Xunit;

namespace Wellavik.UI.Tests;

public class ElementKernTests
{
	/// <summary>Ein Element mit eigenen Eigenschaften und Kindern, die es übereinander in voller Größe anordnet.</summary>
	private sealed class Tafel : FrameworkElement
	{
		public static readonly WellavikProperty<int> WertProperty = WellavikProperty.Register<Tafel, int>(
			"Wert", new PropertyMetadata<int>(5) { Geaendert = static (o, alt, neu) => ((Tafel)o).Meldungen.Add((alt, neu)) });

		public static readonly WellavikProperty<double> ObergrenzeProperty = WellavikProperty.Register<Tafel, double>(
			"Obergrenze", new PropertyMetadata<double>(10) { Geaendert = static (o, _, _) => o.CoerceValue(BegrenztProperty) });

		public static readonly WellavikProperty<double> BegrenztProperty = WellavikProperty.Register<Tafel, double>(
			"Begrenzt", new PropertyMetadata<double>(0)
			{
				Validierung = static w => w >= 0,
				Begrenzung = static (o, w) => Math.Min(w, o.GetValue(ObergrenzeProperty)),
			});

		public static readonly WellavikProperty<string?> ErbeProperty = WellavikProperty.Register<Tafel, string?>(
			"Erbe", new PropertyMetadata<string?>("oben") { Inherits = true });

		public static readonly RoutedEvent<RoutedEventArgs> BlaseEvent = EventManager.Register<RoutedEventArgs>("Blase", RoutingStrategy.Bubble, typeof(Tafel));
		public static readonly RoutedEvent<RoutedEventArgs> TunnelEvent = EventManager.Register<RoutedEventArgs>("Tunnel", RoutingStrategy.Tunnel, typeof(Tafel));

		public readonly List<(int Alt, int Neu)> Meldungen = [];

		public void Haenge(Visual kind) => AddVisualChild(kind);

		public void Nimm(Visual kind) => RemoveVisualChild(kind);

		protected override Size MeasureOverride(Size verfuegbar)
		{
			for (var i = 0; i < VisualChildrenCount; i++)
				((UIElement)GetVisualChild(i)).Measure(verfuegbar);
			return default;
		}

		protected override Size ArrangeOverride(Size endgroesse)
		{
			for (var i = 0; i < VisualChildrenCount; i++)
				((UIElement)GetVisualChild(i)).Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
			return endgroesse;
		}
	}

	/// <summary>Ein Steuerelement mit einer Vorlage aus einem benannten Teil.</summary>
	private sealed class Knopf : Control
	{
		public static ControlTemplate Vorlage = ControlTemplate.Fuer<Knopf>((_, k) =>
		{
			var rand = k.Teil("PART_Rand", new Tafel());
			k.Binde(rand, MarginProperty, PaddingProperty);
			k.Binde(rand, WidthProperty, c => c.IsEnabled ? 40d : 20d, null, IsEnabledProperty);
			return rand;
		});

		protected override ControlTemplate? StandardVorlage => Vorlage;

		public Tafel? Teil(string name, bool required) => GetTemplateChild<Tafel>(name, required);
	}

	[Fact]
	public void Lokaler_Wert_geht_vor_Stil_und_Standard_und_Loeschen_legt_die_tiefere_Stufe_frei()
	{
		var tafel = new Tafel();
		Assert.Equal(5, tafel.GetValue(Tafel.WertProperty));

		tafel.Style = new Style(typeof(Tafel)).Setze(Tafel.WertProperty, 6);
		tafel.SetValue(Tafel.WertProperty, 7);
		Assert.Equal(7, tafel.GetValue(Tafel.WertProperty));
		Assert.True(tafel.HasLocalValue(Tafel.WertProperty));

		tafel.ClearValue(Tafel.WertProperty);
		Assert.Equal(6, tafel.GetValue(Tafel.WertProperty));
		tafel.Style = null;
		Assert.Equal(5, tafel.GetValue(Tafel.WertProperty));
		Assert.Equal(new[] { (5, 6), (6, 7), (7, 6), (6, 5) }, tafel.Meldungen);
	}

	[Fact]
	public void Namensvarianten_des_Vorrangs_setzen_auf_denselben_Stufen()
	{
		var tafel = new Tafel();
		tafel.SetValue(Tafel.WertProperty, 8, Vorrang.Vorgabe);
		tafel.SetValue(Tafel.WertProperty, 9, Vorrang.Stil);
		Assert.Equal(9, tafel.GetValue(Tafel.WertProperty));
		tafel.ClearValue(Tafel.WertProperty, Vorrang.Style);
		Assert.Equal(8, tafel.GetValue(Tafel.WertProperty));
		Assert.Throws<ArgumentOutOfRangeException>(() => tafel.SetValue(Tafel.WertProperty, 1, Vorrang.Geerbt));
	}

	[Fact]
	public void Begrenzung_folgt_der_Obergrenze_und_ungueltige_Werte_werden_abgewiesen()
	{
		var tafel = new Tafel();
		tafel.SetValue(Tafel.BegrenztProperty, 50);
		Assert.Equal(10, tafel.GetValue(Tafel.BegrenztProperty));

		tafel.SetValue(Tafel.ObergrenzeProperty, 30);
		Assert.Equal(30, tafel.GetValue(Tafel.BegrenztProperty));

		var fehler = Assert.Throws<ArgumentException>(() => tafel.SetValue(Tafel.BegrenztProperty, -1));
		Assert.Contains("ungültig", fehler.Message);
		Assert.Equal(30, tafel.GetValue(Tafel.BegrenztProperty));
	}

	[Fact]
	public void Vererbte_Werte_gehen_an_eingehaengte_Kinder_und_mit_dem_Abhaengen_wieder_verloren()
	{
		var eltern = new Tafel();
		var kind = new Tafel();
		eltern.SetValue(Tafel.ErbeProperty, "eltern");
		eltern.DataContext = "Daten";

		eltern.Haenge(kind);
		Assert.Equal("eltern", kind.GetValue(Tafel.ErbeProperty));
		Assert.Equal("Daten", kind.DataContext);

		kind.SetValue(Tafel.ErbeProperty, "eigen");
		eltern.SetValue(Tafel.ErbeProperty, "neu");
		Assert.Equal("eigen", kind.GetValue(Tafel.ErbeProperty));

		eltern.Nimm(kind);
		kind.ClearValue(Tafel.ErbeProperty);
		Assert.Equal("oben", kind.GetValue(Tafel.ErbeProperty));
		Assert.Null(kind.DataContext);
	}

	[Fact]
	public void Geroutete_Ereignisse_tunneln_von_oben_blasen_nach_oben_und_Handled_haelt_sie_an()
	{
		var eltern = new Tafel();
		var kind = new Tafel();
		eltern.Haenge(kind);
		var weg = new List<string>();
		eltern.AddHandler(Tafel.TunnelEvent, (_, _) => weg.Add("eltern-tunnel"));
		kind.AddHandler(Tafel.TunnelEvent, (_, _) => weg.Add("kind-tunnel"));
		kind.AddHandler(Tafel.BlaseEvent, (_, e) => { weg.Add("kind"); e.Handled = true; });
		eltern.AddHandler(Tafel.BlaseEvent, (_, _) => weg.Add("eltern"));
		eltern.AddHandler(Tafel.BlaseEvent, (_, _) => weg.Add("eltern-auch-behandelt"), handledEventsToo: true);

		kind.RaiseEvent(new RoutedEventArgs(Tafel.TunnelEvent));
		var blase = new RoutedEventArgs(Tafel.BlaseEvent);
		kind.RaiseEvent(blase);

		Assert.Equal(new[] { "eltern-tunnel", "kind-tunnel", "kind", "eltern-auch-behandelt" }, weg);
		Assert.Same(kind, blase.Source);
	}

	[Fact]
	public void Vorlage_baut_benannte_Teile_und_haelt_Bindungen_an_den_Besitzer()
	{
		var knopf = new Knopf { Padding = new Thickness(3) };
		knopf.Measure(new Size(100, 100));

		var rand = knopf.Teil("PART_Rand", required: true);
		Assert.NotNull(rand);
		Assert.Same(rand, knopf.Vorlagenwurzel);
		Assert.Equal(new Thickness(3), rand.Margin);
		Assert.Equal(40, rand.Width);

		knopf.Padding = new Thickness(7);
		knopf.IsEnabled = false;
		Assert.Equal(new Thickness(7), rand.Margin);
		Assert.Equal(20, rand.Width);
	}

	[Fact]
	public void Fehlende_Vorlagenteile_und_leere_Vorlagen_sind_Fehler_nur_wenn_verlangt()
	{
		var knopf = new Knopf();
		knopf.ApplyTemplate();
		Assert.Null(knopf.Teil("PART_Fehlt", required: false));
		Assert.Throws<InvalidOperationException>(() => knopf.Teil("PART_Fehlt", required: true));

		knopf.Template = ControlTemplate.Fuer<Knopf>((_, _) => null);
		var fehler = Assert.Throws<InvalidOperationException>(() => knopf.ApplyTemplate());
		Assert.Contains("kein Element", fehler.Message);
		Assert.Null(knopf.Vorlagenwurzel);
	}

	[Fact]
	public void Layout_beachtet_Breite_Aussenabstand_und_Ausrichtung()
	{
		var element = new Tafel { Width = 100, Height = 20, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Center };
		element.Measure(new Size(300, 50));
		Assert.Equal(new Size(120, 40), element.DesiredSize);

		element.Arrange(new Rect(0, 0, 300, 50));
		Assert.Equal(new Rect(100, 15, 100, 20), element.Bounds);

		// Gestreckt ohne feste Breite, aber mit Höchstbreite: mittig in dieser Breite.
		var gestreckt = new Tafel { MaxWidth = 50, Margin = new Thickness(10) };
		gestreckt.Measure(new Size(300, 50));
		gestreckt.Arrange(new Rect(0, 0, 300, 50));
		Assert.Equal(new Rect(125, 10, 50, 30), gestreckt.Bounds);

		Assert.Throws<ArgumentException>(() => element.Width = -1);
	}
	[Fact]
	public void Zeitgeber_nehmen_jeden_Vorrang_an_und_ein_zweiter_Dispatcher_je_Thread_wird_abgewiesen()
	{
		// Auf einem eigenen Thread: der Dispatcher gehört dem Thread, der ihn erzeugt.
		Exception? fehler = null;
		var thread = new Thread(() =>
		{
			try
			{
				using var dispatcher = Dispatcher.Erzeuge();
				Assert.Equal(DispatcherPrioritaet.Normal, new DispatcherTimer().Prioritaet);
				Assert.Equal(DispatcherPrioritaet.Rendern, new DispatcherTimer(DispatcherPrioritaet.Render).Prioritaet);
				Assert.Throws<ArgumentOutOfRangeException>(() => new DispatcherTimer(dispatcher, (DispatcherPrioritaet)9));
				Assert.Throws<InvalidOperationException>(() => Dispatcher.Erzeuge());
			}
			catch (Exception e)
			{
				fehler = e;
			}
		});
		thread.Start();
		thread.Join();
		Assert.Null(fehler);
	}
}
