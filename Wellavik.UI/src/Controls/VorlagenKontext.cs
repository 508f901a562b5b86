using Wellavik.UI.Animation;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Kontext, in dem eine <see cref="ControlTemplate"/> baut: er kennt das Steuerelement (<see cref="Besitzer"/>),
/// nimmt die benannten Teile auf und hält die Werte der Teile mit den Eigenschaften des Steuerelements gleich, bis die
/// Vorlage ersetzt wird.
/// </summary>
public sealed class VorlagenKontext
{
	private readonly Dictionary<string, UIElement?> _teile = new(StringComparer.Ordinal);

	/// <summary>Die Abonnements auf dem Besitzer, die beim Ersetzen der Vorlage enden.</summary>
	private readonly List<IDisposable> _abos = [];

	/// <summary>Die berechneten Bindungen; sie werten nach einem Wechsel von Theme oder Ressourcen neu aus.</summary>
	private readonly List<Action> _berechnete = [];

	private bool _beendet;

	internal VorlagenKontext(Control besitzer)
	{
		Besitzer = besitzer;
		_abos.Add(besitzer.Abonniere(FrameworkElement.ThemeProperty, Aktualisiere));
	}

	/// <summary>Das Steuerelement, dessen Vorlage gebaut wird.</summary>
	public Control Besitzer { get; }

	/// <summary>Meldet <paramref name="element"/> als Teil unter <paramref name="name"/> an; liefert es zurück.</summary>
	/// <exception cref="ArgumentException">Der Name ist in dieser Vorlage schon vergeben.</exception>
	public T Teil<T>(string name, T element) where T : UIElement?
	{
		ArgumentException.ThrowIfNullOrEmpty(name);
		if (!_teile.TryAdd(name, element))
			throw new ArgumentException($"Die Vorlage von {Besitzer.GetType().Name} meldet den Teil „{name}“ zweimal an.", nameof(name));
		return element;
	}

	/// <summary>Hält <paramref name="eigenschaft"/> des Teils gleich mit <paramref name="quelle"/> des Besitzers.</summary>
	/// <param name="uebergang">Wenn angegeben, gleitet der Wert bei Änderungen dorthin.</param>
	public void Binde<T>(WellavikObject ziel, WellavikProperty<T> eigenschaft, WellavikProperty<T> quelle, Uebergang<T>? uebergang = null)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		ArgumentNullException.ThrowIfNull(eigenschaft);
		ArgumentNullException.ThrowIfNull(quelle);
		Schreibe(ziel, eigenschaft, Besitzer.GetValue(quelle), null);
		_abos.Add(Besitzer.Abonniere(quelle, (_, _, neu) => Schreibe(ziel, eigenschaft, neu, uebergang)));
	}

	/// <summary>
	/// Setzt <paramref name="eigenschaft"/> des Teils auf den von <paramref name="wert"/> berechneten Wert und rechnet
	/// neu, wenn sich eine der <paramref name="zustände"/> des Besitzers, sein Theme oder seine Ressourcen ändern.
	/// </summary>
	/// <param name="uebergang">Wenn angegeben, gleitet der Wert bei Änderungen dorthin.</param>
	public void Binde<T>(WellavikObject ziel, WellavikProperty<T> eigenschaft, Func<Control, T> wert, Uebergang<T>? uebergang = null, params WellavikProperty[] zustände)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		ArgumentNullException.ThrowIfNull(eigenschaft);
		ArgumentNullException.ThrowIfNull(wert);
		Schreibe(ziel, eigenschaft, wert(Besitzer), null);
		void neu() => Schreibe(ziel, eigenschaft, wert(Besitzer), uebergang);
		_berechnete.Add(neu);
		foreach (var zustand in zustände)
			_abos.Add(Besitzer.Abonniere(zustand, neu));
	}

	/// <summary>Der unter dem Namen gemeldete Teil, oder <see langword="null"/>.</summary>
	internal UIElement? Finde(string name) => _teile.GetValueOrDefault(name);

	/// <summary>Rechnet alle berechneten Bindungen neu.</summary>
	internal void Aktualisiere()
	{
		if (_beendet)
			return;
		foreach (var neu in _berechnete.ToArray())
			neu();
	}

	/// <summary>Beendet alle Bindungen; die Teile behalten ihre letzten Werte.</summary>
	internal void Beende()
	{
		_beendet = true;
		foreach (var abo in _abos)
			abo.Dispose();
		_abos.Clear();
		_berechnete.Clear();
	}

	private static void Schreibe<T>(WellavikObject ziel, WellavikProperty<T> eigenschaft, T wert, Uebergang<T>? uebergang)
	{
		if (uebergang is not null && ziel is UIElement element)
			element.Animiere(eigenschaft, wert, uebergang, Vorrang.Vorlage);
		else
			ziel.SetValue(eigenschaft, wert, Vorrang.Vorlage);
	}
}
