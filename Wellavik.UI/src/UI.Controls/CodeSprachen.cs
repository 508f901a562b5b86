/*
 * Picks the syntax language from the extension of a file name or path, ignoring case; unknown or
 * missing extensions give null.
 */
namespace Wellavik.UI.Controls;

public static class CodeSprachen
{
	public static ICodeSprache? NachDateiname(string pfadOderName)
	{
		if (string.IsNullOrEmpty(pfadOderName))
		{
			return null;
		}

		string endung = Endung(pfadOderName);
		return endung switch
		{
			"cs" or "csx" => CSharpSprache.CSharp,
			"sql" => SqlSprache.TSql,
			"json" or "jsonc" => JsonSprache.Json,
			"css" => CssSprache.Css,
			"yml" or "yaml" => YamlSprache.Yaml,
			"htm" or "html" or "xhtml" => HtmlSprache.Html,
			"xml" or "xsd" or "xsl" or "xslt" or "xaml" or "resx" or "csproj" or "vbproj" or "fsproj"
				or "props" or "targets" or "nuspec" or "manifest" or "config" or "svg" or "wxs" or "plist" or "slnx" => XmlSprache.Xml,
			_ => null
		};
	}

	private static string Endung(string pfad)
	{
		int punkt = pfad.LastIndexOf('.');
		// A trailing dot, or a dot followed later by a path separator as in "src.old/Makefile",
		// means there is no extension, so no language is found.
		if (punkt < 0 || punkt == pfad.Length - 1)
		{
			return "";
		}
		for (int i = punkt + 1; i < pfad.Length; i++)
		{
			if (pfad[i] is '/' or '\\')
			{
				return "";
			}
		}
		return pfad[(punkt + 1)..].ToLowerInvariant();
	}
}
