/*
 * Computes the points of a connector line between two node rectangles, ignoring other nodes.
 * Bestimme clears the caller's list, tries the orthogonal route if that routing is chosen, and
 * otherwise falls back to a straight segment between the two borders. Mitte over a point list then
 * finds the point halfway along the resulting polyline, measured with Laenge.
 */
using System;
using System.Collections.Generic;
using Wellavik.UI;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Wegbestimmung eines Verbindungsstrichs. Rein rechnerisch und ohne Knotenhindernisse.</summary>
internal static class Kantenweg
{
	public static void Bestimme(Rect quelle, Rect ziel, EdgeRouting fuehrung, List<Point> punkte)
	{
		punkte.Clear();
		// Rechtwinklig returns false only when the rectangles overlap on both axes, and only then
		// does the orthogonal case fall through to Gerade.
		if (fuehrung == EdgeRouting.Orthogonal
			&& Rechtwinklig(quelle, ziel, punkte))
		{
			return;
		}
		Gerade(quelle, ziel, punkte);
	}

	private static void Gerade(Rect quelle, Rect ziel, List<Point> punkte)
	{
		var q = Mitte(quelle);
		var z = Mitte(ziel);
		var dx = z.X - q.X;
		var dy = z.Y - q.Y;
		// Equal centres give no direction, so the list stays empty.
		if (dx == 0 && dy == 0)
		{
			return;
		}
		// Strahl aus der Mitte bis zur Rahmenkante, je Knoten.
		var tq = Austritt(quelle, dx, dy);
		var tz = Austritt(ziel, dx, dy);
		punkte.Add(new(q.X + dx * tq, q.Y + dy * tq));
		punkte.Add(new(z.X - dx * tz, z.Y - dy * tz));
	}

	private static double Austritt(Rect r, double dx, double dy)
	{
		// Ray parameter where the centre line leaves the rectangle, taken at the nearer of the
		// side and top/bottom edges: width 100, height 40, dx 200 and dy 50 give min(0.25, 0.4) =
		// 0.25, a side edge.
		return Math.Min(
			dx == 0 ? double.MaxValue : r.Width / 2 / Math.Abs(dx),
			dy == 0 ? double.MaxValue : r.Height / 2 / Math.Abs(dy));
	}

	private static bool Rechtwinklig(Rect q, Rect z, List<Point> punkte)
	{
		// Nebeneinander: waagrecht hinaus, bei Höhenversatz mit Knick in der Mitte.
		if (z.X >= q.Right || z.Right <= q.X)
		{
			var rechts = z.X >= q.Right;
			var y = q.Y + q.Height / 2;
			var kq = rechts ? q.Right : q.X;
			var kz = rechts ? z.X : z.Right;
			var x = (kq + kz) / 2;
			var yz = z.Y + z.Height / 2;
			punkte.Add(new(kq, y));
			// Equal centre heights need no bend, leaving just two points.
			if (y != yz)
			{
				punkte.Add(new(x, y));
				punkte.Add(new(x, yz));
			}
			punkte.Add(new(kz, yz));
			return true;
		}

		// Untereinander: senkrecht hinaus, bei Seitenversatz mit Knick in der Mitte.
		if (z.Y >= q.Bottom || z.Bottom <= q.Y)
		{
			var unten = z.Y >= q.Bottom;
			var x = q.X + q.Width / 2;
			var kq = unten ? q.Bottom : q.Y;
			var kz = unten ? z.Y : z.Bottom;
			var y = (kq + kz) / 2;
			var xz = z.X + z.Width / 2;
			punkte.Add(new(x, kq));
			if (x != xz)
			{
				punkte.Add(new(x, y));
				punkte.Add(new(xz, y));
			}
			punkte.Add(new(xz, kz));
			return true;
		}

		// Überlappend: lieber die Gerade.
		return false;
	}

	private static Point Mitte(Rect r)
		=> new(r.X + r.Width / 2, r.Y + r.Height / 2);

	public static Point Mitte(List<Point> punkte)
	{
		var gesamt = 0.0;
		for (var i = 1; i < punkte.Count; i++)
		{
			gesamt += Laenge(punkte[i - 1], punkte[i]);
		}
		var rest = gesamt / 2;
		for (var i = 1; i < punkte.Count; i++)
		{
			var strecke = Laenge(punkte[i - 1], punkte[i]);
			// Zero-length segments are skipped, so the division by strecke never divides by zero.
			if (rest <= strecke && strecke > 0)
			{
				var f = rest / strecke;
				return new(
					punkte[i - 1].X + (punkte[i].X - punkte[i - 1].X) * f,
					punkte[i - 1].Y + (punkte[i].Y - punkte[i - 1].Y) * f);
			}
			rest -= strecke;
		}
		return punkte.Count > 0 ? punkte[0] : default;
	}

	public static double Laenge(Point a, Point b)
		=> Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
}
