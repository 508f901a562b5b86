/*
 * Supplies the HTML flavour of the XML highlighter's completion, using one shared instance. Fixed
 * tag and attribute names feed the base class's suggestion list and name set, and value choices
 * are offered when the base asks about a specific attribute. Both word lists are space-separated
 * constants that Teile splits on demand, and the results are cached on first use.
 */
namespace Wellavik.UI.Controls;

/// <summary>HTML als Ableitung von <see cref="XmlSprache"/> mit Vorschlägen für Tags, Attribute und Attributwerte.</summary>
public sealed class HtmlSprache : XmlSprache
{
	private const string Tags = "a abbr address area article aside audio b base blockquote body br button canvas caption cite code col colgroup data datalist dd del details dfn dialog div dl dt em embed fieldset figcaption figure footer form h1 h2 h3 h4 h5 h6 head header hr html i iframe img input ins kbd label legend li link main map mark menu meta meter nav noscript object ol optgroup option output p param picture pre progress q rp rt ruby s samp script section select slot small source span strong style sub summary sup table tbody td template textarea tfoot th thead time title tr track u ul var video wbr";
	private const string Attribute = "accept action alt async autocomplete autofocus autoplay charset checked class cols colspan content contenteditable controls coords data datetime default defer dir disabled download draggable enctype for form height href hreflang id lang list loop max maxlength media method min minlength multiple muted name novalidate open pattern placeholder poster preload readonly rel required reversed role rows rowspan selected sizes span spellcheck src srcset start step style tabindex target title translate type value width wrap aria-label aria-hidden aria-expanded aria-controls aria-current role";
	/// <summary>
	/// Keys are compared ordinally, so only exact lower-case attribute names find a value list.
	/// Each value string is split into separate suggestions, so "get post dialog" yields three.
	/// </summary>
	private static readonly Dictionary<string, string> AttributWerteKarte = new(StringComparer.Ordinal)
	{
		["type"] = "text password email number tel url search checkbox radio submit button reset file date time color range hidden",
		["method"] = "get post dialog",
		["target"] = "_blank _self _parent _top",
		["rel"] = "stylesheet icon canonical nofollow noopener noreferrer preload prefetch alternate author help license next prev",
		["dir"] = "ltr rtl auto",
		["loading"] = "lazy eager",
		["crossorigin"] = "anonymous use-credentials",
		["autocomplete"] = "on off",
		["contenteditable"] = "true false",
		["draggable"] = "true false",
		["spellcheck"] = "true false",
		["translate"] = "yes no",
		["preload"] = "none metadata auto",
		["wrap"] = "soft hard",
		["enctype"] = "application/x-www-form-urlencoded multipart/form-data text/plain",
		["referrerpolicy"] = "no-referrer origin same-origin strict-origin unsafe-url",
		["aria-hidden"] = "true false",
		["aria-expanded"] = "true false",
		["aria-current"] = "page step location date time true false",
	};

	/// <summary>
	/// Built on the first suggestion request and reused afterwards; the private constructor means
	/// only the Html instance creates it.
	/// </summary>
	private CodeVorschlag[]? _feste;
	/// <summary>
	/// Static, filled by FesteNamen on its first call and returned unchanged afterwards.
	/// </summary>
	private static HashSet<string>? _namen;

	private HtmlSprache()
		: base("HTML")
	{
	}

	public static HtmlSprache Html { get; } = new();

	private protected override void AttributWerte(string attribut, List<CodeVorschlag> ziel)
	{
		// An attribute without an entry adds nothing, leaving the target list as the caller passed
		// it.
		if (AttributWerteKarte.TryGetValue(attribut, out string? werte))
		{
			Vorschlagshilfe.AusListe(Teile(werte), CodeVorschlagArt.Text, ziel);
		}
	}

	private protected override void EigeneVorschlaege(List<CodeVorschlag> ziel)
	{
		// Tags come first in the concatenation, so DistinctBy keeps the keyword entry for a word
		// in both lists, such as "form" or "title". The duplicate "role" in the attribute list
		// also collapses to one entry. The result is sorted ordinally, so "a" comes before "abbr".
		_feste ??= Teile(Tags).Select(static w => new CodeVorschlag(w, CodeVorschlagArt.Schluesselwort))
			.Concat(Teile(Attribute).Select(static w => new CodeVorschlag(w, CodeVorschlagArt.Variable)))
			.DistinctBy(static v => v.Text, StringComparer.Ordinal).OrderBy(static v => v.Text, StringComparer.Ordinal).ToArray();
		ziel.AddRange(_feste);
	}

	private protected override HashSet<string> FesteNamen()
	{
		if (_namen is { } namen)
		{
			return namen;
		}

		// The set uses ordinal string equality, and words present in both lists are stored once.
		namen = [];
		foreach (string wort in Teile(Tags))
		{
			namen.Add(wort);
		}

		foreach (string wort in Teile(Attribute))
		{
			namen.Add(wort);
		}

		return _namen = namen;
	}

	private static string[] Teile(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
