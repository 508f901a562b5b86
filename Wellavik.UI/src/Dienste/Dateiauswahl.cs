#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Wellavik.UI.Dienste;

internal static class Dateiauswahlhilfe
{
    /// <summary>Ein Text auf die angegebene Anzahl Zeichen gekürzt.</summary>
    public static string Kurz(string? text, int max) =>
        text is null ? "" : text.Length <= max ? text : text[..max];

    /// <summary>Die Typen in eine eigene Liste kopiert und auf die angegebene Anzahl gekürzt; so sehen Dienst und Aufrufer verschiedene Listen.</summary>
    public static IReadOnlyList<Dateityp> Typen(IReadOnlyList<Dateityp>? typen, int max) =>
        typen is null ? [] : new List<Dateityp>(typen.Where(t => t is not null).Take(max)).AsReadOnly();

    /// <summary>Der Pfad nur übernommen, wenn er vollständig angegeben ist; alles andere ergibt <c>null</c>.</summary>
    public static string? Startpfad(string? pfad)
    {
        // Blank or over-long input is turned away before any path API sees it.
        if (string.IsNullOrWhiteSpace(pfad) || pfad.Length > 4096) return null;
        // Relative and drive-relative paths give null instead of resolving against the current
        // directory. GetFullPath folds segments such as "..".
        try { return Path.IsPathFullyQualified(pfad) ? Path.GetFullPath(pfad) : null; }
        catch (Exception ausnahme) when (ausnahme is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    /// <summary>Ein Name ohne Pfadbestandteile und ohne Zeichen, die keine Datei haben darf.</summary>
    public static string Dateiname(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // Only the first 255 characters are kept, so a 300-character name comes out 255 long.
        var frei = new char[Math.Min(name.Length, 255)];
        for (var i = 0; i < frei.Length; i++)
        {
            var c = name[i];
            // Separators and colons become '_', so "a/b:c" yields "a_b_c" and the name cannot
            // reach into another folder.
            frei[i] = c is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|' || char.IsControl(c) ? '_' : c;
        }
        return new string(frei);
    }
}

/// <summary>Eine Datei, die ein Dialog liefert oder entgegennimmt.</summary>
public abstract class Datei
{
    /// <summary>Der Dateiname ohne Ordner.</summary>
    public abstract string Name { get; }
    /// <summary>Den lesenden Strom der Datei; der Aufrufer schließt ihn.</summary>
    public abstract System.Threading.Tasks.Task<System.IO.Stream> OeffneLesenAsync(System.Threading.CancellationToken abbruch = default);
    /// <summary>Den schreibenden Strom der Datei, die dabei angelegt oder ersetzt wird; der Aufrufer schließt ihn.</summary>
    public abstract System.Threading.Tasks.Task<System.IO.Stream> OeffneSchreibenAsync(System.Threading.CancellationToken abbruch = default);

    /// <summary>Der Pfad, wenn die Datei auf der Platte steht; <c>null</c> bei einer Datei ohne Wohnort.</summary>
    public virtual string? Pfad => null;
    /// <summary>Die Größe in Bytes; <c>null</c>, wenn sie sich nicht benennen lässt.</summary>
    public virtual long? Groesse => null;

    /// <summary>Der Dateiname.</summary>
    public override string ToString() => Name;
}

/// <summary>Ein Ordner, den ein Dialog liefert.</summary>
public abstract class Ordner
{
    /// <summary>Der Ordnername ohne Überordner.</summary>
    public abstract string Name { get; }
    /// <summary>Der Pfad, wenn der Ordner auf der Platte steht; <c>null</c> bei einem Ordner ohne Wohnort.</summary>
    public virtual string? Pfad => null;

    /// <summary>Der Ordnername.</summary>
    public override string ToString() => Name;
}

/// <summary>Eine Datei auf der Platte.</summary>
public sealed class Pfaddatei : Datei
{
    public Pfaddatei(string pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad) || !Path.IsPathFullyQualified(pfad))
            throw new ArgumentException("Eine Pfaddatei braucht einen vollen Pfad.", nameof(pfad));
        PfadVoll = Path.GetFullPath(pfad);
    }

    private string PfadVoll { get; } = "";
    public override string Name => Path.GetFileName(PfadVoll);
    public override string? Pfad => PfadVoll;
    /// <summary>
    /// This is read from disk on every call and is null while the file does not exist, for example
    /// before the first write.
    /// </summary>
    public override long? Groesse => System.IO.File.Exists(PfadVoll) ? new System.IO.FileInfo(PfadVoll).Length : null;

    /// <summary>
    /// Cancellation is checked only before opening. A missing file or denied access throws from the
    /// call itself, not through the returned task.
    /// </summary>
    public override System.Threading.Tasks.Task<System.IO.Stream> OeffneLesenAsync(System.Threading.CancellationToken abbruch = default) =>
        abbruch.IsCancellationRequested
            ? System.Threading.Tasks.Task.FromCanceled<System.IO.Stream>(abbruch)
            : System.Threading.Tasks.Task.FromResult<System.IO.Stream>(new System.IO.FileStream(PfadVoll, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, 81920, true));

    /// <summary>
    /// FileMode.Create empties an existing file at once, and FileShare.None keeps others out until
    /// the stream is closed.
    /// </summary>
    public override System.Threading.Tasks.Task<System.IO.Stream> OeffneSchreibenAsync(System.Threading.CancellationToken abbruch = default) =>
        abbruch.IsCancellationRequested
            ? System.Threading.Tasks.Task.FromCanceled<System.IO.Stream>(abbruch)
            : System.Threading.Tasks.Task.FromResult<System.IO.Stream>(new System.IO.FileStream(PfadVoll, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 81920, true));
}

/// <summary>Ein Ordner auf der Platte.</summary>
public sealed class Pfadordner : Ordner
{
    public Pfadordner(string pfad)
    {
        if (string.IsNullOrWhiteSpace(pfad) || !Path.IsPathFullyQualified(pfad))
            throw new ArgumentException("Ein Pfadordner braucht einen vollen Pfad.", nameof(pfad));
        // A trailing separator is dropped so the last segment becomes the name; a root keeps its
        // separator.
        PfadVoll = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pfad));
    }

    private string PfadVoll { get; } = "";
    /// <summary>
    /// For a root, GetFileName is empty, so the whole path serves as the name.
    /// </summary>
    public override string Name => Path.GetFileName(PfadVoll) is { Length: > 0 } name ? name : PfadVoll;
    public override string? Pfad => PfadVoll;
}

/// <summary>Eine Datei im Arbeitsspeicher.</summary>
public sealed class Speicherdatei : Datei
{
    public override string Name { get; }
    public byte[] Inhalt { private set; get; }
    public override long? Groesse => Inhalt.LongLength;

    public override System.Threading.Tasks.Task<System.IO.Stream> OeffneLesenAsync(System.Threading.CancellationToken abbruch = default) =>
        abbruch.IsCancellationRequested
            ? System.Threading.Tasks.Task.FromCanceled<System.IO.Stream>(abbruch)
            : System.Threading.Tasks.Task.FromResult<System.IO.Stream>(new System.IO.MemoryStream(Inhalt, writable: false));

    public override System.Threading.Tasks.Task<System.IO.Stream> OeffneSchreibenAsync(System.Threading.CancellationToken abbruch = default) =>
        abbruch.IsCancellationRequested
            ? System.Threading.Tasks.Task.FromCanceled<System.IO.Stream>(abbruch)
            : System.Threading.Tasks.Task.FromResult<System.IO.Stream>(new Schreiber(this));

    /// <summary>Legt beim Schließen den geschriebenen Inhalt in der Datei ab.</summary>
    private sealed class Schreiber : System.IO.MemoryStream
    {
        private readonly Speicherdatei _datei;
        public Schreiber(Speicherdatei datei) => _datei = datei;
        protected override void Dispose(bool disposing)
        {
            // Inhalt changes only on Dispose and keeps the old content until then. An empty write
            // leaves an empty array.
            if (disposing) _datei.Inhalt = ToArray();
            base.Dispose(disposing);
        }
    }
}

/// <summary>Ein Ordner, der keinen eigenen Wohnort hat.</summary>
public sealed class Speicherordner : Ordner
{
    public override string Name { get; }
    public Speicherordner(string name) => Name = string.IsNullOrEmpty(name) ? "unbenannt" : name;
}
