// Stand-in für die Zwischenablage des Betriebssystems: Text und benannte Formate im Speicher, geteilt
// von allen Fenstern des kopflosen Host.
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Headless;

/// <summary>Die Zwischenablage im Speicher.</summary>
public sealed class SpeicherZwischenablage : IZwischenablageFormate
{
	private readonly Dictionary<string, string> _formate = new();
	private string? _text;

	/// <inheritdoc/>
	public string? LeseText() => _text;

	/// <inheritdoc/>
	public bool SchreibeText(ReadOnlySpan<char> text)
	{
		_text = text.ToString();
		_formate.Clear();
		return true;
	}

	/// <inheritdoc/>
	public string? LeseFormat(string format) => _formate.GetValueOrDefault(format);

	/// <inheritdoc/>
	public bool SchreibeFormate(ReadOnlySpan<char> text, IReadOnlyList<(string format, string wert)> formate)
	{
		SchreibeText(text);
		foreach ((string format, string wert) in formate)
			_formate[format] = wert;
		return true;
	}
}
