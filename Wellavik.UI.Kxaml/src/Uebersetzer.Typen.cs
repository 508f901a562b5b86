/*
 * Declares the small data types the KXAML translator passes between its steps, plus the output
 * record, a kind enum and fixed numeric limits. The only computed member is Ziel.FeldAusdruck,
 * which builds a qualified field reference.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;

namespace Wellavik.UI.Kxaml;

/// <summary>Übersetzt eine KXAML-Seite in einen C#-Quelltext.</summary>
internal sealed partial class Uebersetzer
{
    /// <summary>
    /// StilZiel and StilTiefe default to null and 0, so a Wert built from just an expression and a
    /// type carries no style information.
    /// </summary>
    private sealed record Wert(
        string Ausdruck,
        ITypeSymbol? Typ,
        INamedTypeSymbol? StilZiel = null,
        int StilTiefe = 0);

    private sealed class Ziel
    {
        public string Name = "";
        public ITypeSymbol? Typ;
        public INamedTypeSymbol? Besitzer;
        public IPropertySymbol? Clr;
        public IFieldSymbol? Feld;
        public IMethodSymbol? Setzer;
        public bool Angehaengt;
        public IMethodSymbol? Hinzu;
        /// <summary>
        /// Yields an empty string when no field is set; otherwise it joins the containing type as
        /// rendered by Format, a dot and the field name, so field Foo on type Bar gives Bar.Foo in
        /// Format's rendering.
        /// </summary>
        public string FeldAusdruck => Feld is null
            ? "" : Feld.ContainingType.ToDisplayString(Format) + "." + Feld.Name;
    }

    private sealed class Namensbereich
    {
        /// <summary>
        /// Ordinal comparison makes names case-sensitive, so "Knopf" and "knopf" are separate
        /// entries.
        /// </summary>
        public Dictionary<string, Objekt> Namen { get; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// A list keeps the queued actions in the order they were added.
        /// </summary>
        public List<Action> Nachlauf { get; } = new();
    }

    private sealed record Bedingung(string Erste, string Weitere);

    private sealed class Grundwert
    {
        public Ort Ort { get; set; }
        public string Name { get; set; } = "";
        public KxAttribut Attribut { get; set; } = default!;
        public Rahmen Rahmen { get; set; } = default!;
    }

    private sealed record Zweig(string Bedingung, string Wert);
}

/// <summary>Das Ergebnis einer Übersetzung: der Hinweisname und der Quelltext der Datei.</summary>
internal sealed record Ausgabe(
    string Pfad,
    string Hinweisname,
    string Quelltext,
    EquatableArray<DiagnoseInfo> Diagnosen);

internal enum FundArt
{
    Klasse,
    Typ,
    Eigenschaft,
    Ereignis,
    Handler,
    Name,
    NameVerweis,
    Schluessel,
    SchluesselVerweis,
    Pfadstufe,
    Mitglied,
}

/// <summary>Feste Grenzwerte, die die Übersetzung schützen.</summary>
internal static class Grenzen
{
    /// <summary>
    /// 2 * 1024 * 1024 evaluates to 2,097,152.
    /// </summary>
    public const int MaxZeichen = 2 * 1024 * 1024;

    public const int MaxTiefe = 64;

    public const int MaxKnoten = 20000;

    public const int MaxBedingungen = 64;

    public const int MaxAttribute = 128;

    /// <summary>
    /// 64 * 1024 evaluates to 65,536, one thirty-second of MaxZeichen.
    /// </summary>
    public const int MaxWertLaenge = 64 * 1024;

    public const int MaxErweiterungsTiefe = 8;
}
