/*
 * Translates the resource parts of a .kxaml file. It checks the entries under MergedDictionaries,
 * emits C# lines that create and add each referenced dictionary class, and looks resources up by
 * name. A lookup walks a chain of frames and the dictionary tables each frame has merged. BindeEin
 * fills Rahmen.Eingebunden, which SucheRessource and AusTabelle later search from the innermost
 * frame outward, last merged table first. A lookup that meets an entry whose types cannot be
 * resolved leaves the name and file in _unbrauchbar, so MeldeFehlendeRessource must follow the
 * failed search to explain it. Walks over table sources are bounded by visited sets and a limit of
 * 64.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;

namespace Wellavik.UI.Kxaml;

/// <summary>
/// Übersetzt eine .kxaml-Datei in C#. Knoten für Knoten, in der Reihenfolge der Datei.
/// </summary>
internal sealed partial class Uebersetzer
{
    private static readonly string[] BindungsArgumente = ["Path", "Mode", "Converter", "FallbackValue", "TargetNullValue", "Source",
                                                          "ElementName", "RelativeSource", "Validierung", "ValidatesOnExceptions"];
    private static readonly string[] RelativArgumente = ["Mode", "AncestorType", "AncestorLevel"];
    private static readonly string[] Modi = ["Self", "TemplatedParent", "FindAncestor"];

    internal static readonly string[] UiNamensraeume = ["Wellavik.UI", "Wellavik.UI.Controls", "Wellavik.UI.Layout", "Wellavik.UI.Media",
                                                        "Wellavik.UI.Bindung", "Wellavik.UI.Befehle", "Wellavik.UI.Themes",
                                                        "Wellavik.UI.Shapes", "Wellavik.UI.Eingabe"];

    /// <summary>
    /// Renders type names fully qualified with global:: and keeps the ? of annotated nullable
    /// reference types.
    /// </summary>
    private static readonly SymbolDisplayFormat Format = SymbolDisplayFormat.FullyQualifiedFormat
        .AddMiscellaneousOptions(SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    /// <summary>
    /// Die vordefinierten Schriftstärken mit ihrem Wert, von 100 bis 900 in Hundertern.
    /// </summary>
    internal static readonly Dictionary<string, int> Schriftstaerken =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Thin"] = 100, ["ExtraLight"] = 200, ["Light"] = 300, ["Normal"] = 400, ["Regular"] = 400,
            ["Medium"] = 500, ["SemiBold"] = 600, ["Bold"] = 700, ["ExtraBold"] = 800, ["Black"] = 900,
        };

    /// <summary>Bindet die unter <c>MergedDictionaries</c> genannten Wörterbücher ein.</summary>
    private void BindeEin(KxKnoten eingebunden, string woerterbuch, Rahmen element)
    {
        // Every attribute on the MergedDictionaries node is reported as unknown, but the children
        // are still processed.
        foreach (var attribut in eingebunden.Attribute)
        {
            Melde("KX0501", attribut.Ort, attribut.Name.Length, $"{eingebunden.Name} kennt „{attribut.Name}“ nicht.");
        }

        // The own path is normalized once and used to catch a file that merges itself, directly or
        // through others.
        var eigenerPfad = Abhaengigkeiten.Normalisiere(_d.Pfad);
        foreach (var kind in eingebunden.Kinder)
        {
            // Whitespace between child elements is allowed; any other text is reported and
            // skipped.
            if (kind.IstText)
            {
                if (kind.Text.Trim().Length > 0) Melde("KX0501", kind.Ort, 1, "In MergedDictionaries steht kein Text.");
                continue;
            }

            var quelle = Attribut(kind, "", "Source");
            // Only the exact form passes: UI namespace, element ResourceDictionary, Source as the
            // single attribute and no children. For example, a second attribute makes
            // Attribute.Count 2, so the child is rejected.
            if (kind.Ns != UiUri || kind.Name != "ResourceDictionary" || quelle is null || kind.Attribute.Count != 1 || kind.Kinder.Count > 0)
            {
                Melde("KX0501", kind.Ort, kind.Name.Length,
                      "In MergedDictionaries steht <ResourceDictionary Source=\"Datei.kxaml\" /> (ohne weitere Angaben).");
                continue;
            }

            // The limit counts the entries already recorded on this frame, and rejected children
            // do not count. With a limit of 64, the 65th accepted child is refused.
            if (element.Eingebunden.Count >= MaxEingebunden())
            {
                Melde("KX0501", kind.Ort, kind.Name.Length, $"Ein Wörterbuch bindet höchstens {MaxEingebunden()} weitere ein.");
                continue;
            }

            // At least one character is marked, so an empty Source still gets a visible mark.
            var laenge = Math.Max(1, quelle.Wert.Length);
            // A null path means Source was not a path relative to this file within the project.
            var pfad = Abhaengigkeiten.Aufloesen(_d.Pfad, quelle.Wert);
            if (pfad is null)
            {
                Melde("KX0501", quelle.WertOrt, laenge,
                      "Source ist der Pfad einer .kxaml-Datei dieses Projekts, relativ zu dieser Datei (keine URI, kein absoluter Pfad).");
                continue;
            }

            var tabelle = Tabelle(pfad);
            if (tabelle is null)
            {
                // The case-insensitive match only feeds the hint; the file is still rejected.
                var aehnlich = TabelleOhneGrossKlein(pfad);
                var hinweis = aehnlich is not null ? $" Gemeint ist vielleicht „{aehnlich.Pfad}“ (Gross- und Kleinschreibung)." : "";
                Melde("KX0501", quelle.WertOrt, laenge, $"Die Datei „{quelle.Wert}“ ist keine .kxaml-Datei dieses Projekts.{hinweis}");
            }
            else if (tabelle.Klasse is null)
            {
                Melde("KX0501", quelle.WertOrt, laenge,
                      $"„{quelle.Wert}“ ist keine Wörterbuchdatei (Wurzel <ResourceDictionary x:Class=\"…\">).");
            }
            else if (pfad == eigenerPfad || Erreicht(tabelle, eigenerPfad))
            {
                // A cycle is either the file itself or this file being reachable through the
                // target's sources.
                Melde("KX0501", quelle.WertOrt, laenge, $"„{quelle.Wert}“ bindet (mittelbar) diese Datei ein: ein Kreis.");
            }
            else
            {
                // Each accepted child gets a fresh variable. The emitted code creates the
                // dictionary and adds it, and the pair is recorded on the frame so later lookups
                // search that table.
                var variable = NeueVariable();
                _s.Zeile($"var {variable} = new global::{tabelle.Klasse}();", kind.Ort, kind.Name.Length);
                _s.Zeile($"{woerterbuch}.MergedDictionaries.Add({variable});", kind.Ort, kind.Name.Length);
                element.Eingebunden.Add((variable, tabelle));
                _ressourcenStand++;
            }
        }
    }

    /// <summary>Die Obergrenze der Bibliothek für eingebundene Wörterbücher, sonst 64.</summary>
    private int MaxEingebunden()
    {
        // The limit is read from a constant int field MaxEingebunden on the library's
        // ResourceDictionary when the compilation has one. A member that is not a constant int is
        // ignored, and 64 applies.
        if (_c.GetTypeByMetadataName("Wellavik.UI.ResourceDictionary") is { } typ)
        {
            foreach (var mitglied in typ.GetMembers("MaxEingebunden"))
            {
                if (mitglied is IFieldSymbol { HasConstantValue: true, ConstantValue: int wert }) return wert;
            }
        }

        return 64;
    }

    private Woerterbuch? Tabelle(string pfad)
    {
        foreach (var tabelle in _woerterbuecher)
        {
            // The normalized table path is compared with pfad exactly and ordinally, so pfad must
            // already be in that form; the first match wins.
            if (Abhaengigkeiten.Normalisiere(tabelle.Pfad) == pfad) return tabelle;
        }

        return null;
    }

    private Woerterbuch? TabelleOhneGrossKlein(string pfad)
    {
        foreach (var tabelle in _woerterbuecher)
        {
            // This is the same search ignoring case, used only to suggest a spelling.
            if (string.Equals(Abhaengigkeiten.Normalisiere(tabelle.Pfad), pfad, StringComparison.OrdinalIgnoreCase)) return tabelle;
        }

        return null;
    }

    /// <summary>Ob <paramref name="start"/> die Datei <paramref name="ziel"/> (mittelbar) einbindet.</summary>
    private bool Erreicht(Woerterbuch start, string ziel)
    {
        // The breadth-first walk starts with the direct sources of start, not with start itself.
        var offen = new Queue<string>(start.Quellen);
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        // After 64 distinct paths the walk stops and answers false, so cyclic or very large graphs
        // end.
        while (offen.Count > 0 && gesehen.Count < 64)
        {
            var pfad = offen.Dequeue();
            // The target is tested before the visited check, so it is found even when reached a
            // second time.
            if (pfad == ziel) return true;
            if (!gesehen.Add(pfad)) continue;

            // Paths without a known table are dead ends.
            if (Tabelle(pfad) is { } tabelle)
            {
                foreach (var quelle in tabelle.Quellen)
                {
                    offen.Enqueue(quelle);
                }
            }
        }

        return false;
    }

    /// <summary>Sucht die Ressource vom Rahmen aus nach aussen, je Ebene zuerst die eigenen, dann die eingebundenen (die letzte zuerst).</summary>
    private Ressource? SucheRessource(string name, Rahmen rahmen)
    {
        // This reset keeps an unusable entry from an earlier search from explaining this one.
        _unbrauchbar = null;
        // One visited set serves the whole search. A table merged under several frames is
        // therefore searched only once, at the innermost frame that reaches it.
        HashSet<string>? gesehen = null;
        for (var r = rahmen; r is not null; r = r.Eltern)
        {
            // A level's own resources win over anything merged at that level.
            if (r.Ressourcen.TryGetValue(name, out var ressource)) return ressource;

            // The last merged table is searched first, so a later MergedDictionaries entry
            // overrides an earlier one of the same name.
            for (var i = r.Eingebunden.Count - 1; i >= 0; i--)
            {
                var (ziel, tabelle) = r.Eingebunden[i];
                if (AusTabelle(ziel, tabelle, name, 0, ref gesehen) is { } gefunden) return gefunden;
            }
        }

        return null;
    }

    private void MeldeFehlendeRessource(string name, Ort stelle, string nichtErklaert)
    {
        // This relies on _unbrauchbar from the last SucheRessource and applies only when the
        // missing name matches.
        if (_unbrauchbar is { } unbrauchbar && unbrauchbar.Item1 == name)
        {
            Melde("KX0501", stelle, name.Length,
                  $"Die Ressource „{name}“ steht in „{unbrauchbar.Item2}“, aber ihr Typ lässt sich hier nicht eindeutig auflösen " +
                  $"(nicht gefunden, in mehreren Assemblies vorhanden, Array oder generisch); „{unbrauchbar.Item2}“ nennt den Grund.");
            return;
        }

        // Otherwise the caller's own message is reported as KX0500.
        Melde("KX0500", stelle, name.Length, nichtErklaert);
    }

    private (ITypeSymbol Typ, ITypeSymbol SchluesselTyp)? Aufloesen(WoerterbuchEintrag e)
    {
        // Both types are looked up by metadata name; if either is not found, the entry is
        // unusable.
        var typ = _c.GetTypeByMetadataName(e.Typ);
        var schluesselTyp = _c.GetTypeByMetadataName(e.SchluesselTyp);
        if (typ is null || schluesselTyp is null) return null;

        // The key type is marked nullable when the entry says its key may be null.
        ITypeSymbol schluessel = e.SchluesselNullbar ? schluesselTyp.WithNullableAnnotation(NullableAnnotation.Annotated) : schluesselTyp;
        return (typ, schluessel);
    }

    /// <summary>Sucht die Ressource in einer Wörterbuchtabelle und den von ihr eingebundenen (die letzte zuerst).</summary>
    private Ressource? AusTabelle(string variable, Woerterbuch tabelle, string name, int tiefe, ref HashSet<string>? gesehen)
    {
        // Cancellation is checked on each table, since the walk can recurse up to 64 levels.
        _ct.ThrowIfCancellationRequested();
        gesehen ??= new HashSet<string>(StringComparer.Ordinal);
        // The visited set holds the raw Pfad; a table already seen returns null at once.
        if (!gesehen.Add(tabelle.Pfad)) return null;

        // TabellenBesuche counts each table actually searched.
        TabellenBesuche++;
        foreach (var eintrag in tabelle.Eintraege)
        {
            if (eintrag.Name != name) continue;

            var aufgeloest = Aufloesen(eintrag);
            // A matching entry whose types cannot be resolved ends this branch. Nothing is
            // returned and _unbrauchbar keeps name and file, while the caller goes on with other
            // tables.
            if (aufgeloest is null)
            {
                _unbrauchbar = (name, tabelle.Pfad);
                return null;
            }

            var (typ, schluesselTyp) = aufgeloest.Value;
            var stilZiel = eintrag.StilZiel is null ? null : _c.GetTypeByMetadataName(eintrag.StilZiel);
            // Variable stays empty and the key is the static Schluessel member of the table class.
            // Woerterbuch is the variable of the merged table the search began from, even when the
            // entry lies in one of its sources.
            return new Ressource(name, "", typ, $"global::{tabelle.Klasse}.Schluessel.{name}", schluesselTyp, stilZiel,
                                 StilTiefe(tabelle, eintrag, 0), variable, null, tabelle.Pfad);
        }

        // Names the table lists as unusable are recorded too, but the search continues into its
        // sources.
        foreach (var unbrauchbar in tabelle.Unbrauchbar)
        {
            if (unbrauchbar == name) _unbrauchbar = (name, tabelle.Pfad);
        }

        // Nested sources are followed at most 64 levels deep.
        if (tiefe >= 64) return null;

        for (var i = tabelle.Quellen.Count - 1; i >= 0; i--)
        {
            // Sources with no known table or no class are skipped; the last source is tried first,
            // as in SucheRessource.
            if (Tabelle(tabelle.Quellen[i]) is { Klasse: not null } quelle
                && AusTabelle(variable, quelle, name, tiefe + 1, ref gesehen) is { } gefunden)
            {
                return gefunden;
            }
        }

        return null;
    }

    /// <summary>Die Tiefe der Stilkette eines Eintrags; -1, wenn sie auf einer statischen Basis endet.</summary>
    private int StilTiefe(Woerterbuch tabelle, WoerterbuchEintrag e, int schritt)
    {
        // A static base gives -1 at once, and every level above passes -1 on.
        if (e.BasisStatisch) return -1;
        // A style with no base, or a chain longer than MaxBasisTiefe steps, counts as depth 1.
        if (e.Basis is null || schritt > MaxBasisTiefe()) return 1;

        // Each step adds one level. For example, if A is based on B and B has no base,
        // StilTiefe(B) is 1 and A gets 2. If B had a static base instead, A would get -1.
        foreach (var eintrag in tabelle.Eintraege)
        {
            if (eintrag.Name == e.Basis)
            {
                var tiefe = StilTiefe(tabelle, eintrag, schritt + 1);
                return tiefe >= 0 ? tiefe + 1 : -1;
            }
        }

        // If the base is not in this table, only its direct sources are searched, last first. A
        // base found nowhere still gives 1.
        for (var i = tabelle.Quellen.Count - 1; i >= 0; i--)
        {
            if (Tabelle(tabelle.Quellen[i]) is not { } quelle) continue;

            foreach (var eintrag in quelle.Eintraege)
            {
                if (eintrag.Name == e.Basis)
                {
                    var tiefe = StilTiefe(quelle, eintrag, schritt + 1);
                    return tiefe >= 0 ? tiefe + 1 : -1;
                }
            }
        }

        return 1;
    }

    /// <summary>Ob die Klasse selbst einen parameterlosen Konstruktor deklariert.</summary>
    private bool HatEigenenKonstruktor()
    {
        // Without a class symbol, no constructor counts.
        if (_klasse is null) return false;

        foreach (var konstruktor in _klasse.InstanceConstructors)
        {
            // Implicitly declared constructors are ignored; only a written one without parameters
            // counts.
            if (!konstruktor.IsImplicitlyDeclared && konstruktor.Parameters.Length == 0) return true;
        }

        return false;
    }

    /// <summary>
    /// Ein Rahmen je Knoten- (und Vorlagen-)Ebene mit dem, was weiter innen gilt. Gesucht wird
    /// vom Rahmen aus nach aussen, der nächste zuerst.
    /// <para>
    /// Eine Datenvorlage blendet Daten, Vorlage und Ziel der Ebenen darüber aus.
    /// </para>
    /// </summary>
    private sealed class Rahmen(Rahmen? eltern)
    {
        /// <summary>
        /// Eltern is null only on the root frame, where every walk below ends.
        /// </summary>
        public Rahmen? Eltern { get; } = eltern;

        /// <summary>Die Präfixe dieser Ebene mit ihrer URI.</summary>
        public Dictionary<string, string> Praefixe { get; } = new(StringComparer.Ordinal);

        /// <summary>Die Ressourcen dieser Ebene nach ihrem Namen.</summary>
        public Dictionary<string, Ressource> Ressourcen { get; } = new(StringComparer.Ordinal);

        /// <summary>Wörterbücher, die dieses hier einbindet, mit dem Namen ihrer Tabellenvariablen und der geprüften Tabelle.</summary>
        public List<(string Ziel, Woerterbuch Tabelle)> Eingebunden { get; } = [];

        /// <summary>Name der Vorlage dieser Ebene.</summary>
        public string? Vorlage { get; set; }

        /// <summary>Der Datentyp dieser Ebene; <c>null</c>: keiner angegeben.</summary>
        public INamedTypeSymbol? DatenTyp { get; set; }
        /// <summary>
        /// This marks this level's data type as unusable, so Daten() returns null here instead of
        /// looking at outer levels.
        /// </summary>
        public bool DatenUngueltig { get; set; }

        /// <summary>Die Trigger-Ziele dieser Vorlage.</summary>
        public Dictionary<string, List<Grundwert>>? TriggerZiele { get; set; }

        /// <summary><c>TriggerZiele</c> des nächsten Vorlagenrahmens darüber, <c>null</c> im
        /// Inhalt einer Datenvorlage.</summary>
        public Dictionary<string, List<Grundwert>>? VorlagenTriggerZiele()
        {
            // A frame's Vorlage is checked before its Datenvorlage flag. A frame that has both
            // therefore still returns its own trigger targets.
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.Vorlage is not null) return r.TriggerZiele;
                if (r.Datenvorlage) return null;
            }

            return null;
        }

        /// <summary>Der Namensbereich dieser Ebene.</summary>
        public Namensbereich? Bereich { get; set; }

        /// <summary>Die Schublade der Seite, heftet sie lazy an den Stammrahmen.</summary>
        public Namensbereich Namen()
        {
            // The walk goes up to the first frame with a Bereich. If none has one, it is created
            // on the root frame and kept, so later calls without a nearer Bereich share it.
            for (var r = this; ; r = r.Eltern!)
            {
                if (r.Bereich is { } b) return b;
                if (r.Eltern is null) return r.Bereich = new();
            }
        }

        /// <summary>Der Knoten steht im Inhalt einer Datenvorlage.</summary>
        public bool InDatenvorlage()
        {
            // Any data template frame up to the root counts, however far out.
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.Datenvorlage) return true;
            }

            return false;
        }

        /// <summary>Die URI zu <paramref name="praefix"/>, der nächste Rahmen zuerst.</summary>
        public string? Uri(string praefix)
        {
            // Inner prefixes shadow outer ones of the same name.
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.Praefixe.TryGetValue(praefix, out var uri)) return uri;
            }

            return null;
        }

        /// <summary>Der Daten-Stammtyp der nächsten Ebene, die einen angibt.</summary>
        public INamedTypeSymbol? Daten()
        {
            for (var r = this; r is not null; r = r.Eltern)
            {
                // On each frame the invalid mark is checked first, then the data type, then the
                // data template boundary. A data template's own data type therefore still applies
                // inside it.
                if (r.DatenUngueltig) return null;
                if (r.DatenTyp is not null) return r.DatenTyp;
                if (r.Datenvorlage) return null;
            }

            return null;
        }

        public bool DatenUngueltigGilt()
        {
            // The result is true only if the nearest frame that decides the data type marks it
            // invalid. A data type or data template boundary closer in gives false.
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.DatenUngueltig) return true;
                if (r.DatenTyp is not null || r.Datenvorlage) return false;
            }

            return false;
        }

        /// <summary>Name der Vorlage, in der der Knoten steht; nicht aber in der Datenvorlage.</summary>
        public string? Kontext()
        {
            // The stop rule is the same as in VorlagenTriggerZiele: the template name on a frame
            // is checked before the data template boundary.
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.Vorlage is not null) return r.Vorlage;
                if (r.Datenvorlage) return null;
            }

            return null;
        }

        /// <summary>
        /// This returns the template target of the nearest frame that sets one, hidden by a data
        /// template boundary like the other lookups.
        /// </summary>
        public INamedTypeSymbol? Ziel()
        {
            for (var r = this; r is not null; r = r.Eltern)
            {
                if (r.VorlagenZiel is not null) return r.VorlagenZiel;
                if (r.Datenvorlage) return null;
            }

            return null;
        }

        public INamedTypeSymbol? VorlagenZiel { get; set; }
        /// <summary>
        /// This is set on a data template's frame. Walks for data, template, target and trigger
        /// targets stop here, but prefix and resource lookups do not.
        /// </summary>
        public bool Datenvorlage { get; set; }
    }

    /// <summary>Ein Wert: der zu schreibende C#-Ausdruck und sein Typ.</summary>
    private sealed partial record Objekt(string Ausdruck, ITypeSymbol Typ, INamedTypeSymbol? StilZiel = null, int StilTiefe = 0);

    /// <summary>Eine Woerterbuchressource: ihr Name, die Variable der Kopie, der Typ des Wertes und der Schluessel.</summary>
    private sealed record Ressource(string Name, string Variable, ITypeSymbol Typ, string Schluessel, ITypeSymbol SchluesselTyp,
                                    INamedTypeSymbol? StilZiel = null, int StilTiefe = 0, string? Woerterbuch = null,
                                    Namensbereich? Bereich = null, string? Datei = null)
    {
        /// <summary>Ob die Ressource benutzt wurde.</summary>
        public bool Benutzt { get; set; }
    }
}
