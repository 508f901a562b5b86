/*
 * A compact go-to-line bar that a code editor owns. Oeffne puts the document's line count into the
 * label, fills the field with the caret line, builds the templates, and then focuses the field and
 * selects its text. Enter and Escape are caught at the preview stage: Escape closes the bar, and
 * Enter reads the field as a number and moves the editor to that line. The template sets the label
 * and field side by side inside a bordered panel whose brushes come from theme resources.
 */
using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Themes;
using StackPanel = Wellavik.UI.Layout.StackPanel;

namespace Wellavik.UI.Controls;

/// <summary>Die kompakte <em>Zeile eingeben / bis ...</em>‑Leiste.</summary>
public sealed class CodeZeilensprung : Control
{
    readonly CodeEditor _editor;
    readonly TextBox _feld = new() { Width = 80 };
    readonly TextBlock _beschriftung = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

    internal CodeZeilensprung(CodeEditor editor)
    {
        _editor = editor;
        Automation.Rolle = AutomationRolle.Gruppe;
        Automation.Name = Standardtexte.Text(Standardtext.GeheZuZeile);
        _feld.Automation.Name = Standardtexte.Text(Standardtext.GeheZuZeile);
        // Handled at the preview stage, so Enter and Escape are caught before the text field
        // processes them.
        AddHandler<KeyEventArgs>(PreviewKeyDownEvent, (_, e) => Taste(e));
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 4, 0, 0);
    }

    protected override ControlTemplate StandardVorlage => Standard;
    public TextBox Feld => _feld;

    internal void Oeffne()
    {
        _beschriftung.Text = string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(Standardtext.ZeileBis), _editor.Document.ZeilenAnzahl);
        _feld.Text = (_editor.CaretLine + 1).ToString(CultureInfo.CurrentCulture);
        // The templates are built first, so the field has its visuals before focus and selection
        // are set.
        ApplyTemplate();
        _feld.ApplyTemplate();
        _feld.Focus();
        _feld.SelectAll();
    }

    void Taste(KeyEventArgs e)
    {
        if (e.Key == Key.Escape && e.Modifikatoren == 0) { e.Handled = true; _editor.CloseGoToLine(); }
        else if (e.Key == Key.Enter && e.Modifikatoren == 0)
        {
            e.Handled = true;
            // Text that does not parse leaves the bar open, and the key still counts as handled.
            if (!int.TryParse(_feld.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var n)) return;
            _editor.CloseGoToLine();
            // Turns the typed number back into a zero-based line: entering "12" calls
            // GoToLine(11). The range is not checked here.
            _editor.GoToLine(n - 1);
        }
    }

    static readonly ControlTemplate Standard = ControlTemplate.Fuer<CodeZeilensprung>((sprung, k) =>
        new Border
        {
            Padding = new Thickness(6), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { sprung._beschriftung, sprung._feld },
            },
        }.Also(b =>
        {
            // The brushes come from the theme, and null is the fallback when a resource is
            // missing.
            k.Binde(b, Border.BackgroundProperty, c => c.FindResource<Wellavik.UI.Media.Brush>(ThemeFarben.Flaeche, null));
            k.Binde(b, Border.BorderBrushProperty, c => c.FindResource<Wellavik.UI.Media.Brush>(ThemeFarben.RandStark, null));
        }));
}

/// <summary>Wendet eine Handlung auf ein frisch gebautes Element an und gibt es zurück, für Vorlagen in einem Ausdruck.</summary>
internal static class VorlagenErweiterung
{
    /// <summary>
    /// Returns the same instance it was given, so an element can be built and configured in one
    /// expression.
    /// </summary>
    public static T Also<T>(this T wert, Action<T> handlung)
    {
        handlung(wert);
        return wert;
    }
}
