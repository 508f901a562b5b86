using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Weist eine Dokumentdarstellung als lesbaren Text hinsichtlich der
/// <see cref="ITextProvider"/>- und <see cref="ITextAttributeProvider">
/// TextAttributProvider</see>-Muster der Bedienungshilfe aus, wie
/// <see cref="RichTextBoxAutomationPeer"/> es für die Eingabebox tut: Text,
/// Bereiche, Lagen der Zeichen und Attribute.
/// </summary>
public class DokumentAnsichtAutomationPeer : UIElementAutomationPeer, ITextProvider,
	ITextAttributeProvider
{
	/// <summary>Die Textsicht.</summary>
	private readonly DokumentText _text;

	/// <summary>Das zuletzt gelesene <see cref="DokumentAnsicht.Document">Dokument</see> mit
	/// seinem <see cref="FlowDocument.Stand">Stand</see> und dem daraus gebauten
	/// Modell.</summary>
	private (FlowDocument? Dokument, int Stand, RichTextModell Modell) _gelesen = (null, -1, new RichTextModell());

	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public DokumentAnsichtAutomationPeer(DokumentAnsicht owner) : base(owner)
	{
		// Modell is passed as a method group, so every read asks for the current model and picks
		// up a rebuild. For the third argument the view passes itself, where the rich text box
		// passes its Flaeche.
		_text = new(owner, Modell, () => owner);
	}

	/// <summary>Das Modell des angezeigten Dokuments; neu gebaut, sobald sich Dokument oder
	/// Stand ändern.</summary>
	private RichTextModell Modell()
	{
		// The model is cached by document reference and its Stand, and rebuilt when either
		// differs.
		FlowDocument? dok = ((DokumentAnsicht)Owner).Document;
		// With no document, dok?.Stand is null, which never equals an int. The model is therefore
		// rebuilt from RichTextModell.Aus(null) on every call.
		if (dok != _gelesen.Dokument || dok?.Stand != _gelesen.Stand)
		{
			// Document, Stand and model are replaced together as one tuple, so the cached Stand
			// always belongs to the cached model. -1 stands in when there is no document.
			_gelesen = (dok, dok?.Stand ?? -1, RichTextModell.Aus(dok));
		}
		return _gelesen.Modell;
	}

	/// <summary>Die Rolle der Dokumentdarstellung.</summary>
	[UebersetzungsNeutral]
	public override AutomationRolle GetRolle() => AutomationRolle.Text;

	/// <summary>Der Zustand: mit dem
	/// <see cref="AutomationZustand.Mehrzeilig">Mehrzeiligkeitsbit</see>.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand() =>
		base.GetZustand() | AutomationZustand.Mehrzeilig;

	/// <summary>Das vom
	/// <see cref="UIElementAutomationPeer.GetPattern"/> angeforderte Muster.</summary>
	public override object? GetPattern(PatternInterface patternInterface) =>
		patternInterface == PatternInterface.Text ? this : base.GetPattern(patternInterface);

	/// <summary>Die Zahl der Zeichen im Dokument.</summary>
	[UebersetzungsNeutral]
	public int TextLength => _text.Laenge;

	/// <summary>Die gelesene Zeichenfolge.</summary>
	[UebersetzungsNeutral]
	public string GetText(int start, int length) => _text.Text(start, length);

	/// <summary>Der Anfang der Auswahl.</summary>
	[UebersetzungsNeutral]
	public int SelectionStart => 0;

	/// <summary>Die Länge der Auswahl; <c>0</c>, weil die Dokumentsicht keine Auswahl
	/// führt.</summary>
	[UebersetzungsNeutral]
	public int SelectionLength => 0;

	/// <summary>Die Lage der Eingabemarke.</summary>
	[UebersetzungsNeutral]
	public int CaretIndex => 0;

	/// <summary>Keine Auswahl setzen; die Dokumentsicht ist schreibgeschützt und ohne
	/// <see cref="CaretIndex">Eingabemarke</see>.</summary>
	[UebersetzungsNeutral]
	public void Select(int start, int length)
	{
	}

	/// <summary>Die Lage des Zeichens am übergebenen Index.</summary>
	[UebersetzungsNeutral]
	public Rect GetCharacterBounds(int index) => _text.Zeichen(index);

	/// <summary>Die geltenden <see cref="TextAttribute">Attribute</see> mit ihrem Bereich.</summary>
	[UebersetzungsNeutral]
	public TextAttribute GetAttributes(int index, out int start, out int end) =>
		_text.Attribute(index, out start, out end);

	/// <summary>Die Zeile als zu ansagender Bereich; ohne Satz der Absatz.</summary>
	[UebersetzungsNeutral]
	public (int Start, int Ende) GetLineRange(int index) => _text.Zeile(index);

	/// <summary>Den Bereich des Absatzes, in dem das Zeichen am übergebenen Index liegt.</summary>
	[UebersetzungsNeutral]
	public (int Start, int Ende) GetParagraphRange(int index) => _text.Absatz(index);
}
