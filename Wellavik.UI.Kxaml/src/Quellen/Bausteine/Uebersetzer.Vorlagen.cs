/*
 * Builds the C# text that control templates, template triggers and resource dictionaries turn
 * into, writing it line by line through _s while checking types against the compilation _c and
 * reporting problems through Melde. SchreibeLambda writes a template body around the root object.
 * BaueVorlagenTrigger gathers the setters of Trigger and MultiTrigger elements into one group per
 * part and property, joins them with any base value that TriggerZiele collected earlier, and
 * writes one Binde or BindeWenn call per group. Hebe puts values into numbered variables before
 * the lines that use them. Woerterbuch reads a dictionary's keys and types without emitting any
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CS = Microsoft.CodeAnalysis.CSharp.SyntaxKind;
using System.Linq;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Wellavik.UI.Kxaml
{
    internal sealed partial class Uebersetzer
    {
        // ---------------------------------------------------------- Vorlagen

        private void SchreibeLambda(KxKnoten wurzel, Rahmen innen, string rueckgabeTyp,
            Action? nachWurzel = null)
        {
            // Writes the body of a lambda and closes it with "});". The parenthesis this closes is
            // never opened here, so the caller must already have written the start of the call.
            // Any code that BaueObjekt emits ends up inside the braces.
            _s.Zeile("{");
            _s.Ein();
            var obj = BaueObjekt(wurzel, innen, null);
            // The callback runs only when a root object was built, after the root's own lines but
            // before the scope is closed.
            if (obj != null)
                nachWurzel?.Invoke();
            // Runs before the return line is written, so anything it emits comes before the
            // return.
            SchliesseBereich(innen.Namen());
            var rueckgabe = _c.GetTypeByMetadataName(rueckgabeTyp);
            // The root is checked only when the return type resolves in the compilation. If the
            // type is unknown, the object is returned without a check.
            if (obj != null && rueckgabe != null && !Passt(obj.Typ, rueckgabe))
            {
                Melde("KX0700", wurzel.Ort, wurzel.Name.Length,
                    $"Die Wurzel der Vorlage muss {rueckgabe.Name} sein, nicht {obj.Typ.Name}.");
                obj = null;
            }
            // When there is no root, "return null!" keeps the generated lambda compilable, and the
            // error is carried by the reported diagnostic.
            _s.Zeile(obj == null ? "return null!;" : "return " + obj.Ausdruck + ";");
            _s.Aus();
            _s.Zeile("});");
        }

        private INamedTypeSymbol? Zieltyp(KxKnoten k, Rahmen rahmen, string basis)
        {
            // Reads the unprefixed TargetType, resolves it and requires it to fit the type named
            // by basis. If the base type is missing from the compilation, the resolved type is
            // returned unchecked. If LoeseTyp gives null, null is returned with no further report
            // here.
            var attribut = Attribut(k, "", "TargetType");
            if (attribut == null)
            {
                Melde("KX0700", k.Ort, k.Name.Length, k.Name + " braucht TargetType.");
                return null;
            }
            var typ = LoeseTyp(attribut.Wert, rahmen, attribut.WertOrt);
            var b = _c.GetTypeByMetadataName(basis);
            if (typ != null && b != null && !Passt(typ, b))
            {
                Melde("KX0700", attribut.WertOrt, attribut.Wert.Length,
                    $"TargetType muss von {b.Name} abgeleitet sein; {typ.Name} ist es nicht.");
                return null;
            }
            return typ;
        }

        private void PruefeNurSchluessel(KxKnoten k, string erlaubt)
        {
            // Reports every attribute except x:Key and the single unprefixed name erlaubt. With
            // erlaubt "TargetType", x:Key and TargetType pass, but a prefixed local:TargetType is
            // reported because its namespace is not empty.
            foreach (var a in k.Attribute)
            {
                var schluessel = a.Ns == XUri && a.Name == "Key";
                if (!schluessel && (a.Ns.Length != 0 || a.Name != erlaubt))
                    Melde("KX0700", a.Ort, a.Name.Length, $"{k.Name} kennt „{a.Name}" + "“ nicht.");
            }
        }

        private KxKnoten? EinzigesKind(KxKnoten k, IEnumerable<KxKnoten> kinder)
        {
            KxKnoten? ergebnis = null;
            int anzahl = 0;
            // Text made only of whitespace is skipped. The first remaining child is kept and the
            // rest are counted. For whitespace, Grid, whitespace the result is Grid. Two elements,
            // or a single non-blank text, give a report and null.
            foreach (var kind in kinder)
            {
                if (kind.IstText && kind.Text.Trim().Length == 0)
                    continue;
                ergebnis ??= kind;
                anzahl++;
            }
            // ergebnis is dereferenced only after the count proves it is exactly 1, so it has been
            // set by then.
            if (anzahl != 1 || ergebnis!.IstText)
            {
                Melde("KX0700", k.Ort, k.Name.Length, k.Name + " braucht genau ein Wurzelelement.");
                return null;
            }
            return ergebnis;
        }

        /// <summary>Welche Eigenschaften, auf welchen Grundwerten, ein Trigger setzt.</summary>
        private static Dictionary<string, List<Grundwert>>? TriggerZiele(KxKnoten? trigger)
        {
            if (trigger == null)
                return null;
            // Maps the key "TargetName|property short name" to the distinct property texts written
            // for it. Text children of the trigger yield no setters, because Setter stops on text.
            var ziele = new Dictionary<string, List<Grundwert>>(StringComparer.Ordinal);
            foreach (var stilElement in trigger.Kinder)
            foreach (var setter in Setter(stilElement))
            {
                var teil = Attribut(setter, "", "TargetName");
                var prop = Attribut(setter, "", "Property");
                if (teil == null || prop == null)
                    continue;
                // Trimmed part name plus the name after the last dot. TargetName=" Rand " with
                // Property="Border.Background" gives "Rand|Background". Kandidaten must build
                // exactly the same key.
                var schluessel = teil.Wert.Trim() + "|" + EigenschaftsName(prop.Wert);
                if (!ziele.TryGetValue(schluessel, out var liste))
                    ziele[schluessel] = liste = new List<Grundwert>();
                // Ein Teil erhält dieselbe Eigenschaft aus unterschiedlichen Trigger-
                // Zweigen; zehn Folgen, die alle „Style.BorderBrush" heißen, wären
                // zehn Fundstellen, zwischen denen niemand wählen kann.
                var geschrieben = prop.Wert.Trim();
                // Entries are compared by their trimmed written text, so "Border.Background" and
                // "Control.Background" stay as two entries under the same key.
                if (!liste.Exists(g => g.Name == geschrieben))
                    liste.Add(new Grundwert { Name = geschrieben, Ort = prop.WertOrt });
            }
            return ziele;
        }

        private static List<Grundwert>? Kandidaten(
            Dictionary<string, List<Grundwert>> ziele, string teil, string name)
            => ziele.TryGetValue(teil.Trim() + "|" + EigenschaftsName(name), out var l) ? l : null;

        /// <summary>Wählt aus den Grundwerten den, dessen Ziel das gegebene Feld ist.</summary>
        private Grundwert? WaehleGrundwert(List<Grundwert> liste, string feld,
            INamedTypeSymbol? teilTyp, Rahmen rahmen)
        {
            // Without a field expression nothing can match. Otherwise each candidate is resolved
            // against the part's type in document order, and the first whose field expression
            // equals feld is returned.
            if (feld.Length == 0)
                return null;
            // _stumm is raised for the lookups and lowered in finally, so it is restored even on
            // the early return inside the loop.
            _stumm++;
            try
            {
                foreach (var grund in liste)
                {
                    var ziel = StilEigenschaft(grund.Name, grund.Ort, teilTyp, rahmen);
                    // A candidate that resolves but has no Feld is passed over.
                    if (ziel?.Feld != null && ziel.FeldAusdruck == feld)
                        return grund;
                }
                return null;
            }
            finally { _stumm--; }
        }

        private static string EigenschaftsName(string name)
        {
            // Keeps the text after the last dot. "Border.Background" gives "Background", a name
            // without a dot is returned trimmed, and a trailing dot gives an empty string.
            name = name.Trim();
            int punkt = name.LastIndexOf('.');
            return punkt < 0 ? name : name.Substring(punkt + 1);
        }

        private static IEnumerable<KxKnoten> Setter(KxKnoten trigger)
        {
            // Yields Setter elements in UiUri that stand directly under the trigger, and those one
            // level down inside "<trigger name>.Setters", for example "Trigger.Setters". Document
            // order is kept, and other children are ignored here.
            if (trigger.IstText)
                yield break;
            foreach (var k in trigger.Kinder)
            {
                if (k.IstText)
                    continue;
                if (k.Ns == UiUri && k.Name == "Setter")
                    yield return k;
                else if (k.Ns == UiUri && k.Name == trigger.Name + ".Setters")
                    foreach (var kasten in k.Kinder)
                        if (!kasten.IstText && kasten.Ns == UiUri && kasten.Name == "Setter")
                            yield return kasten;
            }
        }

        private void BaueVorlagenTrigger(KxKnoten trigger, Rahmen innen, INamedTypeSymbol control, string kontext)
        {
            // Attributes on the triggers element itself are reported, but processing goes on.
            if (trigger.Attribute.Count > 0)
                KeineAttribute(trigger, "KX0701");
            var getriggert = new List<(Objekt Teil, string Name, Ziel Ziel, string Gruppe,
                List<Zweig> Zweige, HashSet<string> Abhaengig)>();
            foreach (var child in trigger.Kinder)
            {
                if (KeinText(child, trigger.Name, "KX0701"))
                    continue;
                // Each trigger has its own set of fields that its condition reads. The set is
                // merged into every group that trigger sets a value in.
                var abhaengig = new HashSet<string>(StringComparer.Ordinal);
                // Elements outside UiUri, or with another name, go to Fehlt, which reports and
                // returns null, so that trigger is skipped as a whole.
                var bedingung = child.Ns != UiUri ? Fehlt(child)
                    : child.Name switch
                    {
                        "Trigger" => VorlagenBedingung(child, control, innen, abhaengig),
                        "MultiTrigger" => VorlagenBedingungen(child, control, innen, abhaengig),
                        _ => Fehlt(child),
                    };
                if (bedingung == null)
                    continue;
                // This loop only reports stray children. It does not remove them, and Setter
                // ignores them anyway.
                foreach (var k in child.Kinder)
                {
                    if (KeinText(k, child.Name, "KX0701"))
                        continue;
                    if (k.Ns != UiUri || (k.Name != "Setter" && k.Name != child.Name + ".Setters"
                        && k.Name != child.Name + ".Conditions"))
                        Melde("KX0701", k.Ort, k.Name.Length,
                            "In " + child.Name + " stehen Setter" + (child.Name == "MultiTrigger" ? ", MultiTrigger.Conditions" : "") + " und " + child.Name + ".Setters.");
                }
                foreach (var setter in Setter(child))
                {
                        NurAttribute("KX0701", setter, "TargetName", "Property", "Value");
                        var teile = Attribut(setter, "", "TargetName");
                        var prop = Attribut(setter, "", "Property");
                        if (teile == null || prop == null)
                        {
                            Melde("KX0701", setter.Ort, setter.Name.Length, "Ein Setter in ControlTemplate.Triggers braucht TargetName und Property.");
                            continue;
                        }
                        // TargetName is looked up among the names in innen. An unknown part skips
                        // the setter.
                        var teil = SucheBenannt(teile.Wert.Trim(), innen, teile.WertOrt);
                        if (teil == null)
                            continue;
                        // The setter's property is resolved against the part's type, not against
                        // the templated control.
                        var ziel = StilEigenschaft(prop, (INamedTypeSymbol)teil.Typ, innen);
                        if (ziel == null)
                            continue;
                        var wert = StilWert(setter, ziel, (INamedTypeSymbol)teil.Typ, innen, out var vorAnweisung);
                        string ausdruck;
                        // A value that comes as a resource key is looked up inline through
                        // c.FindResource. Any other value is put into a variable by Hebe, so the
                        // branch refers only to a name.
                        if (vorAnweisung != null)
                            ausdruck = "c.FindResource(" + vorAnweisung + ", default!)";
                        else
                        {
                            if (wert == null)
                                continue;
                            ausdruck = Hebe(wert, setter);
                        }
                        // Setters from different triggers on the same part and field share one
                        // group. IsMouseOver and IsPressed both setting Rand.Background give one
                        // group with two branches.
                        var gruppe = teile.Wert.Trim() + "|" + ziel.FeldAusdruck;
                        int pos = getriggert.FindIndex(g => g.Gruppe == gruppe);
                        if (pos < 0)
                        {
                            getriggert.Add((teil, teile.Wert.Trim(), ziel, gruppe,
                                new List<Zweig>(), new HashSet<string>(StringComparer.Ordinal)));
                            pos = getriggert.Count - 1;
                        }
                        getriggert[pos].Zweige.Add(new Zweig(bedingung, ausdruck));
                        getriggert[pos].Abhaengig.UnionWith(abhaengig);
                }
            }
            foreach (var (teil, name, ziel, _, zweige, abhaengig) in getriggert)
            {
                string ziele = ((ISymbol)ziel.Typ).ToDisplayString(Format);
                // Looks for base values recorded for the same part and short property name, and
                // picks the one whose field matches.
                var kandidaten = Kandidaten(innen.TriggerZiele, name, ziel.Name);
                var festlegen = kandidaten != null
                    ? WaehleGrundwert(kandidaten, ziel.FeldAusdruck, (INamedTypeSymbol)teil.Typ, innen) : null;
                var grund = festlegen != null && festlegen.Attribut != null
                    ? GrundAusdruck(festlegen, ziel, control, abhaengig) : null;
                // If the chosen base value has an attribute but its expression fails, nothing is
                // written for this group.
                if (festlegen?.Attribut != null && grund == null)
                    continue;
                // Later branches wrap earlier ones, so the last trigger is tested first. With base
                // g this gives "b2 ? w2 : b1 ? w1 : g". Without a base, the loop starts at 1 and
                // gives "b2 ? w2 : w1", so the first value serves as the fallback.
                string vor = grund ?? zweige[0].Wert;
                for (int i = grund == null ? 1 : 0; i < zweige.Count; i++)
                    vor = zweige[i].Bedingung + " ? " + zweige[i].Wert + " : " + vor;
                // The dependency fields are appended as extra arguments. An empty set adds
                // nothing.
                string zusatz = abhaengig.Count == 0 ? "" : ", " + string.Join(", ", abhaengig);
                if (grund != null)
                    _s.Zeile(kontext + ".Binde<" + ziele + ">(" + teil.Ausdruck + ", " + ziel.FeldAusdruck
                        + ", c => " + vor + ", null" + zusatz + ");", trigger.Ort, trigger.Name.Length);
                else
                {
                    // Without a base value, the ORed conditions of all branches limit BindeWenn to
                    // the times when at least one trigger holds. The first branch's value is used
                    // as the fallback only in that case.
                    var bedingungen = new List<string>();
                    foreach (var zweig in zweige)
                        bedingungen.Add(zweig.Bedingung);
                    _s.Zeile(kontext + ".BindeWenn<" + ziele + ">(" + teil.Ausdruck + ", " + ziel.FeldAusdruck
                        + ", c => " + string.Join(" || ", bedingungen) + ", c => " + vor + zusatz
                        + ");", trigger.Ort, trigger.Name.Length);
                }
            }
        }

        private string? Fehlt(KxKnoten t)
        {
            // Always returns null, so it can stand in the switch as a failed condition.
            // DataTrigger and MultiDataTrigger get an extra hint that they belong in
            // Style.Triggers.
            Melde("KX0701", t.Ort, t.Name.Length,
                "In ControlTemplate.Triggers stehen Trigger und MultiTrigger"
                + (t.Name is "DataTrigger" or "MultiDataTrigger" ? " (" + t.Name + " gibt es nur in Style.Triggers)" : "") + ".");
            return null;
        }

        private string? VorlagenBedingung(KxKnoten t, INamedTypeSymbol control, Rahmen innen,
            HashSet<string> abhaengig)
        {
            // Also handles each Condition of a MultiTrigger, which is why the message
            // distinguishes the two cases. The property is resolved against the templated control,
            // and the field is added to abhaengig only after the value converts.
            NurAttribute("KX0701", t, "Property", "Value");
            var prop = Attribut(t, "", "Property");
            var wert = Attribut(t, "", "Value");
            if (prop == null || wert == null)
            {
                Melde("KX0701", t.Ort, t.Name.Length, (t.Name == "Trigger" ? "Ein Trigger" : "Eine Condition") + " braucht Property und Value.");
                return null;
            }
            var ziel = StilEigenschaft(prop, control, innen);
            if (ziel == null)
                return null;
            var wertText = TriggerWert(wert, ziel.Typ, ziel, innen, "KX0700");
            if (wertText == null)
                return null;
            abhaengig.Add(ziel.FeldAusdruck);
            // For a bool property this gives "EqualityComparer<bool>.Default.Equals(c.GetValue(F),
            // v1)", where v1 is the variable Hebe wrote for the value.
            return "global::System.Collections.Generic.EqualityComparer<" + ((ISymbol)ziel.Typ).ToDisplayString(Format)
                + ">.Default.Equals(c.GetValue(" + ziel.FeldAusdruck + "), " + Hebe(wertText, t) + ")";
        }

        private string? VorlagenBedingungen(KxKnoten t, INamedTypeSymbol control, Rahmen innen,
            HashSet<string> abhaengig)
        {
            if (t.Attribute.Count > 0)
                KeineAttribute(t, "KX0701");
            var bedingungen = new List<string>();
            bool mitKasten = false;
            foreach (var k in t.Kinder)
            {
                // Only MultiTrigger.Conditions children are read here. Setters and stray children
                // are handled or reported by BaueVorlagenTrigger.
                if (k.IstText || k.Ns != UiUri || k.Name != "MultiTrigger.Conditions")
                    continue;
                // A second Conditions block is reported, and its conditions are ignored.
                if (mitKasten)
                {
                    Melde("KX0701", k.Ort, k.Name.Length, "MultiTrigger hat nur ein MultiTrigger.Conditions; alle Bedingungen stehen darin.");
                    continue;
                }
                mitKasten = true;
                if (k.Attribute.Count > 0)
                    KeineAttribute(k, "KX0701");
                foreach (var kind in k.Kinder)
                {
                    if (KeinText(kind, k.Name, "KX0701"))
                        continue;
                    // A non-Condition child, a failed condition or a 65th condition rejects the
                    // whole MultiTrigger. Any fields already added to abhaengig go away with the
                    // skipped trigger.
                    if (kind.Ns != UiUri || kind.Name != "Condition")
                    {
                        Melde("KX0701", kind.Ort, kind.Name.Length, "In MultiTrigger.Conditions stehen Condition-Elemente.");
                        return null;
                    }
                    if (bedingungen.Count >= 64)
                    {
                        Melde("KX0701", kind.Ort, kind.Name.Length, $"Ein {t.Name} hat höchstens 64 Bedingungen.");
                        return null;
                    }
                    var text = VorlagenBedingung(kind, control, innen, abhaengig);
                    if (text == null)
                        return null;
                    bedingungen.Add(text);
                }
            }
            if (bedingungen.Count == 0)
            {
                Melde("KX0701", t.Ort, t.Name.Length, "MultiTrigger braucht mindestens eine Condition in MultiTrigger.Conditions.");
                return null;
            }
            // One condition is returned bare. Several are wrapped, as in "(a && b)", because the
            // result is placed inside "||" and "? :" expressions.
            return bedingungen.Count == 1 ? bedingungen[0] : "(" + string.Join(" && ", bedingungen) + ")";
        }

        /// <summary>
        /// Der Ausdruck eines Grundwertes: ein fester Wert, TemplateBinding,
        /// DynamicResource oder eine andere Erweiterung, aber keine Bindung.
        /// </summary>
        private string? GrundAusdruck(Grundwert grund, Ziel feld, INamedTypeSymbol control,
            HashSet<string> abhaengig)
        {
            // The caller only comes here when Attribut is set. The value is read in grund.Rahmen,
            // the scope where the base value was written, not in the template's scope.
            KxAttribut attribut = grund.Attribut!;
            Rahmen rahmen = grund.Rahmen;
            if (!ErweiterungsLeser.IstErweiterung(attribut.Wert))
            {
                // A plain literal is converted to the field's type and put into a variable.
                string? w = Wandle(ErweiterungsLeser.Woertlich(attribut.Wert), feld.Typ,
                    feld, rahmen, attribut.WertOrt);
                return w == null ? null : Hebe(w, attribut);
            }
            Erweiterung? erw = ErweiterungsLeser.Lies(attribut.Wert, out var stelle, out var warum);
            if (erw == null)
            {
                // The report is placed at the offset where parsing the markup extension failed.
                Melde("KX0010", Verschiebe(attribut, stelle), 1, warum!);
                return null;
            }
            if (erw.Praefix.Length == 0 && erw.Name == "TemplateBinding")
            {
                string? name = EinArgument(erw, attribut);
                if (name == null)
                    return null;
                var e = SucheZiel(control, name);
                var ort = Verschiebe(attribut, erw.Positionen[0].Stelle);
                // The control's property must have a field and exactly the same type as the target
                // field. No conversion is accepted.
                if (e?.Feld == null || !SymbolEqualityComparer.Default.Equals(e.Typ, feld.Typ))
                {
                    Melde("KX0700", ort, name.Length,
                        ((ISymbol)control).Name + " hat keine Abhängigkeitseigenschaft „" + name + "“" + " vom Typ " + feld.Typ.ToDisplayString() + ".");
                    return null;
                }
                abhaengig.Add(e.FeldAusdruck);
                // Not put into a variable, so the control's value is read each time the lambda
                // runs. The field is added to abhaengig so that changes to it are followed.
                return "c.GetValue(" + e.FeldAusdruck + ")";
            }
            if (erw.Praefix.Length == 0 && erw.Name == "DynamicResource")
            {
                string? name = EinArgument(erw, attribut);
                if (name == null)
                    return null;
                var ort = Verschiebe(attribut, erw.Positionen[0].Stelle);
                var ziel = Schluessel(name, rahmen, ort);
                if (ziel == null)
                    return null;
                // The resource key's type must suit the field before it is read through
                // c.FindResource.
                if (!PasstSchluessel(ziel.Typ, feld.Typ))
                {
                    Melde("KX0500", ort, name.Length, "Die Ressource ist " + ziel.Typ.ToDisplayString() + " und passt nicht zu " + feld.Typ.ToDisplayString() + ".");
                    return null;
                }
                return "c.FindResource(" + ziel.Ausdruck + ", default!)";
            }
            // && binds tighter than ||, so this matches an unprefixed Binding or an x-prefixed
            // Reference.
            if (erw.Praefix.Length == 0 && erw.Name == "Binding" || IstX(erw, rahmen) && erw.Name == "Reference")
            {
                Melde("KX0701", attribut.Ort, attribut.Name.Length, "„" + attribut.Name + "“ setzt ein Trigger mit TargetName; als Grundwert geht ein fester Wert, TemplateBinding, DynamicResource, StaticResource oder x:Static, keine Bindung.");
                return null;
            }
            var gelesen = WertAusErweiterung(erw, attribut, feld.Typ, rahmen);
            if (gelesen == null)
                return null;
            // A bare "null" gets a cast to the field type, because Hebe writes "var name = ...",
            // and a var cannot be initialised with an untyped null.
            return Hebe(gelesen.Ausdruck == "null" ? "(" + feld.Typ.ToDisplayString(Format) + ")null" : gelesen.Ausdruck, attribut);
        }

        /// <summary>
        /// Legt einen Ausdruck vorher in eine Variable und gibt deren Namen zurück.
        /// </summary>
        private string Hebe(string ausdruck, KxKnoten ort)
        {
            // The element form reports at the element name.
            return Hebe(ausdruck, ort.Ort, ort.Name.Length);
        }

        private string Hebe(string ausdruck, KxAttribut ort)
        {
            // The attribute form reports at the value, with a length of at least 1, so an empty
            // value still gets a one-character span.
            return Hebe(ausdruck, ort.WertOrt, Math.Max(1, ort.Wert.Length));
        }

        private string Hebe(string ausdruck, Ort ort, int laenge)
        {
            // The variable line is written at the moment of the call, so it always comes before
            // any later line that uses the returned name, such as the Binde lines written after
            // collecting.
            string name = NeueVariable();
            _s.Zeile("var " + name + " = " + ausdruck + ";", ort, laenge);
            return name;
        }

        private void MerkeHerkunft(string ausdruck, Ort ort)
        {
            // Only in preview mode. Line and column are formatted with the invariant culture, so
            // the emitted numbers do not depend on the current locale.
            if (_vorschau)
                _s.Zeile("global::WellavikVorschau.Herkunft.Merke(" + ausdruck + ", "
                    + ort.Zeile.ToString(CultureInfo.InvariantCulture) + ", "
                    + ort.Spalte.ToString(CultureInfo.InvariantCulture) + ");");
        }

        // -------------------------------------------------- Wörterbuch

        /// <summary>
        /// Liest ein Wörterbuch ohne zu übersetzen: Schlüssel, Art und
        /// gegebenenfalls Stil.
        /// </summary>
        public static Woerterbuch Woerterbuch(Dokument d, Compilation c, CancellationToken ct)
        {
            // Any root other than a ResourceDictionary in UiUri gives an empty result that still
            // carries the document's path.
            var leer = new Woerterbuch(d.Pfad, null, EquatableArray<WoerterbuchEintrag>.Leer,
                EquatableArray<string>.Leer, EquatableArray<string>.Leer);
            var wurzel = d.Wurzel;
            if (wurzel == null || wurzel.Ns != UiUri || wurzel.Name != "ResourceDictionary")
                return leer;
            try
            {
                var u = new Uebersetzer(d, c, ct, default(EquatableArray<Woerterbuch>), false, null, false);
                return u.LiesWoerterbuch(wurzel) ?? leer;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return leer; }
        }

        private Woerterbuch? LiesWoerterbuch(KxKnoten wurzel)
        {
            // Without a qualified x:Class, or without the WellavikObject type in the compilation,
            // this returns null and the caller falls back to the empty result.
            var klasse = Attribut(wurzel, XUri, "Class");
            if (klasse == null || !IstQualifizierterName(klasse.Wert)
                || _c.GetTypeByMetadataName("Wellavik.UI.WellavikObject") == null)
                return null;
            var rahmen = new Rahmen(null);
            foreach (var ns in wurzel.Namensraeume)
                rahmen.Praefixe[ns.Praefix] = ns.Uri;
            var element = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
            var eintraege = new List<WoerterbuchEintrag>();
            var gesehen = new HashSet<string>(StringComparer.Ordinal);
            var zusammengefuehrt = new List<string>();
            var ausgelassen = new List<string>();
            foreach (var k in wurzel.Kinder)
            {
                if (k.IstText)
                    continue;
                if (k.Ns == UiUri && k.Name == "ResourceDictionary.MergedDictionaries")
                {
                    foreach (var kind in k.Kinder)
                    {
                        if (kind.IstText)
                            continue;
                        var quelle = Attribut(kind, "", "Source");
                        if (quelle == null)
                            continue;
                        // Source is resolved relative to this document's path. Entries that cannot
                        // be resolved are dropped without a report.
                        var pfad = Abhaengigkeiten.Aufloesen(_d.Pfad, quelle.Wert);
                        if (pfad != null)
                            zusammengefuehrt.Add(pfad);
                    }
                    continue;
                }
                var schluessel = Attribut(k, XUri, "Key")?.Wert.Trim();
                // Keys that are not valid identifiers, are keywords, collide or repeat are dropped
                // without being recorded. "Primaer" passes, while "class", "1a" and a second
                // "Primaer" are dropped. gesehen.Add runs last, so a rejected key never marks a
                // name as seen.
                if (schluessel == null || !SyntaxFacts.IsValidIdentifier(schluessel)
                    || SyntaxFacts.GetKeywordKind(schluessel) != CS.None
                    || KollidiertSchluessel(schluessel) || !gesehen.Add(schluessel))
                    continue;
                var innen = NeuerRahmen(k, rahmen);
                var typ = ElementTyp(k, innen);
                if (typ == null)
                {
                    ausgelassen.Add(schluessel);
                    continue;
                }
                // Entries whose type fits UIElement are left out completely, neither listed nor
                // marked as skipped.
                if (element != null && Passt(typ, element))
                    continue;
                var schluesselTyp = SchluesselTyp(typ);
                var benannt = schluesselTyp as INamedTypeSymbol;
                // Both the element type and its key type must be found again under their metadata
                // names, otherwise the key is listed as skipped.
                if (benannt == null || !LiestSichZurueck(typ) || !LiestSichZurueck(benannt))
                {
                    ausgelassen.Add(schluessel);
                    continue;
                }
                string? zielTyp = null;
                string? basis = null;
                bool basisUnbekannt = false;
                if (typ.ToDisplayString() == "Wellavik.UI.Style")
                {
                    var zielAttribut = Attribut(k, "", "TargetType");
                    if (zielAttribut != null)
                    {
                        var ziel = LoeseTyp(zielAttribut.Wert, innen, zielAttribut.WertOrt);
                        if (ziel != null)
                            zielTyp = Metadatenname(ziel);
                    }
                    var basiert = Attribut(k, "", "BasedOn");
                    // BasedOn with a single-argument StaticResource gives the base key. Any other
                    // markup extension sets basisUnbekannt. A plain value, or one that cannot be
                    // parsed, leaves both unset.
                    if (basiert != null && ErweiterungsLeser.IstErweiterung(basiert.Wert))
                    {
                        var erw = ErweiterungsLeser.Lies(basiert.Wert, out _, out _);
                        if (erw != null)
                        {
                            if (erw.Praefix.Length == 0 && erw.Name == "StaticResource" && erw.Positionen.Count == 1)
                                basis = erw.Positionen[0].Text?.Trim();
                            else
                                basisUnbekannt = true;
                        }
                    }
                }
                eintraege.Add(new WoerterbuchEintrag(schluessel, Metadatenname(typ), Metadatenname(benannt),
                    schluesselTyp.NullableAnnotation == NullableAnnotation.Annotated, zielTyp, basis, basisUnbekannt));
            }
            return new Woerterbuch(_d.Pfad, klasse.Wert,
                new EquatableArray<WoerterbuchEintrag>(eintraege.ToArray()),
                new EquatableArray<string>(zusammengefuehrt.ToArray()),
                new EquatableArray<string>(ausgelassen.ToArray()));
        }

        private bool LiestSichZurueck(ITypeSymbol typ)
        {
            // The type must be found by its metadata name as the same original definition. Generic
            // types pass only as the definition itself, so List<int> fails even though
            // "System.Collections.Generic.List`1" is found. Types that are not named, such as
            // arrays, fail.
            if (typ is INamedTypeSymbol benannt)
            {
                var gefunden = _c.GetTypeByMetadataName(Metadatenname(benannt));
                if (gefunden != null && SymbolEqualityComparer.Default.Equals(gefunden, benannt.OriginalDefinition))
                    return !benannt.IsGenericType || benannt.IsDefinition;
            }
            return false;
        }

        private static string Metadatenname(INamedTypeSymbol typ)
        {
            // Nested types are joined with '+', and MetadataName carries the generic arity.
            // Innen<T> inside Aussen in namespace A.B gives "A.B.Aussen+Innen`1".
            var aussen = typ.ContainingType;
            if (aussen != null)
                return Metadatenname(aussen) + "+" + typ.MetadataName;
            var ns = typ.ContainingNamespace;
            if (ns == null || ns.IsGlobalNamespace)
                return typ.MetadataName;
            return ns.ToDisplayString() + "." + typ.MetadataName;
        }

        private void BefuelleWoerterbuch(KxKnoten wurzel, Rahmen rahmen)
        {
            // Every root attribute other than x:Class is reported as KX0501. The children are then
            // entered with "this" as the target expression.
            foreach (var a in wurzel.Attribute)
                if (!(a.Ns == XUri && a.Name == "Class"))
                    Melde("KX0501", a.Ort, a.Name.Length, "Eine Wörterbuchdatei kennt an der Wurzel nur x:Class, nicht „" + a.Name + "" + "“.");
            TrageEin(wurzel.Kinder, "this", rahmen, rahmen);
        }
    }
}
