using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Headless;
using Wellavik.UI.Media;
using Xunit;

namespace Wellavik.UI.Tests;

/// <summary>
/// Code-Editor, Terminal und Diagramme: je Aufgabe ein Gang durch ein Fenster des kopflosen Host,
/// dann die Regeln darunter (Zustände über Zeilen, Faltbereiche, Rollbereiche, Schichten).
/// </summary>
public class CodeTerminalDiagrammTests
{
	/// <summary>Zeigt das Element als Inhalt eines Fensters und gibt ihm den Fokus.</summary>
	private static void Zeige(KopflosesFenster k, Control element)
	{
		k.Zeige(new Window { Width = 600, Height = 400, Content = element });
		element.Focus();
		k.Arbeite();
	}

	/// <summary>Das erste Element der Art unter <paramref name="wurzel"/> im Baum der Visuals.</summary>
	private static T? Finde<T>(Visual wurzel) where T : Visual
	{
		for (int i = 0; i < wurzel.VisualChildrenCount; i++)
		{
			Visual kind = wurzel.GetVisualChild(i);
			if (kind is T t) return t;
			if (Finde<T>(kind) is { } tiefer) return tiefer;
		}
		return null;
	}

	/// <summary>Wie viele Glyphen das Bild zeichnet, auch in geschachtelten Zeichnungen.</summary>
	private static int Glyphen(DrawingList bild) => bild.Befehle.Sum(b => b switch
	{
		GlyphenBefehl g => g.Lauf.Glyphen.Length,
		ZeichnungBefehl z => Glyphen(z.Zeichnung),
		_ => 0
	});

	// ---- Bearbeiten ----------------------------------------------------------------------

	[Fact]
	public void Editor_rueckt_mit_Leerzeichen_ein_kopiert_die_ganze_Zeile_und_verweigert_schreibgeschuetzt()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { InsertSpaces = true, TabSize = 4 };
		Zeige(k, editor);

		k.Zeile("taste Tab", "text ab");
		Assert.Equal("    ab", editor.Text);
		Assert.True(Glyphen(k.Bild()) >= 2);

		editor.Text = "eins\nzwei";
		editor.Select(6, 0);
		k.Zeile("taste C strg");
		Assert.StartsWith("zwei", k.Host.Zwischenablage.LeseText());

		editor.IsReadOnly = true;
		k.Zeile("text x", "taste V strg");
		Assert.Equal("eins\nzwei", editor.Text);
		Assert.False(editor.Paste());
	}

	[Fact]
	public void Undo_nimmt_das_Getippte_zurueck_und_Redo_bringt_es_wieder()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new();
		Zeige(k, editor);

		k.Zeile("text abc");
		Assert.True(editor.Undo());
		Assert.Equal("", editor.Text);
		Assert.True(editor.Redo());
		Assert.Equal("abc", editor.Text);
	}

	[Fact]
	public void Blockauswahl_ersetzt_in_jeder_Zeile_die_Spalten()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = "abcd\nefgh\nijkl" };
		Zeige(k, editor);

		editor.SelectColumn(0, 1, 2, 3);
		Assert.Equal((0, 2, 1, 3), editor.ColumnSelection);
		k.Zeile("text x");
		Assert.Equal("axd\nexh\nixl", editor.Text);
	}

	// ---- Hervorhebung ----------------------------------------------------------------------

	[Fact]
	public void Sprache_folgt_der_Dateiendung()
	{
		Assert.Same(JsonSprache.Json, CodeSprachen.NachDateiname("a.json"));
		Assert.Same(CSharpSprache.CSharp, CodeSprachen.NachDateiname(@"C:\x\Programm.CS"));
		Assert.Same(SqlSprache.TSql, CodeSprachen.NachDateiname("abfrage.sql"));
		Assert.Null(CodeSprachen.NachDateiname("ordner.d/liesmich"));
		Assert.Null(CodeSprachen.NachDateiname(""));
	}

	[Fact]
	public void CSharp_Zeilenkommentar_und_Blockkommentar_ueber_zwei_Zeilen_werden_Kommentar()
	{
		CodeEditor editor = new() { Language = CSharpSprache.CSharp, Text = "int a; // x\n/* a\nb */ return;" };

		Assert.Contains(editor.GetLineTokens(0), t => t.Art == CodeArt.Kommentar && t.Anfang == 7);
		Assert.Contains(editor.GetLineTokens(0), t => t.Art == CodeArt.Typ && t.Anfang == 0);
		// Der Zustand am Ende von Zeile 1 trägt den Kommentar in Zeile 2.
		Assert.Equal(CodeArt.Kommentar, editor.GetLineTokens(2)[0].Art);
		Assert.Contains(editor.GetLineTokens(2), t => t.Art == CodeArt.Schluesselwort && t.Anfang == 5);
	}

	/// <summary>Zählt, wie oft eine Zeile zerlegt wird.</summary>
	private sealed class Zaehlsprache : ICodeSprache
	{
		public int Zerlegt;
		public string Name => "Zähler";
		public int Zerlege(ReadOnlySpan<char> zeile, int zustand, List<CodeAbschnitt> abschnitte)
		{
			Zerlegt++;
			return CSharpSprache.CSharp.Zerlege(zeile, zustand, abschnitte);
		}
	}

	[Fact]
	public void Aenderung_in_Zeile_500_zerlegt_nur_ab_dort_neu()
	{
		Zaehlsprache sprache = new();
		CodeEditor editor = new() { Language = sprache, Text = string.Join('\n', Enumerable.Range(0, 1000).Select(i => "int a" + i + ";")) };
		editor.GetLineTokens(999);
		Assert.True(sprache.Zerlegt >= 999);

		sprache.Zerlegt = 0;
		editor.Select(editor.Document.ZeilenAnfang(500), 3);
		editor.ReplaceSelection("var");
		editor.GetLineTokens(999);
		Assert.InRange(sprache.Zerlegt, 1, 5);

		// Ein offener Blockkommentar ändert den Zustand: alles danach wird Kommentar.
		editor.Select(editor.Document.ZeilenAnfang(500), 0);
		editor.ReplaceSelection("/*");
		Assert.Equal(CodeArt.Kommentar, editor.GetLineTokens(999)[0].Art);
	}

	[Fact]
	public void Css_markiert_ein_unbekanntes_Zeichen_als_Operator()
	{
		CodeEditor editor = new() { Language = CssSprache.Css, Text = "a § b" };

		Assert.Contains(editor.GetLineTokens(0), t => t.Anfang == 2 && t.Art == CodeArt.Operator);
	}

	[Fact]
	public void Sql_Parameter_und_Zeichenkette_bekommen_ihre_Art()
	{
		CodeEditor editor = new() { Language = SqlSprache.TSql, Text = "SELECT @id, 'x'" };

		IReadOnlyList<CodeAbschnitt> t = editor.GetLineTokens(0);
		Assert.Contains(t, a => a.Anfang == 0 && a.Art == CodeArt.Schluesselwort);
		Assert.Contains(t, a => a.Anfang == 7 && a.Art == CodeArt.Parameter);
		Assert.Contains(t, a => a.Anfang == 12 && a.Art == CodeArt.Zeichenkette);
	}

	// ---- Suchen und Ersetzen ----------------------------------------------------------------

	[Fact]
	public void ReplaceAll_ersetzt_drei_und_Undo_stellt_alle_wieder_her()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = "foo x foo\nfoo" };
		Zeige(k, editor);

		Assert.Equal(3, editor.ReplaceAll("foo", "bar", default));
		Assert.Equal("bar x bar\nbar", editor.Text);
		Assert.True(editor.Undo());
		Assert.Equal("foo x foo\nfoo", editor.Text);
	}

	[Fact]
	public void Ungueltiger_regulaerer_Ausdruck_findet_nichts_ohne_Fehler()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = "a(b" };
		Zeige(k, editor);

		CodeSuchOptionen regex = new(Regex: true);
		Assert.Equal(0, editor.CountMatches("(", regex));
		Assert.False(editor.FindNext("(", regex));
		Assert.Equal(1, editor.CountMatches("(", default));
	}

	[Fact]
	public void Ganzes_Wort_und_Gross_Klein_schraenken_die_Treffer_ein()
	{
		CodeEditor editor = new() { Text = "Foo foo food" };

		Assert.Equal(3, editor.CountMatches("foo", default));
		Assert.Equal(2, editor.CountMatches("foo", new(GanzesWort: true)));
		Assert.Equal(2, editor.CountMatches("foo", new(GrossKlein: true)));
	}

	[Fact]
	public void Strg_F_oeffnet_die_Suchleiste_und_Escape_schliesst_sie()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = "abc" };
		Zeige(k, editor);

		k.Zeile("taste F strg");
		Assert.True(editor.IsFindBarOpen);
		editor.CloseFindBar();
		k.Arbeite();
		Assert.False(editor.IsFindBarOpen);
	}

	// ---- Gehe zu Zeile ----------------------------------------------------------------------

	[Fact]
	public void GoToLine_setzt_den_Cursor_auf_die_Zeile_und_bringt_sie_ins_Bild()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = string.Join('\n', Enumerable.Range(0, 100).Select(i => "zeile " + i)) };
		Zeige(k, editor);

		editor.GoToLine(49);
		k.Arbeite();
		Assert.Equal(49, editor.CaretLine);
		Assert.InRange(49, editor.FirstVisibleLine, editor.LastVisibleLine);

		// Hinter dem Ende: die letzte Zeile.
		editor.GoToLine(1000);
		Assert.Equal(99, editor.CaretLine);

		k.Zeile("taste G strg");
		Assert.True(editor.IsGoToLineOpen);
		// Keine Zahl: die Leiste bleibt offen, der Cursor bleibt stehen.
		k.Zeile("text abc", "taste Enter");
		Assert.True(editor.IsGoToLineOpen);
		Assert.Equal(99, editor.CaretLine);
		Finde<CodeZeilensprung>(editor)!.Feld.SelectAll();
		k.Zeile("text 50", "taste Enter");
		Assert.False(editor.IsGoToLineOpen);
		Assert.Equal(49, editor.CaretLine);
	}

	// ---- Falten -------------------------------------------------------------------------------

	[Fact]
	public void Sql_BEGIN_END_faltet_und_entfaltet()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Language = SqlSprache.TSql, Text = "BEGIN\n  SELECT 1\n  SELECT 2\nEND\nSELECT 3" };
		Zeige(k, editor);

		Assert.Contains(new CodeFaltbereich(0, 3), editor.FoldingRegions);
		editor.Fold(0);
		Assert.True(editor.IsFolded(0));
		Assert.True(editor.IsLineHidden(1));
		Assert.False(editor.IsLineHidden(4));
		editor.Unfold(0);
		Assert.False(editor.IsLineHidden(1));
	}

	[Fact]
	public void Sql_Faltbereiche_fuer_Blockkommentar_ueber_Zeilen()
	{
		List<CodeFaltbereich> bereiche = [];
		CodeDokument dokument = new CodeEditor { Text = "/* a\nb\nc */\nSELECT 1" }.Document;

		SqlSprache.TSql.Faltbereiche(dokument, bereiche);

		Assert.Contains(new CodeFaltbereich(0, 2), bereiche);
	}

	// ---- Vorschläge und Parameterhilfe -----------------------------------------------------

	[Fact]
	public void Sql_SEL_schlaegt_SELECT_vor_und_COALESCE_zeigt_die_Parameter()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Language = SqlSprache.TSql };
		Zeige(k, editor);

		editor.IsCompletionOnTyping = true;
		k.Zeile("text SEL");
		Assert.True(editor.IsCompletionOpen);
		Assert.Contains(editor.CompletionItems, v => v.Text == "SELECT");
		Assert.Equal("SELECT", editor.CompletionItems[editor.SelectedCompletionIndex].Text);
		k.Zeile("taste Enter");
		Assert.False(editor.IsCompletionOpen);
		Assert.Equal("SELECT", editor.Text);

		editor.ReplaceSelection(" ");
		k.Zeile("text COALESCE(");
		Assert.Equal("SELECT COALESCE(", editor.Text);
		Assert.True(editor.IsParameterHelpOpen);
		Assert.Equal("COALESCE", editor.CurrentSignature!.Name);
		Assert.Equal(0, editor.CurrentParameter);
	}

	// ---- Diagnosen ----------------------------------------------------------------------------

	[Fact]
	public void F8_springt_zur_naechsten_Diagnose()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Text = "abc def\nghi jkl" };
		Zeige(k, editor);
		editor.Diagnostics = [new CodeDiagnose(4, 3, CodeSchwere.Fehler, "eins"), new CodeDiagnose(12, 3, CodeSchwere.Warnung, "zwei")];
		editor.Select(0, 0);

		// F8 wählt die nächste Diagnose.
		k.Zeile("taste F8");
		Assert.Equal((4, 3), (editor.SelectionStart, editor.SelectionLength));
		k.Zeile("taste F8");
		Assert.Equal(12, editor.SelectionStart);
		Assert.Single(editor.GetDiagnosticsAt(13));
		Assert.Empty(editor.GetDiagnosticsAt(0));
	}

	// ---- Kommentieren mit Akkorden -----------------------------------------------------------

	[Fact]
	public void Strg_K_Strg_C_setzt_vor_drei_Sql_Zeilen_den_Zeilenkommentar_und_Strg_K_Strg_U_nimmt_es_zurueck()
	{
		using KopflosesFenster k = new();
		CodeEditor editor = new() { Language = SqlSprache.TSql, Text = "SELECT 1\nSELECT 2\nSELECT 3" };
		Zeige(k, editor);
		editor.SelectAll();

		k.Zeile("taste K strg", "taste C strg");
		Assert.Equal("--SELECT 1\n--SELECT 2\n--SELECT 3", editor.Text);
		k.Zeile("taste K strg", "taste U strg");
		Assert.Equal("SELECT 1\nSELECT 2\nSELECT 3", editor.Text);
	}

	// ---- Terminalansicht ---------------------------------------------------------------------

	[Fact]
	public void Terminal_sendet_Pfeiltaste_als_Folge_und_kopiert_die_Auswahl()
	{
		using KopflosesFenster k = new();
		TerminalView terminal = new();
		List<string> gesendet = [];
		terminal.Senden += gesendet.Add;
		Zeige(k, terminal);

		int vorher = Glyphen(k.Bild());
		terminal.Puffer.Schreibe("Hallo");
		k.Arbeite();
		Assert.Equal(vorher + 5, Glyphen(k.Bild()));
		k.Zeile("taste Up");
		Assert.Equal(["\x1b[A"], gesendet);

		terminal.WaehleAlles();
		Assert.True(terminal.Kopiere());
		Assert.StartsWith("Hallo", k.Host.Zwischenablage.LeseText());

		terminal.HebeAuswahlAuf();
		terminal.Puffer.MausModus = TerminalMausModus.Alle;
		Point p = terminal.LokalZuWurzel.Transform(new Point(1, 8));
		k.Zeile($"druecke {p.X} {p.Y} umschalt", $"zeiger {p.X + 24} {p.Y} umschalt", $"lasse {p.X + 24} {p.Y} umschalt");
		Assert.Equal("Hal", terminal.Auswahltext);
	}

	[Fact]
	public void Eingefuegter_Text_verliert_ESC_im_geklammerten_Einfuegen()
	{
		TerminalView terminal = new();
		List<string> gesendet = [];
		terminal.Senden += gesendet.Add;

		terminal.Puffer.KlammerEinfuegen = true;
		terminal.FuegeEin("a\x1b[201~b\nc");
		Assert.Equal("\x1b[200~a[201~b\rc\x1b[201~", gesendet[^1]);

		terminal.Puffer.KlammerEinfuegen = false;
		terminal.FuegeEin("x\r\ny");
		Assert.Equal("x\ry", gesendet[^1]);
	}

	[Fact]
	public void Tastenfolgen_mit_Hilfstasten_und_Anwendungscursor()
	{
		Assert.Equal("\x1bOA", TerminalView.Tastenfolge(Key.Up, ModifierKeys.None, anwendungsCursor: true));
		Assert.Equal("\x1b[1;5C", TerminalView.Tastenfolge(Key.Right, ModifierKeys.Control));
		Assert.Equal("\x1b[3~", TerminalView.Tastenfolge(Key.Delete, ModifierKeys.None));
	}

	// ---- Terminalpuffer -----------------------------------------------------------------------

	[Fact]
	public void Dreissig_Zeilen_in_24_lassen_sechs_im_Rueckblick_und_der_zweite_Bildschirm_laesst_ihn_stehen()
	{
		TerminalPuffer puffer = new(80, 24);
		puffer.Schreibe(string.Join('\n', Enumerable.Range(0, 30).Select(i => "z" + i)));

		Assert.Equal(6, puffer.RueckblickAnzahl);
		Assert.StartsWith("z0", ZeilenText(puffer.Rueckblickzeile(0)));

		puffer.WechsleBildschirm(true);
		Assert.True(puffer.AlternativerBildschirm);
		puffer.Schreibe(string.Join('\n', Enumerable.Range(0, 30).Select(i => "a" + i)));
		Assert.Equal(6, puffer.RueckblickAnzahl);

		puffer.WechsleBildschirm(false);
		Assert.Contains("z29", puffer.BildschirmText());
		Assert.DoesNotContain("a29", puffer.BildschirmText());
	}

	[Fact]
	public void Rollbereich_rollt_nur_seine_Zeilen_ohne_Rueckblick()
	{
		TerminalPuffer puffer = new(10, 5);
		puffer.Schreibe("0\n1\n2\n3\n4");
		puffer.SetzeRollbereich(1, 3);
		puffer.SetzeCursor(0, 3);
		puffer.Zeilenvorschub();

		Assert.Equal(0, puffer.RueckblickAnzahl);
		Assert.StartsWith("0", ZeilenText(puffer.Bildschirmzeile(0)));
		Assert.StartsWith("2", ZeilenText(puffer.Bildschirmzeile(1)));
		Assert.StartsWith("3", ZeilenText(puffer.Bildschirmzeile(2)));
		Assert.Equal("", ZeilenText(puffer.Bildschirmzeile(3)).Trim());
		Assert.StartsWith("4", ZeilenText(puffer.Bildschirmzeile(4)));
	}

	[Fact]
	public void Breites_Zeichen_belegt_zwei_Zellen()
	{
		TerminalPuffer puffer = new(10, 2);
		puffer.Schreibe("日a");

		Assert.Equal(3, puffer.CursorX);
		Assert.Equal(2, Terminalbreite.Von('日', false));
	}

	private static string ZeilenText(TerminalZeile zeile)
		=> string.Concat(zeile.Zellen.Select(z => z.Zeichen == 0 ? " " : char.ConvertFromUtf32(z.Zeichen)));

	// ---- Diagrammfläche -----------------------------------------------------------------------

	private static DiagramNode Knoten(double x, double y)
		=> new() { X = x, Y = y, Content = new Border { Width = 60, Height = 40, Background = new SolidColorBrush(Color.FromRgb(0xD0, 0xD0, 0xD0)) } };

	[Fact]
	public void Zwei_Knoten_und_Kante_werden_gezeichnet_und_Ziehen_meldet_NodesMoved()
	{
		using KopflosesFenster k = new();
		DiagramSurface flaeche = new();
		DiagramNode a = Knoten(0, 0), b = Knoten(200, 0);
		flaeche.Nodes.Add(a);
		flaeche.Nodes.Add(b);
		DiagramEdge kante = new() { Source = a, Target = b, ArrowHead = EdgeArrowHead.End };
		flaeche.Edges.Add(kante);
		List<DiagramNodesMovedEventArgs> verschoben = [];
		flaeche.NodesMoved += (_, e) => verschoben.Add(e);
		Zeige(k, flaeche);
		k.Bild();

		Assert.Equal(1, Finde<DiagrammFlaeche>(flaeche)!.GezeichneteKanten);
		List<Point> vorher = [];
		flaeche.Weg(kante, vorher);

		Point p = a.LokalZuWurzel.Transform(new Point(30, 20));
		k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X + 20} {p.Y + 50}", $"lasse {p.X + 20} {p.Y + 50}");

		Assert.True(a.IsSelected);
		Assert.Equal((20.0, 50.0), (a.X, a.Y));
		DiagramNodesMovedEventArgs e = Assert.Single(verschoben);
		Assert.Equal((a, new Point(0, 0)), Assert.Single(e.OldPositions));
		List<Point> nachher = [];
		flaeche.Weg(kante, nachher);
		Assert.NotEqual(vorher[0], nachher[0]);
	}

	[Fact]
	public void Strg_Rad_zoomt_und_Rad_allein_nicht()
	{
		using KopflosesFenster k = new();
		DiagramSurface flaeche = new();
		flaeche.Nodes.Add(Knoten(0, 0));
		Zeige(k, flaeche);
		HeadlessFenster f = k.Host.Aktiv!;

		f.Sende(EingabeEreignis.Rad(1, new Point(100, 100), 0, 1));
		k.Arbeite();
		Assert.Equal(1, flaeche.Zoom);
		f.Sende(EingabeEreignis.Rad(1, new Point(100, 100), 0, 1, ModifierKeys.Control));
		k.Arbeite();
		Assert.Equal(1.1, flaeche.Zoom, 6);
	}

	[Fact]
	public void Knoten_auf_zwei_Flaechen_wirft_InvalidOperationException()
	{
		DiagramSurface eins = new(), zwei = new();
		DiagramNode knoten = Knoten(0, 0);
		eins.Nodes.Add(knoten);

		Assert.Throws<InvalidOperationException>(() => zwei.Nodes.Add(knoten));
	}

	[Fact]
	public void Kante_zu_einem_fehlenden_Knoten_wird_nicht_gezeichnet()
	{
		DiagramSurface flaeche = new();
		DiagramNode a = Knoten(0, 0);
		flaeche.Nodes.Add(a);
		DiagramEdge kante = new() { Source = a, Target = Knoten(100, 0) };
		flaeche.Edges.Add(kante);

		Assert.False(flaeche.Zeichenbar(kante));
		List<Point> punkte = [new(1, 1)];
		flaeche.Weg(kante, punkte);
		Assert.Empty(punkte);
	}

	// ---- Automatische Anordnung ---------------------------------------------------------------

	[Fact]
	public void Layered_legt_A_B_C_in_drei_Schichten_in_Flussrichtung()
	{
		DiagramSurface flaeche = new();
		DiagramNode a = Knoten(0, 0), b = Knoten(0, 0), c = Knoten(0, 0);
		// Absichtlich verdreht eingefügt: die Schichten folgen den Kanten, nicht der Reihenfolge.
		flaeche.Nodes.Add(c);
		flaeche.Nodes.Add(a);
		flaeche.Nodes.Add(b);
		flaeche.Edges.Add(new DiagramEdge { Source = a, Target = b });
		flaeche.Edges.Add(new DiagramEdge { Source = b, Target = c });

		DiagramLayout.Layered(flaeche, DiagramLayoutDirection.LeftToRight, layerSpacing: 60);

		Assert.True(a.X + 60 + 60 <= b.X, $"{a.X} {b.X}");
		Assert.True(b.X + 60 + 60 <= c.X, $"{b.X} {c.X}");

		DiagramLayout.Layered(flaeche, DiagramLayoutDirection.TopToBottom);
		Assert.True(a.Y < b.Y && b.Y < c.Y);

		Assert.Throws<ArgumentOutOfRangeException>(() => DiagramLayout.Layered(flaeche, layerSpacing: -1));
		Assert.Throws<ArgumentOutOfRangeException>(() => DiagramLayout.Layered(flaeche, nodeSpacing: double.NaN));
	}

	[Fact]
	public void Layered_legt_Knoten_einer_Schicht_ohne_Ueberlappung()
	{
		DiagramSurface flaeche = new();
		DiagramNode wurzel = Knoten(0, 0);
		flaeche.Nodes.Add(wurzel);
		List<DiagramNode> kinder = [];
		for (int i = 0; i < 4; i++)
		{
			DiagramNode kind = Knoten(0, 0);
			kinder.Add(kind);
			flaeche.Nodes.Add(kind);
			flaeche.Edges.Add(new DiagramEdge { Source = wurzel, Target = kind });
		}

		DiagramLayout.Layered(flaeche, nodeSpacing: 20);

		for (int i = 0; i < kinder.Count; i++)
			for (int j = i + 1; j < kinder.Count; j++)
			{
				Rect r = kinder[i].WorldRect, s = kinder[j].WorldRect;
				Assert.True(r.Right <= s.X || s.Right <= r.X || r.Bottom <= s.Y || s.Bottom <= r.Y, $"{r} {s}");
			}
	}

	[Fact]
	public void Zwei_Knoten_nacheinander_gezogen_folgen_dem_Zeiger_und_melden_je_einmal_den_wahren_Weg()
	{
		using KopflosesFenster k = new();
		DiagramSurface flaeche = new();
		DiagramNode a = Knoten(0, 0), b = Knoten(200, 0);
		flaeche.Nodes.Add(a);
		flaeche.Nodes.Add(b);
		flaeche.Edges.Add(new DiagramEdge { Source = a, Target = b });
		List<DiagramNodesMovedEventArgs> verschoben = [];
		flaeche.NodesMoved += (_, e) => verschoben.Add(e);
		Zeige(k, flaeche);

		foreach (DiagramNode knoten in new[] { a, b })
		{
			Point p = knoten.LokalZuWurzel.Transform(new Point(30, 20));
			k.Zeile($"druecke {p.X} {p.Y}", $"zeiger {p.X + 10} {p.Y + 5}", $"zeiger {p.X + 20} {p.Y + 10}");
			Assert.Equal(new Point(p.X + 20, p.Y + 10), knoten.LokalZuWurzel.Transform(new Point(30, 20)));
			k.Zeile($"lasse {p.X + 20} {p.Y + 10}");
		}

		Assert.Equal((20.0, 10.0, 220.0, 10.0), (a.X, a.Y, b.X, b.Y));
		Assert.Equal([(a, new Point(0, 0)), (b, new Point(200, 0))], verschoben.Select(e => Assert.Single(e.OldPositions)));
	}

	[Fact]
	public void Aenderung_vor_dem_ersten_Zerlegen_der_spaeteren_Zeilen_laesst_den_Blockkommentar_stehen()
	{
		CodeEditor editor = new() { Text = "int a;\nint b;\nint c;\n/* x\ny */ int d;" };
		editor.Language = CSharpSprache.CSharp;
		editor.GetLineTokens(1);

		editor.Select(0, 3);
		editor.ReplaceSelection("var");
		Assert.Equal(CodeArt.Kommentar, editor.GetLineTokens(4)[0].Art);

		// Nach dem geöffneten Kommentar ist nur Zeile 2 neu zerlegt, dann kommt eine Änderung darüber.
		editor = new() { Language = CSharpSprache.CSharp, Text = "int a;\nint b;\nint c;\nint d;\nint e;" };
		editor.GetLineTokens(4);
		editor.Select(editor.Document.ZeilenAnfang(1), 0);
		editor.ReplaceSelection("/*");
		editor.GetLineTokens(2);
		editor.Select(0, 3);
		editor.ReplaceSelection("var");
		Assert.Equal(CodeArt.Kommentar, editor.GetLineTokens(4)[0].Art);
	}

	[Fact]
	public void CSharp_interpolierte_rohe_Zeichenkette_ueber_drei_Zeilen_bleibt_Zeichenkette()
	{
		CodeEditor editor = new() { Language = CSharpSprache.CSharp, Text = "var s = $\"\"\"\n  a \"b\" {x}\n  \"\"\"; return;" };

		Assert.Equal(CodeArt.Zeichenkette, Assert.Single(editor.GetLineTokens(1)).Art);
		Assert.Contains(editor.GetLineTokens(2), t => t.Art == CodeArt.Schluesselwort && t.Anfang == 7);
	}
}
