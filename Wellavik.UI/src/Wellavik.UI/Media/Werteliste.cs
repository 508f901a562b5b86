using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using Wellavik.UI.Shapes;

namespace Wellavik.UI.Media;

/// <summary>
/// Eine Liste von Werten, der Formen folgen: jede Änderung ruft die Beobachter
/// (<see cref="IWertelistenBeobachter"/>), höchstens <see cref="WellavikObject.MaxBaumTiefe"/> zugleich.
/// </summary>
public abstract class Werteliste<T> : Collection<T>
{
	private readonly List<IWertelistenBeobachter> _beobachter = [];

	private protected Werteliste() : base(new List<T>())
	{
	}

	/// <summary>Die Werte als Ausschnitt; gültig bis zur nächsten Änderung.</summary>
	public ReadOnlySpan<T> AsSpan() => CollectionsMarshal.AsSpan((List<T>)Items);

	/// <summary>Nimmt <paramref name="beobachter"/> auf; <c>false</c>, wenn die Liste schon die Höchstzahl hat.</summary>
	public bool Beobachte(IWertelistenBeobachter beobachter)
	{
		lock (_beobachter)
		{
			if (_beobachter.Contains(beobachter))
			{
				return true;
			}
			if (_beobachter.Count >= WellavikObject.MaxBaumTiefe)
			{
				return false;
			}
			_beobachter.Add(beobachter);
			return true;
		}
	}

	/// <summary>Entlässt <paramref name="beobachter"/>.</summary>
	public void Vergiss(IWertelistenBeobachter beobachter)
	{
		lock (_beobachter)
		{
			_beobachter.Remove(beobachter);
		}
	}

	protected override void InsertItem(int index, T item)
	{
		base.InsertItem(index, item);
		Melde();
	}

	protected override void SetItem(int index, T item)
	{
		base.SetItem(index, item);
		Melde();
	}

	protected override void RemoveItem(int index)
	{
		base.RemoveItem(index);
		Melde();
	}

	protected override void ClearItems()
	{
		base.ClearItems();
		Melde();
	}

	private void Melde()
	{
		IWertelistenBeobachter[] alle;
		lock (_beobachter)
		{
			if (_beobachter.Count == 0)
			{
				return;
			}
			alle = [.. _beobachter];
		}
		foreach (var beobachter in alle)
		{
			beobachter.WertelisteGeaendert(this);
		}
	}
}

/// <summary>Die Punkte einer <see cref="Shapes.Polyline"/> oder eines <see cref="Shapes.Polygon"/>.</summary>
public sealed class PointCollection : Werteliste<Point>
{
}

/// <summary>Eine Zahlenliste, etwa das Strichmuster einer Form.</summary>
public sealed class DoubleCollection : Werteliste<double>
{
}
