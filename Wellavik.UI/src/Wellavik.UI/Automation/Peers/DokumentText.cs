using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Die Textsicht eines Textmodells für die Bedienungshilfe, genutzt von
/// <see cref="RichTextBox"/> und <see cref="DokumentAnsicht"/>: Text, Zeichenformate,
/// Absatz- und Zeilengrenzen und die Lage der Zeichen auf dem Bildschirm.
/// </summary>
internal sealed class DokumentText
{
	/// <summary>Das Element selbst: Ursprung der Bildschirmlage und der geerbten
	/// Zeichenformate.</summary>
	private readonly UIElement textbox;

	/// <summary>Der Zugang zum Modell.</summary>
	private readonly Func<RichTextModell> modell;

	/// <summary>Der Zugang zur Ansicht, die den <see cref="DokumentAnsicht.Satz">Satz</see>
	/// stellt.</summary>
	private readonly Func<DokumentAnsicht?> ansicht;

	/// <summary>Eine neue Sicht um <paramref name="element"/>.</summary>
	public DokumentText(UIElement element, Func<RichTextModell> modell, Func<DokumentAnsicht?> flaeche)
	{
		textbox = element;
		this.modell = modell;
		ansicht = flaeche;
	}

	/// <summary>Das Modell der Textbox.</summary>
	public RichTextModell Modell => modell();

	/// <summary>Die Zeichenzahl des Dokuments.</summary>
	public int Laenge => Modell.Laenge;

	/// <summary>Der gelesene Bereich; Zeilentrenner werden zu Zeilenumbrüchen.</summary>
	public string Text(int start, int laenge)
	{
		RichTextModell m = Modell;
		int ende = m.Laenge;
		if (laenge <= 0 || ende == 0)
		{
			return "";
		}
		int von = Math.Clamp(start, 0, ende);
		int bis = (int)Math.Min((long)von + laenge, ende);
		return m.Text(von, bis).Replace('\u2028', '\n');
	}

	/// <summary>Die Zeichenformate des Zeichens am übergebenen Index mit dem Bereich seines
	/// Formatlaufs. Hinter dem letzten Lauf eines Absatzes gilt der letzte Lauf.</summary>
	public TextAttribute Attribute(int index, out int anfang, out int ende)
	{
		RichTextModell m = Modell;
		(int abs, int pos) = m.Lage(index);
		EditAbsatz abs_ = m.Absaetze[abs];
		int abs0 = m.Global(abs, 0);
		int lauf0 = 0;
		foreach (FormatLauf l in abs_.Laeufe)
		{
			if (pos < lauf0 + l.Laenge)
			{
				int von = abs0 + lauf0;
				int bis = abs0 + lauf0 + l.Laenge;
				anfang = von;
				ende = bis;
				return Wirksam(l.Format);
			}
			lauf0 += l.Laenge;
		}
		// Das Absatzende: ein Zeichen breit, höchstens bis zum Dokumentende.
		int von2 = abs0 + abs_.Laenge;
		int bis2 = Math.Min(m.Laenge, abs0 + abs_.Laenge + 1);
		anfang = von2;
		ende = bis2;
		return Wirksam(abs_.Laeufe[^1].Format);
	}

	/// <summary>Der wirksame Formatzustand: was das Format nicht festlegt, kommt aus den
	/// Eigenschaften des Elements.</summary>
	private TextAttribute Wirksam(ZeichenFormat f)
	{
		string name = f.Familie ?? textbox.GetValue<string>(TextElement.FontFamilyProperty);
		double groesse = f.Groesse ?? textbox.GetValue<double>(TextElement.FontSizeProperty);
		int gewicht = f.Gewicht ?? textbox.GetValue<int>(TextElement.FontWeightProperty);
		bool italic = (f.Stil ?? textbox.GetValue<FontStyle>(TextElement.FontStyleProperty)) == FontStyle.Italic;
		TextDecorations linie = f.Linien;
		Color? schrift = (f.Farbe ?? textbox.GetValue<Brush>(TextElement.ForegroundProperty))
			as SolidColorBrush is { } f_
			? f_.Color : null;
		Color? hinter = f.Hintergrund as SolidColorBrush is { } h ? h.Color : null;
		return new TextAttribute(name, groesse, gewicht, italic, linie, schrift, hinter,
			f.Lage, f.Verweis);
	}

	/// <summary>Die Grenzen des Absatzes, in dem das Zeichen am übergebenen Index
	/// liegt.</summary>
	public (int Anfang, int Ende) Absatz(int index)
	{
		RichTextModell m = Modell;
		(int abs, _) = m.Lage(index);
		return (m.Global(abs, 0), m.Global(abs, m.Absaetze[abs].Laenge));
	}

	/// <summary>Die Grenzen der gesetzten Zeile, in der <paramref name="index"/> liegt;
	/// ohne Satz fällt sie auf den Absatz zurück.</summary>
	public (int Anfang, int Ende) Zeile(int index)
	{
		RichTextModell m = Modell;
		(int abs, int index_) = m.Lage(index);
		SatzAbsatz? gesetzt = Gesetzt(abs);
		if (gesetzt is null || gesetzt.Layout.Zeilen.Count == 0)
		{
			return Absatz(index);
		}
		TextZeile zeile = gesetzt.Layout.Zeilen[gesetzt.Layout.ZeileVon(Math.Min(index_, gesetzt.Layout.Laenge))];
		return (m.Global(abs, zeile.Anfang),
			m.Global(abs, Math.Min(zeile.Anfang + zeile.Laenge, m.Absaetze[abs].Laenge)));
	}

	/// <summary>Die Lage des Zeichens am übergebenen Index in Koordinaten des Elements,
	/// mindestens ein Punkt breit. Ohne Satz oder Ansicht gibt es das leere
	/// Rechteck.</summary>
	public Rect Zeichen(int index)
	{
		RichTextModell m = Modell;
		(int abs, int index_) = m.Lage(index);
		SatzAbsatz? gesetzt = Gesetzt(abs);
		Matrix hinSichtbar = default;
		if (gesetzt is null || ansicht() is not { } flaeche
			|| !textbox.LokalZuWurzel.TryInvert(out hinSichtbar))
		{
			return default;
		}
		int zeichen = Math.Min(index_, gesetzt.Layout.Laenge);
		Rect schreibmarke = gesetzt.Layout.Caret(zeichen);
		double hinter = zeichen < gesetzt.Layout.Laenge ? gesetzt.Layout.Caret(zeichen + 1).X : schreibmarke.X + 1;
		if (hinter < schreibmarke.X || gesetzt.Layout.Caret(Math.Min(zeichen + 1, gesetzt.Layout.Laenge)).Y
			!= schreibmarke.Y)
		{
			hinter = schreibmarke.X + 1;
		}
		Point links = hinSichtbar.Transform(flaeche.LokalZuWurzel.Transform(new Point(
			gesetzt.Ursprung.X + schreibmarke.X, gesetzt.Ursprung.Y + schreibmarke.Y)));
		Point rechts = hinSichtbar.Transform(flaeche.LokalZuWurzel.Transform(new Point(
			gesetzt.Ursprung.X + hinter, gesetzt.Ursprung.Y + schreibmarke.Y + schreibmarke.Height)));
		return new Rect(links.X, links.Y, Math.Max(1, rechts.X - links.X), rechts.Y - links.Y);
	}

	/// <summary>Der gesetzte Absatz, wo die Ansicht einen Satz hat und dieser so viele
	/// Absätze wie das Modell zählt.</summary>
	private SatzAbsatz? Gesetzt(int absatz) =>
		ansicht.Invoke()?.Satz is { } satz
		&& satz.Absaetze.Count == Modell.Absaetze.Count
		&& absatz < satz.Absaetze.Count
		? satz.Absaetze[absatz]
		: null;
}
