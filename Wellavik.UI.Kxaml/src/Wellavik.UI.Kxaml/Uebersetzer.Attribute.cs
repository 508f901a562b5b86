/*
 * Turns one parsed KXAML element into C# statements that build and fill its object, reporting
 * problems through Melde as it goes. The x: directives are read first so that x:Name and
 * x:DataType shape the element's frame. Ordinary attributes follow: each becomes a template
 * trigger setter, an event hookup or a property assignment. Property elements and content children
 * come last. Markup-extension values pass through a chain of handlers, each of which sets a shared
 * flag when it claims the extension. Steps that need every name in a scope are queued on that
 * scope's Nachlauf list so they run later.
 */
using System;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Wellavik.UI;

namespace Wellavik.UI.Kxaml {
    /// <summary>
    /// Rechnet einen KXAML-Baum in C# um.
    /// </summary>
    internal sealed partial class Uebersetzer {
        /// <summary>
        /// A new Rahmen is created on top of the outer one, so a DataType set here reaches this
        /// element and what lies below it, but not its siblings. The "gesetzt" set is later passed
        /// to the property-element and content steps as well.
        /// </summary>
        private void Befuelle(KxKnoten k, Objekt obj, Rahmen aussen, bool istWurzel) {
            var rahmen = new Rahmen(aussen);
            var typ = (INamedTypeSymbol)obj.Typ;
            var gesetzt = new HashSet<string>(StringComparer.Ordinal);

            foreach (var a in k.Attribute) {
                // Only x: entries are handled in this first pass; the second loop skips them.
                if (a.Ns != XUri) continue;
                switch (a.Name) {
                    case "Key":
                        continue;
                    case "Class":
                        // On the root, x:Class produces no code here; on any other element it is
                        // only reported.
                        if (!istWurzel) Melde("KX0100", a.Ort, a.Name.Length + 2, "x:Class gehört nur an das Wurzelelement."); continue;
                    case "Name": SetzeName(a, obj, rahmen); continue;
                    // DatenUngueltig records that a DataType was given but could not be resolved,
                    // which is different from no DataType at all.
                    case "DataType": rahmen.DatenTyp = LoeseTyp(a.Wert, rahmen, a.WertOrt); rahmen.DatenUngueltig = rahmen.DatenTyp == null; continue;
                    default: Melde("KX0200", a.Ort, a.Name.Length + 2, $"Unbekannter Spracheintrag x:{a.Name}."); continue;
                }
            }
            // Das Element erst JETZT gemeldet: DataType steht oft nach x:Name/x:Key in der Sprachzeile.
            if (_funde != null) {
                // If the findings collector is present but not free for an element, Abschneiden is
                // called in its place.
                if (_funde.ElementFrei) _funde.Element(new ElementKontext(k.Ort, typ, rahmen.Daten(), rahmen.Ziel(), _funde.Bereich(rahmen.Namen()), SichtbareSchluessel(rahmen)));
                else _funde.Abschneiden();
            }

            var triggerZiele = rahmen.VorlagenTriggerZiele();
            // x:Name is looked up as a template name only when the frame has trigger targets;
            // otherwise vorlagenName stays null and the setter branch below is skipped.
            var vorlagenName = triggerZiele == null ? null : Attribut(k, XUri, "Name")?.Wert;

            foreach (var a in k.Attribute) {
                if (a.Ns == XUri) continue;
                // The key joins namespace and local name with "|", so the same name in two
                // namespaces counts as two distinct attributes. A second Width="…" in the same
                // namespace is reported and skipped.
                if (!gesetzt.Add(a.Ns + "|" + a.Name)) { Melde("KX0200", a.Ort, a.Name.Length, $"„{a.Name}“ ist doppelt gesetzt."); continue; }
                if (vorlagenName != null) {
                    // If a trigger setter matches this template name and attribute, the converted
                    // value is attached to it and no direct assignment is emitted. A failure at
                    // any of these steps falls through to SetzeAttribut.
                    var setterZiel = Kandidaten(triggerZiele!, vorlagenName, a.Name);
                    if (setterZiel != null) {
                        var wert = AttributFeld(a, obj, typ, rahmen);
                        if (wert != null) {
                            var setter = WaehleGrundwert(setterZiel, wert, typ, rahmen);
                            if (setter != null) {
                                setter.Attribut = a;
                                setter.Rahmen = rahmen;
                                continue;
                            }
                        }
                    }
                }
                SetzeAttribut(a, obj, typ, rahmen);
            }

            var kinder = new List<KxKnoten>();
            foreach (var c in k.Kinder) {
                // A non-text child with a dot in its name, such as Button.Content, is treated as a
                // property element. Every other child, text included, is kept in order as content.
                if (!c.IstText && c.Name.IndexOf('.') >= 0) SetzeEigenschaftselement(k, c, obj, typ, rahmen, gesetzt);
                else kinder.Add(c);
            }
            if (kinder.Count > 0) SetzeInhalt(k, kinder, obj, typ, rahmen, gesetzt);
        }

        /// <summary>
        /// Identifier and keyword checks both run because SyntaxFacts.IsValidIdentifier only checks
        /// characters, so a name like "class" passes it and is caught by the keyword test. After
        /// the duplicate check, one of three paths is taken: a part of the template context, a name
        /// inside a data template, or a field of the generated class.
        /// </summary>
        private void SetzeName(KxAttribut a, Objekt obj, Rahmen rahmen) {
#pragma warning disable RS1035
            if (!SyntaxFacts.IsValidIdentifier(a.Wert) || SyntaxFacts.GetKeywordKind(a.Wert) != SyntaxKind.None) { Melde("KX0400", a.WertOrt, a.Wert.Length, $"x:Name „{a.Wert}“ ist kein gültiger C#-Bezeichner."); return; }
#pragma warning restore RS1035
            var bereich = rahmen.Namen();
            if (bereich.Namen.ContainsKey(a.Wert)) { Melde("KX0400", a.WertOrt, a.Wert.Length, $"x:Name „{a.Wert}“ steht doppelt in diesem Namensbereich."); return; }
            var empfaenger = rahmen.Kontext();
            // Inside a control template, the name is registered as a part on the context object
            // through Teil, and no field is declared.
            if (empfaenger != null) {
                bereich.Namen[a.Wert] = obj;
                MerkeName(a, obj, bereich);
                _s.Zeile($"{empfaenger}.Teil({Literal(a.Wert)}, {obj.Ausdruck});", a.WertOrt, a.Wert.Length);
                return;
            }
            // In a data template the name enters the scope and is set at runtime, but there is no
            // field and no collision check.
            if (rahmen.InDatenvorlage()) { bereich.Namen[a.Wert] = obj; MerkeName(a, obj, bereich); SetzeElementname(a, obj); return; }
            // Only the field path checks for collisions, because only that path adds a member to
            // the generated class.
            if (KollidiertMitMitglied(a.Wert)) {
                Melde("KX0402", a.WertOrt, a.Wert.Length, $"x:Name „{a.Wert}“ kollidiert mit einem Mitglied von {_klassenName} oder seiner Basis (oder mit InitializeComponent); ein anderer Name ist nötig.");
                return;
            }
            bereich.Namen[a.Wert] = obj; MerkeName(a, obj, bereich);
            // Only the first x:Name equal to SchluesselKlasse is remembered; later ones leave
            // _nameSchluessel unchanged.
            if (a.Wert == SchluesselKlasse && _nameSchluessel == null) _nameSchluessel = (a.WertOrt, a.Wert.Length);
            // The field is declared with default! so the nullable checker accepts it; the
            // generated statement on the next line assigns it.
            _felder.Add($"internal {obj.Typ.ToDisplayString(Format)} {a.Wert} = default!;");
            _s.Zeile($"this.{a.Wert} = {obj.Ausdruck};", a.WertOrt, a.Wert.Length);
            SetzeElementname(a, obj);
        }

        /// <summary>
        /// Ein benanntes FrameworkElement trägt seinen Namen auch zur Laufzeit (FrameworkElement.Name).
        /// </summary>
        private void SetzeElementname(KxAttribut a, Objekt obj) {
            // If the FrameworkElement type cannot be found in the compilation, no runtime name is
            // set.
            var fe = _c.GetTypeByMetadataName("Wellavik.UI.FrameworkElement");
            if (fe != null && Passt(obj.Typ, fe)) _s.Zeile($"{obj.Ausdruck}.Name = {Literal(a.Wert)};", a.WertOrt, a.Wert.Length);
        }

        private void MerkeName(KxAttribut a, Objekt obj, Namensbereich bereich) {
            _funde?.Neu(new Fund(FundArt.Name, a.WertOrt, a.Wert.Length, a.Wert, obj.Typ, _funde.Bereich(bereich), null));
        }

        /// <summary>
        /// A name collides if it is InitializeComponent, the class name, a member of the class
        /// itself, or a member visible from any class in the base chain.
        /// </summary>
        private bool KollidiertMitMitglied(string name) {
            if (name == "InitializeComponent" || name == _klassenName) return true;
            if (_klasse != null && _klasse.GetMembers(name).Length > 0) return true;
            // Die Basisklasse zählt mit — auch nicht-öffentliche (protected, internal …): sie sind innerhalb der
            // generierten Klasse nutzbar, also ist ein gleichlautender Name verdeckt.
            for (var b = _basis; b != null; b = b.BaseType)
                foreach (var m in b.GetMembers(name))
                    if (VonBasisSichtbar(m)) return true;
            // Walking the whole BaseType chain means a protected member declared several levels up
            // still counts as a collision.
            return false;
        }

        /// <summary>
        /// A dot after the first character, or any namespace, marks an attached property such as
        /// Grid.Row. Otherwise the name is looked up on the element's own type.
        /// </summary>
        private void SetzeAttribut(KxAttribut a, Objekt obj, INamedTypeSymbol typ, Rahmen rahmen) {
            Ziel? ziel;
            int dot = a.Name.IndexOf('.');
            if (dot > 0 || a.Ns.Length > 0) {
                ziel = AngehaengtesZiel(a, dot, rahmen, obj);
                if (ziel == null) return;
            } else {
                ziel = SucheZiel(typ, a.Name);
                // When no property is found the attribute is tried as an event, and it is reported
                // only if that attempt also leaves it unclaimed.
                if (ziel == null) { bool behandelt = false; SetzeEreignis(a, obj, typ, rahmen, ref behandelt); if (!behandelt) Melde("KX0200", a.Ort, a.Name.Length, $"{typ.Name} hat keine Eigenschaft und kein Ereignis „{a.Name}“."); return; }
            }
            // The property is recorded before its value is checked, so it is recorded even if the
            // value later fails.
            MerkeEigenschaft(a.Ort, a.Name.Length, a.Name, ziel);
            // The handlers run in a fixed order: Reference, DynamicResource, Binding,
            // TemplateBinding. The first one that sets behandelt ends the chain, even if it only
            // reported an error. Anything left unclaimed is treated as a plain value extension.
            if (ErweiterungsLeser.IstErweiterung(a.Wert)) {
                var erw = ErweiterungsLeser.Lies(a.Wert, out int hinter, out var meldung);
                // On a parse failure, hinter is the offset inside the value, and the error is
                // marked one character wide at that point.
                if (erw == null) { Melde("KX0010", Verschiebe(a, hinter), 1, meldung!); return; }
                bool behandelt = false;
                ZielReferenz(erw, a, obj, ziel, rahmen, ref behandelt);
                if (!behandelt) ZielRessource(erw, a, obj, ziel, rahmen, ref behandelt);
                if (!behandelt) ZielBindung(erw, a, obj, ziel, rahmen, ref behandelt);
                if (!behandelt) ZielVorlage(erw, a, obj, ziel, rahmen, ref behandelt);
                if (behandelt) return;
                var wert = WertAusErweiterung(erw, a, ziel.Typ, rahmen);
                if (wert != null) Zuweisen(obj, ziel, wert, a.Ort, a.Name.Length);
                return;
            }
            // A collection property with no setter cannot take attribute text; its items have to
            // be written as child elements.
            if (ziel.Hinzu != null && ziel.Clr != null && ziel.Clr.SetMethod == null) { Melde("KX0200", a.Ort, a.Name.Length, $"„{a.Name}“ ist eine Sammlung; ihre Einträge stehen als Kindelemente im Eigenschaftselement."); return; }
            var gewandelt = Wandle(ErweiterungsLeser.Woertlich(a.Wert), ziel.Typ, ziel, rahmen, a.WertOrt);
            if (gewandelt != null) Zuweisen(obj, ziel, new Wert(gewandelt, null, null, 0), a.Ort, a.Name.Length);
        }

        /// <summary>
        /// Ein Attribut, dessen Name einem Ereignis am Typ entspricht, verdrahtet einen Ereignishandler: <c>Click="OnClick"</c>.
        /// Der Methodenname muss eine Instanzmethode der generierten Klasse sein; der Compiler prüft die Signatur gegen
        /// den Ereignistyp.
        /// </summary>
        private void SetzeEreignis(KxAttribut a, Objekt obj, INamedTypeSymbol typ, Rahmen rahmen, ref bool behandelt) {
            int dot = a.Name.IndexOf('.');
            // For "Button.Click", name becomes "Click" and host is resolved from "Button", using
            // the attribute's namespace or else the frame's default namespace or UiUri.
            var name = dot < 0 ? a.Name : a.Name.Substring(dot + 1);
            var host = typ; // 'Click="…"' lebt am Element selbst; das angehängte Ereignis bei seinem Besitzer
            // If the host type cannot be resolved, behandelt is set so the caller does not add a
            // second "no property" error.
            if (dot > 0) { host = LoeseTypImNamensraum(a.Ns.Length > 0 ? a.Ns : rahmen.Uri("") ?? UiUri, a.Name.Substring(0, dot), a.Ort, a.Name.Length); if (host == null) { behandelt = true; return; } }
            IEventSymbol? ereignis = null;
            IFieldSymbol? routed = null;
            // The search walks from the host up through its base types. A CLR event only counts
            // for undotted names and must be public and non-static. A routed event is a public
            // static field named name + "Event" whose type RoutedArgs accepts. The first match
            // nearest the host wins.
            for (var t = host; t != null; t = t.BaseType) {
                foreach (var m in t.GetMembers(name))
                    if (ereignis == null && dot < 0 && m is IEventSymbol ei && !m.IsStatic && m.DeclaredAccessibility == Accessibility.Public) ereignis = ei;
                foreach (var m in t.GetMembers(name + "Event"))
                    if (routed == null && m is IFieldSymbol fi && m.IsStatic && m.DeclaredAccessibility == Accessibility.Public && RoutedArgs(fi.Type) != null) routed = fi;
            }
            // If nothing matches, behandelt stays false and SetzeAttribut reports the unknown
            // attribute.
            if (ereignis == null && routed == null) return;
            behandelt = true;
            // The finding is recorded before the template and method checks, so it is recorded
            // even when wiring then fails.
            _funde?.Neu(new Fund(FundArt.Ereignis, a.Ort, a.Name.Length, name, (ISymbol?)ereignis ?? routed, 0, null));
            if (rahmen.Kontext() != null) { Melde("KX0401", a.Ort, a.Name.Length, "In einer ControlTemplate werden keine Ereignis-Handler verdrahtet; das Control reagiert selbst."); return; }
            var methode = a.Wert.Trim();
            if (!HatMethode(methode)) {
                // Math.Max keeps the error marker at least one character wide when the attribute
                // value is empty.
                if (IstNurStatisch(methode)) Melde("KX0401", a.WertOrt, Math.Max(1, a.Wert.Length), $"„{methode}“ ist statisch; ein Handler für das Ereignis {name} braucht eine Instanzmethode.");
                else Melde("KX0401", a.WertOrt, Math.Max(1, a.Wert.Length), $"Die Klasse {_klassenName} hat keine Methode „{methode}“ für das Ereignis {name}.");
                return;
            }
            MerkeHandler(a.WertOrt, methode);
            // When a type has both a CLR event and a routed field, the CLR event is used with a
            // plain += subscription.
            if (ereignis != null) {
                _s.Zeile(obj.Ausdruck + "." + name + " += this." + methode + ";", a.WertOrt, methode.Length);
                return;
            }
            var ue = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
            if (ue == null || !Passt(obj.Typ, ue)) { Melde("KX0401", a.Ort, a.Name.Length, $"Routed Events gibt es nur an UIElement, nicht an {obj.Typ.Name}."); return; }
            // RoutedArgs was already non-null for this field during the search, so the
            // null-forgiving operators are backed by that check.
            var argAnz = RoutedArgs(routed!.Type)!;
            var anz = argAnz.ToDisplayString(Format);
            _s.Zeile($"{obj.Ausdruck}.AddHandler({routed.ContainingType.ToDisplayString(Format)}.{routed.Name}, new global::Wellavik.UI.Ereignisse.RoutedEventHandler<{anz}>(this.{methode}));", a.WertOrt, methode.Length);
        }

        /// <summary>
        /// <c>{x:Reference Name}</c> verweist auf das benannte Element; die Zuweisung läuft erst, wenn alle Namen
        /// des Bereichs bekannt sind.
        /// </summary>
        private void ZielReferenz(Erweiterung erw, KxAttribut a, Objekt obj, Ziel ziel, Rahmen rahmen, ref bool behandelt) {
            // Only an x:Reference is claimed here. Every other extension leaves behandelt false
            // and moves on to the next handler.
            if (!IstX(erw, rahmen) || erw.Name != "Reference") return;
            behandelt = true;
            var name = EinName(erw, a); if (name == null) return;
            var stelle = Verschiebe(a, erw.Positionen[0].Stelle);
            var bereich = rahmen.Namen();
            // The assignment is deferred so the attribute can refer to a name declared later in
            // the same scope.
            bereich.Nachlauf.Add(() => {
                var benannt = SucheBenannt(name, rahmen, stelle);
                if (benannt == null) return;
                if (!Passt(benannt.Typ, ziel.Typ)) { Melde("KX0300", a.WertOrt, a.Wert.Length, $"„{name}“ ist {benannt.Typ.ToDisplayString()} und passt nicht zu {ziel.Typ.ToDisplayString()}."); return; }
                // Ein Element kommt immer mit einem Elternteil: liegt es schon im Inhalt (der Inhaltseigenschaft)
                // oder in der Liste, an der die Zuweisung es ablegen würde, geht sie ins Leere.
                var uie = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
                // Assigning a UIElement to the content property or to a collection property would
                // give it a second parent, so that case is rejected.
                if (uie != null && Passt(benannt.Typ, uie) && (Inhaltseigenschaft((INamedTypeSymbol)obj.Typ) == ziel.Name || ziel.Hinzu != null)) {
                    Melde("KX0300", a.WertOrt, a.Wert.Length, $"„{name}“ ist ein Element und hat schon einen Elternteil; x:Reference kann es nicht zum Inhalt von {obj.Typ.Name} machen.");
                    return;
                }
                Zuweisen(obj, ziel, new Wert(benannt.Ausdruck, benannt.Typ, null, 0), a.Ort, a.Name.Length);
            });
        }

        /// <summary>
        /// <c>{DynamicResource Name}</c> bindet die Abhängigkeitseigenschaft an den Ressourcenschlüssel; in einer
        /// Vorlage über deren Kontext, sonst über <c>SetResourceReference</c> am FrameworkElement.
        /// </summary>
        private void ZielRessource(Erweiterung erw, KxAttribut a, Objekt obj, Ziel ziel, Rahmen rahmen, ref bool behandelt) {
            // Only an unprefixed DynamicResource is claimed. Once claimed, each check below ends
            // the attribute with an error instead of falling through.
            if (erw.Name != "DynamicResource" || erw.Praefix.Length > 0) return;
            behandelt = true;
            if (IstZellbindung(ziel.Typ)) { Melde("KX0600", Verschiebe(a, erw.Stelle), 1, $"An „{ziel.Name}“ (Zellbindung) gilt nur {{Binding Pfad, Mode=OneWay|TwoWay}}, nicht {{DynamicResource}}."); return; }
            var name = EinArgument(erw, a); if (name == null) return;
            var stelle = Verschiebe(a, erw.Positionen[0].Stelle);
            // A dependency property is needed because both output forms pass ziel.FeldAusdruck.
            if (ziel.Feld == null) { Melde("KX0500", a.Ort, a.Name.Length, $"DynamicResource braucht eine Abhängigkeitseigenschaft; „{ziel.Name}“ hat kein Feld {ziel.Name}Property."); return; }
            var schluessel = Schluessel(name, rahmen, stelle);
            if (schluessel == null) return;
            if (!PasstSchluessel(schluessel.Typ, ziel.Typ)) { Melde("KX0500", stelle, name.Length, $"Die Ressource ist {schluessel.Typ.ToDisplayString()} und passt nicht zu {ziel.Typ.ToDisplayString()}."); return; }
            var kontext = rahmen.Kontext();
            // Inside a template, the lookup runs through the context as a lambda that calls
            // FindResource. Outside a template, SetResourceReference is used, and that only works
            // on a FrameworkElement.
            if (kontext != null) {
                _s.Zeile($"{kontext}.Binde<{ziel.Typ.ToDisplayString(Format)}>({obj.Ausdruck}, {ziel.FeldAusdruck}, c => c.FindResource({schluessel.Ausdruck}, default!), null);", stelle, name.Length);
                return;
            }
            var fe = _c.GetTypeByMetadataName("Wellavik.UI.FrameworkElement");
            if (fe == null || !Passt(obj.Typ, fe)) { Melde("KX0500", a.Ort, a.Name.Length, $"DynamicResource gibt es nur an FrameworkElement, nicht an {obj.Typ.Name}."); return; }
            _s.Zeile($"{obj.Ausdruck}.SetResourceReference({ziel.FeldAusdruck}, {schluessel.Ausdruck});", stelle, name.Length);
        }

        private void ZielBindung(Erweiterung erw, KxAttribut a, Objekt obj, Ziel ziel, Rahmen rahmen, ref bool behandelt) {
            // On cell-binding targets, Binding goes to BindeZelle and TemplateBinding is rejected.
            // Any other extension stays unclaimed here.
            if (IstZellbindung(ziel.Typ)) {
                if (erw.Praefix.Length == 0 && erw.Name == "Binding") BindeZelle(erw, a, ziel, rahmen, obj);
                else if (erw.Praefix.Length == 0 && erw.Name == "TemplateBinding") Melde("KX0600", Verschiebe(a, erw.Stelle), 1, $"An „{ziel.Name}“ (Zellbindung) gilt nur {{Binding Pfad, Mode=OneWay|TwoWay}}, nicht {{TemplateBinding}}.");
                else return;
                behandelt = true;
                return;
            }
            if (erw.Name != "Binding" || erw.Praefix.Length > 0) return;
            behandelt = true;
            // Named arguments are checked against BindingsArgumente, and only the first unknown
            // one is reported before the attribute is dropped.
            foreach (var arg in erw.Benannt) {
                if (Array.IndexOf(BindungsArgumente, arg.Key) < 0) {
                    Melde("KX0600", Verschiebe(a, arg.Value.Stelle), arg.Key.Length, $"Unbekanntes Argument „{arg.Key}“; erlaubt sind {string.Join(", ", BindungsArgumente)}.");
                    return;
                }
            }
            if (ziel.Feld == null) { Melde("KX0600", a.Ort, a.Name.Length, $"Bindungen gehen nur an Abhängigkeitseigenschaften; „{ziel.Name}“ hat kein Feld {ziel.Name}Property."); return; }
            int quellen = 0;
            foreach (var q in new[] { "Source", "ElementName", "RelativeSource" })
                if (erw.Hole(q) != null) quellen++;
            // Counting the three source kinds allows at most one of them; naming two, for example
            // ElementName and Source, is rejected.
            if (quellen > 1) { Melde("KX0600", Verschiebe(a, erw.Stelle), 8, "Source, ElementName und RelativeSource schliessen sich aus."); return; }
            // Ein Bezug auf ein benanntes Element wird erst gebunden, wenn alle Namen des Bereichs bekannt sind.
            if (erw.Hole("ElementName") != null || (erw.Hole("Source")?.Erweiterung is Erweiterung quelle && IstX(quelle, rahmen) && quelle.Name == "Reference")) {
                // ElementName and Source={x:Reference …} both refer to named elements, so the
                // binding is queued until every name in the scope is known. All other bindings are
                // emitted at once.
                rahmen.Namen().Nachlauf.Add(() => BindeJetzt(erw, a, obj, ziel, rahmen));
                return;
            }
            BindeJetzt(erw, a, obj, ziel, rahmen);
        }

        private void ZielVorlage(Erweiterung erw, KxAttribut a, Objekt obj, Ziel ziel, Rahmen rahmen, ref bool behandelt) {
            if (erw.Name != "TemplateBinding" || erw.Praefix.Length > 0) return;
            behandelt = true;
            var stelle = Verschiebe(a, erw.Stelle);
            var kontext = rahmen.Kontext();
            // TemplateBinding needs both a template context and a target type for that template.
            var vorlagenTyp = kontext == null ? null : rahmen.Ziel();
            if (vorlagenTyp == null) { Melde("KX0700", stelle, 16, "TemplateBinding gibt es nur in einer ControlTemplate."); return; }
            var name = EinArgument(erw, a); if (name == null) return;
            // The source property is looked up on the templated control's type, not on the element
            // that carries the attribute.
            var quelle = SucheZiel(vorlagenTyp, name);
            var argStelle = Verschiebe(a, erw.Positionen[0].Stelle);
            if (quelle?.Feld == null) { Melde("KX0700", argStelle, name.Length, $"{vorlagenTyp.Name} hat keine Abhängigkeitseigenschaft „{name}“."); return; }
            MerkeEigenschaft(argStelle, name.Length, name, quelle);
            if (ziel.Feld == null) { Melde("KX0700", a.Ort, a.Name.Length, $"TemplateBinding braucht am Ziel eine Abhängigkeitseigenschaft; „{ziel.Name}“ hat keine."); return; }
            // Types must match exactly, with no conversion. A Thickness can feed a Thickness, but
            // a double cannot feed an object.
            if (!SymbolEqualityComparer.Default.Equals(quelle.Typ, ziel.Typ)) {
                Melde("KX0700", argStelle, name.Length, $"„{name}“ ist {quelle.Typ.ToDisplayString()}, „{ziel.Name}“ ist {ziel.Typ.ToDisplayString()}.");
                return;
            }
            _s.Zeile($"{kontext}.Binde({obj.Ausdruck}, {ziel.FeldAusdruck}, {quelle.FeldAusdruck});", argStelle, name.Length);
        }

        private Wert? WertAusErweiterung(Erweiterung erw, KxAttribut a, ITypeSymbol zielTyp, Rahmen rahmen) {
            Wert? wert = null;
            bool behandelt = false;
            // Only x:Static, x:Null and unprefixed StaticResource are accepted as values here. Any
            // other extension is reported with its prefix, if it has one.
            WertStatisch(erw, a, zielTyp, rahmen, ref wert, ref behandelt);
            if (!behandelt) WertRessource(erw, a, zielTyp, rahmen, ref wert, ref behandelt);
            if (!behandelt) {
                var anzeige = erw.Praefix.Length > 0 ? erw.Praefix + ":" + erw.Name : erw.Name;
                Melde("KX0010", Verschiebe(a, erw.Stelle), anzeige.Length + 1, $"Unbekannte oder hier nicht erlaubte Markup-Erweiterung „{anzeige}“.");
                return null;
            }
            var typ = wert?.Typ;
            // A value whose Typ is null, as with x:Null, skips this check; x:Null does its own
            // check in WertStatisch.
            if (typ != null && !Passt(typ, zielTyp)) { Melde("KX0300", a.WertOrt, a.Wert.Length, $"{typ.ToDisplayString()} passt nicht zu {zielTyp.ToDisplayString()}."); return null; }
            return wert;
        }

        private void WertStatisch(Erweiterung erw, KxAttribut a, ITypeSymbol zielTyp, Rahmen rahmen, ref Wert? wert, ref bool behandelt) {
            // Only extensions that IstX recognises for this frame are handled here.
            if (!IstX(erw, rahmen)) return;
            if (erw.Name == "Null") {
                behandelt = true;
                if (erw.Positionen.Count > 0 || erw.Benannt.Count > 0) { Melde("KX0010", Verschiebe(a, erw.Stelle), 7, "x:Null hat keine Argumente."); return; }
                // A non-nullable value type such as int is rejected, while int? is allowed because
                // its OriginalDefinition is Nullable<T>.
                if (zielTyp.IsValueType && zielTyp.OriginalDefinition.SpecialType != SpecialType.System_Nullable_T) { Melde("KX0300", a.WertOrt, a.Wert.Length, $"{zielTyp.ToDisplayString()} kann nicht null sein."); return; }
                wert = new Wert("null", null, null, 0);
                return;
            }
            // Within SetzeAttribut, ZielReferenz claims x:Reference first; here it is reported as
            // being in the wrong place.
            if (erw.Name == "Reference") {
                behandelt = true;
                Melde("KX0010", Verschiebe(a, erw.Stelle), 12, "x:Reference steht nur direkt als Attributwert eines Elements oder als Source einer Bindung.");
                return;
            }
            if (erw.Name == "Static") {
                // behandelt is set even when resolution fails, so a bad x:Static returns null
                // without also raising the "unknown extension" error.
                behandelt = true;
                var text = erw.Positionen.Count == 1 ? erw.Positionen[0].Text : null;
                if (text == null || erw.Benannt.Count > 0) { Melde("KX0010", Verschiebe(a, erw.Stelle), 9, "x:Static braucht genau ein Argument: praefix:Typ.Mitglied."); return; }
                var stelle = Verschiebe(a, erw.Positionen[0].Stelle);
                var statisch = LoeseStatisch(text, rahmen, stelle);
                if (statisch != null) wert = statisch;
            }
        }

        private void WertRessource(Erweiterung erw, KxAttribut a, ITypeSymbol zielTyp, Rahmen rahmen, ref Wert? wert, ref bool behandelt) {
            if (erw.Name != "StaticResource" || erw.Praefix.Length > 0) return;
            behandelt = true;
            var name = EinArgument(erw, a); if (name == null) return;
            var stelle = Verschiebe(a, erw.Positionen[0].Stelle);
            var res = SucheRessource(name, rahmen);
            if (res == null) { MeldeFehlendeRessource(name, stelle, $"Die Ressource „{name}“ ist hier nicht (oder noch nicht) erklärt. StaticResource sucht nur in dieser Datei, in den Resources dieses Elements und seiner Vorfahren und in eingebundenen Wörterbuchdateien; für Theme-Ressourcen DynamicResource verwenden."); return; }
            MerkeSchluesselVerweis(stelle, name, res);
            // A resource from a dictionary is fetched at runtime through KxamlHilfen.Ressource,
            // which receives the dictionary, the key and the source position as a string.
            if (res.Woerterbuch != null) { wert = new Wert($"global::Wellavik.UI.Markup.KxamlHilfen.Ressource({res.Woerterbuch}, {res.Schluessel}, {Literal(Stelle(stelle))})", res.Typ, res.StilZiel, res.StilTiefe); return; }
            var uie = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
            // An element resource must come from the current name scope and can be used once.
            // Benutzt is set on the first use, so a second StaticResource to the same element is
            // reported.
            if (uie != null && Passt(res.Typ, uie)) {
                if (!ReferenceEquals(res.Bereich, rahmen.Namen())) { Melde("KX0500", stelle, name.Length, $"Die Ressource „{name}“ ist ein Element ausserhalb dieser Vorlage; jede Verwendung der Vorlage baut einen neuen Baum, das Element hätte mehrere Eltern. Das Element gehört in die Vorlage oder in deren eigene Resources."); return; }
                if (res.Benutzt) { Melde("KX0500", stelle, name.Length, $"Die Ressource „{name}“ ist ein Element und steht schon an anderer Stelle im Baum; ein Element hat nur einen Elternteil."); return; }
                res.Benutzt = true;
            }
            // Any other resource is referenced through its variable, and its style target and
            // depth are carried along.
            wert = new Wert(res.Variable, res.Typ, res.StilZiel, res.StilTiefe);
        }
    }
}
