/*
 * Turns Kxaml property elements, element content and attached-property names into C# statements,
 * using Roslyn symbols to find the target members. SetzeEigenschaftselement and SetzeInhalt first
 * resolve a Ziel through SucheZiel or SucheAngehaengt. Both then hand the children to Fuelle,
 * which either calls Add once per child or passes a single value to Zuweisen. Zuweisen writes a
 * static Set call, a plain property assignment or a SetValue call on the WellavikProperty field.
 * The callers share the HashSet gesetzt and key each property as "|" plus its name, so one element
 * can set a property only once, whether through a property element or through its content.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Operations;

namespace Wellavik.UI.Kxaml
{
    sealed partial class Uebersetzer
    {
        /// <summary>
        /// Attached targets prefer the static Set method and otherwise fall back to SetValue on the
        /// field. Ordinary targets use a property assignment only when the setter itself is public,
        /// so a property with a private setter goes to SetValue when a field exists. With neither,
        /// KX0200 is reported and nothing is written.
        /// </summary>
        private void Zuweisen(Objekt obj, Ziel ziel, Wert wert, Ort ort, int laenge)
        {
            if (ziel.Angehaengt)
            {
                if (ziel.Setzer != null)
                    _s.Zeile($"{ziel.Besitzer.ToDisplayString(Format)}.{ziel.Setzer.Name}({obj.Ausdruck}, {wert.Ausdruck});", ort, laenge);
                else
                    _s.Zeile($"{obj.Ausdruck}.SetValue({ziel.FeldAusdruck}, {wert.Ausdruck});", ort, laenge);
            }
            else if (ziel.Clr is { SetMethod.DeclaredAccessibility: Accessibility.Public })
                _s.Zeile($"{obj.Ausdruck}.{Bez(ziel.Name)} = {wert.Ausdruck};", ort, laenge);
            else if (ziel.Feld != null)
                _s.Zeile($"{obj.Ausdruck}.SetValue({ziel.FeldAusdruck}, {wert.Ausdruck});", ort, laenge);
            else
                Melde("KX0200", ort, laenge, $"„{ziel.Name}“ ist nicht beschreibbar.");
        }

        /// <summary>Ein Element mit Punkt ist ein Eigenschaftselement — am Besitzer gesetzt.</summary>
        private void SetzeEigenschaftselement(KxKnoten besitzerKnoten, KxKnoten kind, Objekt obj,
            INamedTypeSymbol typ, Rahmen rahmen, HashSet<string> gesetzt)
        {
            // The name is expected to contain a dot, and only the first dot splits it. For
            // example, "Grid.Row" gives the owner "Grid" and the property "Row".
            int punkt = kind.Name.IndexOf('.');
            string besitzerName = kind.Name.Substring(0, punkt);
            string eigName = kind.Name.Substring(punkt + 1);
            // Attributes only produce a diagnostic; the property element is still processed.
            if (kind.Attribute.Count > 0)
                Melde("KX0200", kind.Ort, kind.Name.Length, "Ein Eigenschaftselement hat keine Attribute.");
            var attBesitzer = LoeseTypImNamensraum(kind.Ns, besitzerName, kind.Ort, kind.Name.Length);
            if (attBesitzer == null) return;
            // If the element's own type derives from the named owner (Button.Content on a Button),
            // this is an ordinary property of the element. Otherwise the owner is searched for an
            // attached property that accepts obj.Typ.
            Ziel ziel = IstAbleitung(typ, attBesitzer)
                ? SucheZiel(typ, eigName)
                : SucheAngehaengt(attBesitzer, eigName, obj.Typ);
            if (ziel == null)
            {
                Melde("KX0200", kind.Ort, kind.Name.Length,
                    $"{attBesitzer.Name} hat keine Eigenschaft „{eigName}“ für {typ.Name}.");
                return;
            }
            MerkeEigenschaft(kind.Ort, kind.Name.Length, eigName, ziel);
            // This uses the same "|" key as SetzeInhalt, so content and a property element that
            // set the same property collide here.
            if (!gesetzt.Add("|" + eigName))
            {
                Melde("KX0200", kind.Ort, kind.Name.Length, $"„{eigName}“ ist doppelt gesetzt.");
                return;
            }
            // Inside a template with trigger targets, a property element on an x:Named part is
            // skipped with KX0701 when WaehleGrundwert finds a base value for it among the trigger
            // candidates. This check needs a dependency field; a target with only a CLR property
            // never takes this path.
            var vorlagen = rahmen.VorlagenTriggerZiele();
            if (vorlagen != null)
            {
                string name = Attribut(besitzerKnoten, XUri, "Name")?.Wert;
                if (name != null && ziel.Feld != null)
                {
                    var kandidaten = Kandidaten(vorlagen, name, eigName);
                    if (kandidaten != null && WaehleGrundwert(kandidaten, ziel.FeldAusdruck, typ, rahmen) != null)
                    {
                        Melde("KX0701", kind.Ort, kind.Name.Length,
                            $"„{eigName}“ setzt ein Trigger mit TargetName; der Grundwert steht dann als Attribut am Teil.");
                        return;
                    }
                }
            }
            // The property element gets its own frame. It is used both for resources and for the
            // children handed to Fuelle.
            Rahmen innen = NeuerRahmen(kind, rahmen);
            bool behandelt = false;
            // A ResourceDictionary target sets behandelt, and then Fuelle is skipped completely.
            SetzeRessourcen(kind, obj, ziel, rahmen, innen, ref behandelt);
            if (behandelt) return;
            Fuelle(kind, kind.Kinder, obj, ziel, innen);
        }

        /// <summary>Dictionary_Resources: das Eigenschaftselement am Besitzerelement.</summary>
        private void SetzeRessourcen(KxKnoten kind, Objekt obj, Ziel ziel, Rahmen element, Rahmen innen, ref bool behandelt)
        {
            // The match is on the exact display name, so a type derived from ResourceDictionary
            // does not take this path.
            if (ziel.Typ.ToDisplayString() != "Wellavik.UI.ResourceDictionary") return;
            behandelt = true;
            IEnumerable<KxKnoten> kinder = kind.Kinder;
            // When an explicit dictionary element wraps the entries, each of its attributes is
            // reported as KX0501. Its children become the entries, read in a frame nested inside
            // innen.
            KxKnoten woerterbuch = AusdruecklichesWoerterbuch(kind);
            if (woerterbuch != null)
            {
                foreach (KxAttribut a in woerterbuch.Attribute)
                    Melde("KX0501", a.Ort, a.Name.Length,
                        $"Das Wörterbuch in Resources kennt „{a.Name}“ nicht; eine Wörterbuchdatei bindet MergedDictionaries ein.");
                kinder = woerterbuch.Kinder;
                innen = NeuerRahmen(woerterbuch, innen);
            }
            // Entries are added to the owner's Resources expression. The element frame is passed
            // as the outer frame and innen as the inner one.
            TrageEin(kinder, $"{obj.Ausdruck}.Resources", element, innen);
        }

        /// <summary>Der Inhalt: der [ContentProperty] des Typs — mehrere Kinder heißen Add.</summary>
        private void SetzeInhalt(KxKnoten k, List<KxKnoten> inhalt, Objekt obj, INamedTypeSymbol typ,
            Rahmen rahmen, HashSet<string> gesetzt)
        {
            // inhalt must hold at least one node, because inhalt[0] is read for the diagnostic
            // position.
            string name = Inhaltseigenschaft(typ);
            if (name == null)
            {
                // Math.Max keeps the span at least one character wide even when the node name is
                // empty.
                Melde("KX0201", inhalt[0].Ort, Math.Max(1, inhalt[0].Name.Length),
                    $"{typ.Name} hat keine Inhaltseigenschaft ([ContentProperty]); Kinder gehören in ein Eigenschaftselement.");
                return;
            }
            // Here the attribute names a member, but no public property or WellavikProperty field
            // with that name exists on the type or its bases.
            Ziel ziel = SucheZiel(typ, name);
            if (ziel == null)
            {
                Melde("KX0201", k.Ort, k.Name.Length,
                    $"Die Inhaltseigenschaft „{name}“ von {typ.Name} fehlt.");
                return;
            }
            if (!gesetzt.Add("|" + name))
            {
                Melde("KX0200", inhalt[0].Ort, 1,
                    $"„{name}“ ist schon gesetzt; der Inhalt setzt sie noch einmal.");
                return;
            }
            Fuelle(k, inhalt, obj, ziel, rahmen);
        }

        /// <summary>
        /// Chooses between two modes: collection mode, which calls Add once per child, and
        /// single-value mode, which makes one assignment.
        /// </summary>
        private void Fuelle(KxKnoten besitzer, IEnumerable<KxKnoten> kinder, Objekt obj, Ziel ziel, Rahmen rahmen)
        {
            // The children are copied because they are indexed and walked more than once.
            var liste = new List<KxKnoten>(kinder);

            // Collection mode applies when the target has an Add method and either has no setter
            // or has more than one raw child node. Whitespace text counts toward that total. For
            // example, a settable collection with exactly one element child goes to single-value
            // mode, while the same child surrounded by whitespace text goes to collection mode.
            if (ziel.Hinzu != null && (ziel.Clr?.SetMethod == null || liste.Count > 1))
            {
                ITypeSymbol element = ziel.Hinzu.Parameters[0].Type;
                for (int idx = 0; idx < liste.Count; idx++)
                {
                    KxKnoten kind = liste[idx];
                    Ort ort = kind.Ort;
                    if (kind.IstText)
                    {
                        // Only the first and last nodes lose leading and trailing whitespace.
                        // Inner runs are kept as single spaces, and text that is only whitespace
                        // becomes empty and is skipped.
                        string text = Normalisiere(kind.Text, idx == 0, idx == liste.Count - 1);
                        if (text.Length == 0) continue;
                        string eintrag = TextAlsEintrag(text, element);
                        if (eintrag == null)
                            Melde("KX0201", ort, 1,
                                $"Text passt nicht in {ziel.Name} ({element.ToDisplayString()} erwartet).");
                        else
                            _s.Zeile($"{obj.Ausdruck}.{ziel.Name}.Add({eintrag});", ort, 1);
                    }
                    else
                        BaueObjekt(kind, rahmen, o =>
                        {
                            // Runs with the object once BaueObjekt has built it. It is added only
                            // if its type converts implicitly to the Add parameter type.
                            if (Passt(o.Typ, element))
                                _s.Zeile($"{obj.Ausdruck}.{ziel.Name}.Add({o.Ausdruck});", ort, kind.Name.Length);
                            else
                                Melde("KX0201", ort, kind.Name.Length,
                                    $"{o.Typ.Name} passt nicht in {ziel.Name} ({element.ToDisplayString()} erwartet).");
                        });
                }
                return;
            }

            // genau ein Kind
            KxKnoten einzig = null;
            // Counts the nodes that carry meaning: every element node, plus every text node that
            // is not empty after trimming. einzig holds the first of them.
            int n = 0;
            foreach (KxKnoten kind in liste)
                if (!kind.IstText || Normalisiere(kind.Text, true, true).Length != 0) { einzig ??= kind; n++; }
            if (einzig == null) return;
            if (n > 1)
            {
                // More than one meaningful node is an error in single-value mode.
                Melde("KX0201", liste[1].Ort, 1, $"„{ziel.Name}“ nimmt nur einen Wert auf.");
                return;
            }

            if (einzig.IstText)
            {
                string text = Normalisiere(einzig.Text, true, true);
                // Text is converted to the target type by Wandle. A null result skips the
                // assignment.
                string ausdruck = Wandle(text, ziel.Typ, ziel, rahmen, einzig.Ort);
                if (ausdruck != null)
                    Zuweisen(obj, ziel, new Wert(ausdruck, null), einzig.Ort, 1);
            }
            else
                BaueObjekt(einzig, rahmen, wert =>
                {
                    // If the built object does not fit the property type but does fit the Add
                    // parameter, it is added as one item instead. This lets a single child go into
                    // a settable collection.
                    if (Passt(wert.Typ, ziel.Typ))
                        Zuweisen(obj, ziel, new Wert(wert.Ausdruck, wert.Typ), einzig.Ort, einzig.Name.Length);
                    else if (ziel.Hinzu != null && Passt(wert.Typ, ziel.Hinzu.Parameters[0].Type))
                        _s.Zeile($"{obj.Ausdruck}.{ziel.Name}.Add({wert.Ausdruck});", einzig.Ort, einzig.Name.Length);
                    else
                        Melde("KX0201", einzig.Ort, einzig.Name.Length,
                            $"{wert.Typ.Name} passt nicht zu „{ziel.Name}“ ({ziel.Typ.ToDisplayString()}).");
                });
        }

        /// <summary>
        /// When the element type accepts string (for example string or object), the text becomes a
        /// string literal. Otherwise, if it accepts Run, the text is wrapped in a new Run. In any
        /// other case the result is null.
        /// </summary>
        private string TextAlsEintrag(string text, ITypeSymbol element)
        {
            if (Passt(_c.GetSpecialType(SpecialType.System_String), element))
                return Literal(text);
            // Run is looked up by metadata name. When it is not in the compilation, the result is
            // null and the Run option is skipped.
            var run = _c.GetTypeByMetadataName("Wellavik.UI.Controls.Run");
            if (run != null && Passt(run, element))
                return $"new {run.ToDisplayString(Format)} {{ Text = {Literal(text)} }}";
            return null;
        }

        /// <summary>XAMLs Leerraum-Regel: läuft jede Folge aus Leerraum zu einem Blank.</summary>
        private static string Normalisiere(string text, bool erstes, bool letztes)
        {
            // Worked example: "  a \n b  " with erstes and letztes both true gives "a b". With
            // erstes false it gives " a b", and with letztes false it gives "a b ". Text that is
            // only whitespace always gives "", because a space is only added next to a
            // non-whitespace character.
            var ausgabe = new System.Text.StringBuilder(text.Length);
            bool mitLeerraum = false;
            foreach (char ch in text)
            {
                if (KxamlLeser.XmlLeerraum(ch)) { mitLeerraum = true; continue; }
                if (mitLeerraum && (ausgabe.Length > 0 || !erstes)) ausgabe.Append(' ');
                mitLeerraum = false;
                ausgabe.Append(ch);
            }
            if (mitLeerraum && !letztes && ausgabe.Length > 0) ausgabe.Append(' ');
            return ausgabe.ToString();
        }

        // ----------------------------------------------------------------
        // Eigenschaften suchen
        // ----------------------------------------------------------------

        private Ziel SucheZiel(INamedTypeSymbol typ, string name)
        {
            // Walks from the type through its bases and stops once both kinds of member are found.
            // The first match, starting from the most derived type, wins for each kind. The CLR
            // property must be a public instance non-indexer. The field must be public static, be
            // named name + "Property", and be of type WellavikProperty<T>.
            IPropertySymbol clr = null;
            IFieldSymbol feld = null;
            for (INamedTypeSymbol t = typ; t != null && (clr == null || feld == null); t = t.BaseType)
            {
                foreach (ISymbol m in t.GetMembers(name))
                    if (clr == null && m is IPropertySymbol p && !m.IsStatic && !p.IsIndexer
                        && m.DeclaredAccessibility == Accessibility.Public)
                        clr = p;
                foreach (ISymbol m in t.GetMembers(name + "Property"))
                    if (feld == null && m is IFieldSymbol f && m.IsStatic
                        && m.DeclaredAccessibility == Accessibility.Public
                        && WellavikPropertyTyp(f.Type) != null)
                        feld = f;
            }
            // benutzerdefinierter Besitzer mit geerbtem Feld
            if (clr != null && feld == null
                && _c.GetTypeByMetadataName("Wellavik.UI.Controls.TextElement") is { } te)
            {
                // When a CLR property exists but no field was found, TextElement's fields are
                // tried as well. A field counts only if its T is exactly the property's type.
                foreach (ISymbol m in te.GetMembers(name + "Property"))
                    if (feld == null && m is IFieldSymbol f && m.IsStatic
                        && m.DeclaredAccessibility == Accessibility.Public
                        && WellavikPropertyTyp(f.Type) is { } t0
                        && SymbolEqualityComparer.Default.Equals(t0, clr.Type))
                        feld = f;
            }
            if (clr == null && feld == null) return null;
            // Typ comes from the CLR property, or else from the field's T. Hinzu is looked up only
            // for CLR properties, so a target with only a field never uses collection mode.
            return new Ziel
            {
                Name = name, Besitzer = typ, Clr = clr, Feld = feld,
                Typ = clr?.Type ?? WellavikPropertyTyp(feld.Type),
                Hinzu = clr != null ? SucheHinzu(clr.Type) : null
            };
        }

        /// <summary>Die statische Set*-Methode (oder das Feld …Property, wenn das Element ein WellavikObject ist).</summary>
        private Ziel SucheAngehaengt(INamedTypeSymbol besitzer, string name, ITypeSymbol elementTyp)
        {
            // The whole base chain is walked, but the null checks keep the first match. The Set
            // method must be public static, take two parameters, and have a first parameter that
            // elementTyp converts to implicitly.
            IMethodSymbol setter = null;
            IFieldSymbol feld = null;
            for (INamedTypeSymbol t = besitzer; t != null; t = t.BaseType)
            {
                foreach (ISymbol m in t.GetMembers("Set" + name))
                    if (setter == null && m is IMethodSymbol me && m.IsStatic
                        && m.DeclaredAccessibility == Accessibility.Public
                        && me.Parameters.Length == 2
                        && Passt(elementTyp, me.Parameters[0].Type))
                        setter = me;
                foreach (ISymbol m in t.GetMembers(name + "Property"))
                    if (feld == null && m is IFieldSymbol f && m.IsStatic
                        && m.DeclaredAccessibility == Accessibility.Public
                        && WellavikPropertyTyp(f.Type) != null)
                        feld = f;
            }
            if (setter == null && feld == null) return null;
            // When only the field was found, the element must convert to WellavikObject, or no
            // target is returned. If WellavikObject is not in the compilation, this check is
            // skipped.
            if (setter == null && _c.GetTypeByMetadataName("Wellavik.UI.WellavikObject") is { } ko
                && !Passt(elementTyp, ko))
                return null;
            // The value type is the Set method's second parameter type, or else the field's T.
            return new Ziel
            {
                Name = name, Besitzer = besitzer, Feld = feld, Setzer = setter, Angehaengt = true,
                Typ = setter?.Parameters[1].Type ?? WellavikPropertyTyp(feld.Type)
            };
        }

        /// <summary>Eine angehängte Eigenschaft als Verweis — Besitzer vor dem Punkt.</summary>
        private Ziel AngehaengtesZiel(KxAttribut a, int punkt, Rahmen rahmen, Objekt obj)
        {
            // This rejects both a missing dot (-1) and a leading dot (0).
            if (punkt <= 0)
            {
                Melde("KX0200", a.Ort, a.Name.Length,
                    $"„{a.Name}“ mit Namensraum braucht die Form Besitzer.Eigenschaft.");
                return null;
            }
            string besitzer = a.Name.Substring(0, punkt);
            string eigName = a.Name.Substring(punkt + 1);
            // The namespace comes from the attribute itself. Without one, the frame's default
            // prefix is used, and without that, UiUri.
            string uri = a.Ns.Length != 0 ? a.Ns : (rahmen.Uri("") ?? UiUri);
            var att = LoeseTypImNamensraum(uri, besitzer, a.Ort, a.Name.Length);
            if (att == null) return null;
            // The cast assumes obj.Typ is a named type. If the element derives from the owner, its
            // own property wins; if none is found, the search falls through to attached
            // properties.
            if (IstAbleitung((INamedTypeSymbol)obj.Typ, att))
            {
                var eigenes = SucheZiel((INamedTypeSymbol)obj.Typ, eigName);
                if (eigenes != null) return eigenes;
            }
            // If no attached property is found, an event with that name is tried. KX0200 is
            // reported only if SetzeEreignis did not handle it, and null is returned either way.
            var ziel = SucheAngehaengt(att, eigName, obj.Typ);
            if (ziel == null)
            {
                bool behandelt = false;
                SetzeEreignis(a, obj, (INamedTypeSymbol)obj.Typ, rahmen, ref behandelt);
                if (!behandelt)
                    Melde("KX0200", a.Ort, a.Name.Length,
                        $"{att.Name} hat keine angehängte Eigenschaft „{eigName}“ für {obj.Typ.Name}.");
            }
            return ziel;
        }

        /// <summary>Add als echte Methode; Add als Erweiterungsmethode (Collection&lt;T&gt;) nicht.</summary>
        private static IMethodSymbol SucheHinzu(ITypeSymbol typ)
        {
            // Only members found by GetMembers count, so extension methods named Add are never
            // found. A string target is never treated as a collection.
            if (typ.SpecialType == SpecialType.System_String) return null;
            for (var t = typ as INamedTypeSymbol; t != null; t = t.BaseType)
                foreach (ISymbol m in t.GetMembers("Add"))
                    if (m is IMethodSymbol me && !m.IsStatic && m.DeclaredAccessibility == Accessibility.Public
                        && me.Parameters.Length == 1)
                        return me;
            // An interface has no base types, so its inherited interfaces are searched. For
            // example, IList<T> gets Add from ICollection<T>.
            if (typ.TypeKind == TypeKind.Interface)
                foreach (INamedTypeSymbol i in typ.AllInterfaces)
                    foreach (ISymbol m in i.GetMembers("Add"))
                        if (m is IMethodSymbol me && !m.IsStatic && m.DeclaredAccessibility == Accessibility.Public
                            && me.Parameters.Length == 1)
                            return me;
            return null;
        }

        // ----------------------------------------------------------------
        // Typen
        // ----------------------------------------------------------------

        internal static ITypeSymbol WellavikPropertyTyp(ITypeSymbol typ)
        {
            // Matches only a generic WellavikProperty with one type argument, declared in a
            // namespace UI whose parent is named Wellavik, and returns that type argument. Any
            // other type gives null.
            return typ is INamedTypeSymbol n
                && n.Name == "WellavikProperty"
                && n.TypeArguments.Length == 1
                && n.ContainingNamespace is { Name: "UI" } ns
                && ns.ContainingNamespace is { Name: "Wellavik" }
                ? n.TypeArguments[0]
                : null;
        }

        /// <summary>Die Inhaltseigenschaft — die der Typ, die der Besitzer, erlaubt sie zu überschreiben.</summary>
        internal static string Inhaltseigenschaft(INamedTypeSymbol typ)
        {
            // The most derived type carrying the Wellavik.UI.Markup ContentPropertyAttribute with
            // a single string argument wins. An attribute with other arguments is passed over, and
            // the search continues toward the bases.
            for (INamedTypeSymbol t = typ; t != null; t = t.BaseType)
                foreach (AttributeData a in t.GetAttributes())
                    if (a.AttributeClass is { Name: "ContentPropertyAttribute" } e
                        && e.ContainingNamespace.ToDisplayString() == "Wellavik.UI.Markup")
                    {
                        if (a.ConstructorArguments.Length == 1 && a.ConstructorArguments[0].Value is string s)
                            return s;
                    }
            return null;
        }

        /// <summary>
        /// The element's name is resolved in the element's own namespace URI.
        /// </summary>
        private INamedTypeSymbol ElementTyp(KxKnoten k, Rahmen rahmen)
            => LoeseTypImNamensraum(k.Ns, k.Name, k.Ort, k.Name.Length);

        /// <summary>
        /// "p:Name" is split at the first colon, and the prefix is looked up in the frame. An empty
        /// prefix with no mapping falls back to UiUri. A non-empty prefix with no mapping is
        /// reported as KX0101.
        /// </summary>
        private INamedTypeSymbol LoeseTyp(string text, Rahmen rahmen, Ort ort)
        {
            string praefix = "";
            string name = text.Trim();
            int pp = name.IndexOf(':');
            if (pp >= 0) { praefix = name.Substring(0, pp); name = name.Substring(pp + 1); }
            string uri = rahmen.Uri(praefix) ?? (praefix.Length == 0 ? UiUri : null);
            if (uri == null) { Melde("KX0101", ort, text.Length, $"Der Präfix „{praefix}“ ist nicht erklärt."); return null; }
            return LoeseTypImNamensraum(uri, name, ort, text.Length);
        }

        private INamedTypeSymbol LoeseTypImNamensraum(string uri, string name, Ort ort, int laenge)
        {
            // UiUri maps to the list UiNamensraeume. A URI starting with UsingVorsatz names
            // exactly one namespace, the rest of the URI. Any other URI is rejected.
            string[] raeume =
                uri == UiUri
                    ? UiNamensraeume
                    : uri.StartsWith(UsingVorsatz, StringComparison.Ordinal)
                        ? new[] { uri.Substring(UsingVorsatz.Length) }
                        : null;
            if (raeume == null)
            {
                Melde("KX0101", ort, laenge,
                    $"Unbekannter Namensraum „{uri}“; erlaubt sind {UiUri}, {XUri} und {UsingVorsatz}Namensraum.");
                return null;
            }
            // A dotted name means nested types: "Outer.Inner" finds Outer by metadata name, then
            // Inner among its type members. When several types share a name, the first one
            // returned is taken.
            var teile = name.Split('.');
            foreach (string teil in teile)
                if (!SyntaxFacts.IsValidIdentifier(teil))
                { Melde("KX0102", ort, laenge, $"„{name}“ ist kein gültiger Typname."); return null; }
            INamedTypeSymbol treffer = null;
            foreach (string ns in raeume)
            {
                INamedTypeSymbol t = _c.GetTypeByMetadataName(ns + "." + teile[0]);
                for (int i = 1; t != null && i < teile.Length; i++)
                {
                    INamedTypeSymbol element = null;
                    foreach (INamedTypeSymbol tt in t.GetTypeMembers(teile[i]))
                        element ??= tt;
                    t = element;
                }
                // Inaccessible types are ignored, so they cause neither a match nor an ambiguity.
                if (t != null && IstZugreifbar(t))
                {
                    // Only two different symbols found in different namespaces make the name
                    // ambiguous; the same symbol found twice does not.
                    if (treffer != null && !SymbolEqualityComparer.Default.Equals(treffer, t))
                    {
                        Melde("KX0102", ort, laenge,
                            $"„{name}“ ist mehrdeutig: {treffer.ToDisplayString()} und {t.ToDisplayString()}.");
                        return null;
                    }
                    treffer = t;
                }
            }
            if (treffer == null)
                Melde("KX0102", ort, laenge, $"Typ „{name}“ nicht gefunden (Namensraum {uri}).");
            else
                _funde?.Neu(new Fund(FundArt.Typ, ort, laenge, name, treffer));
            return treffer;
        }

        private bool IstZugreifbar(INamedTypeSymbol typ)
        {
            // A non-public type anywhere in the containing-type chain makes the result false. The
            // exception is when that type is accessible within _klasse or is declared in the
            // compilation's own assembly.
            for (INamedTypeSymbol t = typ; t != null; t = t.ContainingType)
                if (t.DeclaredAccessibility != Accessibility.Public
                    && (_klasse == null || !_c.IsSymbolAccessibleWithin(t, _klasse))
                    && !SymbolEqualityComparer.Default.Equals(t.ContainingAssembly, _c.Assembly))
                    return false;
            return true;
        }

        /// <summary>
        /// Only a public constructor with no parameters counts.
        /// </summary>
        private static bool HatOeffentlichenKonstruktor(INamedTypeSymbol typ)
        {
            foreach (IMethodSymbol c in typ.InstanceConstructors)
                if (c.Parameters.Length == 0 && c.DeclaredAccessibility == Accessibility.Public)
                    return true;
            return false;
        }

        /// <summary>
        /// The type itself counts as derived from itself. Only the class chain is walked, not
        /// interfaces.
        /// </summary>
        private static bool IstAbleitung(INamedTypeSymbol typ, INamedTypeSymbol basis)
        {
            for (INamedTypeSymbol t = typ; t != null; t = t.BaseType)
                if (SymbolEqualityComparer.Default.Equals(t, basis)) return true;
            return false;
        }

        /// <summary>
        /// True only for an implicit conversion, such as identity, reference, boxing, numeric
        /// widening or a user-defined implicit one. For example, int to long passes, but long to
        /// int does not.
        /// </summary>
        private bool Passt(ITypeSymbol von, ITypeSymbol nach)
        {
            CommonConversion k = _c.ClassifyCommonConversion(von, nach);
            return k.Exists && k.IsImplicit;
        }
    }
}
