/*
 * Exposes the code editor to automation as a multi-line edit field with the value and text
 * patterns. Reads go straight to the editor's text, selection, caret and document buffer. Writes
 * replace the whole content by selecting all and then replacing the selection. The help text falls
 * back to the diagnostics at the caret.
 */
using System;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Der Code-Editor als mehrzeiliges Eingabefeld mit Wert- und Textmuster.
/// </summary>
public class CodeEditorAutomationPeer : UIElementAutomationPeer, IValueProvider, ITextProvider
{
    public CodeEditorAutomationPeer(CodeEditor owner) : base(owner) { }

    private CodeEditor Editor => (CodeEditor)Owner!;

    public override AutomationRolle GetRolle() => AutomationRolle.Eingabefeld;

    public override AutomationZustand GetZustand() => base.GetZustand() | AutomationZustand.Mehrzeilig;

    public string Value => Editor.Text;

    public bool IsReadOnly => Editor.IsReadOnly || !Editor.IsEnabled;

    public int TextLength => Editor.Document.Laenge;

    public int SelectionStart => Editor.SelectionStart;

    public int SelectionLength => Editor.SelectionLength;

    public int CaretIndex => Editor.CaretIndex;

    /// <remarks>
    /// Ohne gesetzte Hilfe: die Meldungen am Cursor, die schwerste zuerst.
    /// </remarks>
    public override string? GetHelpText()
    {
        string? hilfe = base.GetHelpText();
        // Messages are joined with newlines, highest severity first, and with no diagnostics at
        // the caret the result is an empty string.
        return hilfe is { Length: > 0 }
            ? hilfe
            : string.Join("\n", Editor.GetDiagnosticsAt(Editor.CaretIndex)
                .OrderByDescending(d => d.Schwere)
                .Select(d => d.Meldung));
    }

    public override object? GetPattern(PatternInterface patternInterface)
        => patternInterface is PatternInterface.Value or PatternInterface.Text ? this : base.GetPattern(patternInterface);

    public void SetValue(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
        // IsReadOnly also includes the editor's own read-only flag, not just the enabled state.
        if (IsReadOnly)
            throw new ElementNotEnabledException("Wert setzen ist nicht möglich: Der Editor ist schreibgeschützt.");
        // Selecting everything first makes the replacement overwrite the whole text.
        Editor.SelectAll();
        Editor.ReplaceSelection(value);
    }

    /// <remarks>
    /// Der Bereich wird auf das Dokument zugeschnitten und an Ersatzpaaren so erweitert,
    /// dass kein halbes Zeichen herauskommt.
    /// </remarks>
    public string GetText(int start, int length)
    {
        int gesamt = Editor.Document.Laenge;
        if (length <= 0 || gesamt == 0) return "";
        // For example, start -5 with length 10 in an 8-character document gives bis 0 and weiter
        // 8. The long addition keeps a large start plus length from overflowing.
        int bis = Math.Clamp(start, 0, gesamt);
        int weiter = (int)Math.Min((long)bis + length, gesamt);
        ReadOnlySpan<char> span = Editor.Document.Puffer.Text;
        // If the range starts on the low half of a surrogate pair, it moves back one character to
        // include the high half.
        if (bis > 0 && bis < gesamt && char.IsLowSurrogate(span[bis]) && char.IsHighSurrogate(span[bis - 1]))
            bis--;
        // Likewise, an end that falls between a high and a low surrogate moves forward one
        // character, so the pair stays whole.
        if (weiter > bis && weiter < gesamt && char.IsHighSurrogate(span[weiter - 1]) && char.IsLowSurrogate(span[weiter]))
            weiter++;
        return span.Slice(bis, weiter - bis).ToString();
    }

    public void Select(int start, int length)
    {
        ElementNotEnabledException.WennInaktiv(Owner, "Auswählen");
        Editor.Select(start, length);
    }
    public Rect GetCharacterBounds(int index) => Editor.ZeichenRechteck(index);
}
