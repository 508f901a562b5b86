using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Wellavik.UI.Kxaml;

/// <summary>Übersetzt eine KXAML-Datei in eine C#-Klasse mit ihrem Aufbaucode.</summary>
sealed partial class Uebersetzer
{
    readonly List<DiagnoseInfo> _meldungen = new();
    readonly List<string> _felder = new();
    string _klassenName = "";

    readonly List<(string Name, ITypeSymbol Typ)> _schluessel = new();

    Uebersetzer(Dokument d, Compilation c, CancellationToken ct, EquatableArray<Woerterbuch> woerterbuecher = default,
        bool abgeschnitten = false, Fundbuch funde = null, bool vorschau = false)
    {
        _funde = funde;
        _vorschau = vorschau;
        _woerterbuecher = woerterbuecher; _abgeschnitten = abgeschnitten; _d = d; _c = c; _ct = ct; _s = new Schreiber(d.Pfad);
    }

    /// <summary>Baut die Stufen eines Bindungspfads ab dem Quelltyp und verkettet sie mit BindingPath.Dann.</summary>
    string BaueStufen(string pfad, Ort pfadOrt, KxAttribut a, ITypeSymbol q, ITypeSymbol stufenZiel, bool schreibt, string modus,
        out ITypeSymbol endTyp, bool schreibtWennMoeglich, out bool geschrieben)
    {
        endTyp = null;
        geschrieben = false;
        var stufen = new List<string>();
        ITypeSymbol aktuell = q;
        if (pfad.Length == 0 || pfad == ".")
        {
            ITypeSymbol ziel = stufenZiel ?? q;
            if (!Passt(q, ziel))
            {
                Melde("KX0600", pfadOrt, Math.Max(1, pfad.Length), $"Die Quelle {q.ToDisplayString()} passt nicht zu {ziel.ToDisplayString()}.");
                return null;
            }
            endTyp = ziel;
            return $"global::Wellavik.UI.Bindung.BindingPath.Stufe<{q.ToDisplayString(Format)}, {ziel.ToDisplayString(Format)}>(\"\", q => q)";
        }
        string[] teile = pfad.Split('.');
        int versatz = 0;
        for (int i = 0; i < teile.Length; i++)
        {
            string teil = teile[i];
            Ort ort = a.Unveraendert ? new Ort(pfadOrt.Zeile, pfadOrt.Spalte + versatz) : pfadOrt;
            versatz += teil.Length + 1;
            if (!SyntaxFacts.IsValidIdentifier(teil))
            {
                Melde("KX0600", ort, Math.Max(1, teil.Length), $"„{teil}“ ist kein Eigenschaftsname (Indexer und Anhängsel gibt es in Pfaden nicht).");
                return null;
            }
            IPropertySymbol eigenschaft = SucheLesbar(aktuell, teil);
            Ziel feld = IstWellavikObjekt(aktuell) ? SucheZiel((INamedTypeSymbol)aktuell, teil) : null;
            if (feld?.Feld is null)
            {
                feld = null;
            }
            if (eigenschaft is null && feld is null)
            {
                Melde("KX0600", ort, teil.Length, $"{aktuell.ToDisplayString()} hat keine öffentliche lesbare Eigenschaft „{teil}“.");
                return null;
            }
            _funde?.Neu(new Fund(FundArt.Pfadstufe, ort, teil.Length, teil, (ISymbol)eigenschaft ?? feld.Feld));
            ITypeSymbol typ = feld is not null ? WellavikPropertyTyp(feld.Feld.Type) : eigenschaft.Type;
            bool letzte = i == teile.Length - 1;
            string quelle = aktuell.WithNullableAnnotation(NullableAnnotation.NotAnnotated).ToDisplayString(Format);
            if (!letzte)
            {
                if (!typ.IsReferenceType)
                {
                    Melde("KX0600", ort, teil.Length, $"„{teil}“ ist ein Werttyp ({typ.ToDisplayString()}); nur die letzte Stufe darf einer sein.");
                    return null;
                }
                string weiter = typ.WithNullableAnnotation(NullableAnnotation.Annotated).ToDisplayString(Format);
                stufen.Add(feld is not null
                    ? $"global::Wellavik.UI.Bindung.BindingPath.Eigenschaft<{quelle}, {weiter}>({feld.FeldAusdruck})"
                    : $"global::Wellavik.UI.Bindung.BindingPath.Stufe<{quelle}, {weiter}>({Literal(teil)}, q => q.{Bez(teil)})");
                aktuell = typ;
            }
            else
            {
                ITypeSymbol ziel = stufenZiel ?? typ;
                endTyp = ziel;
                if (!Passt(typ, ziel))
                {
                    Melde("KX0600", ort, teil.Length, $"„{teil}“ ist {typ.ToDisplayString()} und passt nicht zu {ziel.ToDisplayString()}; dafür braucht es einen Converter.");
                    return null;
                }
                if (!schreibt && schreibtWennMoeglich && Beschreibbar(eigenschaft, feld) && Passt(ziel, typ))
                {
                    if (feld is null || SymbolEqualityComparer.Default.Equals(typ, ziel))
                    {
                        schreibt = true;
                    }
                }
                geschrieben = schreibt;
                if (schreibt && !Beschreibbar(eigenschaft, feld))
                {
                    Melde("KX0600", ort, teil.Length, $"„{teil}“ ist nicht beschreibbar; Mode={modus} braucht einen öffentlichen Setter.");
                    return null;
                }
                if (schreibt && !Passt(ziel, typ))
                {
                    Melde("KX0600", ort, teil.Length, $"{ziel.ToDisplayString()} lässt sich nicht zurück nach {typ.ToDisplayString()} schreiben.");
                    return null;
                }
                string zielText = ziel.ToDisplayString(Format);
                if (feld is not null)
                {
                    bool gleich = SymbolEqualityComparer.Default.Equals(typ, ziel);
                    if (!gleich && schreibt)
                    {
                        Melde("KX0600", ort, teil.Length, $"„{teil}“ ist {typ.ToDisplayString()}; Mode={modus} braucht genau diesen Typ an der Eigenschaft.");
                        return null;
                    }
                    stufen.Add(gleich
                        ? $"global::Wellavik.UI.Bindung.BindingPath.Eigenschaft<{quelle}, {zielText}>({feld.FeldAusdruck})"
                        : $"global::Wellavik.UI.Bindung.BindingPath.Eigenschaft<{quelle}, {typ.ToDisplayString(Format)}, {zielText}>({feld.FeldAusdruck}, w => w)");
                }
                else
                {
                    string setzer = schreibt ? $", (q, w) => q.{Bez(teil)} = w" : "";
                    stufen.Add($"global::Wellavik.UI.Bindung.BindingPath.Stufe<{quelle}, {zielText}>({Literal(teil)}, q => q.{Bez(teil)}{setzer})");
                }
            }
        }
        string ausdruck = stufen[0];
        for (int i = 1; i < stufen.Count; i++)
        {
            ausdruck = $"global::Wellavik.UI.Bindung.BindingPath.Dann({ausdruck}, {stufen[i]})";
        }
        return ausdruck;
    }

    /// <summary>Ob die Stufe zurückgeschrieben werden kann: öffentlicher Setter oder eine nicht nur lesbare Eigenschaft.</summary>
    static bool Beschreibbar(IPropertySymbol eigenschaft, Ziel feld)
    {
        if (eigenschaft is null)
        {
            return feld?.Feld is not null && !NurLesbar(feld.Feld);
        }
        IMethodSymbol setter = eigenschaft.SetMethod;
        return setter is not null && setter.DeclaredAccessibility == Accessibility.Public && !setter.IsInitOnly;
    }

    /// <summary>Eine Eigenschaft ist nur lesbar, wenn ihr Typ einen passenden WellavikPropertyKey führt.</summary>
    static bool NurLesbar(IFieldSymbol feld)
    {
        string name = feld.Name.EndsWith("Property", StringComparison.Ordinal)
            ? feld.Name.Substring(0, feld.Name.Length - "Property".Length)
            : feld.Name;
        foreach (ISymbol mitglied in feld.ContainingType.GetMembers())
        {
            if (mitglied is IFieldSymbol f && f.Type is INamedTypeSymbol && f.Type.Name == "WellavikPropertyKey"
                && (f.Name == name + "Key" || f.Name == name + "PropertyKey"))
            {
                return true;
            }
        }
        return false;
    }

    bool IstWellavikObjekt(ITypeSymbol typ) =>
        typ is INamedTypeSymbol && _c.GetTypeByMetadataName("Wellavik.UI.WellavikObject") is { } basis && Passt(typ, basis);

    /// <summary>Ein Argument einer Erweiterung als eigenes Attribut, mit seiner Stelle im Wert.</summary>
    static KxAttribut Unter(KxAttribut a, ErwArgument arg) =>
        a with { WertOrt = Verschiebe(a, arg.Stelle), Wert = arg.Text ?? "" };

    /// <summary>Die öffentliche lesbare Instanzeigenschaft des Namens, erst in der Typkette, dann in den Schnittstellen.</summary>
    static IPropertySymbol SucheLesbar(ITypeSymbol typ, string name)
    {
        for (var t = typ as INamedTypeSymbol; t is not null; t = t.BaseType)
        {
            foreach (ISymbol mitglied in t.GetMembers(name))
            {
                if (mitglied is IPropertySymbol e && !mitglied.IsStatic && !e.IsIndexer && mitglied.DeclaredAccessibility == Accessibility.Public
                    && e.GetMethod is { } getter && getter.DeclaredAccessibility == Accessibility.Public)
                {
                    return e;
                }
            }
        }
        foreach (INamedTypeSymbol schnittstelle in typ.AllInterfaces)
        {
            foreach (ISymbol mitglied in schnittstelle.GetMembers(name))
            {
                if (mitglied is IPropertySymbol e && !mitglied.IsStatic && !e.IsIndexer && e.GetMethod is not null)
                {
                    return e;
                }
            }
        }
        return null;
    }

    /// <summary>Die Schnittstelle Wellavik.UI.Bindung.IValueConverter&lt;,&gt;, die der Typ ist oder umsetzt.</summary>
    static INamedTypeSymbol KonverterSchnittstelle(ITypeSymbol typ)
    {
        static bool Ist(INamedTypeSymbol s) =>
            s is not null && s.Name == "IValueConverter" && s.TypeArguments.Length == 2
            && s.ContainingNamespace is { Name: "Bindung" } bindung
            && bindung.ContainingNamespace is { Name: "UI" } ui
            && ui.ContainingNamespace is { Name: "Wellavik" } wurzel
            && wurzel.ContainingNamespace is { } global && global.IsGlobalNamespace;

        if (typ is INamedTypeSymbol benannt && Ist(benannt))
        {
            return benannt;
        }
        foreach (INamedTypeSymbol schnittstelle in typ.AllInterfaces)
        {
            if (Ist(schnittstelle))
            {
                return schnittstelle;
            }
        }
        return null;
    }

    /// <summary>Übersetzt die Datei; ohne Wurzel → null und die Fehler der Datei.</summary>
    public static Ausgabe Uebersetze(Dokument d, Compilation c, CancellationToken ct) =>
        Uebersetze(new Eingabe(d, EquatableArray<Woerterbuch>.Leer), c, ct);

    /// <summary>Übersetzt die Datei mit den Wörterbüchern ihrer MergedDictionaries; Resource-Referenzen lösen sie im Baum auf.</summary>
    public static Ausgabe Uebersetze(Eingabe eingabe, Compilation c, CancellationToken ct) =>
        Uebersetze(eingabe, c, ct, null);

    /// <summary>Übersetzt; <paramref name="funde"/> sammelt die Belegungen für die Umbenennung.</summary>
    public static Ausgabe Uebersetze(Eingabe eingabe, Compilation c, CancellationToken ct, Fundbuch funde,
        bool vorschau = false)
    {
        Dokument d = eingabe.Dokument;
        string hinweisname = Hinweisname(d.Pfad);
        if (d.Wurzel is null)
        {
            return new Ausgabe(d.Pfad, hinweisname, null, d.Diagnosen);
        }
        var u = new Uebersetzer(d, c, ct, eingabe.Woerterbuecher, eingabe.Abgeschnitten, funde, vorschau);
        string code;
        try
        {
            code = u.Lauf(d.Wurzel);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Ein Fehler im Generator selbst soll nicht das IDE-Feature töten: der Aufbaucode dieser Datei fällt weg.
            u._meldungen.Add(new DiagnoseInfo("KX0001", Ort.Anfang, 0, "Interner Fehler des KXAML-Generators beim Übersetzen der Datei (" + e.GetType().Name + ")."));
            code = null;
        }
        return new Ausgabe(d.Pfad, hinweisname, code, new EquatableArray<DiagnoseInfo>(u._meldungen.ToArray()));
    }

    /// <summary>Der generierte Dateiname: der bereinigte Name der KXAML-Datei, ein stabiler Hash ihres Pfads und das Ende <c>.g.cs</c>.</summary>
    public static string Hinweisname(string pfad)
    {
        // FNV-1a über die UTF-16-Einheiten: stabil über Neustarts, anders als der randomisierte string-Hash von C#.
        uint h = 2166136261;
        foreach (char ch in pfad)
        {
            h = (h ^ ch) * 16777619;
        }
        string name = pfad.Substring(Math.Max(pfad.LastIndexOf('/'), pfad.LastIndexOf('\\')) + 1);
        var sb = new StringBuilder();
        foreach (char ch in name)
        {
            sb.Append(char.IsLetterOrDigit(ch) || ch is '.' or '_' ? ch : '_');
        }
        return sb + "." + h.ToString("x8", CultureInfo.InvariantCulture) + ".g.cs";
    }

    string Lauf(KxKnoten wurzel)
    {
        // Der Dateipfad geht in #line-Direktiven ein; ein Anführungszeichen oder ein Zeilenwechsel darin lässt sich dort nicht schreiben.
        if (!Schreiber.PfadSicher(_d.Pfad))
        {
            Melde("KX0008", Ort.Anfang, 0, "Der Dateipfad enthält ein Anführungszeichen oder einen Zeilenwechsel und lässt sich nicht in #line schreiben; Fehler des C#-Übersetzers liegen darum im erzeugten Code statt in der KXAML-Datei.");
        }
        var rahmen = new Rahmen(null);
        foreach (KxNamensraum n in wurzel.Namensraeume)
        {
            rahmen.Praefixe[n.Praefix] = n.Uri;
        }
        if (_c.GetTypeByMetadataName("Wellavik.UI.WellavikObject") is null)
        {
            Melde("KX0102", wurzel.Ort, wurzel.Name.Length, "Wellavik.UI ist nicht referenziert; KXAML braucht die Bibliothek Wellavik.UI.");
            return null;
        }
        KxAttribut klasse = Attribut(wurzel, XUri, "Class");
        if (klasse is null)
        {
            Melde("KX0100", wurzel.Ort, wurzel.Name.Length, "Das Wurzelelement braucht x:Class=\"Namensraum.Klasse\".");
            return null;
        }
        if (!IstQualifizierterName(klasse.Wert))
        {
            Melde("KX0100", klasse.WertOrt, klasse.Wert.Length, $"x:Class „{klasse.Wert}“ ist kein gültiger Klassenname.");
            return null;
        }
        INamedTypeSymbol basis = ElementTyp(wurzel, rahmen);
        if (basis is null)
        {
            return null;
        }
        if (basis.IsSealed || basis.IsStatic)
        {
            Melde("KX0100", wurzel.Ort, wurzel.Name.Length, $"{basis.Name} ist versiegelt und kann nicht Basis von x:Class sein.");
            return null;
        }
        int punkt = klasse.Wert.LastIndexOf('.');
        string ns = punkt < 0 ? "" : klasse.Wert.Substring(0, punkt);
        _klassenName = klasse.Wert.Substring(punkt + 1);
        _basis = basis;
        _klasse = _c.GetTypeByMetadataName(klasse.Wert);
        _funde?.Neu(new Fund(FundArt.Klasse, klasse.WertOrt, klasse.Wert.Length, klasse.Wert, _klasse));
        if (_abgeschnitten)
        {
            Melde("KX0501", wurzel.Ort, wurzel.Name.Length, $"Diese Datei bindet (auch mittelbar) mehr als {64} Wörterbuchdateien ein; die übrigen stehen nicht zur Verfügung, ihre Schlüssel gelten als nicht erklärt.");
        }
        _istWoerterbuch = _c.GetTypeByMetadataName("Wellavik.UI.ResourceDictionary") is { } rd && IstAbleitung(basis, rd);
        if (_istWoerterbuch)
        {
            BefuelleWoerterbuch(wurzel, rahmen);
        }
        else
        {
            MerkeHerkunft("this", wurzel.Ort);
            Befuelle(wurzel, new Objekt("this", basis, null, 0), rahmen, true);
        }
        SchliesseBereich(rahmen.Namen());
        if (_schluessel.Count > 0 && _nameSchluessel is var (nameOrt, nameLaenge))
        {
            // Die Klasse der Ressourcenschlüssel heißt „Schluessel“; ein x:Name gleichen Namens kollidiert mit ihr.
            Melde("KX0402", nameOrt, nameLaenge, "x:Name „Schluessel“ kollidiert mit der Klasse der Ressourcenschlüssel (Schluessel); ein anderer Name ist nötig.");
        }
        var datei = new StringBuilder();
        datei.Append("// <auto-generated/>\n");
        datei.Append("// Erzeugt vom KXAML-Generator (Wellavik.UI.Kxaml). Änderungen gehören in die .kxaml-Datei.\n");
        datei.Append("#nullable enable annotations\n");
        datei.Append("#pragma warning disable CS0618 // Veraltete Mitglieder dürfen im KXAML stehen; der Hinweis gehört dorthin.\n");
        if (ns.Length > 0)
        {
            datei.Append("namespace ").Append(ns).Append("\n{\n");
        }
        datei.Append("    partial class ").Append(_klassenName).Append(" : ").Append(basis.ToDisplayString(Format)).Append("\n    {\n");
        foreach (string feld in _felder)
        {
            datei.Append("        ").Append(feld).Append('\n');
        }
        SchreibeSchluessel(datei);
        if (_istWoerterbuch && !HatEigenenKonstruktor())
        {
            // Ohne eigenen Konstruktor baut der erzeugte die Einträge selbst.
            datei.Append("        /// <summary>Ein Wörterbuch aus KXAML braucht kein Code-Behind: der Konstruktor baut die Einträge.</summary>\n");
            datei.Append("        public ").Append(_klassenName).Append("() => InitializeComponent();\n");
        }
        datei.Append("        /// <summary>Baut den Baum aus der KXAML-Datei; im Konstruktor des Code-Behind aufrufen.</summary>\n");
        datei.Append("        private void InitializeComponent()\n        {\n");
        datei.Append(_s);
        datei.Append("        }\n    }\n");
        if (ns.Length > 0)
        {
            datei.Append("}\n");
        }
        return datei.ToString();
    }

    /// <summary>Die typsicheren Schlüssel der Ressourcen dieser Datei (x:Key); eine Klasse im Mitgliederraum der Klasse.</summary>
    void SchreibeSchluessel(StringBuilder datei)
    {
        if (_schluessel.Count == 0)
        {
            return;
        }
        datei.Append("        /// <summary>Schlüssel der Ressourcen dieser Datei (x:Key).</summary>\n");
        datei.Append("        internal static class Schluessel\n        {\n");
        foreach ((string name, ITypeSymbol typ) in _schluessel)
        {
            datei.Append("            internal static readonly global::Wellavik.UI.RessourcenSchluessel<").Append(typ.ToDisplayString(Format))
                .Append("> ").Append(name).Append(" = new(").Append(Literal(_klassenName + "." + name)).Append(");\n");
        }
        datei.Append("        }\n");
    }

    /// <summary>Baut ein Element und hängt es über <paramref name="einhaengen"/> an seinen Elternplatz.</summary>
    Objekt BaueObjekt(KxKnoten k, Rahmen eltern, Action<Objekt> einhaengen = null)
    {
        _ct.ThrowIfCancellationRequested();
        var rahmen = NeuerRahmen(k, eltern);
        Objekt sonder = null;
        bool behandelt = false;
        BaueSonderobjekt(k, rahmen, ref sonder, ref behandelt);
        if (behandelt)
        {
            // Style, Vorlage oder Datenvorlage: kein normales Element, dafür die Verweise zum Einhängen.
            if (sonder is not null)
            {
                einhaengen?.Invoke(sonder);
            }
            return sonder;
        }
        INamedTypeSymbol typ = ElementTyp(k, rahmen);
        if (typ is null)
        {
            return null;
        }
        if (Inhaltseigenschaft(typ) is null && NurText(k) is { } text)
        {
            // Reiner Text ohne Inhaltseigenschaft: ein Wert (String, Color, Vector2, Enum …).
            string wert = Wandle(text, typ, null, rahmen, k.Kinder[0].Ort);
            if (wert is null)
            {
                return null;
            }
            string t = NeueVariable();
            _s.Zeile($"var {t} = {wert};", k.Ort, k.Name.Length);
            var werttext = new Objekt(t, typ, null, 0);
            einhaengen?.Invoke(werttext);
            return werttext;
        }
        if (typ.IsAbstract || typ.IsStatic || !HatOeffentlichenKonstruktor(typ))
        {
            Melde("KX0102", k.Ort, k.Name.Length, $"{typ.Name} lässt sich nicht erzeugen (abstrakt oder ohne öffentlichen parameterlosen Konstruktor).");
            return null;
        }
        string name = NeueVariable();
        _s.Zeile($"var {name} = new {typ.ToDisplayString(Format)}();", k.Ort, k.Name.Length);
        // Außerhalb von Kontexten und Datenvorlagen merkt sich ein Referenzobjekt seine Herkunft in der Datei.
        if (typ.IsReferenceType && rahmen.Kontext() is null && !rahmen.InDatenvorlage())
        {
            MerkeHerkunft(name, k.Ort);
        }
        var objekt = new Objekt(name, typ, null, 0);
        einhaengen?.Invoke(objekt);
        Befuelle(k, objekt, rahmen, false);
        return objekt;
    }

    /// <summary>Der Text des Elements, wenn es nur Text (und das x-Zusatzattribut Key) hat.</summary>
    static string NurText(KxKnoten k)
    {
        if (k.Kinder.Count == 0)
        {
            return null;
        }
        foreach (KxAttribut a in k.Attribute)
        {
            if (a.Ns != XUri || a.Name != "Key")
            {
                return null;
            }
        }
        var ts = new StringBuilder();
        foreach (KxKnoten kind in k.Kinder)
        {
            if (!kind.IstText)
            {
                return null;
            }
            ts.Append(kind.Text);
        }
        string text = Normalisiere(ts.ToString(), true, true);
        return text.Length == 0 ? null : text;
    }

    void BaueSonderobjekt(KxKnoten k, Rahmen rahmen, ref Objekt ergebnis, ref bool behandelt)
    {
        if (k.Ns != UiUri)
        {
            return;
        }
        switch (k.Name)
        {
            case "Style":
                behandelt = true;
                ergebnis = BaueStil(k, rahmen);
                break;
            case "ControlTemplate":
                behandelt = true;
                ergebnis = BaueControlTemplate(k, rahmen);
                break;
            case "DataTemplate" or "ItemsPanelTemplate":
                behandelt = true;
                ergebnis = BaueDatenvorlage(k, rahmen, k.Name == "ItemsPanelTemplate");
                break;
            case "MultiTrigger" or "Setter" or "Trigger" or "DataTrigger" or "MultiDataTrigger" or "Condition":
                behandelt = true; // nur im Style gültig.
                Melde("KX0700", k.Ort, k.Name.Length, $"{k.Name} steht nur in einem Style (Trigger in Style.Triggers).");
                break;
        }
    }

    Rahmen NeuerRahmen(KxKnoten k, Rahmen eltern)
    {
        if (k.Namensraeume.Count == 0)
        {
            return eltern;
        }
        var rahmen = new Rahmen(eltern);
        foreach (KxNamensraum n in k.Namensraeume)
        {
            rahmen.Praefixe[n.Praefix] = n.Uri;
        }
        return rahmen;
    }
}
