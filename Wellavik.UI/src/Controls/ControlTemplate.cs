namespace Wellavik.UI.Controls;

/// <summary>
/// Die Vorlage eines <see cref="Control"/>: eine Fabrik, die für ein Steuerelement den Baum seines Aussehens baut.
/// Die Teile meldet sie beim <see cref="VorlagenKontext"/> an, die Werte des Steuerelements bindet sie dort an.
/// </summary>
public sealed class ControlTemplate
{
	private readonly Type _zieltyp;
	private readonly Func<Control, VorlagenKontext, UIElement?> _baue;

	private ControlTemplate(Type zieltyp, Func<Control, VorlagenKontext, UIElement?> baue)
	{
		_zieltyp = zieltyp;
		_baue = baue;
	}

	/// <summary>Die Vorlage für Steuerelemente vom Typ <typeparamref name="T"/> und seinen Ableitungen.</summary>
	/// <param name="baue">Baut aus dem Steuerelement und dem Kontext die Wurzel des Aussehens.</param>
	public static ControlTemplate Fuer<T>(Func<T, VorlagenKontext, UIElement?> baue) where T : Control
	{
		ArgumentNullException.ThrowIfNull(baue);
		return new ControlTemplate(typeof(T), (c, k) => baue((T)c, k));
	}

	/// <summary>Baut den Baum für <paramref name="besitzer"/>.</summary>
	/// <exception cref="InvalidOperationException">Die Vorlage passt nicht auf den Typ oder liefert kein Element.</exception>
	internal UIElement Baue(Control besitzer, VorlagenKontext kontext)
	{
		if (!_zieltyp.IsInstanceOfType(besitzer))
			throw new InvalidOperationException($"Die Vorlage für {_zieltyp.Name} passt nicht auf {besitzer.GetType().Name}.");
		return _baue(besitzer, kontext) ?? throw new InvalidOperationException($"Die Vorlage für {_zieltyp.Name} hat kein Element geliefert.");
	}
}
