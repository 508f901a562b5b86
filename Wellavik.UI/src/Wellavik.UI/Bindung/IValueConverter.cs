namespace Wellavik.UI.Bindung;

/// <summary>Wandelt zwischen Quellwert und Zielwert um.</summary>
public interface IValueConverter<TQuelle, TZiel>
{
    /// <summary>Wandelt den Quellwert in den Zielwert.</summary>
    TZiel Convert(TQuelle wert);

    /// <summary>Wandelt den Zielwert zurück in den Quellwert.</summary>
    TQuelle ConvertBack(TZiel wert);
}
