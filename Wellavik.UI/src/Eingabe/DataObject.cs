using Wellavik.UI.Dienste;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Daten für Ziehen und Ablegen, gleichzeitig in mehreren Formaten angeboten.
/// </summary>
public sealed class DataObject
{
    /// <summary>Wie viele Formate ein Datenobjekt höchstens führt.</summary>
    public const int MaxFormate = 64;

    /// <summary>Legt zu einem Format einen Wert ab; <c>null</c> entfernt das Format.</summary>
    public void SetData(string format, object? wert)
    {
        // A null or empty format throws before anything changes; nothing can be stored under such
        // a name.
        ArgumentException.ThrowIfNullOrEmpty(format);
        // A null value removes the format instead of storing it, so the dictionary never holds
        // null. Removing an absent format does nothing.
        if (wert is null)
        {
            _daten.Remove(format);
            return;
        }
        // Replacing an existing format is always allowed. Only a new format beyond MaxFormate is
        // refused, so the count never exceeds 64.
        if (!_daten.ContainsKey(format) && _daten.Count >= MaxFormate)
        {
            throw new InvalidOperationException($"Höchstens {MaxFormate} Formate je Datenobjekt.");
        }
        _daten[format] = wert;
    }

    /// <summary>Der Wert zum Format, oder <c>null</c>, wenn es fehlt.</summary>
    public object? GetData(string format)
        => format is not null && _daten.TryGetValue(format, out var wert) ? wert : null;

    /// <summary>Wird dieses Format angeboten?</summary>
    public bool GetDataPresent(string format) => format is not null && _daten.ContainsKey(format);

    /// <summary>Die angebotenen Formate.</summary>
    public IReadOnlyCollection<string> GetFormats() => _daten.Keys;

    /// <summary>Legt Text im Format <c>Text</c> ab.</summary>
    public void SetText(string text) => SetData("Text", text ?? throw new ArgumentNullException(nameof(text)));

    /// <summary>Der Text im Format <c>Text</c> (<c>null</c>, wenn er fehlt).</summary>
    public string? GetText() => GetData("Text") as string;

    /// <summary>Legt Dateipfade im Format <c>FileDrop</c> ab.</summary>
    public void SetFiles(IReadOnlyList<string> dateien)
        => SetData("FileDrop", dateien?.ToArray() ?? throw new ArgumentNullException(nameof(dateien)));

    /// <summary>Die Dateipfade im Format <c>FileDrop</c> (leer, wenn sie fehlen).</summary>
    public IReadOnlyList<string> GetFiles()
        => GetData("FileDrop") as IReadOnlyList<string> ?? Array.Empty<string>();

    /// <summary>Legt Dateien im Format <c>Wellavik.Dateien</c> ab.</summary>
    public void SetDateien(IReadOnlyList<Datei> dateien)
        => SetData("Wellavik.Dateien", dateien?.ToArray() ?? throw new ArgumentNullException(nameof(dateien)));

    /// <summary>Die Dateien im Format <c>Wellavik.Dateien</c> (leer, wenn sie fehlen).</summary>
    public IReadOnlyList<Datei> GetDateien()
        => GetData("Wellavik.Dateien") as IReadOnlyList<Datei> ?? Array.Empty<Datei>();

    /// <summary>Legt Adressen im Format <c>Wellavik.Adressen</c> ab.</summary>
    public void SetAdressen(IReadOnlyList<Uri> adressen)
        => SetData("Wellavik.Adressen", adressen?.ToArray() ?? throw new ArgumentNullException(nameof(adressen)));

    /// <summary>Die Adressen im Format <c>Wellavik.Adressen</c> (leer, wenn sie fehlen).</summary>
    public IReadOnlyList<Uri> GetAdressen()
        => GetData("Wellavik.Adressen") as IReadOnlyList<Uri> ?? Array.Empty<Uri>();

    /// <summary>
    /// Alle angebotenen Dateipfade: zuerst die aus <c>FileDrop</c>, dann die Pfade der Dateien,
    /// die dort nicht schon stehen.
    /// </summary>
    public IReadOnlyList<string> AlleDateipfade()
    {
        // FileDrop paths come first, in their order and with their duplicates. A Datei path is
        // added only if FileDrop lacks it (ordinal), and null paths are skipped. Example: FileDrop
        // [a, b] and Dateien [b, c] give [a, b, c].
        var ergebnis = new List<string>();
        ergebnis.AddRange(GetFiles());
        ergebnis.AddRange(GetDateien().Select(d => d.Pfad).OfType<string>()
            .Where(p => !GetFiles().Contains(p, StringComparer.Ordinal)));
        return ergebnis;
    }

    /// <summary>
    /// Bietet das Datenobjekt Text, Dateipfade, Adressen oder HTML an?
    /// </summary>
    public bool HatSystemformat
        => GetText() is not null
           || AlleDateipfade().Count > 0
           || GetAdressen().Count > 0
           || GetData("text/html") is string;

    /// <summary>
    /// Ordinal keys, so "Text" and "text" are different formats.
    /// </summary>
    private readonly Dictionary<string, object> _daten = new(StringComparer.Ordinal);
}
