using IO = Wellavik.UI.HorizontalAlignment;

namespace Wellavik.UI.Controls;

/// <summary>Eine Zeile der <see cref="Controls.ListView"/>: stellt ihren Eintrag als Zellenreihe
/// eines <see cref="GridViewRowPresenter"/> dar, solange die <see cref="Controls.ListView.View">Ansicht</see>
/// <see cref="GridView"/> ist – sonst wie eine normale <see cref="ListBoxItem"/>.</summary>
public class ListViewItem : ListBoxItem
{
    /// <summary>Stellt den <paramref name="item">Eintrag</paramref> dar.</summary>
    internal void Zeige(ViewBase? ansicht, object? item)
    {
        if (ansicht is GridView tabelle)
        {
            // Created once, then reused for every later entry while the view stays a GridView.
            _zeile ??= new GridViewRowPresenter();
            _zeile.Zeige(tabelle, item);
            if (!ReferenceEquals(Content, _zeile)) Content = _zeile;
            // Die Zellenreihe füllt die ganze Zeilenbreite.
            HorizontalContentAlignment = IO.Stretch;
        }
        else
        {
            // The presenter is emptied and swapped for the entry only while it is still shown;
            // otherwise Content is left untouched.
            if (_zeile is not null && ReferenceEquals(Content, _zeile))
            { _zeile.Zeige(null, null); Content = item; }
            // With no view, Stretch applies as in the grid case.
            HorizontalContentAlignment = ansicht?.Ausrichtung ?? IO.Stretch;
        }
    }

    /// <summary>Die sichtbare Zellenreihe (in <see cref="Zeige"/>).</summary>
    private GridViewRowPresenter? _zeile;
}
