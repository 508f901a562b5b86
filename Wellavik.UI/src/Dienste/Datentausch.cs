using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Wellavik.UI.Dienste;

/// <summary>Eine Art von Datei, nach denen ein Dialog fragen kann.</summary>
public sealed partial record Dateityp
{
    /// <summary>Höchstzahl der Muster und Typbezeichner.</summary>
    public const int MaxMuster = 64;

    /// <summary>Legt einen Dateityp an.</summary>
    /// <param name="name">Was der Mensch lesen soll.</param>
    /// <param name="muster">Die Muster, etwa <c>*.png</c>; <c>"*.*"</c> nimmt jede Datei.</param>
    /// <param name="mimeTypen">Die zugehörigen MIME-Typen.</param>
    /// <param name="appleTypen">Die zugehörigen Apple-Typbezeichner.</param>
    public Dateityp(
        string name,
        IReadOnlyList<string> muster,
        IReadOnlyList<string>? mimeTypen = null,
        IReadOnlyList<string>? appleTypen = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Ein Dateityp braucht einen Namen.", nameof(name));
        }
        ArgumentNullException.ThrowIfNull(muster);
        if (muster.Count is 0 or > MaxMuster)
        {
            throw new ArgumentException($"Ein Dateityp braucht 1 bis {MaxMuster} Muster.", nameof(muster));
        }
        foreach (string m in muster)
        {
            // A null entry is caught before the regex is applied. Only "*." followed by a single
            // extension of up to 32 characters, or "*.*" itself, passes, so "*.tar.gz" and
            // "photo.png" are rejected.
            if (m is null || !MusterRegel().IsMatch(m))
            {
                throw new ArgumentException("„" + m + "“ ist kein Muster der Form *.endung.", nameof(muster));
            }
        }
        // An overlong name is cut to 256 characters rather than rejected.
        Name = name.Length > 256 ? name.Substring(0, 256) : name;
        // Copied, so later changes to the caller's list do not reach this type.
        Muster = [.. muster];
        // Unlike the patterns, bad MIME entries are dropped silently rather than thrown: null,
        // empty or longer than 128 characters. At most 64 are kept after filtering. A null list
        // stays null, while a list whose entries all fail becomes empty.
        MimeTypen = mimeTypen is not null
            ? [.. mimeTypen.Where(t => t is { Length: > 0 and <= 128 }).Take(MaxMuster)]
            : null;
        // Same filter and limit as for the MIME types.
        AppleTypen = appleTypen is not null
            ? [.. appleTypen.Where(t => t is { Length: > 0 and <= 128 }).Take(MaxMuster)]
            : null;
    }

    /// <summary>Was der Mensch lesen soll.</summary>
    public string Name { get; }

    /// <summary>Die Muster, etwa <c>*.png</c>.</summary>
    public IReadOnlyList<string> Muster { get; }

    /// <summary>Die zugehörigen MIME-Typen.</summary>
    public IReadOnlyList<string>? MimeTypen { get; }

    /// <summary>Die zugehörigen Apple-Typbezeichner.</summary>
    public IReadOnlyList<string>? AppleTypen { get; }

    /// <summary>Die Endungen der Muster, klein geschrieben und ohne <c>*.</c>; <c>"*.*"</c> fällt weg.</summary>
    public IReadOnlyList<string> Endungen =>
        [.. Muster.Where(m => m != "*.*").Select(m => m.Substring(2).ToLowerInvariant())];

    /// <summary>Alle Dateien.</summary>
    public static Dateityp Alle { get; } = new Dateityp(
        "Alle Dateien",
        ["*.*"],
        ["*/*"],
        ["public.item"]);

    /// <summary>Bilder aller Art.</summary>
    public static Dateityp Bilder { get; } = new Dateityp(
        "Bilder",
        ["*.png", "*.jpg", "*.jpeg", "*.gif", "*.bmp", "*.webp", "*.svg"],
        ["image/png", "image/jpeg", "image/gif", "image/bmp", "image/webp", "image/svg+xml"],
        ["public.image"]);

    /// <summary>Lesbare Texte.</summary>
    public static Dateityp Text { get; } = new Dateityp(
        "Text",
        ["*.txt", "*.text", "*.md", "*.csv", "*.log"],
        ["text/plain", "text/markdown", "text/csv"],
        ["public.plain-text"]);

    /// <summary>PDF-Dateien.</summary>
    public static Dateityp Pdf { get; } = new Dateityp(
        "PDF",
        ["*.pdf"],
        ["application/pdf"],
        ["com.adobe.pdf"]);

    /// <summary>Das erlaubte Muster: nur eine einzelne Endung oder <c>*.*</c>.</summary>
    [GeneratedRegex(@"^\*\.([A-Za-z0-9_+\-]{1,32}|\*)$", RegexOptions.CultureInvariant)]
    private static partial Regex MusterRegel();
}
