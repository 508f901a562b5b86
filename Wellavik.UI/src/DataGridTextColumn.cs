namespace Wellavik.UI.Controls;

using System;
using System.Globalization;
using Wellavik.UI.Layout;
using Wellavik.UI.Text;

/// <summary>
/// Eine Spalte mit dem Wert der Zeile als Text: anzeigen, bearbeiten und kopieren über die
/// <see cref="DataGridBoundColumn.Binding"/>. Die Hülle ist ein <see cref="Zelltext"/>, der
/// Editor die vorgehaltene <see cref="DataGrid.TextEditor"/> — kein neuer wird je erzeugt.
/// </summary>
public class DataGridTextColumn : DataGridBoundColumn
{
    /// <summary>
    /// Der Ersatztext, den eine Zelle im Fehlerzustand zeigt.
    /// </summary>
    public const string FehlerText = "—";

    /// <summary>
    /// Die Format-Angabe oder leer für den Satz des Typs.
    /// </summary>
    public static readonly WellavikProperty<string> FormatProperty
            = WellavikProperty.Register<DataGridTextColumn, string>("Format",
                new PropertyMetadata<string>(null)
                {
                        Geaendert = (o, alt, neu) => ((DataGridTextColumn)(object)o).InhaltGeaendert()
                });

    /// <summary>
    /// Die Ausrichtung des Textes innerhalb der Zelle. Vorgabe: führend (im Sinne der
    /// Laufrichtung).
    /// </summary>
    public static readonly WellavikProperty<TextAusrichtung> TextAlignmentProperty
            = WellavikProperty.Register<DataGridTextColumn, TextAusrichtung>("TextAlignment",
                new PropertyMetadata<TextAusrichtung>(TextAusrichtung.Fuehrend)
                {
                        Validierung = w => w <= TextAusrichtung.Blocksatz,
                        Geaendert = (o, alt, neu) => ((DataGridTextColumn)(object)o).InhaltGeaendert()
                });

    /// <summary>
    /// Der Puffer der Anzeige; einmal je Spalte.
    /// </summary>
    char[] _puffer;

    /// <summary>Der Text beim Beginn der Bearbeitung — für die Probe beim Übernehmen.</summary>
    string _original = "";

    /// <summary>Die Format-Angabe als <c>string.Format</c>-Angabe oder leer für den Satz des Typs.</summary>
    public string Format
    {
        get => GetValue<string>(FormatProperty);
        set => SetValue(FormatProperty, value);
    }

    /// <summary>Die Ausrichtung des Textes innerhalb der Zelle.</summary>
    public TextAusrichtung TextAlignment
    {
        get => GetValue<TextAusrichtung>(TextAlignmentProperty);
        set => SetValue(TextAlignmentProperty, value);
    }

    /// <summary>Der Inhalt einer Zelle: ein <see cref="Zelltext"/> in der Spalte.</summary>
    protected internal override UIElement ErzeugeElement()
            => new Zelltext { TextAlignment = TextAlignment };

    /// <summary>
    /// Das vorgehaltene Textfeld des Eigentümers; ohne Eigentümer keines.
    /// </summary>
    protected internal override UIElement ErzeugeEditor() => DataGridOwner?.TextEditor;

    /// <summary>Der Text der Zelle ins vorgehaltene Feld, in deren Ausrichtung, zur Bearbeitung.</summary>
    protected internal override bool ZeigeImEditor(UIElement editor, object zeile, string startText)
    {
        // Fails without a TextBox, a binding or an owning grid, or when the value cannot be read.
        if (editor is not TextBox textBox || Binding is not Zellbindung bindung
                || DataGridOwner is not DataGrid tabelle
                || !bindung.Lies(zeile, out _))
            return false;
        // Reicht der Puffer nicht, formatiert eine zweite Runde den ganzen Wert in den
        // gewachsenen Puffer.
        var ziel = tabelle.EditPuffer;
        // A result that fills the whole buffer is treated as possibly cut off.
        var laenge = Math.Clamp(bindung.Formatiere(zeile, ziel, Format, CultureInfo.CurrentCulture), 0, ziel.Length);
        // There is one retry, and only if the grid's buffer actually grew; the result stays capped
        // at the buffer length.
        if (laenge >= ziel.Length && tabelle.WachsePuffer())
        {
            ziel = tabelle.EditPuffer;
            laenge = Math.Clamp(bindung.Formatiere(zeile, ziel, Format, CultureInfo.CurrentCulture), 0, ziel.Length);
        }
        // Because the length is clamped to the buffer, this limit applies only once the grown
        // buffer exceeds 65536 characters.
        if (laenge > 65536)
        {
            Anwendung.Melde(new InvalidOperationException(
                    "Der Wert ist länger als " + 65536.ToString(CultureInfo.InvariantCulture)
                    + " Zeichen und lässt sich nicht bearbeiten."));
            return false;
        }
        // The starting text is kept for the ordinal comparison in Uebernimm.
        _original = new string(ziel, 0, laenge);
        textBox.TextAlignment = TextAlignment;
        // A start text, from the input that began editing, replaces the value; null keeps the
        // current text.
        textBox.Text = startText ?? _original;
        return true;
    }

    /// <summary>Gibt das Textfeld nach der Bearbeitung frei.</summary>
    protected internal override void GibEditorFrei(UIElement editor)
    {
        // Cleared so that a later commit never compares against text from an earlier edit.
        _original = "";
        if (editor is TextBox textBox)
            textBox.Text = "";
    }

    protected internal override void FokussiereEditor(UIElement editor, bool markieren)
    {
        if (editor is not TextBox textBox)
        {
            base.FokussiereEditor(editor, markieren);
            return;
        }
        textBox.Focus();
        // Markieren wählt den ganzen Wert; sonst steht die Marke am Ende des Textes.
        if (markieren)
            textBox.SelectAll();
        else
            textBox.CaretIndex = textBox.Text.Length;
    }

    protected internal override bool Uebernimm(UIElement editor, object zeile, out string fehler)
    {
        if (editor is not TextBox textBox || Binding is not Zellbindung bindung)
        {
            fehler = "Die Zelle lässt sich nicht bearbeiten.";
            return false;
        }
        var neu = textBox.Text;
        // Ordinal comparison: text left exactly as it started is not parsed and written back, so
        // its value cannot shift through a format and parse round trip.
        if (string.Equals(neu, _original, StringComparison.Ordinal))
        {
            // Unverändert: nichts zu schreiben.
            fehler = null;
            return true;
        }
        // Parsed with the current culture, the same culture the display formats with.
        return bindung.SchreibeText(zeile, neu.AsSpan(), CultureInfo.CurrentCulture, out fehler);
    }

    /// <summary>
    /// Der Text der Zelle für die Zwischenablage, formatiert wie in der Anzeige.
    /// </summary>
    protected internal override int FormatiereKopie(object zeile, Span<char> ziel, IFormatProvider kultur)
            => Binding is Zellbindung bindung
                ? bindung.Formatiere(zeile, ziel, Format, kultur)
                : 0;

    protected internal override void ZeigeWert(UIElement element, object zeile, ZeilenZustand zustand)
    {
        if (element is not Zelltext zelle)
            return;
        // Elements are reused, so the alignment is synced on every show instead of only at
        // creation.
        if (zelle.TextAlignment != TextAlignment)
            zelle.TextAlignment = TextAlignment;

        switch (zustand)
        {
            case ZeilenZustand.Geladen when Binding is Zellbindung bindung:
                // One 4096-character buffer per column, shared by all its cells; longer values are
                // cut at the buffer length.
                var ziel = _puffer ?? (_puffer = new char[4096]);
                var laenge = bindung.Formatiere(zeile, ziel, Format, CultureInfo.CurrentCulture);
                zelle.SetzeText(ziel.AsSpan(0, Math.Clamp(laenge, 0, ziel.Length)));
                break;
            case ZeilenZustand.Fehler:
                zelle.SetzeText(FehlerText.AsSpan());
                break;
            default:
                // Any other state, or a loaded row without a binding, clears the text.
                zelle.SetzeText(default);
                break;
        }
    }
}
