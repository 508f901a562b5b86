using Wellavik.UI.App;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Layout;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>Der Start: <see cref="WellavikApp.Starte(WellavikAnwendung, IWellavikPlattform)"/> mit dem kopflosen Host.</summary>
public sealed class StartTests
{
	/// <summary>Eine Anwendung, deren Hauptfenster und Start der Test vorgibt.</summary>
	private sealed class TestApp(Func<Window> erzeuge, Action<TestApp>? start = null) : WellavikAnwendung
	{
		public Window? Fenster { get; private set; }

		protected internal override void OnStart() => start?.Invoke(this);

		protected internal override Window ErzeugeHauptfenster() => Fenster = erzeuge();
	}

	/// <summary>Eine Eingabe, die bis zum Ende des Tests keine Zeile liefert.</summary>
	private sealed class OffeneEingabe(WaitHandle ende) : TextReader
	{
		public override string? ReadLine()
		{
			ende.WaitOne();
			return null;
		}
	}

	[Fact]
	public void Start_zeigt_das_Fenster_nimmt_Eingaben_schreibt_das_Bild_und_endet_nach_dem_Schliessen_mit_0()
	{
		string bild = Path.Combine(Directory.CreateTempSubdirectory("wellavik-start").FullName, "bild.svg");
		List<Key> tasten = [];
		HeadlessPlattform plattform = new(new StringReader($"huepfe 1 2\ngroesse 400 300\ntaste A\nbild {bild}\nschliesse\n"));
		plattform.Host.Fehler = new StringWriter();
		TestApp app = new(() =>
		{
			Window w = new() { Title = "Start" };
			w.KeyDown += (_, e) => tasten.Add(e.Key);
			return w;
		});

		int code = WellavikApp.Starte(app, plattform);

		Assert.Equal(0, code);
		Assert.Contains("Zeile 1", plattform.Host.Fehler.ToString());
		Assert.Equal(new[] { Key.A }, tasten);
		Assert.Equal(400, app.Fenster!.Width);
		Assert.False(app.Fenster.IstOffen);
		Assert.Empty(plattform.Host.Fenster);
		Assert.StartsWith("<svg", File.ReadAllText(bild));
		Assert.NotEmpty(File.ReadAllText(Path.ChangeExtension(bild, ".txt")));
	}

	[Fact]
	public void Eine_Ausnahme_im_Handler_die_niemand_behandelt_endet_mit_1_und_wird_gemeldet()
	{
		InvalidOperationException fehler = new("Absicht");
		List<Exception> gemeldet = [];
		EventHandler<UnbehandelteAusnahmeEventArgs> melde = (_, e) => gemeldet.Add(e.Ausnahme);
		Anwendung.UnhandledException += melde;
		try
		{
			TestApp app = new(() =>
			{
				Window w = new();
				w.KeyDown += (_, _) => throw fehler;
				return w;
			});

			int code = WellavikApp.Starte(app, new HeadlessPlattform(new StringReader("taste Enter\n")));

			Assert.Equal(1, code);
			Assert.Single(gemeldet, fehler);
		}
		finally
		{
			Anwendung.UnhandledException -= melde;
		}
	}

	[Fact]
	public void Ein_zweiter_Start_mit_Einzelinstanz_gibt_seine_Argumente_an_den_laufenden()
	{
		string kennung = "wellavik-test-" + Guid.NewGuid().ToString("N")[..8];
		using ManualResetEvent ende = new(false);
		using ManualResetEventSlim bereit = new();
		IReadOnlyList<string>? angekommen = null;
		int uiFaden = 0, empfangsFaden = -1, code = -1;
		EventHandler<AdressenEventArgs>? empfang = null;
		TestApp erste = new(() => new Window(), app =>
		{
			if (!Anwendung.Einzelinstanz(kennung, app.Argumente))
				app.Beende(2);
			uiFaden = Environment.CurrentManagedThreadId;
			empfang = (_, e) =>
			{
				angekommen = e.Adressen;
				empfangsFaden = Environment.CurrentManagedThreadId;
				((TestApp)app).Fenster!.Close();
			};
			Anwendung.AdresseGeoeffnet += empfang;
			bereit.Set();
		});
		Thread faden = new(() => code = WellavikApp.Starte(erste, new HeadlessPlattform(new OffeneEingabe(ende))));
		try
		{
			faden.Start();
			Assert.True(bereit.Wait(10_000));

			// Der zweite Start eines zweiten Prozesses: Anwendung.Einzelinstanz findet den Mutex vergeben und
			// schickt die Argumente durch die Pipe (im selben Prozess über Bewirb, weil Einzelinstanz hier den
			// eigenen Besitz erkennt).
			Assert.False(Anwendung.Bewirb(Anwendung.Pipename(kennung), ["app://x"]));

			Assert.True(faden.Join(10_000));
			Assert.Equal(0, code);
			Assert.Equal(new[] { "app://x" }, angekommen);
			Assert.Equal(uiFaden, empfangsFaden);
		}
		finally
		{
			ende.Set();
			Anwendung.AdresseGeoeffnet -= empfang;
		}
	}

	[Fact]
	public void Ein_laufender_ProgressRing_laesst_die_Eingaben_durch_und_das_Fenster_schliesst()
	{
		int klicks = 0, code = -1;
		HeadlessPlattform plattform = new(new StringReader("druecke 50 55\nlasse 50 55\nschliesse\n"));
		TestApp app = new(() =>
		{
			Button knopf = new() { Content = "OK", Width = 100, Height = 30, HorizontalAlignment = HorizontalAlignment.Left };
			knopf.Click += (_, _) => klicks++;
			return new Window { Content = new StackPanel { Children = { new ProgressRing { Width = 40, Height = 40 }, knopf } } };
		});
		// Ein Hänger soll den Test scheitern lassen, nicht aufhalten.
		Thread faden = new(() => code = WellavikApp.Starte(app, plattform)) { IsBackground = true };

		faden.Start();

		Assert.True(faden.Join(10_000));
		Assert.Equal(0, code);
		Assert.Equal(1, klicks);
		Assert.False(app.Fenster!.IstOffen);
	}
}
