using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls.Dokumente;
using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Weist ein <see cref="RichTextBox"/> als lesbaren und veränderlichen Text hinsichtlich
/// der <see cref="IValueProvider"/>- und <see cref="ITextProvider"/>-Muster der
/// Bedienungshilfe aus: der ganze Text als <see cref="Value"/>, dazu Auswahl,
/// Einfügemarke, Bereiche, Lagen der Zeichen und Attribute. Das Setzen des Wertes ersetzt
/// den ganzen Inhalt; ein schreibgeschütztes Feld lehnt es ab.
/// </summary>
public class RichTextBoxAutomationPeer : UIElementAutomationPeer, IValueProvider, ITextProvider,
	ITextAttributeProvider
{
	/// <summary>Die Textsicht.</summary>
	private readonly DokumentText _text;

	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public RichTextBoxAutomationPeer(RichTextBox owner) : base(owner)
	{
		// The lambdas read owner.Modell and owner.Flaeche at each call, not at construction, so
		// the text view follows later replacements of either.
		_text = new DokumentText(owner, () => owner.Modell, () => owner.Flaeche);
	}

	/// <summary>Das gezeigte Richttextfeld.</summary>
	private RichTextBox Box => (RichTextBox)Owner;

	/// <summary>Die Rolle: ein Eingabefeld.</summary>
	[UebersetzungsNeutral]
	public override AutomationRolle GetRolle() => AutomationRolle.Eingabefeld;

	/// <summary>Das vom
	/// <see cref="UIElementAutomationPeer.GetPattern"/> angeforderte Muster.</summary>
	public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
	{
		PatternInterface.Value or PatternInterface.Text => this,
		_ => base.GetPattern(patternInterface)
	};

	/// <summary>Die ganze Zeichenfolge der Box.</summary>
	[UebersetzungsNeutral]
	public string Value => _text.Text(0, _text.Laenge);

	/// <summary><c>true</c>, wenn der Inhalt nicht zu ändern ist.</summary>
	[UebersetzungsNeutral]
	public bool IsReadOnly => Box.IsReadOnly || !Box.IsEnabled;

	/// <summary>Den ganzen Inhalt der Box durch die neue Zeichenfolge ersetzen; eine leere
	/// Zeichenfolge löscht alles. <see cref="ElementNotEnabledException"/>, wenn die Box
	/// schreibgeschützt ist.</summary>
	[UebersetzungsNeutral]
	public void SetValue(string value)
	{
		// null is rejected before anything else. An empty string is allowed and clears the whole
		// content.
		ArgumentNullException.ThrowIfNull(value);
		// An inactive box is reported first. IsReadOnly also covers !IsEnabled, so the check below
		// is only reached for Box.IsReadOnly.
		ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
		if (IsReadOnly)
		{
			throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Das Feld ist schreibgeschützt.");
		}
		// The whole content is selected first so that InsertText replaces everything. These two
		// calls must stay in this order, or the text would be inserted instead of replacing the
		// content.
		Box.SelectAll();
		Box.InsertText(value);
	}

	/// <summary>Die Zahl der Zeichen im Inhalt.</summary>
	[UebersetzungsNeutral]
	public int TextLength => _text.Laenge;

	/// <summary>Die gelesene Zeichenfolge.</summary>
	[UebersetzungsNeutral]
	public string GetText(int start, int length) => _text.Text(start, length);

	/// <summary>Der Anfang der Auswahl.</summary>
	[UebersetzungsNeutral]
	public int SelectionStart => Box.Selection.Start;

	/// <summary>Die Länge der Auswahl.</summary>
	[UebersetzungsNeutral]
	public int SelectionLength => Box.Selection.End - Box.Selection.Start;

	/// <summary>Die Lage der Einfügemarke.</summary>
	[UebersetzungsNeutral]
	public int CaretIndex => Box.CaretPosition;

	/// <summary>Den Bereich <paramref name="start"/> bis <paramref name="start"/> +
	/// <paramref name="length"/> über <see cref="RichTextBox.Select(int, int)"/>
	/// auswählen.</summary>
	[UebersetzungsNeutral]
	public void Select(int start, int length)
	{
		// Only the enabled state is checked, so a read-only box can still have its selection set.
		// Range checks are left to Box.Select.
		ElementNotEnabledException.WennInaktiv(Owner, "Auswählen");
		Box.Select(start, length);
	}

	/// <summary>Die Lage des Zeichens am übergebenen Index.</summary>
	[UebersetzungsNeutral]
	public Rect GetCharacterBounds(int index) => _text.Zeichen(index);

	/// <summary>Die geltenden <see cref="TextAttribute">Attribute</see> über das Zeichen am
	/// übergebenen Index mit seinem Bereich als Ergebnisse.</summary>
	[UebersetzungsNeutral]
	public TextAttribute GetAttributes(int index, out int start, out int end) =>
		_text.Attribute(index, out start, out end);

	/// <summary>Die Zeile, in der das Zeichen am übergebenen Index liegt.</summary>
	[UebersetzungsNeutral]
	public (int Start, int Ende) GetLineRange(int index) => _text.Zeile(index);

	/// <summary>Den Absatz, in dem das Zeichen am übergebenen Index liegt.</summary>
	[UebersetzungsNeutral]
	public (int Start, int Ende) GetParagraphRange(int index) => _text.Absatz(index);
}
