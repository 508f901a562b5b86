/*
 * Turns the style-related KXAML elements into C# statements and writes them through `_s.Zeile`.
 * Those elements are Style with its setters and triggers, ControlTemplate, DataTemplate and
 * ItemsPanelTemplate. Problems are reported through `Melde` with KX codes. `BaueStil` declares the
 * style variable and then walks its children. Plain setters go to `BaueSetter`. `Trigger` goes to
 * `BaueTrigger`. The multi and data triggers go to `BaueAusloeser`, which chains conditions built
 * by `EigenschaftsBedingung` and `DatenBedingung`. For every trigger, the variable is declared
 * first, its setters are written against it next, and it is attached to the style with `Mit` last.
 * When `x:DataType` appears, a new `Rahmen` is built from the outer one, and later children read
 * the data type from it.
 */
using System;
using System.Collections.Generic;
using Microsoft.CodeAnalysis;

namespace Wellavik.UI.Kxaml;

/// <summary>Übersetzt einen eingelesenen KXAML-Baum in C#-Code.</summary>
internal sealed partial class Uebersetzer
{
    /// <summary>
    /// Builds MultiTrigger, DataTrigger and MultiDataTrigger. A DataTrigger takes its one condition
    /// from its own Binding and Value attributes. The other two take theirs from a single
    /// `&lt;Name&gt;.Conditions` child. Any failing condition returns before anything is written,
    /// so the trigger produces no output at all.
    /// </summary>
    private void BaueAusloeser(
        KxKnoten k,
        string stil,
        INamedTypeSymbol? zielTyp,
        Rahmen rahmen)
    {
        var bedingungen = new List<Bedingung>();
        var setter = new List<KxKnoten>();
        bool vorhanden = false;
        // True for DataTrigger and MultiDataTrigger, so their conditions use Binding; only
        // MultiTrigger compares a Property.
        bool daten = k.Name != "MultiTrigger";

        // If the DataTrigger's own condition fails, the method returns before its children are
        // looked at, so problems inside them go unreported.
        if (k.Name == "DataTrigger")
        {
            NurAttribute("KX0701", k, "Binding", "Value");
            Bedingung? e = DatenBedingung(k, rahmen);
            if (e is null)
                return;
            bedingungen.Add(e);
        }
        else if (k.Attribute.Count > 0)
        {
            KeineAttribute(k, "KX0701");
        }

        foreach (KxKnoten kind in k.Kinder)
        {
            if (KeinText(kind, k.Name, "KX0701"))
                continue;

            // The name check keeps `DataTrigger.Conditions` out of this branch, so a DataTrigger
            // with such a child falls to the error report at the end of the chain.
            if (kind.Ns == UiUri && kind.Name == k.Name + ".Conditions" && k.Name != "DataTrigger")
            {
                // A second Conditions block is reported and its content ignored; the conditions
                // from the first block stay.
                if (vorhanden)
                    Melde("KX0701", kind.Ort, kind.Name.Length, k.Name + " hat nur ein " + kind.Name + "; alle Bedingungen stehen darin.");
                else
                {
                    vorhanden = true;
                    KeineAttribute(kind, "KX0701");
                    foreach (KxKnoten kond in kind.Kinder)
                    {
                        if (KeinText(kond, kind.Name, "KX0701"))
                            continue;
                        if (kond.Ns != UiUri || kond.Name != "Condition")
                        {
                            Melde("KX0701", kond.Ort, kond.Name.Length, "In " + kind.Name + " stehen Condition-Elemente.");
                            continue;
                        }
                        // The count is checked before adding, so 64 conditions pass and the 65th
                        // aborts the whole trigger.
                        if (bedingungen.Count >= 64)
                        {
                            Melde("KX0701", kond.Ort, kond.Name.Length, $"Ein {k.Name} hat höchstens {64} Bedingungen.");
                            return;
                        }
                        NurAttribute("KX0701", kond, daten ? "Binding" : "Property", "Value");
                        Bedingung? b = daten ? DatenBedingung(kond, rahmen) : EigenschaftsBedingung(kond, zielTyp, rahmen);
                        // The called method has already reported why it failed, so this returns
                        // without a message of its own.
                        if (b is null)
                            return;
                        bedingungen.Add(b);
                    }
                }
            }
            else if (kind.Ns == UiUri && kind.Name == k.Name + ".Setters")
            {
                KeineAttribute(kind, "KX0701");
                foreach (KxKnoten s in kind.Kinder)
                {
                    if (!KeinText(s, kind.Name, "KX0701"))
                        setter.Add(s);
                }
            }
            else if (kind.Ns == UiUri && kind.Name == "Setter")
            {
                setter.Add(kind);
            }
            else
            {
                Melde("KX0701", kind.Ort, kind.Name.Length, "In " + k.Name + " stehen " + (k.Name == "DataTrigger" ? "" : k.Name + ".Conditions, ") + "Setter und " + k.Name + ".Setters.");
            }
        }

        // A DataTrigger never reaches this with an empty list, because it either added its
        // condition or returned. An empty list therefore means a multi trigger without any
        // Condition.
        if (bedingungen.Count == 0)
        {
            Melde("KX0701", k.Ort, k.Name.Length, k.Name + " braucht mindestens eine Condition in " + k.Name + ".Conditions.");
            return;
        }

        string ausloeser = NeueVariable();
        // The first condition supplies its `Erste` form and every later one is appended as
        // `.Weitere`. For example, two data conditions give `Trigger.WennDaten<…>(s1,
        // w1).UndDaten<…>(s2, w2)`.
        string ausdruck = "global::Wellavik.UI.Trigger." + bedingungen[0].Erste;
        for (int i = 1; i < bedingungen.Count; i++)
            ausdruck += "." + bedingungen[i].Weitere;
        _s.Zeile("var " + ausloeser + " = " + ausdruck + ";", k.Ort, k.Name.Length);

        // Setters are written after the trigger variable exists because each emitted `Setze` call
        // targets that variable.
        foreach (KxKnoten s in setter)
            BaueSetter(s, ausloeser, zielTyp, rahmen);

        _s.Zeile(stil + ".Mit(" + ausloeser + ");", k.Ort, k.Name.Length);
    }

    /// <summary>
    /// Builds a Property/Value condition for a MultiTrigger. Both returned forms carry the same
    /// type argument and arguments: `Wenn` starts a chain and `Und` continues it. The value is
    /// converted to the property's type, and `TriggerWert` rejects DynamicResource.
    /// </summary>
    private Bedingung? EigenschaftsBedingung(KxKnoten c, INamedTypeSymbol? zielTyp, Rahmen rahmen)
    {
        KxAttribut? eAtt = Attribut(c, "", "Property");
        KxAttribut? wAtt = Attribut(c, "", "Value");
        if (eAtt is null || wAtt is null)
        {
            Melde("KX0701", c.Ort, c.Name.Length, "Eine Condition im MultiTrigger braucht Property und Value.");
            return null;
        }

        Ziel? feld = StilEigenschaft(eAtt, zielTyp, rahmen);
        if (feld is null)
            return null;

        string? wert = TriggerWert(wAtt, feld.Typ, feld, rahmen, "KX0701");
        if (wert is null)
            return null;

        string typName = feld.Typ.ToDisplayString(Format);
        return new Bedingung(
            "Wenn<" + typName + ">(" + feld.FeldAusdruck + ", " + wert + ")",
            "Und<" + typName + ">(" + feld.FeldAusdruck + ", " + wert + ")");
    }

    /// <summary>
    /// Builds a Binding/Value condition. The binding must be an unprefixed `{Binding}` with at most
    /// one path, given either positionally or as `Path=`, and the path must be plain text. The path
    /// is resolved against the data type from the frame by `BaueStufen`. The value is then
    /// converted to the type the path ends in.
    /// </summary>
    private Bedingung? DatenBedingung(KxKnoten k, Rahmen rahmen)
    {
        KxAttribut? bAtt = Attribut(k, "", "Binding");
        KxAttribut? wAtt = Attribut(k, "", "Value");
        if (bAtt is null || wAtt is null)
        {
            Melde("KX0701", k.Ort, k.Name.Length, k.Name + " braucht Binding und Value.");
            return null;
        }

        Erweiterung? b = ErweiterungsLeser.IstErweiterung(bAtt.Wert)
            ? ErweiterungsLeser.Lies(bAtt.Wert, out _, out _)
            : null;
        // A prefix, as in `{x:Binding …}`, is rejected here along with any other extension name.
        if (b is null || b.Name != "Binding" || b.Praefix.Length > 0)
        {
            Melde("KX0701", bAtt.WertOrt, bAtt.Wert.Length, "Binding braucht {Binding Pfad}.");
            return null;
        }

        foreach (KeyValuePair<string, ErwArgument> benannt in b.Benannt)
        {
            if (benannt.Key != "Path")
            {
                Melde("KX0701", Verschiebe(bAtt, benannt.Value.Stelle), benannt.Key.Length, "In einem " + k.Name + " kennt Binding nur den Pfad, nicht „" + benannt.Key + "“.");
                return null;
            }
        }
        ErwArgument? pfad = b.Hole("Path");
        // Positional and named path together, or two positional ones, count as two paths. For
        // example, `{Binding A, Path=B}` is refused.
        if (b.Positionen.Count > 1 || (b.Positionen.Count == 1 && pfad is not null))
        {
            Melde("KX0701", bAtt.WertOrt, bAtt.Wert.Length, "Die Bindung hat höchstens einen Pfad.");
            return null;
        }
        if (b.Positionen.Count == 1)
            pfad = b.Positionen[0];
        if (pfad is not null && pfad.Erweiterung is not null)
        {
            Melde("KX0701", Verschiebe(bAtt, pfad.Stelle), 1, "Der Pfad ist Text, keine Markup-Erweiterung.");
            return null;
        }

        // When the frame reports the data type as invalid, `x:DataType` was given but could not be
        // resolved. That problem was reported where it was read, so nothing more is reported here.
        INamedTypeSymbol? daten = rahmen.Daten();
        if (daten is null)
        {
            if (rahmen.DatenUngueltigGilt())
                return null;
            Melde("KX0600", bAtt.WertOrt, bAtt.Wert.Length, "Ein " + k.Name + " braucht x:DataType (am Style oder einem Vorfahren), damit der Pfad beim Bauen geprüft werden kann.");
            return null;
        }
        if (!daten.IsReferenceType)
        {
            Melde("KX0600", bAtt.WertOrt, bAtt.Wert.Length, "Die Daten sind eine Klasse; " + daten.ToDisplayString() + " ist ein Werttyp.");
            return null;
        }

        // The nullable annotation is removed so the source type is written without a trailing `?`
        // in the generated type arguments.
        ITypeSymbol quelle = daten.WithNullableAnnotation(NullableAnnotation.NotAnnotated);
        string pfadText = pfad?.Text?.Trim() ?? "";
        // Reports about the path point at the path itself when there is one, otherwise at the
        // start of the Binding value.
        Ort wo = pfad is null ? bAtt.WertOrt : Verschiebe(bAtt, pfad.Stelle);
        string? stufen = BaueStufen(pfadText, wo, bAtt, quelle, null, false, "OneWay", out ITypeSymbol? ziel);
        if (stufen is null || ziel is null)
            return null;

        string? wert = TriggerWert(wAtt, ziel, null, rahmen, "KX0701");
        if (wert is null)
            return null;

        // The type arguments are source and target. For example, data type `Kunde` with a path
        // ending in a `string` gives `WennDaten<Kunde, string>(stages, value)`.
        string typParameter = quelle.ToDisplayString(Format) + ", " + ziel.ToDisplayString(Format);
        return new Bedingung(
            "WennDaten<" + typParameter + ">(" + stufen + ", " + wert + ")",
            "UndDaten<" + typParameter + ">(" + stufen + ", " + wert + ")");
    }

    /// <summary>
    /// Einen Style. Ist der Grund-Style beim Übersetzen nicht sicher bekannt, wird er über
    /// <c>Wellavik.UI.Markup.KxamlHilfen.Stil</c> mit der Stelle des Verweises gebaut. Setter und
    /// Trigger werden gegen den Zieltyp geprüft.
    /// </summary>
    private Objekt? BaueStil(KxKnoten k, Rahmen rahmen)
    {
        // May be null when the compilation lacks the type; the returned `Objekt` uses it with `!`.
        INamedTypeSymbol? styleTyp = _c.GetTypeByMetadataName("Wellavik.UI.Style");
        INamedTypeSymbol? zielTyp = Zieltyp(k, rahmen, "Wellavik.UI.FrameworkElement");
        if (zielTyp is null)
            return null;

        // Without BasedOn the base expression is the literal `null` and the style counts as depth
        // 1.
        string basis = "null";
        int tiefe = 1;
        Ort? vorwaerts = null;

        foreach (KxAttribut a in k.Attribute)
        {
            // x:Key and TargetType are skipped here; TargetType has already been read by
            // `Zieltyp`.
            if (a.Ns == XUri && a.Name == "Key")
                continue;
            if (a.Ns == "" && a.Name == "TargetType")
                continue;
            if (a.Ns == XUri && a.Name == "DataType")
            {
                INamedTypeSymbol? typ = LoeseTyp(a.Wert, rahmen, a.WertOrt);
                // Rebinding `rahmen` makes the data type visible to every child built below.
                // `DatenUngueltig` records a failed lookup, so later data triggers stay quiet
                // about it.
                rahmen = new Rahmen(rahmen) { DatenTyp = typ, DatenUngueltig = typ is null };
                continue;
            }
            // Unknown attributes are reported, but the loop continues; errors in BasedOn itself
            // return null.
            if (a.Ns != "" || a.Name != "BasedOn")
            {
                Melde("KX0700", a.Ort, a.Name.Length, "Ein Style kennt nur TargetType, BasedOn, x:Key und x:DataType, nicht „" + a.Name + "“.");
                continue;
            }

            Erweiterung? e = ErweiterungsLeser.IstErweiterung(a.Wert)
                ? ErweiterungsLeser.Lies(a.Wert, out _, out _)
                : null;
            if (e is null)
            {
                Melde("KX0700", a.WertOrt, a.Wert.Length, "BasedOn braucht {StaticResource …} oder {x:Static …}.");
                return null;
            }
            Wert? baut = WertAusErweiterung(e, a, styleTyp, rahmen);
            if (baut is null)
                return null;

            // The new style's TargetType must be the base's target type or derive from it.
            if (baut.StilZiel is INamedTypeSymbol ziel && !Passt(zielTyp, ziel))
            {
                Melde("KX0700", a.WertOrt, a.Wert.Length, "Der Grund-Style gilt für " + ziel.Name + " und passt nicht auf " + zielTyp.Name + "; TargetType muss " + ziel.Name + " oder davon abgeleitet sein.");
                return null;
            }
            // A missing target type or negative depth means the base is not known at translation
            // time. Its location is kept so the runtime helper can report it.
            if (baut.StilZiel is null || baut.StilTiefe < 0)
                vorwaerts = a.WertOrt;
            // Depth grows by one per base, and an unknown base resets it to 0. For example, a base
            // of depth 3 gives 4, and with the fallback limit of 32, a base of depth 32 gives 33
            // and is refused.
            tiefe = baut.StilTiefe < 0 ? 0 : baut.StilTiefe + 1;
            if (tiefe > MaxBasisTiefe())
            {
                Melde("KX0700", a.WertOrt, a.Wert.Length, $"Die BasedOn-Kette ist länger als {MaxBasisTiefe()} Styles.");
                return null;
            }
            basis = baut.Ausdruck;
        }

        string name = NeueVariable();
        // With an unknown base, the style is built by `KxamlHilfen.Stil`, which also receives the
        // BasedOn location as a literal; otherwise a plain `new Style` is written.
        if (vorwaerts is Ort erlaubt)
            _s.Zeile(
                "var " + name + " = global::Wellavik.UI.Markup.KxamlHilfen.Stil(" +
                "typeof(" + zielTyp.ToDisplayString(Format) + "), " + basis + ", " + Literal(Stelle(erlaubt)) + ");",
                k.Ort, k.Name.Length);
        else
            _s.Zeile("var " + name + " = new global::Wellavik.UI.Style(typeof(" + zielTyp.ToDisplayString(Format) + "), " + basis + ");", k.Ort, k.Name.Length);

        foreach (KxKnoten kind in k.Kinder)
        {
            if (kind.IstText)
            {
                if (kind.Text.Trim().Length > 0) Melde("KX0700", kind.Ort, 1, "In einem Style steht kein Text.");
                continue;
            }
            if (kind.Ns == UiUri && kind.Name == "Setter")
            {
                BaueSetter(kind, name, zielTyp, rahmen);
                continue;
            }
            if (kind.Ns == UiUri && kind.Name == "Style.Setters")
            {
                KeineAttribute(kind);
                foreach (KxKnoten s in kind.Kinder)
                    if (!KeinText(s, "Style.Setters")) BaueSetter(s, name, zielTyp, rahmen);
                continue;
            }
            // Only `Trigger` goes to `BaueTrigger`; the multi and data kinds share
            // `BaueAusloeser`.
            if (kind.Ns == UiUri && kind.Name == "Style.Triggers")
            {
                KeineAttribute(kind);
                foreach (KxKnoten t in kind.Kinder)
                {
                    if (KeinText(t, "Style.Triggers")) continue;
                    if (t.Ns == UiUri && t.Name == "Trigger")
                        BaueTrigger(t, name, zielTyp, rahmen);
                    else if (t.Ns == UiUri && t.Name is "MultiTrigger" or "DataTrigger" or "MultiDataTrigger")
                        BaueAusloeser(t, name, zielTyp, rahmen);
                    else
                        Melde("KX0700", t.Ort, t.Name.Length, "In Style.Triggers stehen Trigger, MultiTrigger, DataTrigger und MultiDataTrigger.");
                }
                continue;
            }
            Melde("KX0700", kind.Ort, kind.Name.Length, "In einem Style stehen Setter, Style.Setters und Style.Triggers.");
        }

        // When the base was unknown, -1 is stored instead of `tiefe`; the BasedOn handling above
        // treats a negative depth as unknown.
        return new Objekt(name, styleTyp!, zielTyp, vorwaerts is null ? tiefe : -1);
    }

    /// <summary>Wie lang eine BasedOn-Kette höchstens sein darf; gelesen aus der Konstante an Style, sonst 32.</summary>
    private int MaxBasisTiefe()
    {
        // The limit is looked up anew on each call. It falls back to 32 when Style is missing or
        // has no `int` constant of that name.
        INamedTypeSymbol? style = _c.GetTypeByMetadataName("Wellavik.UI.Style");
        if (style is not null)
            foreach (ISymbol s in style.GetMembers("MaxBasisTiefe"))
                if (s is IFieldSymbol f && f.HasConstantValue && f.ConstantValue is int ko)
                    return ko;
        return 32;
    }

    /// <summary>
    /// Ist der Knoten Text, wird nichtleerer Text gemeldet und true zurückgegeben, damit der
    /// Aufrufer ihn überspringt.
    /// </summary>
    private bool KeinText(KxKnoten knoten, string wo, string id = "KX0700")
    {
        // Whitespace-only text still returns true, so it is skipped silently.
        if (!knoten.IstText)
            return false;
        if (knoten.Text.Trim().Length > 0)
            Melde(id, knoten.Ort, 1, "In " + wo + " steht kein Text.");
        return true;
    }

    /// <summary>Meldet jedes Attribut des Knotens als unbekannt.</summary>
    private void KeineAttribute(KxKnoten k, string id = "KX0700")
    {
        foreach (KxAttribut a in k.Attribute)
            Melde(id, a.Ort, a.Name.Length, k.Name + " kennt „" + a.Name + "“ nicht.");
    }

    private void NurAttribute(KxKnoten k, params string[] erlaubt) => NurAttribute("KX0700", k, erlaubt);

    private void NurAttribute(string id, KxKnoten k, params string[] erlaubt)
    {
        foreach (KxAttribut a in k.Attribute)
        {
            // An attribute in any namespace is refused even if its local name is allowed, so x:Key
            // on a Setter is reported.
            if (a.Ns != "" || Array.IndexOf(erlaubt, a.Name) < 0)
            {
                // TargetName gets an extra hint, because it is accepted only in ControlTemplate
                // trigger setters.
                string warum = a.Name == "TargetName" ? " (TargetName gibt es nur in Settern von ControlTemplate.Triggers)" : "";
                Melde(id, a.Ort, a.Name.Length, k.Name + " kennt „" + a.Name + "“ nicht" + warum + "; erlaubt sind " + string.Join(", ", erlaubt) + ".");
            }
        }
    }

    /// <summary>
    /// Writes one `Setze` call on the style or trigger variable `ziel`. A DynamicResource key from
    /// `StilWert` takes precedence over a value. When both are null, a problem was already reported
    /// and nothing is written.
    /// </summary>
    private void BaueSetter(KxKnoten setter, string ziel, INamedTypeSymbol? zielTyp, Rahmen rahmen)
    {
        if (setter.Ns != UiUri || setter.Name != "Setter")
        {
            Melde("KX0700", setter.Ort, setter.Name.Length, "Hier steht ein Setter.");
            return;
        }
        NurAttribute(setter, "Property", "Value");

        KxAttribut? eAtt = Attribut(setter, "", "Property");
        if (eAtt is null)
        {
            Melde("KX0700", setter.Ort, setter.Name.Length, "Ein Setter braucht Property.");
            return;
        }
        Ziel? feld = StilEigenschaft(eAtt, zielTyp, rahmen);
        if (feld is null)
            return;

        string? wert = StilWert(setter, feld, zielTyp, rahmen, out string? schluessel);
        if (schluessel is not null)
            _s.Zeile(ziel + ".Setze<" + feld.Typ.ToDisplayString(Format) + ">(" + feld.FeldAusdruck + ", " + schluessel + ");", setter.Ort, setter.Name.Length);
        else if (wert is not null)
            _s.Zeile(ziel + ".Setze<" + feld.Typ.ToDisplayString(Format) + ">(" + feld.FeldAusdruck + ", " + wert + ");", setter.Ort, setter.Name.Length);
    }

    /// <summary>
    /// Ein schlichter Trigger: eine Bedingung auf eine Eigenschaft samt seinen Settern; er wird dem
    /// Stil mit <c>Mit</c> angehängt.
    /// </summary>
    private void BaueTrigger(KxKnoten k, string stil, INamedTypeSymbol? zielTyp, Rahmen rahmen)
    {
        // Property and Value are checked before `NurAttribute`, so a trigger missing one of them
        // gets only that single report.
        KxAttribut? eAtt = Attribut(k, "", "Property");
        KxAttribut? wAtt = Attribut(k, "", "Value");
        if (eAtt is null || wAtt is null)
        {
            Melde("KX0700", k.Ort, k.Name.Length, "Ein Trigger braucht Property und Value.");
            return;
        }
        NurAttribute(k, "Property", "Value");
        Ziel? feld = StilEigenschaft(eAtt, zielTyp, rahmen);
        if (feld is null)
            return;

        string? triggerWert = TriggerWert(wAtt, feld.Typ, feld, rahmen);
        if (triggerWert is null)
            return;

        string ausloeser = NeueVariable();
        // The trigger variable is declared before the setters because each setter is written
        // against it.
        _s.Zeile("var " + ausloeser + " = global::Wellavik.UI.Trigger.Wenn<" + feld.Typ.ToDisplayString(Format) + ">(" + feld.FeldAusdruck + ", " + triggerWert + ");", k.Ort, k.Name.Length);

        foreach (KxKnoten s in k.Kinder)
        {
            if (KeinText(s, "Trigger"))
                continue;
            if (s.Ns == UiUri && s.Name == "Trigger.Setters")
            {
                KeineAttribute(s);
                foreach (KxKnoten kind in s.Kinder)
                    if (!KeinText(kind, "Trigger.Setters"))
                        BaueSetter(kind, ausloeser, zielTyp, rahmen);
            }
            else
            {
                // Direct children that are not Trigger.Setters go to `BaueSetter`, which reports
                // anything other than a Setter.
                BaueSetter(s, ausloeser, zielTyp, rahmen);
            }
        }

        _s.Zeile(stil + ".Mit(" + ausloeser + ");", k.Ort, k.Name.Length);
    }

    /// <summary>
    /// Der Wert eines Triggers. Text wird gewandelt, eine Markup-Erweiterung ausgewertet;
    /// <c>DynamicResource</c> ist hier nicht erlaubt.
    /// </summary>
    private string? TriggerWert(KxAttribut a, ITypeSymbol typ, Ziel? feld, Rahmen rahmen, string code = "KX0700")
    {
        if (!ErweiterungsLeser.IstErweiterung(a.Wert))
            return Wandle(ErweiterungsLeser.Woertlich(a.Wert), typ, feld, rahmen, a.WertOrt);

        Erweiterung? e = ErweiterungsLeser.Lies(a.Wert, out int pos, out string? fehler);
        if (e is null)
        {
            // `pos` from the reader is shifted into the attribute's value so the report points at
            // the parse error.
            Melde("KX0010", Verschiebe(a, pos), 1, fehler!);
            return null;
        }
        if (e.Name == "DynamicResource" && e.Praefix.Length == 0)
        {
            Melde(code, Verschiebe(a, e.Stelle), e.Name.Length + 1, "Der Wert eines Triggers ist fest; DynamicResource gibt es nur im Setter.");
            return null;
        }
        Wert? baut = WertAusErweiterung(e, a, typ, rahmen);
        if (baut is null)
            return null;
        // A bare `null` is given the expected type, so for a `string` property the argument
        // becomes `(string)null`.
        return baut.Ausdruck == "null" ? "(" + typ.ToDisplayString(Format) + ")null" : baut.Ausdruck;
    }

    private Ziel? StilEigenschaft(KxAttribut a, INamedTypeSymbol? zielTyp, Rahmen rahmen)
        => StilEigenschaft(a.Wert.Trim(), a.WertOrt, zielTyp, rahmen);

    /// <summary>
    /// A name without a dot is looked up on the target type. A dotted name is split at its last
    /// dot, so `Grid.Row` looks up type `Grid` and member `Row`. If that type is the target type or
    /// one of its bases, the member is searched on the target type; otherwise it is treated as an
    /// attached property.
    /// </summary>
    private Ziel? StilEigenschaft(string name, Ort ort, INamedTypeSymbol? zielTyp, Rahmen rahmen)
    {
        int punkt = name.LastIndexOf('.');
        Ziel? feld;
        if (punkt < 0)
        {
            feld = SucheZiel(zielTyp, name);
        }
        else
        {
            var typ = LoeseTyp(name.Substring(0, punkt), rahmen, ort);
            if (typ is null)
                return null;
            // Gehört der genannte Typ zum Zieltyp, wird am Zieltyp gesucht, sonst als angehängte Eigenschaft.
            feld = IstAbleitung(zielTyp, typ)
                ? SucheZiel(zielTyp, name.Substring(punkt + 1))
                : SucheAngehaengt(typ, name.Substring(punkt + 1), zielTyp);
        }
        // Both a missing lookup and a lookup without a dependency-property field are refused.
        if (feld?.Feld is null)
        {
            Melde("KX0700", ort, name.Length, zielTyp!.Name + " hat keine Abhängigkeitseigenschaft „" + name + "“ (Styles setzen nur solche).");
            return null;
        }
        MerkeEigenschaft(ort, name.Length, name, feld);
        return feld;
    }

    /// <summary>
    /// Der Wert eines Setters. Bei <c>DynamicResource</c> kommt statt des Werts der Schlüssel in
    /// <paramref name="schluessel"/> zurück; der Rückgabewert ist dann <c>null</c>.
    /// </summary>
    private string? StilWert(KxKnoten setter, Ziel feld, INamedTypeSymbol? zielTyp, Rahmen rahmen, out string? schluessel)
    {
        // Exactly one source of the value is allowed: the Value attribute or one element inside
        // Setter.Value. Extra elements inside Setter.Value are reported, and the first one is
        // used.
        schluessel = null;
        KxAttribut? wAtt = Attribut(setter, "", "Value");
        KxKnoten? objekt = null;
        foreach (KxKnoten kind in setter.Kinder)
        {
            if (KeinText(kind, "Setter"))
                continue;
            if (kind.Ns == UiUri && kind.Name == "Setter.Value")
            {
                KeineAttribute(kind);
                foreach (KxKnoten o in kind.Kinder)
                    if (!KeinText(o, "Setter.Value")) { if (objekt is null) objekt = o; else Melde("KX0700", o.Ort, o.Name.Length, "Setter.Value hat genau ein Element; dieses ist überzählig."); }
                continue;
            }
            Melde("KX0700", kind.Ort, kind.Name.Length, "Ein Setter enthält nur Setter.Value.");
        }
        // Equal nullness means both sources are present or both are missing; either way the setter
        // has no single value.
        if ((wAtt is null) == (objekt is null))
        {
            Melde("KX0700", setter.Ort, setter.Name.Length, "Ein Setter braucht genau einen Wert: Value oder Setter.Value.");
            return null;
        }
        if (objekt is not null)
        {
            Objekt? o = BaueObjekt(objekt, rahmen, null);
            if (o is null)
                return null;
            // An element value only has to fit the property's type, whereas a DynamicResource key
            // below must match it exactly.
            if (!Passt(o.Typ, feld.Typ))
            {
                Melde("KX0700", objekt.Ort, objekt.Name.Length, o.Typ.Name + " passt nicht zu " + feld.Typ.ToDisplayString() + ".");
                return null;
            }
            return o.Ausdruck;
        }

        KxAttribut wert = wAtt!;
        if (!ErweiterungsLeser.IstErweiterung(wert.Wert))
            return Wandle(ErweiterungsLeser.Woertlich(wert.Wert), feld.Typ, feld, rahmen, wert.WertOrt);

        Erweiterung? e = ErweiterungsLeser.Lies(wert.Wert, out int pos, out string? fehler);
        if (e is null)
        {
            Melde("KX0010", Verschiebe(wert, pos), 1, fehler!);
            return null;
        }
        if (e.Name == "DynamicResource" && e.Praefix.Length == 0)
        {
            string? stilSchluessel = EinArgument(e, wert);
            if (stilSchluessel is null)
                return null;
            // Reports about the key point at the first positional argument inside the extension.
            Ort ziel = Verschiebe(wert, e.Positionen[0].Stelle);
            Wert? geloest = Schluessel(stilSchluessel, rahmen, ziel);
            if (geloest is null)
                return null;
            if (!SymbolEqualityComparer.Default.Equals(geloest.Typ, feld.Typ))
            {
                Melde("KX0700", ziel, stilSchluessel.Length, "Im Style muss der Schlüsseltyp genau passen: " + geloest.Typ.ToDisplayString() + " statt " + feld.Typ.ToDisplayString() + ".");
                return null;
            }
            // The key expression goes out through `schluessel` and the return stays null;
            // `BaueSetter` checks the key first.
            schluessel = geloest.Ausdruck;
            return null;
        }
        Wert? ergebnis = WertAusErweiterung(e, wert, feld.Typ, rahmen);
        if (ergebnis is null)
            return null;
        return ergebnis.Ausdruck == "null" ? "(" + feld.Typ.ToDisplayString(Format) + ")null" : ergebnis.Ausdruck;
    }

    /// <summary>
    /// Eine ControlTemplate. Ihr Inhalt wird als Funktion über Bau- und Vorlagen-Kontext geschrieben;
    /// steht ControlTemplate.Triggers darin, werden diese Trigger in derselben Funktion gebaut.
    /// </summary>
    private Objekt? BaueControlTemplate(KxKnoten k, Rahmen rahmen)
    {
        // Builds a ControlTemplate as a lambda over a builder and a template context. At most one
        // ControlTemplate.Triggers child is allowed, and it is set aside. Everything else must
        // reduce to a single root. The triggers are built inside the same lambda through the
        // callback handed to `SchreibeLambda`.
        INamedTypeSymbol? vorlageTyp = _c.GetTypeByMetadataName("Wellavik.UI.Controls.ControlTemplate");
        INamedTypeSymbol? ziel = Zieltyp(k, rahmen, "Wellavik.UI.Controls.Control");
        if (ziel is null)
            return null;
        PruefeNurSchluessel(k, "TargetType");

        var kinder = new List<KxKnoten>();
        KxKnoten? trigger = null;
        foreach (KxKnoten kind in k.Kinder)
        {
            if (!kind.IstText && kind.Ns == UiUri && kind.Name == "ControlTemplate.Triggers")
            {
                if (trigger is null)
                    trigger = kind;
                else
                    Melde("KX0701", kind.Ort, kind.Name.Length, "ControlTemplate.Triggers steht doppelt.");
                continue;
            }
            kinder.Add(kind);
        }
        KxKnoten? wurzel = EinzigesKind(k, kinder);
        if (wurzel is null)
            return null;

        string name = NeueVariable();
        // Parameter names come from the variable name with its first character replaced. For
        // example, if the variable is `v3`, the lambda is written as `(b3, k3) =>`.
        string kontext = "k" + name.Substring(1);
        _s.Zeile(
            "var " + name + " = global::Wellavik.UI.Controls.ControlTemplate.Fuer<" + ziel.ToDisplayString(Format) + ">((b" + name.Substring(1) + ", " + kontext + ") =>",
            k.Ort,
            k.Name.Length);
        // The inner frame gets a fresh name scope and knows the context variable, the target type
        // and the trigger targets. Names inside the template therefore do not mix with the outer
        // scope.
        var innen = new Rahmen(rahmen) { Vorlage = kontext, VorlagenZiel = ziel, Bereich = new Namensbereich(), TriggerZiele = TriggerZiele(trigger) };
        SchreibeLambda(wurzel, innen, "Wellavik.UI.UIElement", trigger is null ? null : () => BaueVorlagenTrigger(trigger, innen, ziel, kontext));
        // Templates carry no style target and depth 0.
        return new Objekt(name, vorlageTyp!, null, 0);
    }

    /// <summary>
    /// Eine Daten- oder Panel-Vorlage. <paramref name="panel"/> schaltet zwischen den beiden; das Bauen
    /// ist derselbe Weg, nur dass <c>DataType</c> am Panel kein Attribut ist.
    /// </summary>
    private Objekt? BaueDatenvorlage(KxKnoten k, Rahmen rahmen, bool panel)
    {
        // Panel-Vorlagen haben kein DataType; DataTemplate darf der Fabrik den x:DataType angeben.
        string fabrik = panel ? "Wellavik.UI.Controls.ItemsPanelTemplate" : "Wellavik.UI.Controls.DataTemplate";
        // Looked up by the same name that is written into the generated `new`; may be null and is
        // used with `!` in the result.
        INamedTypeSymbol? typ = _c.GetTypeByMetadataName(fabrik);
        Rahmen innen = new(rahmen) { Datenvorlage = true, Bereich = new Namensbereich() };

        foreach (KxAttribut a in k.Attribute)
        {
            if (a.Ns == XUri && a.Name == "Key") continue;
            // DataType is read only from the x namespace and only for DataTemplate; on an
            // ItemsPanelTemplate it falls through to the unknown-attribute report.
            if (!panel && a.Ns == XUri && a.Name == "DataType")
            {
                innen.DatenTyp = LoeseTyp(a.Wert, rahmen, a.WertOrt);
                innen.DatenUngueltig = innen.DatenTyp is null;
                continue;
            }
            Melde("KX0700", a.Ort, a.Name.Length, k.Name + " kennt „" + a.Name + "“ nicht.");
        }
        KxKnoten? wurzel = EinzigesKind(k, k.Kinder);
        if (wurzel is null)
            return null;

        string name = NeueVariable();
        // A panel template's lambda takes no parameter and is written as `() =>`. A data
        // template's lambda takes one parameter, named by replacing the variable's first character
        // with `d`.
        string kontext = panel ? "()" : "d" + name.Substring(1);
        _s.Zeile("var " + name + " = new global::" + fabrik + "(" + kontext + " =>", k.Ort, k.Name.Length);
        // A panel template's root is expected to be a Panel; a data template's root may be any
        // UIElement.
        SchreibeLambda(wurzel, innen, panel ? "Wellavik.UI.Layout.Panel" : "Wellavik.UI.UIElement");
        return new Objekt(name, typ!, null, 0);
    }
}
