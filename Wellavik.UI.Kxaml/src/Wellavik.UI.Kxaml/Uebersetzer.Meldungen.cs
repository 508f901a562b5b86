using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace Wellavik.UI.Kxaml;

/// <summary>Meldungen, Namen und die Typkonverter der Übersetzung.</summary>
internal sealed partial class Uebersetzer
{
	/// <summary>Meldet einen Fehler der Datei; still, solange nur geprüft wird (<see cref="_stumm"/>).</summary>
	private void Melde(string id, Ort ort, int laenge, string text)
	{
		if (_stumm > 0)
			return;
		_meldungen.Add(new DiagnoseInfo(id, ort, laenge, text));
	}

	/// <summary>Die Stelle des Zeichens <paramref name="stelle"/> im Wert des Attributs; steht der Wert nicht wörtlich in der Datei, dessen Anfang.</summary>
	private static Ort Verschiebe(KxAttribut a, int stelle) =>
		a.Unveraendert ? new Ort(a.WertOrt.Zeile, a.WertOrt.Spalte + stelle) : a.WertOrt;

	/// <summary>Das Attribut mit Namensraum und Namen oder <c>null</c>.</summary>
	private static KxAttribut? Attribut(KxKnoten k, string ns, string name)
	{
		foreach (KxAttribut a in k.Attribute)
		{
			if (a.Ns == ns && a.Name == name)
				return a;
		}
		return null;
	}

	/// <summary>Der Text als C#-Zeichenkette.</summary>
	private static string Literal(string s) => SymbolDisplay.FormatLiteral(s, true);

	/// <summary>Ein neuer lokaler Name <c>v1</c>, <c>v2</c> …; der erste Buchstabe lässt sich für Kontexte tauschen (<c>k1</c>, <c>b1</c>, <c>d1</c>).</summary>
	private string NeueVariable() => "v" + (++_zaehler).ToString(CultureInfo.InvariantCulture);

	/// <summary>Ein Bezeichner, der ein Schlüsselwort ist, bekommt ein <c>@</c>.</summary>
	private static string Bez(string name) => SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None ? "@" + name : name;

	/// <summary>Die Argumente eines Felds vom Typ <c>Wellavik.UI.Ereignisse.RoutedEvent&lt;TArgs&gt;</c>; sonst <c>null</c>.</summary>
	private static ITypeSymbol? RoutedArgs(ITypeSymbol feldTyp) =>
		feldTyp is INamedTypeSymbol { Name: "RoutedEvent", TypeArguments.Length: 1 } ereignis
		&& ereignis.ContainingNamespace.ToDisplayString() == "Wellavik.UI.Ereignisse"
			? ereignis.TypeArguments[0]
			: null;

	private void MerkeEigenschaft(Ort ort, int laenge, string name, Ziel ziel) =>
		_funde?.Neu(new Fund(FundArt.Eigenschaft, ort, laenge, name, (ISymbol?)ziel.Clr ?? (ISymbol?)ziel.Feld ?? ziel.Setzer));

	private void MerkeHandler(Ort ort, string methode)
	{
		if (_funde is null)
			return;
		IMethodSymbol? gefunden = null;
		foreach (IMethodSymbol m in Methoden(methode))
			gefunden ??= m.IsStatic ? null : m;
		_funde.Neu(new Fund(FundArt.Handler, ort, methode.Length, methode, gefunden));
	}

	/// <summary>Ein Name aus Bezeichnern mit Punkten dazwischen, ohne Schlüsselwörter: <c>Demo.HauptSeite</c>.</summary>
	private static bool IstQualifizierterName(string name)
	{
		foreach (string teil in name.Split('.'))
		{
			if (!SyntaxFacts.IsValidIdentifier(teil) || SyntaxFacts.GetKeywordKind(teil) != SyntaxKind.None)
				return false;
		}
		return true;
	}

	/// <summary>Ob die Klasse (oder ihre Basis) eine Instanzmethode des Namens hat, die sie aufrufen kann.</summary>
	private bool HatMethode(string name)
	{
		foreach (IMethodSymbol m in Methoden(name))
		{
			if (!m.IsStatic)
				return true;
		}
		return false;
	}

	/// <summary>Ob es den Namen nur als statische Methode gibt.</summary>
	private bool IstNurStatisch(string name)
	{
		bool statisch = false;
		foreach (IMethodSymbol m in Methoden(name))
		{
			if (!m.IsStatic)
				return false;
			statisch = true;
		}
		return statisch;
	}

	/// <summary>Die Methoden des Namens in der Klasse und die von ihr aus sichtbaren ihrer Basisklassen.</summary>
	private IEnumerable<IMethodSymbol> Methoden(string name)
	{
		INamedTypeSymbol? klasse = _klasse;
		for (INamedTypeSymbol? t = klasse ?? _basis; t != null; t = t.BaseType)
		{
			foreach (ISymbol m in t.GetMembers(name))
			{
				if (m is IMethodSymbol { MethodKind: MethodKind.Ordinary } methode
					&& (SymbolEqualityComparer.Default.Equals(t, klasse) || VonBasisSichtbar(methode)))
					yield return methode;
			}
		}
	}

	/// <summary>Ob ein Mitglied einer Basisklasse in der erzeugten Klasse sichtbar ist.</summary>
	private bool VonBasisSichtbar(ISymbol mitglied) => mitglied.DeclaredAccessibility switch
	{
		Accessibility.Public or Accessibility.Protected or Accessibility.ProtectedOrInternal => true,
		Accessibility.Internal or Accessibility.ProtectedAndInternal => mitglied.ContainingAssembly.GivesAccessTo(_c.Assembly),
		_ => false,
	};

	/// <summary>Die vom Rahmen aus sichtbaren Ressourcenschlüssel, der nächste zuerst; zwischengespeichert bis zur nächsten neuen Ressource.</summary>
	private IReadOnlyList<SchluesselInfo> SichtbareSchluessel(Rahmen rahmen)
	{
		_schluesselSpeicher ??= new();
		if (_schluesselSpeicher.TryGetValue(rahmen, out var gespeichert) && gespeichert.Stand == _ressourcenStand)
			return gespeichert.Gefunden;
		var gefunden = new List<SchluesselInfo>();
		var namen = new HashSet<string>(StringComparer.Ordinal);
		var tabellen = new HashSet<string>(StringComparer.Ordinal);
		void AusTabelle(Woerterbuch tabelle)
		{
			if (!tabellen.Add(tabelle.Pfad) || tabellen.Count > Abhaengigkeiten.MaxDateien)
				return;
			foreach (WoerterbuchEintrag e in tabelle.Eintraege)
			{
				if (Aufloesen(e) is { } typen && namen.Add(e.Name))
					gefunden.Add(new SchluesselInfo(e.Name, typen.Typ, tabelle.Pfad));
			}
			for (int i = tabelle.Quellen.Count - 1; i >= 0; i--)
			{
				if (Tabelle(tabelle.Quellen[i]) is { } quelle)
					AusTabelle(quelle);
			}
		}
		for (Rahmen? r = rahmen; r != null; r = r.Eltern)
		{
			foreach (Ressource ressource in r.Ressourcen.Values)
			{
				if (namen.Add(ressource.Name))
					gefunden.Add(new SchluesselInfo(ressource.Name, ressource.Typ, ressource.Datei));
			}
			for (int i = r.Eingebunden.Count - 1; i >= 0; i--)
				AusTabelle(r.Eingebunden[i].Tabelle);
		}
		_schluesselSpeicher[rahmen] = (_ressourcenStand, gefunden);
		return gefunden;
	}

	/// <summary>Das Feld (<c>…Property</c>) der Eigenschaft, die das Attribut setzt; still, ohne Meldung.</summary>
	private string? AttributFeld(KxAttribut a, Objekt obj, INamedTypeSymbol typ, Rahmen rahmen)
	{
		_stumm++;
		try
		{
			int punkt = a.Name.IndexOf('.');
			Ziel? ziel;
			if (punkt < 0 && a.Ns.Length == 0)
			{
				ziel = SucheZiel(typ, a.Name);
			}
			else
			{
				INamedTypeSymbol? besitzer = punkt <= 0 ? null
					: LoeseTypImNamensraum(a.Ns.Length != 0 ? a.Ns : (rahmen.Uri("") ?? UiUri), a.Name.Substring(0, punkt), a.Ort, a.Name.Length);
				if (besitzer is null)
					return null;
				string name = a.Name.Substring(punkt + 1);
				ziel = (IstAbleitung(typ, besitzer) ? SucheZiel(typ, name) : null) ?? SucheAngehaengt(besitzer, name, obj.Typ);
			}
			return ziel?.Feld is null ? null : ziel.FeldAusdruck;
		}
		finally
		{
			_stumm--;
		}
	}

	/// <summary>
	/// Der Typkonverter: wandelt den Text in einen C#-Ausdruck vom Typ <paramref name="typ"/>. Passt er nicht,
	/// wird KX0300 gemeldet und <c>null</c> zurückgegeben.
	/// </summary>
	private string? Wandle(string text, ITypeSymbol typ, Ziel? ziel, Rahmen rahmen, Ort ort)
	{
		if (typ.OriginalDefinition.SpecialType == SpecialType.System_Nullable_T)
			return Wandle(text, ((INamedTypeSymbol)typ).TypeArguments[0], ziel, rahmen, ort);
		string t = text.Trim();
		string? ausdruck = null;
		string? fehler = null;
		INamedTypeSymbol? pinsel = _c.GetTypeByMetadataName("Wellavik.UI.Media.SolidColorBrush");
		INamedTypeSymbol? geometrie = _c.GetTypeByMetadataName("Wellavik.UI.Media.PathGeometry");
		switch (typ.SpecialType)
		{
			case SpecialType.System_String:
			case SpecialType.System_Object:
				return Literal(text);
			case SpecialType.System_Char:
				if (text.Length == 1)
					return SymbolDisplay.FormatLiteral(text[0], true);
				fehler = "Genau ein Zeichen erwartet.";
				break;
			case SpecialType.System_Boolean:
				if (string.Equals(t, "True", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "False", StringComparison.OrdinalIgnoreCase))
					return t.ToLowerInvariant();
				fehler = "True oder False erwartet.";
				break;
			case >= SpecialType.System_SByte and <= SpecialType.System_Decimal:
				if (ziel?.Name == "FontWeight" && Schriftstaerken.TryGetValue(t, out int staerke))
					t = staerke.ToString(CultureInfo.InvariantCulture);
				try
				{
					object zahl = Convert.ChangeType(t, Type.GetType("System." + typ.MetadataName, true), CultureInfo.InvariantCulture);
					return "(" + typ.ToDisplayString(Format) + ")" + Convert.ToString(zahl, CultureInfo.InvariantCulture)
						+ (typ.SpecialType == SpecialType.System_Decimal ? "M" : "");
				}
				catch (Exception e) when (e is FormatException or OverflowException)
				{
					fehler = typ.SpecialType == SpecialType.System_Decimal ? "Zahl wie 12 oder 0.5 erwartet." : "Ganze Zahl im Bereich von " + typ.ToDisplayString() + " erwartet.";
				}
				break;
			case SpecialType.System_Single:
			case SpecialType.System_Double:
				bool einfach = typ.SpecialType == SpecialType.System_Single;
				if (!einfach && string.Equals(t, "Auto", StringComparison.OrdinalIgnoreCase))
					return "double.NaN";
				if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double z) && !double.IsNaN(z) && !double.IsInfinity(z)
					&& !(einfach && float.IsInfinity((float)z)))
					return einfach ? Doppel(z, true) + "F" : Doppel(z);
				fehler = "Endliche Zahl wie 12 oder 0.5 erwartet" + (einfach ? "." : " (oder Auto).");
				break;
			default:
				switch (typ.WithNullableAnnotation(NullableAnnotation.NotAnnotated).ToDisplayString())
				{
					case "System.TimeSpan":
						ausdruck = Zeitspanne(t, out fehler);
						break;
					case "System.DateTime":
						ausdruck = Datum(t, out fehler);
						break;
					case "System.Uri":
						ausdruck = Adresse(t, out fehler);
						break;
					case "System.Type":
						INamedTypeSymbol? genannt = LoeseTyp(t, rahmen, ort);
						ausdruck = genannt is null ? null : "typeof(" + genannt.ToDisplayString(Format) + ")";
						fehler = BereitsGemeldet;
						break;
					case "Wellavik.UI.Layout.GridLength":
						ausdruck = Gitterlaenge(t, out fehler);
						break;
					case "Wellavik.UI.Media.Color":
						ausdruck = Farbe(t, out fehler);
						break;
					default:
						if (typ.TypeKind == TypeKind.Enum)
							ausdruck = Aufzaehlung(t, typ, out fehler);
						else if (pinsel != null && Passt(pinsel, typ))
							ausdruck = Farbe(t, out fehler) is { } farbe ? "new " + pinsel.ToDisplayString(Format) + "(" + farbe + ")" : null;
						else if (geometrie != null && Passt(geometrie, typ))
						{
							if (PfadPruefer.Pruefe(text, out int stelle, out string warum))
								return "global::Wellavik.UI.Markup.KxamlHilfen.Geometrie(" + Literal(text) + ")";
							fehler = "Stelle " + (stelle + 1).ToString(CultureInfo.InvariantCulture) + ": " + warum;
						}
						else if (typ.TypeKind == TypeKind.Struct && Zahlenkonstruktoren((INamedTypeSymbol)typ) is { Length: > 0 } anzahlen)
							ausdruck = Zahlenreihe(t, typ.ToDisplayString(Format), anzahlen, out fehler);
						else if (IstElementTyp(typ))
						{
							MeldeElementOhneKonverter(t, t, typ, rahmen, ort);
							fehler = BereitsGemeldet;
						}
						else
							fehler = "Für " + typ.ToDisplayString() + " gibt es keinen Typkonverter; den Wert als Kindelement oder mit einer Markup-Erweiterung angeben.";
						break;
				}
				break;
		}
		if (ausdruck is null && fehler != BereitsGemeldet)
			Melde("KX0300", ort, Math.Max(1, text.Length), "„" + text + "“ passt nicht zu " + typ.ToDisplayString() + ": " + fehler);
		return ausdruck;
	}

	/// <summary>Ein Wert der Aufzählung oder mehrere mit Komma (Flags), ohne Rücksicht auf Groß- und Kleinschreibung.</summary>
	private static string? Aufzaehlung(string t, ITypeSymbol typ, out string? fehler)
	{
		fehler = null;
		var werte = new List<string>();
		var namen = new List<string>();
		foreach (ISymbol m in typ.GetMembers())
		{
			if (m is IFieldSymbol { HasConstantValue: true })
				namen.Add(m.Name);
		}
		foreach (string teil in t.Split(','))
		{
			string? gefunden = namen.Find(n => string.Equals(n, teil.Trim(), StringComparison.OrdinalIgnoreCase));
			if (gefunden is null)
			{
				fehler = "Erlaubt " + (namen.Count == 1 ? "ist " : "sind ") + string.Join(", ", namen) + ".";
				return null;
			}
			werte.Add(typ.ToDisplayString(Format) + "." + Bez(gefunden));
		}
		return string.Join(" | ", werte);
	}

	/// <summary>Die Zahl der Parameter der öffentlichen Konstruktoren, die nur <c>double</c> nehmen (Thickness, CornerRadius, Point, Size …).</summary>
	private static int[] Zahlenkonstruktoren(INamedTypeSymbol typ)
	{
		var anzahlen = new List<int>();
		foreach (IMethodSymbol k in typ.InstanceConstructors)
		{
			bool nurZahlen = k.DeclaredAccessibility == Accessibility.Public && k.Parameters.Length > 0;
			foreach (IParameterSymbol p in k.Parameters)
				nurZahlen &= p.Type.SpecialType == SpecialType.System_Double;
			if (nurZahlen && !anzahlen.Contains(k.Parameters.Length))
				anzahlen.Add(k.Parameters.Length);
		}
		return anzahlen.ToArray();
	}
}
