/*
 * Turns attribute text from markup into C# source expressions for typed values such as time spans,
 * dates, addresses, number lists, grid lengths, colors and doubles. Each converter returns the
 * expression, or null with a message in fehler. It also resolves resource keys and x:Name
 * references. Resource entries are checked, built and written as Setze lines, and their keys are
 * collected in _schluessel. Checks that need every name in a scope are queued in that scope's
 * Nachlauf list and only run when SchliesseBereich closes the scope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace Wellavik.UI.Kxaml
{
	internal sealed partial class Uebersetzer
	{
		/// <summary>
		/// Empty text is rejected before parsing. The result keeps the parsed value exactly by
		/// writing out its tick count. For example, "0:0:1" becomes FromTicks(10000000L).
		/// </summary>
		private static string? Zeitspanne(string t, out string? fehler)
		{
			fehler = null;
			if (t.Length > 0 && TimeSpan.TryParse(t, CultureInfo.InvariantCulture, out TimeSpan z))
				return "global::System.TimeSpan.FromTicks(" + z.Ticks.ToString(CultureInfo.InvariantCulture) + "L)";
			fehler = "Zeitspanne wie 0:0:1, 00:00:00.5 oder 1.02:03:04 ([-][Tage.]hh:mm[:ss[.fffffff]]) erwartet.";
			return null;
		}

		/// <summary>
		/// The text is checked character by character against a fixed template instead of with
		/// DateTime parsing. This lets each error name the exact 1-based position that is wrong.
		/// </summary>
		internal static string? Datum(string t, out string? fehler)
		{
			fehler = null;
			const string muster = "Datum wie yyyy-MM-dd, yyyy-MM-ddTHH:mm oder yyyy-MM-ddTHH:mm:ss (ISO 8601) erwartet.";
			// Only called after the template loop has confirmed that every position read here is a
			// digit.
			int Zahl(string s, int von, int laenge)
			{
				int n = 0;
				for (int i = von; i < von + laenge; i++) n = n * 10 + (s[i] - '0');
				return n;
			}
			// The expected character depends on the index: '-' at 4 and 7, 'T' at 10, ':' at 13
			// and 16, and a digit everywhere else. Only the first 19 characters are checked here,
			// so longer text fails at the length check below.
			for (int i = 0; i < Math.Min(t.Length, 19); i++)
			{
				char m = i == 4 || i == 7 ? '-' : i == 10 ? 'T' : i == 13 || i == 16 ? ':' : '0';
				bool gut = m == '0' ? t[i] >= '0' && t[i] <= '9' : t[i] == m;
				if (!gut)
				{
					fehler = muster + " " + "Stelle " + (i + 1) + ": " + (m == '0' ? "Ziffer" : "„" + m + "“") + " erwartet.";
					return null;
				}
			}
			// The reported position is the first character after the checked part. A 12-character
			// text that matches the template reports position 13 as incomplete. A 25-character
			// text reports position 20 as an unexpected trailing character.
			if (t.Length != 10 && t.Length != 16 && t.Length != 19)
			{
				fehler = muster + " " + "Stelle " + (Math.Min(t.Length, 19) + 1) + ": " + (t.Length > 19 ? "Unerwartetes Zeichen am Ende" : "Der Text ist unvollständig") + ".";
				return null;
			}
			// Hour, minute and second default to 0 when the short form leaves them out. Seconds
			// are read only from the 19-character form.
			int jahr = Zahl(t, 0, 4), monat = Zahl(t, 5, 2), tag = Zahl(t, 8, 2);
			int std = t.Length >= 16 ? Zahl(t, 11, 2) : 0, min = t.Length >= 16 ? Zahl(t, 14, 2) : 0, sek = t.Length == 19 ? Zahl(t, 17, 2) : 0;
			// Four digits cannot exceed 9999, so only the year 0000 can fail here.
			if (jahr < 1)
			{
				fehler = muster + " Stelle 1: Das Jahr muss von 0001 bis 9999 reichen.";
				return null;
			}
			if (monat < 1 || monat > 12)
			{
				fehler = muster + " Stelle 6: Der Monat muss von 01 bis 12 reichen.";
				return null;
			}
			// DaysInMonth is called only after year and month have passed their range checks,
			// because it throws for values out of range. It also accounts for leap years.
			if (tag < 1 || tag > DateTime.DaysInMonth(jahr, monat))
			{
				fehler = muster + " " + "Stelle 9: Der Monat " + jahr.ToString("0000") + "-" + monat.ToString("00") + " hat " + DateTime.DaysInMonth(jahr, monat) + " Tage.";
				return null;
			}
			if (std > 23)
			{
				fehler = muster + " Stelle 12: Die Stunde muss von 00 bis 23 reichen.";
				return null;
			}
			if (min > 59)
			{
				fehler = muster + " Stelle 15: Die Minute muss von 00 bis 59 reichen.";
				return null;
			}
			if (sek > 59)
			{
				fehler = muster + " Stelle 18: Die Sekunde muss von 00 bis 59 reichen.";
				return null;
			}
			string teile = jahr + ", " + monat + ", " + tag;
			// The numbers are written without leading zeros, so a month of "05" becomes the
			// argument 5. The 16-character form uses the six-argument constructor with seconds set
			// to 0.
			return t.Length == 10 ? "new global::System.DateTime(" + teile + ")" : "new global::System.DateTime(" + teile + ", " + std + ", " + min + ", " + sek + ")";
		}

		private static string? Adresse(string t, out string? fehler)
		{
			fehler = null;
			// The text is validated at compile time, and the generated code builds the Uri again
			// at run time from the text passed through Literal. Empty text gets its own message.
			if (t.Length > 0 && Uri.TryCreate(t, UriKind.RelativeOrAbsolute, out _))
				return "new global::System.Uri(" + Literal(t) + ", global::System.UriKind.RelativeOrAbsolute)";
			fehler = t.Length == 0 ? "Adresse erwartet (absolut wie https://… oder relativ wie seite.html)." : "Keine gültige Adresse (absolut wie https://… oder relativ wie seite.html).";
			return null;
		}

		private bool IstElementTyp(ITypeSymbol typ)
		{
			// The UIElement type is looked up on every call. If the compilation does not contain
			// it, nothing counts as an element.
			INamedTypeSymbol? elementKlasse = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
			return elementKlasse != null && typ.TypeKind == TypeKind.Class && Passt(typ, elementKlasse);
		}

		private void MeldeElementOhneKonverter(string text, string name, ITypeSymbol ziel, Rahmen rahmen, Ort ort)
		{
			// The message is not reported right away. A closure is queued on the scope, and
			// SchliesseBereich runs it once every x:Name of the scope is known. At that point a
			// name declared later in the file is recognized, and the hint suggests x:Reference
			// instead of a missing converter.
			Namensbereich bereich = rahmen.Namen();
			void Sagen()
			{
				string hinweis = bereich.Namen.ContainsKey(name) ? "„" + name + "“ ist ein x:Name, aber ein Name allein ist kein Wert; {x:Reference " + name + "} verwenden." :
					"Für " + ziel.ToDisplayString() + " gibt es keinen Typkonverter; den Wert als Kindelement oder mit einer Markup-Erweiterung angeben.";
				Melde("KX0300", ort, Math.Max(1, text.Length), "„" + text + "“ passt nicht zu " + ziel.ToDisplayString() + ": " + hinweis);
			}
			bereich.Nachlauf.Add(Sagen);
		}

		private static string? Zahlenreihe(string t, string typ, int[] anzahlen, out string? fehler)
		{
			// anzahlen lists the accepted counts. With {2, 4}, the text "1,2 3" splits into three
			// parts and gives "2 oder 4 Zahlen erwartet.". Empty text yields zero parts, which
			// passes only if 0 is in anzahlen.
			fehler = null;
			string[] teile = Zahlenteile(t, out bool leeresElement);
			if (leeresElement)
			{
				fehler = "Leeres Element in der Zahlenliste (doppeltes, führendes oder abschliessendes Komma).";
				return null;
			}
			if (Array.IndexOf(anzahlen, teile.Length) < 0)
			{
				fehler = string.Join(" oder ", Array.ConvertAll(anzahlen, a => a.ToString(CultureInfo.InvariantCulture))) + " Zahlen erwartet.";
				return null;
			}
			var zahlen = new string[teile.Length];
			for (int i = 0; i < teile.Length; i++)
			{
				// NaN and infinities are rejected even though they parse, so Doppel only ever
				// receives finite values from here.
				if (!double.TryParse(teile[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double z) || double.IsNaN(z) || double.IsInfinity(z))
				{
					fehler = "„" + teile[i] + "“ ist keine endliche Zahl.";
					return null;
				}
				zahlen[i] = Doppel(z);
			}
			return "new " + typ + "(" + string.Join(", ", zahlen) + ")";
		}

		/// <summary>Die durch Komma oder Leerraum getrennten Teile; leeresElement meldet doppelte, führende oder abschliessende Kommas.</summary>
		private static string[] Zahlenteile(string t, out bool leeresElement)
		{
			// Splitting happens first at commas, then at whitespace. "1, 2" and "1 2" both give
			// ["1","2"]. "1,,2" sets the flag because the middle comma segment holds no parts.
			// Text made only of whitespace also sets it.
			leeresElement = false;
			if (t.Length == 0) return Array.Empty<string>();
			var teile = new List<string>();
			foreach (string rohes in t.Split(','))
			{
				string[] roheTeile = rohes.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				if (roheTeile.Length == 0) leeresElement = true;
				teile.AddRange(roheTeile);
			}
			return teile.ToArray();
		}

		private static string? Gitterlaenge(string t, out string? fehler)
		{
			fehler = null;
			// "Auto" is matched without regard to case. Any other text is read either as a star
			// weight or as a pixel size.
			if (string.Equals(t, "Auto", StringComparison.OrdinalIgnoreCase)) return "global::Wellavik.UI.Layout.GridLength.Auto";
			bool stern = t.EndsWith("*", StringComparison.Ordinal);
			string zahl = stern ? t.Substring(0, t.Length - 1) : t;
			// The default of 1 is used only for a bare "*", which gives Star(1.0). "2.5*" gives
			// Star(2.5) and "100" gives Pixel(100.0). Empty or negative text is rejected.
			double n = 1;
			if (!stern || zahl.Length > 0)
			{
				if (!double.TryParse(zahl, NumberStyles.Float, CultureInfo.InvariantCulture, out n) || double.IsNaN(n) || double.IsInfinity(n) || n < 0)
				{
					fehler = "Auto, *, n* oder eine Zahl ab 0 erwartet.";
					return null;
				}
			}
			return stern ? "global::Wellavik.UI.Layout.GridLength.Star(" + Doppel(n) + ")" : "global::Wellavik.UI.Layout.GridLength.Pixel(" + Doppel(n) + ")";
		}

		private static string? Farbe(string t, out string? fehler)
		{
			// Expands one hex digit to a byte by repeating it: 0xA × 17 = 170 = 0xAA, and 0xF
			// gives 255.
			int StenoHex(uint ziffer) => (int)(ziffer & 0xF) * 17;
			string fehlerText = "Farbe als #RGB, #ARGB, #RRGGBB, #AARRGGBB oder als Farbname wie bei WPF (Red, CornflowerBlue, Transparent …) erwartet.";
			int a, r, g, b;
			if (t.Length > 0 && t[0] != '#')
			{
				if (!Farbnamen.Versuche(t, out uint rgb)) { fehler = fehlerText; return null; }
				// The named color comes back as one packed value with alpha in the top byte,
				// followed by red, green and blue.
				r = (int)((rgb >> 16) & 0xFF); g = (int)((rgb >> 8) & 0xFF); b = (int)(rgb & 0xFF); a = (int)(rgb >> 24);
				fehler = null;
				return string.Format(CultureInfo.InvariantCulture, "global::Wellavik.UI.Media.Color.FromArgb(0x{0:X2}, 0x{1:X2}, 0x{2:X2}, 0x{3:X2})", a, r, g, b);
			}
			// Hex text needs '#' plus at least three digits. Empty text also ends up here, since
			// it fails the name branch condition.
			if (t.Length < 4) { fehler = fehlerText; return null; }
			string hex = t.Substring(1);
			if (!uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint zahl)) { fehler = fehlerText; return null; }
			// Only 3, 4, 6 or 8 hex digits are accepted. In the 3- and 6-digit forms alpha is
			// fixed at 255. Every form ends as FromArgb with two hex digits per channel.
			switch (hex.Length)
			{
				case 3: r = StenoHex(zahl >> 8); g = StenoHex(zahl >> 4); b = StenoHex(zahl); a = 255; break;
				case 4: r = StenoHex(zahl >> 12); g = StenoHex(zahl >> 8); b = StenoHex(zahl >> 4); a = StenoHex(zahl); break;
				case 6: r = (int)((zahl >> 16) & 0xFF); g = (int)((zahl >> 8) & 0xFF); b = (int)(zahl & 0xFF); a = 255; break;
				case 8: a = (int)((zahl >> 24) & 0xFF); r = (int)((zahl >> 16) & 0xFF); g = (int)((zahl >> 8) & 0xFF); b = (int)(zahl & 0xFF); break;
				default: fehler = fehlerText; return null;
			}
			fehler = null;
			return string.Format(CultureInfo.InvariantCulture, "global::Wellavik.UI.Media.Color.FromArgb(0x{0:X2}, 0x{1:X2}, 0x{2:X2}, 0x{3:X2})", a, r, g, b);
		}

		private static string Doppel(double wert, bool einfach = false)
		{
			// The shortest round-trip text is verified by parsing it back. If it does not
			// reproduce the value, the code falls back to 9 significant digits for float and 17
			// for double.
			if (einfach)
			{
				float einfacherWert = (float)wert;
				string kurz = einfacherWert.ToString("R", CultureInfo.InvariantCulture);
				if (!float.TryParse(kurz, NumberStyles.Float, CultureInfo.InvariantCulture, out float test) || test != einfacherWert)
					kurz = einfacherWert.ToString("G9", CultureInfo.InvariantCulture);
				return kurz;
			}
			else
			{
				string kurz = wert.ToString("R", CultureInfo.InvariantCulture);
				if (!double.TryParse(kurz, NumberStyles.Float, CultureInfo.InvariantCulture, out double test) || test != wert)
					kurz = wert.ToString("G17", CultureInfo.InvariantCulture);
				// Without a '.' or 'E', the text would read as an integer literal in C#, so ".0"
				// is added: 100 becomes "100.0". Exponent forms such as "1E+20" are already double
				// literals.
				if (kurz.IndexOf('.') < 0 && kurz.IndexOf('E') < 0) kurz += ".0";
				return kurz;
			}
		}

		/// <summary>Führt die aufgeschobenen Prüfungen des Namensbereichs aus (höchstens 20 000) und leert die Liste.</summary>
		private void SchliesseBereich(Namensbereich bereich)
		{
			const int grenze = 20_000;
			// Count is read again on every pass, so closures added while the list runs also
			// execute within the limit. Cancellation is checked before each one.
			for (int i = 0; i < bereich.Nachlauf.Count && i < grenze; i++)
			{
				_ct.ThrowIfCancellationRequested();
				bereich.Nachlauf[i]();
			}
			if (bereich.Nachlauf.Count > grenze)
			{
				KxKnoten? wurzel = _d.Wurzel;
				// The overflow is reported at the root element, since queued checks do not keep
				// their own location here.
				if (wurzel != null) Melde("KX0005", wurzel.Ort, wurzel.Name.Length, "Mehr als " + grenze + " Verweise auf Namen (ElementName, x:Reference) in einem Namensbereich; die übrigen sind nicht gebunden.");
			}
			// Clearing the list keeps a later call on the same scope from repeating the checks.
			bereich.Nachlauf.Clear();
		}

		private Objekt? SucheBenannt(string name, Rahmen rahmen, Ort ort)
		{
			// The lookup is recorded in _funde whether or not it succeeds. A missing name is
			// recorded with a null type.
			bool gefunden = rahmen.Namen().Namen.TryGetValue(name, out Objekt? gebundenes);
			_funde?.Neu(new Fund(FundArt.NameVerweis, ort, Math.Max(1, name.Length), name, gebundenes?.Typ, _funde.Bereich(rahmen.Namen())));
			if (!gefunden) Melde("KX0403", ort, Math.Max(1, name.Length), "„" + name + "“ ist in diesem Namensbereich kein x:Name; Vorlagen haben einen eigenen Namensbereich.");
			return gefunden ? gebundenes : null;
		}

		/// <summary>Der Name aus x:Reference; genau ein Argument ist erlaubt.</summary>
		private string? EinName(Erweiterung erw, KxAttribut a)
		{
			// Both zero arguments and an empty argument fail. Surrounding whitespace of the name
			// is trimmed away.
			if (erw.Positionen.Count == 1 && erw.Benannt.Count == 0 && erw.Positionen[0].Text is string wert && wert.Length > 0) return wert.Trim();
			Melde("KX0010", Verschiebe(a, erw.Stelle), erw.Name.Length + 3, "x:Reference braucht genau ein Argument: den x:Name.");
			return null;
		}

		private int MaxVorfahrStufe()
		{
			// The limit comes from an int constant MaxAncestorLevel on the two-parameter Binding
			// type in the compilation. If the type or the constant is not found, 64 is used.
			INamedTypeSymbol? bindungArt = _c.GetTypeByMetadataName("Wellavik.UI.Bindung.Binding`2");
			if (bindungArt != null)
				foreach (ISymbol mitglied in bindungArt.GetMembers("MaxAncestorLevel"))
					if (mitglied is IFieldSymbol { HasConstantValue: true } grenze && grenze.ConstantValue is int g)
						return g;
			return 64;
		}

		// ------------------------------------------------------------ Schlüssel

		/// <summary>Das einzige Kindelement von Resources, falls es ein ResourceDictionary ohne x:Key ist; sonst null.</summary>
		private static KxKnoten? AusdruecklichesWoerterbuch(KxKnoten resources)
		{
			KxKnoten? wurzel = null;
			// Whitespace-only text children are ignored. A second meaningful child makes the
			// result null right away.
			foreach (KxKnoten kind in resources.Kinder)
			{
				if (kind.IstText && kind.Text.Trim().Length == 0) continue;
				if (wurzel != null) return null;
				wurzel = kind;
			}
			return wurzel != null && !wurzel.IstText && wurzel.Ns == UiUri && wurzel.Name == "ResourceDictionary" && Attribut(wurzel, XUri, "Key") == null ? wurzel : null;
		}

		private void TrageEin(IEnumerable<KxKnoten> eintraege, string woerterbuch, Rahmen element, Rahmen innen)
		{
			foreach (KxKnoten eintrag in eintraege)
			{
				// Whitespace text is skipped silently. Merged dictionaries are passed to BindeEin
				// and need no key.
				if (eintrag.IstText) { if (eintrag.Text.Trim().Length > 0) Melde("KX0500", eintrag.Ort, 1, "In Resources steht nur Objekte mit x:Key, kein Text."); continue; }
				if (eintrag.Ns == UiUri && eintrag.Name == "ResourceDictionary.MergedDictionaries") { BindeEin(eintrag, woerterbuch, element); continue; }
				KxAttribut? schluessel = Attribut(eintrag, XUri, "Key");
				if (schluessel == null) { Melde("KX0500", eintrag.Ort, eintrag.Name.Length, "Eine Ressource braucht x:Key."); continue; }
				string name = schluessel.Wert.Trim();
				// The key becomes a member name after "Schluessel.", so it must be an identifier
				// and not a reserved keyword such as "class".
				if (!Microsoft.CodeAnalysis.CSharp.SyntaxFacts.IsValidIdentifier(name) || Microsoft.CodeAnalysis.CSharp.SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None)
				{
					Melde("KX0500", schluessel.WertOrt, schluessel.Wert.Length, "x:Key „" + name + "“ ist kein gültiger C#-Bezeichner.");
					continue;
				}
				if (KollidiertSchluessel(name))
				{
					Melde("KX0500", schluessel.WertOrt, name.Length, "x:Key „" + name + "“ kollidiert mit der Klasse " + SchluesselKlasse + " der Schlüssel oder mit einem Mitglied von object (Equals, ToString, GetHashCode, GetType …); ein anderer Schlüssel ist nötig.");
					continue;
				}
				bool doppelt = false;
				// A linear scan over every key collected so far in this file. The scan is what
				// enforces uniqueness per file, across all Resources sections.
				foreach ((string Name, ITypeSymbol _) in _schluessel) doppelt |= Name == name;
				if (doppelt)
				{
					Melde("KX0500", schluessel.WertOrt, name.Length, "x:Key „" + name + "“ steht schon in dieser Datei; Schlüssel sind je Datei eindeutig.");
					continue;
				}
				// The object is built only after the key has passed every check. A null result
				// skips the entry without a message here.
				Objekt? objekt = BaueObjekt(eintrag, innen);
				if (objekt == null) continue;
				// In a dictionary file, objects derived from UIElement are refused, because every
				// including file would share the same instance.
				if (_istWoerterbuch)
				{
					INamedTypeSymbol? elementTyp = _c.GetTypeByMetadataName("Wellavik.UI.UIElement");
					if (elementTyp != null && Passt(objekt.Typ, elementTyp))
					{
						Melde("KX0501", eintrag.Ort, eintrag.Name.Length, "In einer Wörterbuchdatei stehen keine Elemente (" + objekt.Typ.Name + "): jede Datei, die sie einbindet, teilt dieselbe Instanz. Für Elemente eine Vorlage nehmen.");
						continue;
					}
				}
				ITypeSymbol schluesselTyp = SchluesselTyp(objekt.Typ);
				_schluessel.Add((name, schluesselTyp));
				element.Ressourcen[name] = new Ressource(name, objekt.Ausdruck, objekt.Typ, "Schluessel." + name, schluesselTyp, objekt.StilZiel, objekt.StilTiefe, null, element.Namen(), null);
				_ressourcenStand++;
				_funde?.Neu(new Fund(FundArt.Schluessel, schluessel.WertOrt, name.Length, name, objekt.Typ));
				// The generated Setze line is tied to the key's location in the source.
				_s.Zeile(woerterbuch + ".Setze(Schluessel." + name + ", " + objekt.Ausdruck + ");", schluessel.WertOrt, name.Length);
			}
		}

		private string Stelle(Ort ort)
		{
			string datei = _d.Pfad;
			int s = Math.Max(datei.LastIndexOf('/'), datei.LastIndexOf('\\'));
			return datei.Substring(s + 1) + "(" + ort.Zeile + "," + ort.Spalte + ")";
		}

		/// <summary>
		/// Comparing against the members of System.Object catches keys such as Equals or ToString.
		/// </summary>
		private bool KollidiertSchluessel(string name) => name == SchluesselKlasse || _c.GetSpecialType(SpecialType.System_Object).GetMembers(name).Length > 0;

		private Wert? Schluessel(string name, Rahmen rahmen, Ort stelle)
		{
			// A plain name is a local key, and its expression is the stored key, for example
			// "Schluessel.name". A name containing '.' or ':' is resolved statically and must be a
			// RessourcenSchluessel with one type argument, which becomes the value's type.
			if (name.IndexOf('.') < 0 && name.IndexOf(':') < 0)
			{
				Ressource? ressource = SucheRessource(name, rahmen);
				if (ressource == null) { MeldeFehlendeRessource(name, stelle, "Die Ressource „" + name + "“ ist in dieser Datei und ihren Wörterbüchern nicht erklärt; Theme-Schlüssel stehen als praefix:Typ.Feld da (etwa Fluent.Farben.Rand)."); return null; }
				MerkeSchluesselVerweis(stelle, name, ressource);
				return new Wert(ressource.Schluessel, ressource.SchluesselTyp, null);
			}
			Wert? nachschlag = LoeseStatisch(name, rahmen, stelle);
			if (nachschlag == null) return null;
			ITypeSymbol typ = nachschlag.Typ;
			if (typ is INamedTypeSymbol benannt && typ.Name == "RessourcenSchluessel" && benannt.TypeArguments.Length == 1)
				return new Wert(nachschlag.Ausdruck, benannt.TypeArguments[0], null);
			Melde("KX0500", stelle, name.Length, "„" + name + "“ ist kein RessourcenSchluessel, sondern " + typ.ToDisplayString() + ".");
			return null;
		}

		/// <summary>Der Typ des Schlüssels: für Pinsel Brush?, sonst der Typ der Ressource.</summary>
		private ITypeSymbol SchluesselTyp(ITypeSymbol typ)
		{
			// A resource whose type derives from Brush gets the key type Brush?. Other resources
			// keep their own type.
			INamedTypeSymbol? pinselArt = _c.GetTypeByMetadataName("Wellavik.UI.Media.Brush");
			return pinselArt != null && Passt(typ, pinselArt) ? pinselArt.WithNullableAnnotation(NullableAnnotation.Annotated) : typ;
		}

		/// <summary>Passt der Ressourcenschlüssel zur Eigenschaft: Identität oder eine implizite Referenz- bzw. Boxing-Konvertierung auf einen Referenztyp.</summary>
		private bool PasstSchluessel(ITypeSymbol ressource, ITypeSymbol eigenschaft)
		{
			if (!(_c is CSharpCompilation cs)) return false;
			Conversion c = cs.ClassifyConversion(ressource, eigenschaft);
			// Identity always passes. Otherwise, int passes for an object property because it
			// boxes, but int does not pass for a double property, since a numeric conversion is
			// neither a reference nor a boxing conversion. A compilation that is not C# never
			// passes.
			return !c.IsIdentity ? c.IsImplicit && (c.IsReference || c.IsBoxing) && !eigenschaft.IsValueType : true;
		}

		private void MerkeSchluesselVerweis(Ort stelle, string name, Ressource res) => _funde?.Neu(new Fund(FundArt.SchluesselVerweis, stelle, name.Length, name, res.Typ, 0, res.Datei));

		private string? EinArgument(Erweiterung erw, KxAttribut a)
		{
			// Unlike EinName, the argument is returned without trimming.
			if (erw.Positionen.Count == 1 && erw.Benannt.Count == 0 && erw.Positionen[0].Text is string wert && wert.Length > 0) return wert;
			Melde("KX0010", Verschiebe(a, erw.Stelle), erw.Name.Length + 1, erw.Name + " braucht genau ein Argument: den Schlüssel."); return null;
		}

		/// <summary>
		/// The prefix must be non-empty and must map to XUri in this frame.
		/// </summary>
		private static bool IstX(Erweiterung erw, Rahmen rahmen) => erw.Praefix.Length > 0 && rahmen.Uri(erw.Praefix) == XUri;

		private Wert? LoeseStatisch(string pfad, Rahmen rahmen, Ort ort)
		{
			// The split happens at the last dot, so "p:A.B.C" resolves the type "p:A.B" with the
			// member "C". Text with no dot, a leading dot or a trailing dot is rejected.
			int letzter = pfad.LastIndexOf('.');
			if (letzter <= 0 || letzter == pfad.Length - 1) { Melde("KX0500", ort, pfad.Length, "„" + pfad + "“ hat nicht die Form praefix:Typ.Mitglied."); return null; }
			INamedTypeSymbol? typ = LoeseTyp(pfad.Substring(0, letzter), rahmen, ort);
			if (typ == null) return null;
			string mitglied = pfad.Substring(letzter + 1);
			// Base types are searched too, and the first public static field, or static property
			// with a public getter, wins. Methods yield no type and are passed over.
			for (INamedTypeSymbol t = typ; t != null; t = t.BaseType!)
				foreach (ISymbol funde in t.GetMembers(mitglied))
				{
					if (funde.DeclaredAccessibility != Accessibility.Public || !funde.IsStatic) continue;
					ITypeSymbol? art = funde is IFieldSymbol f ? f.Type : funde is IPropertySymbol p && p.GetMethod is { DeclaredAccessibility: Accessibility.Public } ? p.Type : null;
					if (art != null) { _funde?.Neu(new Fund(FundArt.Mitglied, ort, pfad.Length, pfad, funde)); return new Wert(typ.ToDisplayString(Format) + "." + mitglied, art); }
				}
			Melde("KX0500", ort, pfad.Length, typ.Name + " hat kein öffentliches statisches Feld und keine Eigenschaft „" + mitglied + "“.");
			return null;
		}
	}
}
