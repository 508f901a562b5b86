/*
 * Lets a table be described as sections of cells and shown through one TableViewRow per cell. Each
 * cell keeps its settings in fields, and it builds its visual content only when BaueInhalt is
 * called. After that, Zeige copies the settings into that content. A row that has loaded a cell is
 * stored in the cell's Zeile. Setters then call Aktualisiere on that row to copy the enabled
 * state, the height from the owning TableView and the automation name. A left pointer press on a
 * row, or Enter or Space on the focused row, leads to Cell.Tippe, and each cell type adds its own
 * reaction to that. Up and Down move the focus to the neighbouring row through the owner.
 */
using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

#region Im Gesperrten

/// <summary>Ein Eintrag der Tabelle.</summary>
public abstract class Cell
{
    /// <summary>
    /// Only derived types within this assembly can create cells, so the set of cell kinds stays
    /// fixed.
    /// </summary>
    private protected Cell() { }

    public bool IsEnabled
    {
        get => _aktiv;
        // Zeile is null until a row has loaded the cell, and until then the value is only stored.
        set { (_aktiv, Zeile) = (value, Zeile); Zeile?.Aktualisiere(); }
    }

    /// <summary><c>-1</c>: feste Höhe der Vorlage.</summary>
    public double Height
    {
        get => _hoehe;
        set
        {
            // −1 means the template's height. Any other negative value, NaN or infinity throws, so
            // −2 is rejected and 0 is accepted.
            if (!double.IsFinite(value) || value < 0 && value != -1) throw new ArgumentException("Die Höhe ist −1 oder endlich und ≥ 0.", nameof(value));
            (_hoehe, Zeile) = (value, Zeile);
            Zeile?.Aktualisiere();
        }
    }

    private bool _aktiv = true;
    private double _hoehe = -1;

    /// <summary>Aufs Antippen.</summary>
    public event EventHandler? Tapped;

    /// <summary>Die Zeile, in die der Innenraum den Eintrag geladen hat.</summary>
    internal TableViewRow? Zeile { get; set; }

    /// <summary>
    /// Used by the row as its automation name.
    /// </summary>
    internal abstract string? Name { get; }

    /// <summary>Der Inhalt der Spalte.</summary>
    internal abstract Wellavik.UI.UIElement BaueInhalt();

    /// <summary>
    /// Derived cells call this first, then add their own reaction.
    /// </summary>
    internal virtual void Tippe() => Tapped?.Invoke(this, EventArgs.Empty);
}

/// <summary>Zwei Zeilen: oben der Text, darunter kleiner und etwas durchsichtig das Detail.</summary>
public class TextCell : Cell
{
    private string? _text, _detail;
    private Wellavik.UI.Media.Brush? _textFarbe, _detailFarbe;
    private TextBlock? _oben, _unten;

    public string? Text { get => _text; set { (_text, Zeile) = (value, Zeile); Zeige(); } }

    public string? Detail { get => _detail; set { (_detail, Zeile) = (value, Zeile); Zeige(); } }

    public Wellavik.UI.Media.Brush? TextColor { get => _textFarbe; set { (_textFarbe, Zeile) = (value, Zeile); Zeige(); } }

    /// <summary>Die Farbe der zweiten Zeile.</summary>
    public Wellavik.UI.Media.Brush? DetailColor { get => _detailFarbe; set { (_detailFarbe, Zeile) = (value, Zeile); Zeige(); } }

    /// <summary>Beim Antippen, zusätzlich zum Aufruf von <see cref="Cell.Tapped"/>.</summary>
    public System.Windows.Input.ICommand? Command { get; set; }

    /// <summary>Dessen Wert.</summary>
    public object? CommandParameter { get; set; }

    #region Im Gesperrten

    /// <summary>
    /// The top text doubles as the row's accessible name.
    /// </summary>
    internal override string? Name => Text;

    internal override UIElement BaueInhalt()
    {
        // Text that is too long is cut with an ellipsis instead of wrapping, so both lines keep
        // their height.
        _oben = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        _unten = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Opacity = 0.7 };
        TextElement.SetFontSize(_unten, 12);
        Zeige();
        return new StackPanel { Margin = new(12, 4, 12, 4), VerticalAlignment = VerticalAlignment.Center, Children = { _oben, _unten } };
    }

    internal override void Tippe()
    {
        base.Tippe();
        // The command runs only if CanExecute accepts the parameter, and always after the Tapped
        // handlers.
        if (Command is { } befehl && befehl.CanExecute(CommandParameter)) befehl.Execute(CommandParameter);
    }

    private void Zeige()
    {
        // Before BaueInhalt has run there is nothing to update; the stored values are applied when
        // the content is built.
        if (_oben == null || _unten == null) return;
        _oben.Text = _text ?? ""; _unten.Text = _detail ?? "";
        // Without a detail the second line is collapsed, so a plain text cell takes only one line.
        _unten.Visibility = string.IsNullOrEmpty(_detail) ? Visibility.Collapsed : Visibility.Visible;
        TextElement.SetForeground(_oben, _textFarbe);
        TextElement.SetForeground(_unten, _detailFarbe);
        Zeile?.Aktualisiere();
    }

    #endregion
}

/// <summary>Eine Zeile, ein Schalter rechts, beschriftet links.</summary>
public sealed class SwitchCell : Cell
{
    private string? _text;
    private bool _an;
    private Wellavik.UI.Media.Brush? _anFarbe;
    private TextBlock? _beschriftung;
    private ToggleSwitch? _schalter;

    public string? Text { get => _text; set { (_text, Zeile) = (value, Zeile); Zeige(); } }

    public bool On
    {
        get => _an;
        set
        {
            // This check ends the loop between the switch and the property: setting IsChecked in
            // Zeige raises Checked or Unchecked again, and then the value is already equal.
            if (_an == value) return;
            (_an, Zeile) = (value, Zeile);
            Zeige();
            // Raised after the switch shows the new state, and only on a real change.
            OnChanged?.Invoke(this, new ToggledEventArgs(value));
        }
    }

    /// <summary>Die Farbe des eingeschalteten Schalters.</summary>
    public Wellavik.UI.Media.Brush? OnColor { get => _anFarbe; set { (_anFarbe, Zeile) = (value, Zeile); Zeige(); } }

    /// <summary>Bei jeder Änderung von <see cref="On"/>.</summary>
    public event EventHandler<ToggledEventArgs>? OnChanged;

    #region Im Gesperrten

    internal override string? Name => Text;

    internal override UIElement BaueInhalt()
    {
        _beschriftung = new TextBlock { Margin = new(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _schalter = new ToggleSwitch { Margin = new(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        // Toggling the switch itself goes through On, so OnChanged is raised for that too.
        _schalter.Checked += (_, _) => On = true;
        _schalter.Unchecked += (_, _) => On = false;
        DockPanel.SetDock(_schalter, Dock.Right);
        Zeige();
        return new DockPanel { Children = { _schalter, _beschriftung } };
    }

    internal override void Tippe()
    {
        base.Tippe();
        // Tapping anywhere on the row flips the switch, after the Tapped handlers.
        On = !On;
    }

    private void Zeige()
    {
        if (_beschriftung == null || _schalter == null) return;
        _beschriftung.Text = _text ?? "";
        _schalter.IsChecked = _an;
        // The switch gets the label as its accessible name, because the text block beside it is
        // separate.
        _schalter.Automation.Name = _text ?? "";
        TextElement.SetForeground(_schalter, _anFarbe);
        Zeile?.Aktualisiere();
    }

    #endregion
}

/// <summary>Eine Zeile, ein Feld rechts.</summary>
public sealed class EntryCell : Cell
{
    private string? _beschriftungText, _platzhalter;
    private string _text = "";
    private Tastaturart _tastatur;
    private Wellavik.UI.Media.Brush? _farbe;
    private TextBlock? _beschriftung;
    private TextBox? _feld;

    /// <summary>Das Wort links.</summary>
    public string? Label
    {
        get => _beschriftungText;
        set { (_beschriftungText, Zeile) = (value, Zeile); Zeige(); }
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string. The field is only written when it differs, so the
            // TextChanged handler that writes back does not cause an endless echo.
            _text = value ?? "";
            if (_feld is { } f && f.Text != _text) f.Text = _text;
        }
    }

    /// <summary>Der Platzhalter des Feldes.</summary>
    public string? Placeholder { get => _platzhalter; set { (_platzhalter, Zeile) = (value, Zeile); Zeige(); } }

    /// <summary>Die Tastatur auf dem Bildschirm.</summary>
    public Tastaturart Keyboard { get => _tastatur; set { (_tastatur, Zeile) = (value, Zeile); Zeige(); } }

    #region Beim Ausfüllen des Feldes
    /// <summary>Die Farbe der Beschriftung.</summary>
    public Wellavik.UI.Media.Brush? LabelColor { get => _farbe; set { (_farbe, Zeile) = (value, Zeile); Zeige(); } }

    /// <summary>Die Eingabeaktion des Feldes. Das ist nicht dasselbe wie das Antippen der ganzen Zeile.</summary>
    public event EventHandler? Completed;

    #endregion

    #region Im Gesperrten

    /// <summary>
    /// The label is used as the row's accessible name.
    /// </summary>
    internal override string? Name => Label;

    internal override UIElement BaueInhalt()
    {
        _beschriftung = new TextBlock { Margin = new(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _feld = new TextBox { Margin = new(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Text = _text };
        // Typing updates the stored text directly, without going through the Text setter.
        _feld.TextChanged += (s, _) => _text = ((TextBox)s).Text;
        _feld.EingabeaktionAusgeloest += (_, _) => Completed?.Invoke(this, EventArgs.Empty);
        // The label is docked left, so the field, added last, fills the rest of the row.
        DockPanel.SetDock(_beschriftung, Dock.Left);
        Zeige();
        return new DockPanel { Children = { _beschriftung, _feld } };
    }

    internal override void Tippe()
    {
        base.Tippe();
        // Tapping the row moves the focus into the field, if the content has been built.
        _feld?.Focus();
    }

    private void Zeige()
    {
        if (_beschriftung == null || _feld == null) return;
        _beschriftung.Text = _beschriftungText ?? "";
        // An empty label is collapsed, so the field takes the whole width.
        _beschriftung.Visibility = string.IsNullOrEmpty(_beschriftungText) ? Visibility.Collapsed : Visibility.Visible;
        TextElement.SetForeground(_beschriftung, _farbe);
        _feld.PlaceholderText = _platzhalter;
        _feld.Tastatur = _tastatur;
        _feld.Automation.Name = _beschriftungText ?? "";
        Zeile?.Aktualisiere();
    }

    #endregion
}

/// <summary>Eine Zeile mit dem Inhalt, den man ihr gibt.</summary>
public sealed class ViewCell : Cell
{
    public UIElement? View
    {
        get => _inhalt;
        // If a row has already loaded the cell, its content is replaced at once.
        set { _inhalt = value; if (Zeile is { } z) z.Content = value; }
    }

    private UIElement? _inhalt;

    #region Im Gesperrten

    internal override string? Name => null;

    /// <summary>
    /// Without a view the row shows an empty Border.
    /// </summary>
    internal override UIElement BaueInhalt() => _inhalt ?? new Border();

    #endregion
}

/// <summary>Ein Bündel von Einträgen unter einem Titel.</summary>
public sealed class TableSection(string? title) : System.Collections.ObjectModel.ObservableCollection<Cell>
{
    public TableSection() : this(null) { }

    /// <summary>Die Überschrift des Bündels.</summary>
    public string? Title
    {
        get => _titel;
        // Raises PropertyChanged for Title through the collection's own notification.
        set { _titel = value; OnPropertyChanged(new(nameof(Title))); }
    }

    private string? _titel = title;
}

/// <summary>Die Bündel, unter einem Titel.</summary>
public sealed class TableRoot : System.Collections.ObjectModel.ObservableCollection<TableSection>
{
    public TableRoot() { }

    /// <summary>
    /// Title has no change notification.
    /// </summary>
    public TableRoot(string title) => Title = title;

    /// <summary>Der Titel des Bündels, unter dem die Einträge stehen.</summary>
    public string? Title { get; set; }
}
#endregion

/// <summary>Die Zeile, die eine Zelle in der Tabelle zeigt.</summary>
public sealed class TableViewRow : ContentControl
{
    /// <summary>
    /// One template is shared by every row.
    /// </summary>
    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<ContentControl>((_, k) => ListBoxItem.Zeile(k));

    static TableViewRow()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TableViewRow), PointerPressedEvent, (s, e) =>
        {
            var zeile = (TableViewRow)s;
            // Presses already handled by an inner control, such as a switch or a text field, do
            // not count as a tap of the row.
            if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
            zeile.Focus();
            zeile.Cell.Tippe();
            e.Handled = true;
        });
        // Tastatur nur auf der Zeile selbst: wie beim Eintrag in der Liste, sonst liefen
        // Steuerzeichen des Feldes, das den Fokus gerade hat, auch beim Übergeben hier durch.
        static void Taste(object? s, KeyEventArgs e) => ((TableViewRow)s!).Taste(e);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(TableViewRow), KeyDownEvent, Taste);
    }

    internal TableViewRow(TableView besitzer, Cell zelle)
    {
        Besitzer = besitzer;
        Cell = zelle;
        Focusable = true;
        Automation.Rolle = AutomationRolle.Listeneintrag;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // A free view cell gets the full height of the row, while the built-in cells are centred
        // vertically.
        VerticalContentAlignment = zelle is ViewCell ? VerticalAlignment.Stretch : VerticalAlignment.Center;
        SetValue(BackgroundProperty, ListBoxItem.Durchsichtig, Vorrang.Vorgabe);
    }

    internal TableView Besitzer { get; }

    public Cell Cell { get; }

    #region Im Gesperrten

    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>
    /// Height comes from the owning TableView for this cell, so a change of Cell.Height shows up
    /// here.
    /// </summary>
    internal void Aktualisiere()
    {
        IsEnabled = Cell.IsEnabled;
        Height = Besitzer.HoeheFuer(Cell);
        Automation.Name = Cell.Name ?? "";
    }

    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || e.Source != this) return;
        switch (e.Key)
        {
            // Enter and Space act like a tap of the row.
            case Key.Enter or Key.Space: Cell.Tippe(); e.Handled = true; break;
            // Down asks the owner for the next row (+1) and Up for the previous one (−1). The key
            // is marked handled only if the focus actually moved, so at the first or last row it
            // passes on.
            case Key.Up: case Key.Down: e.Handled = Besitzer.Nachbar(this, e.Key == Key.Down ? 1 : -1)?.Focus() == true; break;
        }
    }

    #endregion
}
