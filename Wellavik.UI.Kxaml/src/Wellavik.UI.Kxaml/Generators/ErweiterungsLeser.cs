using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavik.UI.Kxaml;

/// <summary>Markup-Erweiterung in der Zeichenkette eines XAML-Attributs: <c>{XamlBinding Pfad, Quelle={x:Static ans:WellavikModus.Laeuft}}</c>.
/// Zwischen den Positions- und den benannten Argumenten entscheidet das <c>=</c>; ein Argument, das mit <c>{</c> beginnt, ist eine verschachtelte Erweiterung.</summary>
internal static class ErweiterungsLeser
{
  /// <summary>Ob der Wert eine Markup-Erweiterung ist: er beginnt mit <c>{</c>, aber nicht mit <c>{}</c>.</summary>
  public static bool IstErweiterung(string wert) => wert.Length > 0 && wert[0] == '{' && !wert.StartsWith("{}", StringComparison.Ordinal);

  /// <summary>Das wörtliche <c>{}</c> nimmt die Erweiterung weg.</summary>
  public static string Woertlich(string wert) => wert.StartsWith("{}", StringComparison.Ordinal) ? wert.Substring(2) : wert;

  /// <summary>Liest eine Erweiterung; <c>null</c> und Stelle sowie Meldung gesetzt, wenn sie nicht stimmt.</summary>
  public static Erweiterung? Lies(string wert, out int fehlerStelle, out string fehler)
  {
    var i = 0;
    fehlerStelle = 0;
    fehler = "";
    var e = LiesErweiterung(wert, ref i, 0, ref fehlerStelle, ref fehler);
    if (e == null) return null;
    Leerraum(wert, ref i);
    // Only whitespace may follow the outer closing brace.
    if (i < wert.Length) { fehlerStelle = i; fehler = "Nach der schliessenden Klammer darf nichts mehr stehen."; return null; }
    return e;
  }

  private static Erweiterung? LiesErweiterung(string s, ref int i, int tiefe, ref int fehlerStelle, ref string fehler)
  {
    // The outer extension is depth 0, so at most 8 levels in all are read; this also bounds the
    // recursion.
    if (tiefe >= 8) return Fehler(i, "Markup-Erweiterungen dürfen höchstens 8 Stufen tief geschachtelt sein.", ref fehlerStelle, ref fehler);
    // The position of '{' becomes the extension's Stelle.
    var anfang = i;
    if (i >= s.Length || s[i] != '{') return Fehler(i, "„{“ erwartet.", ref fehlerStelle, ref fehler);
    i++;
    Leerraum(s, ref i);
    var anNr = i;
    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == ':' || s[i] == '.')) i++;
    if (i == anNr) return Fehler(i, "Name der Markup-Erweiterung erwartet.", ref fehlerStelle, ref fehler);
    var name = s.Substring(anNr, i - anNr);
    var trenner = name.IndexOf(':');
    var e = trenner < 0 ? new Erweiterung("", name, anfang) : new Erweiterung(name.Substring(0, trenner), name.Substring(trenner + 1), anfang);
    // The name is split at the first ':'. A second ':' stays in Name and is rejected, as is an
    // empty name after a trailing ':'.
    if (e.Name.Length == 0 || e.Name.IndexOf(':') >= 0) return Fehler(anNr, $"Ungültiger Name „{name}“.", ref fehlerStelle, ref fehler);
    Leerraum(s, ref i);
    var erste = true;
    while (true)
    {
      if (i >= s.Length) return Fehler(i, "„}“ fehlt.", ref fehlerStelle, ref fehler);
      if (s[i] == '}') { i++; return e; }
      if (!erste)
      {
        if (s[i] != ',') return Fehler(i, "„,“ oder „}“ erwartet.", ref fehlerStelle, ref fehler);
        i++;
        Leerraum(s, ref i);
      }
      erste = false;
      // Das Argument: entweder <c>Name = Wert</c>, dann benannt, sonst ein Positionsargument;
      // beginnt der Wert mit „{“, ist er eine verschachtelte Erweiterung.
      var argAnfang = i;
      var namensAnfang = i;
      // Look ahead without moving i: the word is a key only if '=' follows it. Otherwise the same
      // characters are read again as positional text. Keys allow no ':'.
      var p = i;
      while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_' || s[p] == '.')) p++;
      var ruecklauf = p;
      Leerraum(s, ref ruecklauf);
      string? schluessel = null;
      if (p > i && ruecklauf < s.Length && s[ruecklauf] == '=')
      {
        schluessel = s.Substring(i, p - i);
        i = ruecklauf + 1;
        Leerraum(s, ref i);
        // From here argAnfang points at the value, while namensAnfang keeps the key's position for
        // the duplicate message.
        argAnfang = i;
      }
      ErwArgument arg;
      if (i < s.Length && s[i] == '{')
      {
        var inner = LiesErweiterung(s, ref i, tiefe + 1, ref fehlerStelle, ref fehler);
        if (inner == null) return null;
        arg = new ErwArgument(null, inner, argAnfang);
      }
      else
      {
        var wert = LiesText(s, ref i, ref fehlerStelle, ref fehler);
        if (wert == null) return null;
        // An empty value is allowed for a named argument or when written as quotes, e.g. ''. An
        // unquoted empty positional argument is an error.
        if (schluessel == null && wert.Length == 0
            && !(argAnfang < s.Length && (s[argAnfang] == '\'' || s[argAnfang] == '"')))
          return Fehler(argAnfang, "Ein Positionsargument darf nicht leer sein.", ref fehlerStelle, ref fehler);
        arg = new ErwArgument(wert, null, argAnfang);
      }
      Leerraum(s, ref i);
      if (schluessel == null)
      {
        // Once a named argument has been read, no positional one may follow.
        if (e.Benannt.Count > 0) return Fehler(argAnfang, "Positionsargumente stehen vor benannten.", ref fehlerStelle, ref fehler);
        e.Positionen.Add(arg);
      }
      else
      {
        // Keys are compared ordinally, so case matters.
        if (e.Hole(schluessel) != null) return Fehler(namensAnfang, $"„{schluessel}“ steht doppelt.", ref fehlerStelle, ref fehler);
        e.Benannt.Add(new System.Collections.Generic.KeyValuePair<string, ErwArgument>(schluessel, arg));
      }
    }
  }

  private static string? LiesText(string s, ref int i, ref int fehlerStelle, ref string fehler)
  {
    if (i < s.Length && (s[i] == '\'' || s[i] == '"'))
    {
      var q = s[i];
      var stelle = i++;
      var sb = new StringBuilder();
      while (i < s.Length && s[i] != q)
      {
        // A backslash takes the next character literally, including the quote. A backslash as the
        // last character is kept itself.
        if (s[i] == '\\' && i + 1 < s.Length) i++;
        sb.Append(s[i++]);
      }
      // An unclosed quote is reported at the opening quote.
      if (i >= s.Length) { Fehler(stelle, "Das Anführungszeichen wird nicht geschlossen.", ref fehlerStelle, ref fehler); return null; }
      i++;
      return sb.ToString();
    }
    var roh = new StringBuilder();
    while (i < s.Length && s[i] != ',' && s[i] != '}')
    {
      if (s[i] == '{') { Fehler(i, "Eine Klammer „{“ mitten im Text muss mit „\\“ maskiert werden.", ref fehlerStelle, ref fehler); return null; }
      if (s[i] == '\\' && i + 1 < s.Length) i++;
      roh.Append(s[i++]);
    }
    // Only unquoted text is trimmed; quoted text keeps its whitespace.
    return roh.ToString().Trim();
  }

  private static void Leerraum(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

  private static Erweiterung? Fehler(int stelle, string text, ref int fehlerStelle, ref string fehler)
  {
    fehlerStelle = stelle;
    fehler = text;
    return null;
  }
}

/// <summary>Eine Erweiterung, rekursiv: <c>{Erw Positionswert, SchlNr={Inner}, SchlWort=Wert}</c>.</summary>
internal sealed class Erweiterung
{
  public Erweiterung(string praefix, string name, int stelle) { Praefix = praefix; Name = name; Stelle = stelle; Positionen = new(); Benannt = new(); }
  public string Praefix { get; }
  public string Name { get; }
  /// <summary>Die Stelle der Erweiterung im Attributwert.</summary>
  public int Stelle { get; }
  /// <summary>Die Positionsargumente, in Reihenfolge.</summary>
  public List<ErwArgument> Positionen { get; }
  /// <summary>Die benannten Argumente.</summary>
  public List<KeyValuePair<string, ErwArgument>> Benannt { get; }
  /// <summary>Das benannte Argument oder <c>null</c>.</summary>
  public ErwArgument? Hole(string schluessel)
  {
    foreach (var p in Benannt) if (p.Key == schluessel) return p.Value;
    return null;
  }
}

/// <summary>Ein Argument einer Erweiterung: ein Wert oder eine verschachtelte Erweiterung.</summary>
internal sealed class ErwArgument
{
  public ErwArgument(string? text, Erweiterung? erweiterung, int stelle) { Text = text; Erweiterung = erweiterung; Stelle = stelle; }
  /// <summary>Der Wert; <c>null</c>, wenn eine Erweiterung an seiner Stelle steht.</summary>
  public string? Text { get; }
  /// <summary>Die verschachtelte Erweiterung oder <c>null</c>.</summary>
  public Erweiterung? Erweiterung { get; }
  /// <summary>Die Stelle im Attributwert.</summary>
  public int Stelle { get; }
}
