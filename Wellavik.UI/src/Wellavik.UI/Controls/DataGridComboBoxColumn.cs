/*
 * Shows a bound value as text and edits it through a ComboBox filled from ItemsSource. AnzeigeText
 * is the only route from a value to text, used for display, clipboard copy, the editor entries and
 * matching pasted text, so setting Anzeige affects all four. Committing an edit maps the
 * ComboBox's selected index back to the same position in ItemsSource, which is why the editor is
 * refilled from the list each time it opens. One ComboBox is created on first use and reused for
 * every edit in this column.
 */
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Zelle mit Auswahlliste – in der Anzeige ein <see cref="Zelltext"/>,
/// im Editor ein <see cref="ComboBox"/>.</summary>
public class DataGridComboBoxColumn : DataGridBoundColumn
{
    /// <summary>Die Auswahlliste der Spalte. Die Einträge landen in
    /// <see cref="ComboBox.Items"/>.</summary>
    public static readonly WellavikProperty<System.Collections.IList?> ItemsSourceProperty =
        WellavikProperty.Register<DataGridComboBoxColumn, System.Collections.IList?>(nameof(ItemsSource), new PropertyMetadata<System.Collections.IList?>(null)
        {
            Geaendert = static (o, _, _) => ((DataGridComboBoxColumn)o).InhaltGeaendert()
        });

    /// <summary>Die Auswahlliste.</summary>
    public System.Collections.IList? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// A plain field rather than a registered property, so the setter below triggers
    /// InhaltGeaendert itself.
    /// </summary>
    private System.Func<object?, string>? _anzeige;
    /// <summary>Wie ein Eintrag der Auswahlliste und der Wert der Zelle als Text erscheinen. Ist
    /// nichts hinterlegt, gilt die kulturabhängige Form des Wertes.</summary>
    public System.Func<object?, string>? Anzeige
    {
        get => _anzeige;
        set
        {
            _anzeige = value;
            InhaltGeaendert();
        }
    }

    /// <summary>Der Zelltext zu einem Wert – wirft die Umwandlung, ist er ein leerer Text.</summary>
    public string AnzeigeText(object? wert)
    {
        try
        {
            // Order of choice: the custom function, whose null result becomes an empty text;
            // otherwise an IFormattable formatted in the current culture; otherwise ToString. A
            // null value gives an empty text. Example: 1.5 shows as "1,5" under a German culture.
            return _anzeige is { } f ? f(wert) ?? "" : wert is System.IFormattable s
                ? s.ToString(null, System.Globalization.CultureInfo.CurrentCulture)
                : wert?.ToString() ?? "";
        }
        catch (System.Exception ex) when (Anwendung.Melde(ex)) { return ""; }
    }

    private ComboBox? _editor;

    protected internal override UIElement ErzeugeElement() => new Zelltext();

    protected internal override void ZeigeWert(UIElement element, object? zeile, ZeilenZustand zustand)
    {
        if (element is not Zelltext zelle) return;
        object? wert;
        // Text appears only for loaded rows whose binding can be read; rows in error show a dash,
        // and every other case shows an empty cell.
        if (zustand == ZeilenZustand.Geladen && Binding is { } b && b.Lies(zeile, out wert))
            zelle.SetzeText(AnzeigeText(wert).AsSpan());
        else
            zelle.SetzeText((zustand == ZeilenZustand.Fehler ? "—" : "").AsSpan());
    }

    protected internal override int FormatiereKopie(object? zeile, System.Span<char> ziel, System.IFormatProvider kultur)
    {
        // Returns the number of characters written, 0 without a binding or a readable value;
        // longer text is cut, e.g. a 10-character text into a 4-character span writes 4.
        if (Binding is not { } b || !b.Lies(zeile, out var wert)) return 0;
        var s = AnzeigeText(wert).AsSpan();
        int n = System.Math.Min(s.Length, ziel.Length);
        s[..n].CopyTo(ziel);
        return n;
    }

    /// <summary>
    /// Created on first use and shared by every edit of this column.
    /// </summary>
    protected internal override UIElement ErzeugeEditor() => _editor ??= new ComboBox { MinHeight = 0 };

    protected internal override bool ZeigeImEditor(UIElement editor, object? zeile, string? startText)
    {
        // Returns false when the editor is not a ComboBox, there is no binding, or the value
        // cannot be read; the list is left untouched then.
        if (editor is not ComboBox auswahl || Binding is not { } b || !b.Lies(zeile, out var wert)) return false;
        auswahl.Items.Clear();
        int index = -1;
        var quelle = ItemsSource;
        if (quelle is not null)
            for (int i = 0; i < quelle.Count; i++)
            {
                auswahl.Items.Add(AnzeigeText(quelle[i]));
                // Uses object.Equals and keeps the first match, so among duplicate entries the
                // earliest is selected.
                if (index < 0 && Equals(quelle[i], wert)) index = i;
            }
        // Ist der Wert nicht in der Liste, bleibt nichts ausgewählt – das Übernehmen lässt ihn dann unverändert.
        auswahl.SelectedIndex = index;
        return true;
    }

    protected internal override void GibEditorFrei(UIElement editor)
    {
        if (editor is ComboBox auswahl)
        {
            // Closing the drop-down and dropping the entries keeps stale texts out of the shared
            // ComboBox.
            auswahl.IsDropDownOpen = false;
            auswahl.Items.Clear();
        }
    }

    protected internal override bool Uebernimm(UIElement editor, object? zeile, out string? fehler)
    {
        fehler = null;
        if (editor is not ComboBox auswahl || Binding is not { } b)
        {
            fehler = "Die Zelle lässt sich nicht bearbeiten.";
            return false;
        }
        int i = auswahl.SelectedIndex;
        // No selection, no list, or an index beyond a list that shrank since opening all count as
        // success with nothing written.
        if (i < 0 || ItemsSource is not { } quelle || i >= quelle.Count) return true;
        return b.Schreibe(zeile, quelle[i], out fehler);
    }

    protected internal override bool SchreibeEingefuegt(object? zeile, string text, out string? fehler)
    {
        fehler = null;
        if (Binding is not { } b) return false;
        // Pasting an empty text writes null.
        if (text.Length == 0) return b.Schreibe(zeile, null, out fehler);
        if (ItemsSource is { } quelle)
            foreach (var eintrag in quelle)
                if (string.Equals(AnzeigeText(eintrag), text.Trim(), System.StringComparison.CurrentCultureIgnoreCase))
                    return b.Schreibe(zeile, eintrag, out fehler);
        fehler = "„" + text + "“: kein Eintrag der Liste.";
        return false;
    }
}
