namespace Wellavik.UI.Media;

/// <summary>
/// Die aufgezeichneten Zeichenbefehle eines <see cref="Visual"/> oder eines ganzen Bildes:
/// die Übergabe an den Zeichner des Hosts. Nach <see cref="DrawingContext.Close"/> ändert
/// sich eine Liste nicht, bis sie als wiederverwendbarer Puffer erneut geöffnet wird.
/// </summary>
public sealed class DrawingList
{
	private readonly List<Zeichenbefehl> _befehle = [];
	private readonly bool _wiederverwendbar;

	private DrawingList(bool wiederverwendbar) => _wiederverwendbar = wiederverwendbar;

	/// <summary>Die leere Liste; sie kann nicht geöffnet werden.</summary>
	public static DrawingList Empty { get; } = new(false);

	/// <summary>Eine neue Liste, die ein <see cref="DrawingContext"/> öffnen und immer wieder neu füllen kann.</summary>
	public static DrawingList CreateReusable() => new(true);

	/// <summary>Die Befehle in ihrer Reihenfolge.</summary>
	public IReadOnlyList<Zeichenbefehl> Befehle => _befehle;

	/// <summary>Ob die Liste gerade aufgenommen wird.</summary>
	internal bool Offen { get; private set; }

	internal void Oeffne()
	{
		if (!_wiederverwendbar)
		{
			throw new InvalidOperationException("Diese Zeichnung ist nicht wiederverwendbar (DrawingList.CreateReusable).");
		}
		if (Offen)
		{
			throw new InvalidOperationException("Die Zeichnung wird schon aufgenommen.");
		}
		_befehle.Clear();
		Offen = true;
	}

	internal void Fuege(Zeichenbefehl befehl) => _befehle.Add(befehl);

	internal void Schliesse() => Offen = false;
}
