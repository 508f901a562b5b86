using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Wellavik.UI.Dienste;

/// <summary>Was beim Öffnen einer Datei gefragt wird.</summary>
public sealed record DateiOeffnenOptionen
{
    /// <summary>Höchstlänge der Überschrift.</summary>
    public const int MaxTitel = 256;

    /// <summary>Höchstzahl der Dateitypen.</summary>
    public const int MaxTypen = 64;

    /// <summary>Die Überschrift des Dialogs.</summary>
    public string Titel { get; init; } = "";

    /// <summary>Ob mehrere Dateien gewählt werden dürfen.</summary>
    public bool Mehrfach { get; init; }

    /// <summary>Die Dateitypen, die der Dialog anbietet.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];

    /// <summary>Der Pfad, bei dem der Dialog beginnt.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Gibt eine bereinigte Kopie zurück.</summary>
    public DateiOeffnenOptionen Geprueft() => this with
    {
        Titel = Dateiauswahlhilfe.Kurz(Titel, MaxTitel),
        Dateitypen = Dateiauswahlhilfe.Typen(Dateitypen, MaxTypen),
        Startpfad = Dateiauswahlhilfe.Startpfad(Startpfad),
    };
}

/// <summary>Was beim Speichern einer Datei gefragt wird.</summary>
public sealed partial record DateiSpeichernOptionen
{
    /// <summary>Die Überschrift des Dialogs.</summary>
    public string Titel { get; init; } = "";

    /// <summary>Der vorgeschlagene Dateiname.</summary>
    public string Vorschlag { get; init; } = "";

    /// <summary>Die Endung, die angehängt wird, wenn als Name keine Endung gegeben wurde — ohne Punkt, etwa <c>png</c>.</summary>
    public string Standardendung { get; init; } = "";

    /// <summary>Die Dateitypen, die der Dialog anbietet.</summary>
    public IReadOnlyList<Dateityp> Dateitypen { get; init; } = [];

    /// <summary>Der Pfad, bei dem der Dialog beginnt.</summary>
    public string? Startpfad { get; init; }

    /// <summary>Ob vor dem Überschreiben einer vorhandenen Datei gefragt wird.</summary>
    public bool UeberschreibenFragen { get; init; } = true;

    /// <summary>Gibt eine bereinigte Kopie zurück.</summary>
    /// <exception cref="System.ArgumentException">Die Standardendung ist keine gültige Dateiendung.</exception>
    public DateiSpeichernOptionen Geprueft()
    {
        // Surrounding spaces and leading dots are removed and the case is lowered before the
        // check, because the rule accepts lower case only: " .PNG " and "..png" both become "png".
        string endung = Standardendung.Trim().TrimStart('.').ToLowerInvariant();
        // An empty result means no extension is appended and is kept as it is. Anything else must
        // be 1 to 32 characters without a dot, so "tar.gz" fails.
        if (endung.Length > 0 && !EndungRegel().IsMatch(endung))
        {
            // The message quotes the value as given, not the normalized one.
            throw new System.ArgumentException("„" + Standardendung + "“ ist keine Dateiendung.", nameof(Standardendung));
        }
        // Title and file types use the same limits as the open dialog; this record itself is left
        // unchanged.
        return this with
        {
            Titel = Dateiauswahlhilfe.Kurz(Titel, DateiOeffnenOptionen.MaxTitel),
            Vorschlag = Dateiauswahlhilfe.Dateiname(Vorschlag),
            Standardendung = endung,
            Dateitypen = Dateiauswahlhilfe.Typen(Dateitypen, DateiOeffnenOptionen.MaxTypen),
            Startpfad = Dateiauswahlhilfe.Startpfad(Startpfad),
        };
    }

    /// <summary>Eine Endung ohne Punkt und ohne Trennzeichen.</summary>
    [GeneratedRegex(@"^[a-z0-9_+\-]{1,32}$", RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex EndungRegel();
}
