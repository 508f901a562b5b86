using System.Buffers;
using System.Globalization;
using System.Text;
using Wellavik.UI.Layout;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Schreibt den sichtbaren Inhalt eines <see cref="DataGrid"/> — den gefilterten,
/// sortierten Inhalt, nicht die Rohdaten — als CSV, als TSV oder als Json.
/// </summary>
/// <remarks>
/// Ausgegeben wird dieselbe <strong>Anzeige</strong>, die die Spalte für die Zelle
/// erzeugt, formatiert in der angegebenen Kultur. Bei Json liefern gebundene Spalten
/// Zahlen, Wahrheitswerte und <c>null</c> als solche.
/// </remarks>
public static class DataGridExport
{
    /// <summary>
    /// Schreibt den Inhalt in <paramref name="ziel"/> und liefert die Anzahl der
    /// geschriebenen Datenzeilen (die Kopfzeile nicht mitgezählt).
    /// </summary>
    /// <param name="grid">Das zu exportierende Gitter.</param>
    /// <param name="ziel">Die Empfangsstelle.</param>
    /// <param name="format">Das Ausgabeformat.</param>
    /// <param name="nurAuswahl">
    /// Gibt nur die ausgewählten Zeilen aus (in der angezeigten Reihenfolge) statt
    /// aller; im Zellmodus nur die ausgewählten Zellen.
    /// </param>
    /// <param name="mitKopf">Schreibt bei CSV und TSV eine Kopfzeile mit den Spaltenüberschriften.</param>
    /// <param name="trennzeichen">
    /// Das Trennzeichen. Bei <see cref="DataGridExportFormat.Tsv"/> wird es ignoriert.
    /// </param>
    /// <param name="kultur">Nummernformat; <see langword="null"/> folgt der aktuellen Kultur.</param>
    /// <returns>
    /// Die Anzahl der geschriebenen Datenzeilen. Eine noch nicht geladene Zeile wird
    /// leer (bei Json als <c>null</c>) geschrieben und mitgezählt.
    /// </returns>
    /// <exception cref="ArgumentException">
    /// <paramref name="trennzeichen"/> ist ein Anführungszeichen, ein Zeilenwechsel oder Leerraum.
    /// </exception>
    /// <exception cref="IOException">
    /// Das Wegschreiben scheitert.
    /// </exception>
    public static int Schreibe(DataGrid grid, TextWriter ziel, DataGridExportFormat format,
        bool nurAuswahl = false, bool mitKopf = true, char trennzeichen = ',',
        IFormatProvider? kultur = null)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(ziel);
        ArgumentOutOfRangeException.ThrowIfGreaterThan((int)format, 2, nameof(format));
        if (trennzeichen is '"' or '\r' or '\n' || (char.IsWhiteSpace(trennzeichen) && trennzeichen != '\t'))
            throw new ArgumentException(
                "Das Trennzeichen darf kein Anführungszeichen, Zeilenwechsel oder Leerraum sein.",
                nameof(trennzeichen));

        var schreib = new Tabellenausgabe(grid, format, trennzeichen, kultur ?? CultureInfo.CurrentCulture);
        return schreib.Schreibe(nurAuswahl, mitKopf, ziel, long.MaxValue, int.MaxValue,
            out _);
    }
}

/// <summary>
/// Die Schleife hinter <see cref="DataGridExport.Schreibe(DataGrid,TextWriter,DataGridExportFormat,bool,bool,char,IFormatProvider?)"/>:
/// die sichtbaren Spalten werden einmal festgehalten, danach läuft die Ausgabe zeilenweise.
/// </summary>
internal sealed class Tabellenausgabe
{
    private readonly DataGrid _grid;
    private readonly DataGridExportFormat _format;
    private readonly char _trenner;
    private readonly IFormatProvider _kultur;
    private readonly List<DataGridColumn> _spalten = [];
    private readonly List<int> _stellen = [];
    private bool _zellen;
    private readonly char[] _puffer = new char[64 * 1024];
    private readonly StringBuilder _zeile = new();
    private int _jsonZeile;
    private string[] _schluessel = [];

    public Tabellenausgabe(DataGrid grid, DataGridExportFormat format, char trenner, IFormatProvider kultur)
    {
        _grid = grid;
        _format = format;
        _trenner = format == DataGridExportFormat.Tsv ? '\t' : trenner;
        _kultur = kultur;
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            int stelle = grid.SpalteAnStelle(i);
            if (stelle < 0 || grid.Columns[stelle].Visibility != Visibility.Visible)
                continue;
            _spalten.Add(grid.Columns[stelle]);
            _stellen.Add(i);
        }
    }

    /// <summary>
    /// Der Zeilenbereich der Zellauswahl; Spalten außerhalb der ausgewählten Stellen fallen weg.
    /// </summary>
    private (int von, int bis) Rechteck(bool nurAuswahl)
    {
        _zellen = false;
        var zellen = _grid.SelectedCells;
        if (!nurAuswahl || !_grid.Zellmodus || zellen.Count == 0)
            return default;
        int von = int.MaxValue, bis = 0, stelleVon = int.MaxValue, stelleBis = 0;
        foreach (var bereich in zellen)
        {
            von = Math.Min(von, bereich.VonZeile);
            bis = Math.Max(bis, bereich.BisZeile);
            stelleVon = Math.Min(stelleVon, bereich.VonStelle);
            stelleBis = Math.Max(stelleBis, bereich.BisStelle);
        }

        for (int i = _spalten.Count - 1; i >= 0; i--)
            if (_stellen[i] < stelleVon || _stellen[i] >= stelleBis)
            {
                _spalten.RemoveAt(i);
                _stellen.RemoveAt(i);
            }
        _zellen = true;
        return (von, bis);
    }

    public int Schreibe(bool nurAuswahl, bool mitKopf, TextWriter ziel, long maxZeichen, int maxZeilen,
        out bool gekuerzt)
    {
        gekuerzt = false;
        var quelle = _grid.Quelle;
        bool begrenzt = maxZeichen < long.MaxValue;
        long geschrieben = 0;
        int geschriebeneZeilen = 0;
        bool erste = true;
        bool mitZeilenende = !begrenzt && _format != DataGridExportFormat.Json;

        bool Haenge()
        {
            int laenge = _zeile.Length + (erste || !begrenzt ? 0 : 2);
            if (geschrieben + laenge > maxZeichen)
                return false;
            if (!erste && begrenzt)
                ziel.Write("\r\n");
            foreach (var chunk in _zeile.GetChunks())
                ziel.Write(chunk.Span);
            if (mitZeilenende)
                ziel.Write("\r\n");
            geschrieben += laenge;
            erste = false;
            return true;
        }

        var (von, bis) = Rechteck(nurAuswahl);

        if (_format == DataGridExportFormat.Json)
        {
            _schluessel = Schluessel();
            ziel.Write('[');
        }
        else if (mitKopf && _spalten.Count > 0)
        {
            _zeile.Clear();
            for (int i = 0; i < _spalten.Count; i++)
            {
                if (i > 0) _zeile.Append(_trenner);
                Feld(Kopftext(_spalten[i]).AsSpan());
            }
            if (!Haenge())
            {
                gekuerzt = true;
                return 0;
            }
        }

        if (quelle == null || _spalten.Count == 0)
        {
            if (_format == DataGridExportFormat.Json)
                ziel.Write("]\r\n");
            return 0;
        }

        var zeilen = _zellen
            ? Enumerable.Range(von, bis - von)
            : Zeilen(quelle, nurAuswahl);
        foreach (int index in zeilen)
        {
            if (geschriebeneZeilen >= maxZeilen)
            {
                gekuerzt = true;
                break;
            }
            _zeile.Clear();
            bool geladen = quelle.Zustand(index, out object? item) == ZeilenZustand.Geladen;
            _jsonZeile = index;

            if (_format == DataGridExportFormat.Json)
            {
                JsonZeile(geladen, item, geschriebeneZeilen > 0);
            }
            else if (geladen)
            {
                for (int i = 0; i < _spalten.Count; i++)
                {
                    if (i > 0) _zeile.Append(_trenner);
                    if (_zellen && !_grid.IstZelleGewaehlt(index, _stellen[i]))
                        continue;
                    Feld(Wert(_spalten[i], item));
                }
            }
            if (!Haenge())
            {
                gekuerzt = true;
                break;
            }
            geschriebeneZeilen++;
        }

        if (_format == DataGridExportFormat.Json)
            ziel.Write(geschriebeneZeilen > 0 ? "\r\n]\r\n" : "]\r\n");
        return geschriebeneZeilen;
    }

    /// <summary>Die Anzahl der ausgegebenen Spalten.</summary>
    public int SpaltenAnzahl => _spalten.Count;

    private IEnumerable<int> Zeilen(Zeilenquelle quelle, bool nurAuswahl)
    {
        if (!nurAuswahl)
        {
            for (int i = 0; i < quelle.Anzahl; i++)
                yield return i;
            yield break;
        }
        var bereiche = _grid.Auswahl.Bereiche;
        for (int b = 0; b < bereiche.Count; b++)
            for (int i = bereiche[b].Von; i < bereiche[b].Bis; i++)
                yield return i;
    }

    private static string Kopftext(DataGridColumn spalte) => spalte.Header?.ToString() ?? "";

    /// <summary>
    /// Ein eindeutiger, nicht leerer Schlüssel je Spalte — doppelte Überschriften
    /// dürfen keine doppelten Schlüssel werden, sonst ist das Ergebnis kein gültiges
    /// Json-Objekt mehr.
    /// </summary>
    private string[] Schluessel()
    {
        var basis = new string[_spalten.Count];
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < basis.Length; i++)
        {
            string name = Kopftext(_spalten[i]);
            if (name.Length == 0)
                name = "Spalte" + (i + 1).ToString(CultureInfo.InvariantCulture);
            string eindeutig = name;
            for (int zaehler = 2; !gesehen.Add(eindeutig); zaehler++)
                eindeutig = name + "_" + zaehler.ToString(CultureInfo.InvariantCulture);
            basis[i] = eindeutig;
        }
        return basis;
    }

    /// <summary>Die Anzeige einer Zelle, formatiert in der eingestellten Kultur.</summary>
    private ReadOnlySpan<char> Wert(DataGridColumn spalte, object? item)
    {
        int laenge;
        try
        {
            laenge = Math.Clamp(spalte.FormatiereKopie(item, _puffer, _kultur), 0, _puffer.Length);
        }
        catch (Exception ex) when (Anwendung.Melde(ex))
        {
            laenge = 0;
        }
        return _puffer.AsSpan(0, laenge);
    }

    /// <summary>
    /// Ein Feld ins CSV schreiben: das Abgrenzungszeichen braucht nur, wer das
    /// Trennzeichen, ein Anführungszeichen oder einen Zeilenwechsel enthält oder
    /// am Rand Leerraum trägt — so bleibt der Normalfall lesbar.
    /// </summary>
    private void Feld(ReadOnlySpan<char> text)
    {
        if (_format == DataGridExportFormat.Tsv)
        {
            // Im TSV wird nichts umschlossen; Tabulator und Zeilenwechsel werden zu Leerzeichen.
            foreach (char z in text)
                _zeile.Append(z is '\t' or '\r' or '\n' ? ' ' : z);
            return;
        }
        bool begrenzt = text.Length > 0 && (char.IsWhiteSpace(text[0]) || char.IsWhiteSpace(text[^1]))
                        || text.IndexOfAny(_trenner, '"', '\r') >= 0
                        || text.IndexOf('\n') >= 0;
        if (!begrenzt)
        {
            _zeile.Append(text);
            return;
        }
        _zeile.Append('"');
        foreach (char z in text)
        {
            if (z == '"')
                _zeile.Append('"');
            _zeile.Append(z);
        }
        _zeile.Append('"');
    }

    /// <summary>Eine Datenzeile im Json; <paramref name="komma"/> setzt das trennende Komma davor.</summary>
    private void JsonZeile(bool geladen, object? item, bool komma)
    {
        _zeile.Append(komma ? ",\r\n" : "\r\n");
        if (!geladen)
        {
            _zeile.Append("null");
            return;
        }
        _zeile.Append('{');
        for (int i = 0; i < _spalten.Count; i++)
        {
            if (i > 0)
                _zeile.Append(',');
            JsonText(_schluessel[i].AsSpan());
            _zeile.Append(':');
            if (_zellen && !_grid.IstZelleGewaehlt(_jsonZeile, _stellen[i]))
            {
                _zeile.Append("null");
                continue;
            }
            JsonWert(_spalten[i], item);
        }
        _zeile.Append('}');
    }

    /// <summary>
    /// Der Wert einer Zelle als Json: eine Spalte mit Binding liefert <c>null</c>,
    /// Wahrheitswerte und endliche Zahlen als solche; alles andere wird als angezeigter
    /// Text ausgegeben.
    /// </summary>
    private void JsonWert(DataGridColumn spalte, object? item)
    {
        object? wert = null;
        bool gelesen = false;
        if (spalte is DataGridBoundColumn boundColumn && boundColumn.Binding is { } binding)
        {
            try { gelesen = binding.Lies(item, out wert); }
            catch (Exception ex) when (Anwendung.Melde(ex)) { }
        }
        if (gelesen)
            switch (wert)
            {
                case null:
                    _zeile.Append("null");
                    return;
                case bool b:
                    _zeile.Append(b ? "true" : "false");
                    return;
                case double d when double.IsFinite(d):
                case float f when float.IsFinite(f):
                case sbyte or byte or short or ushort or int or uint or long or ulong or decimal:
                    // Eine Gleitkommazahl nimmt die vollständige Darstellung (<c>R</c>),
                    // damit der Wert beim Einlesen erhalten bleibt.
                    _zeile.Append(((IFormattable)wert).ToString(wert is double or float ? "R" : null,
                        CultureInfo.InvariantCulture));
                    return;
            }
        JsonText(Wert(spalte, item));
    }

    /// <summary>Eine Json-Zeichenkette, mit den vereinbarten Ersetzungen.</summary>
    private void JsonText(ReadOnlySpan<char> text)
    {
        _zeile.Append('"');
        foreach (char z in text)
        {
            switch (z)
            {
                case '"':
                    _zeile.Append("\\\"");
                    break;
                case '\\':
                    _zeile.Append("\\\\");
                    break;
                case '\n':
                    _zeile.Append("\\n");
                    break;
                case '\r':
                    _zeile.Append("\\r");
                    break;
                case '\t':
                    _zeile.Append("\\t");
                    break;
                // Übrige Steuerzeichen und die Zeilentrenner U+2028 und U+2029 werden
                // als \u-Folge geschrieben.
                case < (char)0x20 or '\u2028' or '\u2029':
                    _zeile.Append("\\u").Append(((int)z).ToString("x4", CultureInfo.InvariantCulture));
                    break;
                default:
                    _zeile.Append(z);
                    break;
            }
        }
        _zeile.Append('"');
    }
}
