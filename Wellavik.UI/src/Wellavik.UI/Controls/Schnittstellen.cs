/*
 * Declares the hooks that controls call into. These cover an auto-complete filter delegate, a
 * drawing surface with stroke, fill, font and alpha settings plus save and restore, and
 * code-editing services that split lines, find fold ranges and list signatures. They also cover
 * filter and sort sources that take read-only lists of criteria, property and query sources,
 * window hosting, and internal callbacks that report chosen dates, a DateTime? with a TimeSpan,
 * selection changes as removed and added dates, and close requests. Segmentteil is a plain record
 * of a segment kind and three ints.
 */
namespace Wellavik.UI.Controls;

/// <summary>
/// The delegate is contravariant in T, so a predicate over object can serve where one over string
/// is expected. It receives the search text first and the element second.
/// </summary>
public delegate bool AutoCompleteFilterPredicate<in T>(string suche, T element);

public interface ICanvas
{
    Wellavik.UI.Media.Color StrokeColor { get; set; }

    double StrokeSize { get; set; }

    Wellavik.UI.Media.PenLineCap StrokeLineCap { get; set; }

    Wellavik.UI.Media.Color FillColor { get; set; }

    Wellavik.UI.Media.Color FontColor { get; set; }

    double FontSize { get; set; }

    double Alpha { get; set; }

    void SaveState();

    bool RestoreState();

    void Translate(double dx, double dy);

    void Scale(double sx, double sy);

    void Rotate(double degrees);

    void Rotate(double degrees, double x, double y);

    void ClipRectangle(double x, double y, double width, double height);

    void DrawLine(double x1, double y1, double x2, double y2);

    void DrawRectangle(double x, double y, double width, double height);

    void FillRectangle(double x, double y, double width, double height);

    void DrawRoundedRectangle(double x, double y, double width, double height, double cornerRadius);

    void FillRoundedRectangle(double x, double y, double width, double height, double cornerRadius);

    void DrawEllipse(double x, double y, double width, double height);

    void FillEllipse(double x, double y, double width, double height);

    void DrawCircle(double centerX, double centerY, double radius);

    void FillCircle(double centerX, double centerY, double radius);

    void DrawPath(Wellavik.UI.Media.PathGeometry path);

    void FillPath(Wellavik.UI.Media.PathGeometry path);

    void DrawImage(Wellavik.UI.Media.ImageSource image, double x, double y, double width, double height);

    void DrawString(string value, double x, double y, HorizontalAlignment horizontalAlignment);

    void DrawString(string value, double x, double y, double width, double height, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment);
}

public interface ICodeFaltung
{
    /// <summary>
    /// Faltbereiche, Signaturen and Zerlege write into a list the caller passes in rather than
    /// returning a new one. The caller therefore owns the list and can reuse it between calls.
    /// </summary>
    void Faltbereiche(CodeDokument dokument, System.Collections.Generic.List<CodeFaltbereich> ziel);
}

public interface ICodeKommentar
{
    string Zeilenkommentar { get; }
}

public interface ICodeParameterhilfe
{
    void Signaturen(string funktion, System.Collections.Generic.List<CodeSignatur> ziel);
}

public interface ICodeSprache
{
    string Name { get; }

    /// <summary>
    /// Takes an int state alongside the line span and returns an int, so a caller working through
    /// several lines can pass each call's result into the next call.
    /// </summary>
    int Zerlege(System.ReadOnlySpan<char> zeile, int zustand, System.Collections.Generic.List<CodeAbschnitt> abschnitte);
}

public interface IDrawable
{
    void Draw(ICanvas canvas, Wellavik.UI.Media.Rect dirtyRect);
}

public interface IFensterHost
{
    IFensterVerbindung Verbinde(Window fenster);
}

public interface IFilterbareQuelle
{
    bool Filtere(System.Collections.Generic.IReadOnlyList<Spaltenfilter> filter);
}

internal interface IKalenderBesitzer
{
    void GewaehltGeaendert(System.Collections.Generic.IReadOnlyList<System.DateTime> entfernt, System.Collections.Generic.IReadOnlyList<System.DateTime> hinzu);

    void SperrenGeaendert();
}

internal interface IKalendertabelle
{
    Calendar Besitzer { get; }

    bool IstMonatsgitter { get; }

    int Block { get; }
}

internal interface IKlappenbesitzer
{
    void KlappeZu();

    void TagGewaehlt(System.DateTime tag);
}

public interface IPropertyGridSource
{
    System.Collections.Generic.IReadOnlyList<PropertyGridProperty> GetProperties();
}

public interface IQueryAttributable
{
    void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, object> query);
}

public interface IRibbonEintrag
{
    RibbonItemSize ActualSize { get; set; }
}

public interface ISortierbareQuelle
{
    bool Sortiere(System.Collections.Generic.IReadOnlyList<Sortierung> sortierung);
}

internal interface IZeitklappenbesitzer
{
    void ZeitklappeZu();

    void ZeitUebernommen(System.DateTime? tag, System.TimeSpan zeit);
}

/// <summary>
/// Segmentteil is a mutable struct with public fields, so reading it from a List indexer yields a
/// copy. Changing a field on that copy leaves the stored element unchanged until the copy is
/// assigned back.
/// </summary>
internal struct Segmentteil
{
    public Segmentart Art;
    public int Start;
    public int Ende;
    public int Lauf;
}
