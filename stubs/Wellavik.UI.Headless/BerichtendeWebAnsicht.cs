// Stand-in für die Browser-Engine des Betriebssystems (hinter WebView): lädt nichts. Eine Adresse gilt als
// geladen, eine Datei nur, wenn es sie gibt; ein HTML-Text steht als „about:blank“ da, mit dem Titel aus
// seinem <title>. Jeder Gang endet im nächsten Durchlauf des Dispatchers; Skripte laufen keine. Jeder
// Schritt geht als eine Zeile an den Bericht des Host.
using System.Net;
using System.Text.RegularExpressions;
using Wellavik.UI.Dienste;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI.Headless;

/// <summary>Die Web-Ansicht, die Gänge nur nachspielt: Verlauf, Titel und Erfolg.</summary>
public sealed partial class BerichtendeWebAnsicht(TextWriter bericht) : IWebAnsicht
{
	private static readonly Uri LeereSeite = new("about:blank");
	private readonly Dispatcher _dispatcher = Dispatcher.Aktuell ?? throw new InvalidOperationException("Dieser Thread hat keinen Dispatcher.");
	private readonly List<(Uri Adresse, string Titel)> _verlauf = [];
	private int _stelle = -1;
	private int _gang;
	private bool _gestoppt;

	/// <inheritdoc/>
	public Uri Adresse => _stelle >= 0 ? _verlauf[_stelle].Adresse : LeereSeite;

	/// <inheritdoc/>
	public string Titel => _stelle >= 0 ? _verlauf[_stelle].Titel : "";

	/// <inheritdoc/>
	public bool KannZurueck => _stelle > 0;

	/// <inheritdoc/>
	public bool KannVor => _stelle < _verlauf.Count - 1;

	/// <inheritdoc/>
	public event Action<WebNavigationArgs>? Navigiert;

	/// <inheritdoc/>
	public event Action<Uri, bool>? Geladen;

	/// <summary>Die Seite schickt keine Nachrichten: sie führt keine Skripte aus.</summary>
	public event Action<string>? NachrichtEmpfangen { add { } remove { } }

	/// <inheritdoc/>
	public void Navigiere(Uri ziel) => Gehe(ziel, ziel.ToString(), _stelle + 1, true);

	/// <inheritdoc/>
	public void ZeigeHtml(string html)
	{
		Match titel = TitelMuster().Match(html);
		Gehe(LeereSeite, titel.Success ? WebUtility.HtmlDecode(titel.Groups[1].Value).Trim() : LeereSeite.ToString(), _stelle + 1, true);
	}

	/// <inheritdoc/>
	public void Zurueck()
	{
		if (KannZurueck)
			Gehe(_verlauf[_stelle - 1].Adresse, _verlauf[_stelle - 1].Titel, _stelle - 1, false);
	}

	/// <inheritdoc/>
	public void Vor()
	{
		if (KannVor)
			Gehe(_verlauf[_stelle + 1].Adresse, _verlauf[_stelle + 1].Titel, _stelle + 1, false);
	}

	/// <inheritdoc/>
	public void Neuladen()
	{
		if (_stelle >= 0)
			Gehe(Adresse, Titel, _stelle, false);
	}

	/// <inheritdoc/>
	public void Stopp() => _gestoppt = true;

	/// <inheritdoc/>
	public Task<string> FuehreSkriptAus(string skript)
	{
		bericht.WriteLine("Web: Skript nicht unterstützt");
		return Task.FromException<string>(new NotSupportedException("Die Web-Ansicht des kopflosen Host führt keine Skripte aus."));
	}

	/// <inheritdoc/>
	public void SendeNachricht(string nachricht) => bericht.WriteLine($"Web: Nachricht an die Seite: {nachricht}");

	/// <summary>Es gibt keinen Bildschirm, auf dem die Ansicht liegen könnte.</summary>
	public void SetzeLage(Rect lage, Rect sichtbar, bool zeigen) { }

	/// <inheritdoc/>
	public void Dispose()
	{
		_gang++;
		bericht.WriteLine("Web: geschlossen");
	}

	/// <summary>
	/// Beginnt einen Gang: <see cref="Navigiert"/> sofort, <see cref="Geladen"/> im nächsten Durchlauf, wenn kein
	/// neuerer Gang ihn verdrängt hat. Ein abgebrochener oder gestoppter Gang lässt die Ansicht, wo sie ist.
	/// </summary>
	private void Gehe(Uri ziel, string titel, int stelle, bool neu)
	{
		bericht.WriteLine($"Web: Gang zu {ziel}");
		WebNavigationArgs e = new(ziel);
		Navigiert?.Invoke(e);
		int gang = ++_gang;
		_gestoppt = false;
		_dispatcher.Post(DispatcherPrioritaet.Normal, () =>
		{
			if (gang != _gang)
				return;
			if (e.Cancel || _gestoppt)
			{
				bericht.WriteLine($"Web: Gang zu {ziel} abgebrochen");
				Geladen?.Invoke(Adresse, false);
				return;
			}
			if (neu)
			{
				_verlauf.RemoveRange(stelle, _verlauf.Count - stelle);
				_verlauf.Add((ziel, titel));
			}
			_stelle = stelle;
			bool erreicht = !ziel.IsFile || File.Exists(ziel.LocalPath);
			bericht.WriteLine(erreicht ? $"Web: geladen {ziel} „{titel}“" : $"Web: nicht erreichbar {ziel}");
			Geladen?.Invoke(ziel, erreicht);
		});
	}

	[GeneratedRegex("<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
	private static partial Regex TitelMuster();
}
