namespace Wellavik.UI.Media;

/// <summary>
/// Eine Geometrie aus Figuren: eine Folge von <see cref="PathVerb">Befehlen</see> und ihren
/// Punkten. Jede Figur beginnt mit <see cref="PathVerb.MoveTo"/>; gefüllt wird nach
/// <see cref="FillRule"/>, offene Figuren gelten dabei als geschlossen.
/// </summary>
/// <remarks>
/// Geometrien sind unveränderlich, außer dem <see cref="EigenerPuffer">eigenen Puffer</see>
/// eines Elements, den es selbst neu füllt.
/// </remarks>
public sealed class PathGeometry
{
	/// <summary>Der Steuerabstand, mit dem vier kubische Kurven einen Kreis annähern.</summary>
	internal const double Kappa = 0.5522847498307936;

	/// <summary>Die Toleranz beim Ebnen der Kurven für Treffertests.</summary>
	private const double Toleranz = 0.05;

	private PathVerb[] _befehle;
	private Point[] _punkte;
	private int _befehlZahl;
	private int _punktZahl;
	private Rect? _grenzen;

	/// <summary>
	/// Die Geometrie aus den Befehlen und ihren Punkten; beide Felder werden übernommen,
	/// nicht kopiert.
	/// </summary>
	/// <exception cref="ArgumentException">Die Zahl der Punkte passt nicht zu den Befehlen.</exception>
	public PathGeometry(PathVerb[] verbs, Point[] points, FillRule fillRule)
	{
		ArgumentNullException.ThrowIfNull(verbs);
		ArgumentNullException.ThrowIfNull(points);
		var noetig = 0;
		foreach (var befehl in verbs)
		{
			noetig += PunkteVon(befehl);
		}
		if (noetig != points.Length)
		{
			throw new ArgumentException($"Die Befehle brauchen {noetig} Punkte, gegeben sind {points.Length}.", nameof(points));
		}
		_befehle = verbs;
		_punkte = points;
		_befehlZahl = verbs.Length;
		_punktZahl = points.Length;
		FillRule = fillRule;
	}

	/// <summary>Die Füllregel.</summary>
	public FillRule FillRule { get; }

	/// <summary>Die Befehle in ihrer Folge.</summary>
	public ReadOnlySpan<PathVerb> Verbs => _befehle.AsSpan(0, _befehlZahl);

	/// <summary>Die Punkte aller Befehle hintereinander.</summary>
	public ReadOnlySpan<Point> Points => _punkte.AsSpan(0, _punktZahl);

	/// <summary>
	/// Das Rechteck um alle Punkte einschließlich der Kontrollpunkte; <see cref="Rect.Empty"/>
	/// ohne Punkte. Die genauen Grenzen der Kurven gibt <see cref="EngeGrenzen"/>.
	/// </summary>
	public Rect Bounds => _grenzen ??= Huelle(Points);

	/// <summary>Wie viele Punkte ein Befehl trägt.</summary>
	internal static int PunkteVon(PathVerb befehl) => befehl switch
	{
		PathVerb.MoveTo or PathVerb.LineTo => 1,
		PathVerb.QuadraticTo => 2,
		PathVerb.CubicTo => 3,
		_ => 0,
	};

	#region Erzeugung

	/// <summary>Das Rechteck als geschlossene Figur.</summary>
	public static PathGeometry Rectangle(Rect rechteck)
	{
		var g = new PathGeometry([], [], FillRule.NonZero, true);
		g.FuegeRechteck(rechteck);
		return g;
	}

	/// <summary>Das Rechteck mit elliptisch gerundeten Ecken der Halbachsen <paramref name="radiusX"/> und <paramref name="radiusY"/>, höchstens der halben Seite.</summary>
	public static PathGeometry RoundedRectangle(Rect rechteck, double radiusX, double radiusY)
	{
		var g = new PathGeometry([], [], FillRule.NonZero, true);
		var rx = Math.Min(Math.Max(radiusX, 0), rechteck.Width / 2);
		var ry = Math.Min(Math.Max(radiusY, 0), rechteck.Height / 2);
		g.FuegeRundrechteck(rechteck, rx, ry, rx, ry, rx, ry, rx, ry, true);
		return g;
	}

	/// <summary>Die Ellipse um <paramref name="mitte"/> mit den Halbachsen, aus vier kubischen Kurven.</summary>
	public static PathGeometry Ellipse(Point mitte, double radiusX, double radiusY)
	{
		var g = new PathGeometry([], [], FillRule.NonZero, true);
		var rechteck = new Rect(mitte.X - radiusX, mitte.Y - radiusY, 2 * radiusX, 2 * radiusY);
		g.FuegeRundrechteck(rechteck, radiusX, radiusY, radiusX, radiusY, radiusX, radiusY, radiusX, radiusY, true);
		return g;
	}

	/// <summary>Die offene Strecke von <paramref name="von"/> nach <paramref name="bis"/>.</summary>
	public static PathGeometry Linie(Point von, Point bis)
		=> new([PathVerb.MoveTo, PathVerb.LineTo], [von, bis], FillRule.NonZero);

	/// <summary>
	/// Ein leerer Puffer, den sein Eigentümer immer wieder neu füllt (etwa mit
	/// <see cref="CornerRadius.FuelleUmriss"/>); Platz für <paramref name="figuren"/> Rechtecke,
	/// <paramref name="rund"/> mit gerundeten Ecken.
	/// </summary>
	public static PathGeometry EigenerPuffer(bool rund, int figuren = 1, FillRule fillRule = FillRule.NonZero)
	{
		figuren = Math.Max(figuren, 1);
		return new PathGeometry(
			new PathVerb[figuren * (rund ? 10 : 5)],
			new Point[figuren * (rund ? 17 : 4)],
			fillRule,
			true);
	}

	// Ein leerer Puffer mit Platz für die Befehle und Punkte.
	private PathGeometry(PathVerb[] befehle, Point[] punkte, FillRule regel, bool _)
	{
		_befehle = befehle;
		_punkte = punkte;
		FillRule = regel;
	}

	/// <summary>Diese Geometrie unter der Matrix <paramref name="matrix"/>.</summary>
	public PathGeometry Transformiert(Matrix matrix)
	{
		var punkte = Points.ToArray();
		for (var i = 0; i < punkte.Length; i++)
		{
			punkte[i] = matrix.Transform(punkte[i]);
		}
		return new PathGeometry(Verbs.ToArray(), punkte, FillRule);
	}

	#endregion

	#region Füllen des eigenen Puffers

	/// <summary>Leert den Puffer.</summary>
	internal void Leere()
	{
		_befehlZahl = 0;
		_punktZahl = 0;
		_grenzen = null;
	}

	internal void Befehl(PathVerb befehl, Point a = default, Point b = default, Point c = default)
	{
		var zahl = PunkteVon(befehl);
		if (_befehlZahl == _befehle.Length)
		{
			Array.Resize(ref _befehle, Math.Max(8, _befehle.Length * 2));
		}
		if (_punktZahl + zahl > _punkte.Length)
		{
			Array.Resize(ref _punkte, Math.Max(_punktZahl + zahl, _punkte.Length * 2));
		}
		_befehle[_befehlZahl++] = befehl;
		if (zahl > 0)
		{
			_punkte[_punktZahl++] = a;
		}
		if (zahl > 1)
		{
			_punkte[_punktZahl++] = b;
		}
		if (zahl > 2)
		{
			_punkte[_punktZahl++] = c;
		}
		_grenzen = null;
	}

	/// <summary>Fügt das Rechteck als Figur im Uhrzeigersinn an.</summary>
	internal void FuegeRechteck(Rect r)
	{
		Befehl(PathVerb.MoveTo, new Point(r.Left, r.Top));
		Befehl(PathVerb.LineTo, new Point(r.Right, r.Top));
		Befehl(PathVerb.LineTo, new Point(r.Right, r.Bottom));
		Befehl(PathVerb.LineTo, new Point(r.Left, r.Bottom));
		Befehl(PathVerb.Close);
	}

	/// <summary>
	/// Fügt das Rechteck mit elliptischen Ecken (je Halbachse x und y, im Uhrzeigersinn ab
	/// oben links) als Figur an; <paramref name="rechtsrum"/> bestimmt den Umlaufsinn.
	/// </summary>
	internal void FuegeRundrechteck(Rect r,
		double olx, double oly, double orx, double ory, double urx, double ury, double ulx, double uly, bool rechtsrum)
	{
		double l = r.Left, o = r.Top, re = r.Right, u = r.Bottom;
		var k = Kappa;
		if (rechtsrum)
		{
			Befehl(PathVerb.MoveTo, new Point(l + olx, o));
			Befehl(PathVerb.LineTo, new Point(re - orx, o));
			Ecke(new Point(re - orx + orx * k, o), new Point(re, o + ory - ory * k), new Point(re, o + ory), orx, ory);
			Befehl(PathVerb.LineTo, new Point(re, u - ury));
			Ecke(new Point(re, u - ury + ury * k), new Point(re - urx + urx * k, u), new Point(re - urx, u), urx, ury);
			Befehl(PathVerb.LineTo, new Point(l + ulx, u));
			Ecke(new Point(l + ulx - ulx * k, u), new Point(l, u - uly + uly * k), new Point(l, u - uly), ulx, uly);
			Befehl(PathVerb.LineTo, new Point(l, o + oly));
			Ecke(new Point(l, o + oly - oly * k), new Point(l + olx - olx * k, o), new Point(l + olx, o), olx, oly);
		}
		else
		{
			Befehl(PathVerb.MoveTo, new Point(l + olx, o));
			Ecke(new Point(l + olx - olx * k, o), new Point(l, o + oly - oly * k), new Point(l, o + oly), olx, oly);
			Befehl(PathVerb.LineTo, new Point(l, u - uly));
			Ecke(new Point(l, u - uly + uly * k), new Point(l + ulx - ulx * k, u), new Point(l + ulx, u), ulx, uly);
			Befehl(PathVerb.LineTo, new Point(re - urx, u));
			Ecke(new Point(re - urx + urx * k, u), new Point(re, u - ury + ury * k), new Point(re, u - ury), urx, ury);
			Befehl(PathVerb.LineTo, new Point(re, o + ory));
			Ecke(new Point(re, o + ory - ory * k), new Point(re - orx + orx * k, o), new Point(re - orx, o), orx, ory);
		}
		Befehl(PathVerb.Close);

		void Ecke(Point c1, Point c2, Point ende, double rx, double ry)
		{
			if (rx > 0 && ry > 0)
			{
				Befehl(PathVerb.CubicTo, c1, c2, ende);
			}
			else
			{
				Befehl(PathVerb.LineTo, ende);
			}
		}
	}

	#endregion

	#region Grenzen und Treffer

	private static Rect Huelle(ReadOnlySpan<Point> punkte)
	{
		if (punkte.Length == 0)
		{
			return Rect.Empty;
		}
		double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
		double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
		foreach (var p in punkte)
		{
			minX = Math.Min(minX, p.X);
			minY = Math.Min(minY, p.Y);
			maxX = Math.Max(maxX, p.X);
			maxY = Math.Max(maxY, p.Y);
		}
		return new Rect(minX, minY, maxX - minX, maxY - minY);
	}

	/// <summary>
	/// Die genauen Grenzen: die Endpunkte und die Extrempunkte der Kurven, ohne die
	/// Kontrollpunkte; <see cref="Rect.Empty"/> ohne Punkte.
	/// </summary>
	public Rect EngeGrenzen()
	{
		var befehle = Verbs;
		var punkte = Points;
		if (punkte.Length == 0)
		{
			return Rect.Empty;
		}
		double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
		double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
		var i = 0;
		var letzter = default(Point);
		foreach (var befehl in befehle)
		{
			switch (befehl)
			{
				case PathVerb.MoveTo:
				case PathVerb.LineTo:
					Nimm(punkte[i]);
					letzter = punkte[i++];
					break;
				case PathVerb.QuadraticTo:
				{
					Point c = punkte[i], e = punkte[i + 1];
					i += 2;
					Nimm(e);
					// Ableitung null: t = (p0 - p1) / (p0 - 2 p1 + p2)
					foreach (var t in (ReadOnlySpan<double>)[Wurzel2(letzter.X, c.X, e.X), Wurzel2(letzter.Y, c.Y, e.Y)])
					{
						if (t > 0 && t < 1)
						{
							Nimm(Quadratisch(letzter, c, e, t));
						}
					}
					letzter = e;
					break;
				}
				case PathVerb.CubicTo:
				{
					Point c1 = punkte[i], c2 = punkte[i + 1], e = punkte[i + 2];
					i += 3;
					Nimm(e);
					Span<double> stellen = stackalloc double[4];
					var zahl = Wurzeln3(letzter.X, c1.X, c2.X, e.X, stellen);
					zahl += Wurzeln3(letzter.Y, c1.Y, c2.Y, e.Y, stellen[zahl..]);
					for (var n = 0; n < zahl; n++)
					{
						Nimm(Kubisch(letzter, c1, c2, e, stellen[n]));
					}
					letzter = e;
					break;
				}
			}
		}
		return new Rect(minX, minY, maxX - minX, maxY - minY);

		void Nimm(Point p)
		{
			minX = Math.Min(minX, p.X);
			minY = Math.Min(minY, p.Y);
			maxX = Math.Max(maxX, p.X);
			maxY = Math.Max(maxY, p.Y);
		}

		static double Wurzel2(double a, double b, double c)
		{
			var n = a - 2 * b + c;
			return n == 0 ? -1 : (a - b) / n;
		}

		// Die Nullstellen der Ableitung einer kubischen Kurve in (0, 1).
		static int Wurzeln3(double p0, double p1, double p2, double p3, Span<double> ziel)
		{
			var a = -p0 + 3 * p1 - 3 * p2 + p3;
			var b = 2 * (p0 - 2 * p1 + p2);
			var c = p1 - p0;
			Span<double> t = [-1, -1];
			if (Math.Abs(a) < 1e-12)
			{
				if (b != 0)
				{
					t[0] = -c / b;
				}
			}
			else
			{
				var d = b * b - 4 * a * c;
				if (d >= 0)
				{
					var w = Math.Sqrt(d);
					t[0] = (-b + w) / (2 * a);
					t[1] = (-b - w) / (2 * a);
				}
			}
			var zahl = 0;
			foreach (var stelle in t)
			{
				if (stelle > 0 && stelle < 1)
				{
					ziel[zahl++] = stelle;
				}
			}
			return zahl;
		}
	}

	internal static Point Quadratisch(Point a, Point c, Point e, double t)
	{
		var s = 1 - t;
		return new Point(s * s * a.X + 2 * s * t * c.X + t * t * e.X, s * s * a.Y + 2 * s * t * c.Y + t * t * e.Y);
	}

	internal static Point Kubisch(Point a, Point c1, Point c2, Point e, double t)
	{
		var s = 1 - t;
		return new Point(
			s * s * s * a.X + 3 * s * s * t * c1.X + 3 * s * t * t * c2.X + t * t * t * e.X,
			s * s * s * a.Y + 3 * s * s * t * c1.Y + 3 * s * t * t * c2.Y + t * t * t * e.Y);
	}

	/// <summary>
	/// Die Figuren als Streckenzüge: je Figur die Punkte und ob sie geschlossen ist; Kurven
	/// werden bis auf <paramref name="toleranz"/> genau in Strecken zerlegt.
	/// </summary>
	internal List<(List<Point> Punkte, bool Geschlossen)> Ebne(double toleranz)
	{
		var figuren = new List<(List<Point>, bool)>();
		List<Point>? figur = null;
		var befehle = Verbs;
		var punkte = Points;
		var i = 0;
		var letzter = default(Point);
		var start = default(Point);
		foreach (var befehl in befehle)
		{
			switch (befehl)
			{
				case PathVerb.MoveTo:
					figur = [punkte[i]];
					figuren.Add((figur, false));
					start = letzter = punkte[i++];
					break;
				case PathVerb.LineTo:
					Beginne();
					figur!.Add(punkte[i]);
					letzter = punkte[i++];
					break;
				case PathVerb.QuadraticTo:
				{
					Beginne();
					Point c = punkte[i], e = punkte[i + 1];
					i += 2;
					var n = Teile(Abstand(letzter, c, e, c), toleranz);
					for (var k = 1; k <= n; k++)
					{
						figur!.Add(Quadratisch(letzter, c, e, (double)k / n));
					}
					letzter = e;
					break;
				}
				case PathVerb.CubicTo:
				{
					Beginne();
					Point c1 = punkte[i], c2 = punkte[i + 1], e = punkte[i + 2];
					i += 3;
					var n = Teile(Abstand(letzter, c1, c2, e), toleranz);
					for (var k = 1; k <= n; k++)
					{
						figur!.Add(Kubisch(letzter, c1, c2, e, (double)k / n));
					}
					letzter = e;
					break;
				}
				case PathVerb.Close:
					if (figur is not null)
					{
						figuren[^1] = (figur, true);
						figur = null;
					}
					letzter = start;
					break;
			}
		}
		return figuren;

		// Ein Befehl nach Close beginnt eine neue Figur am Anfang der geschlossenen.
		void Beginne()
		{
			if (figur is null)
			{
				figur = [letzter];
				figuren.Add((figur, false));
				start = letzter;
			}
		}

		static double Abstand(Point a, Point b, Point c, Point d)
			=> Math.Max(
				Math.Abs(a.X - 2 * b.X + c.X) + Math.Abs(a.Y - 2 * b.Y + c.Y),
				Math.Abs(b.X - 2 * c.X + d.X) + Math.Abs(b.Y - 2 * c.Y + d.Y));

		static int Teile(double kruemmung, double toleranz)
			=> double.IsFinite(kruemmung) ? Math.Clamp((int)Math.Ceiling(Math.Sqrt(kruemmung * 0.75 / toleranz)), 1, 256) : 1;
	}

	/// <summary>Ob der Punkt im Inneren liegt, nach <see cref="FillRule"/>.</summary>
	public bool Contains(Point punkt)
	{
		if (_punktZahl == 0 || !Bounds.Contains(punkt))
		{
			return false;
		}
		var umlauf = 0;
		var kreuzungen = 0;
		foreach (var (figur, _) in Ebne(Toleranz))
		{
			for (var i = 0; i < figur.Count; i++)
			{
				var a = figur[i];
				var b = figur[(i + 1) % figur.Count];
				if (a.Y <= punkt.Y)
				{
					if (b.Y > punkt.Y && Seite(a, b, punkt) > 0)
					{
						umlauf++;
						kreuzungen++;
					}
				}
				else if (b.Y <= punkt.Y && Seite(a, b, punkt) < 0)
				{
					umlauf--;
					kreuzungen++;
				}
			}
		}
		return FillRule == FillRule.EvenOdd ? (kreuzungen & 1) == 1 : umlauf != 0;

		static double Seite(Point a, Point b, Point p) => (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
	}

	/// <summary>Ob der Punkt auf der Kontur liegt, die <paramref name="stift"/> um die Figuren zieht.</summary>
	public bool StrokeContains(Pen stift, Point punkt)
	{
		ArgumentNullException.ThrowIfNull(stift);
		var halb = stift.Thickness / 2;
		if (_punktZahl == 0 || !(halb > 0))
		{
			return false;
		}
		var grenzen = Bounds;
		if (punkt.X < grenzen.Left - halb || punkt.X > grenzen.Right + halb
			|| punkt.Y < grenzen.Top - halb || punkt.Y > grenzen.Bottom + halb)
		{
			return false;
		}
		foreach (var (figur, geschlossen) in Ebne(Toleranz))
		{
			var strecken = geschlossen ? figur.Count : figur.Count - 1;
			if (figur.Count == 1 && Math.Abs(figur[0].X - punkt.X) <= halb && Math.Abs(figur[0].Y - punkt.Y) <= halb)
			{
				return stift.LineCap != PenLineCap.Flat;
			}
			for (var i = 0; i < strecken; i++)
			{
				if (AbstandZurStrecke(punkt, figur[i], figur[(i + 1) % figur.Count]) <= halb)
				{
					return true;
				}
			}
		}
		return false;
	}

	internal static double AbstandZurStrecke(Point p, Point a, Point b)
	{
		double dx = b.X - a.X, dy = b.Y - a.Y;
		var laenge2 = dx * dx + dy * dy;
		var t = laenge2 > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / laenge2, 0, 1) : 0;
		double nx = a.X + t * dx - p.X, ny = a.Y + t * dy - p.Y;
		return Math.Sqrt(nx * nx + ny * ny);
	}

	#endregion

	#region Pfaddaten

	/// <summary>
	/// Liest Pfaddaten wie SVG und WPF: <c>M L H V C S Q T A Z</c>, groß absolut, klein
	/// relativ, und vorne wahlweise <c>F0</c> (EvenOdd, die Vorgabe) oder <c>F1</c> (NonZero).
	/// Leerer Text gibt die leere Geometrie.
	/// </summary>
	/// <exception cref="FormatException">Die Pfaddaten sind ungültig.</exception>
	public static PathGeometry Parse(string daten)
	{
		ArgumentNullException.ThrowIfNull(daten);
		return new PfadLeser(daten).Lies(out var fehler) ?? throw new FormatException(fehler);
	}

	/// <summary>Wie <see cref="Parse"/>, aber <c>false</c> statt einer Ausnahme bei ungültigen Daten.</summary>
	public static bool TryParse(string? daten, out PathGeometry geometrie)
	{
		geometrie = daten is null ? null! : new PfadLeser(daten).Lies(out _)!;
		return geometrie is not null;
	}

	private ref struct PfadLeser
	{
		private readonly string _text;
		private int _stelle;

		public PfadLeser(string text)
		{
			_text = text;
			_stelle = 0;
		}

		public PathGeometry? Lies(out string? fehler)
		{
			fehler = null;
			var regel = FillRule.EvenOdd;
			Leerraum();
			if (_stelle < _text.Length && _text[_stelle] is 'F' or 'f')
			{
				_stelle++;
				Leerraum();
				if (_stelle >= _text.Length || _text[_stelle] is not ('0' or '1'))
				{
					fehler = $"Pfaddaten: nach F steht 0 oder 1, an Stelle {_stelle + 1}.";
					return null;
				}
				regel = _text[_stelle++] == '1' ? FillRule.NonZero : FillRule.EvenOdd;
			}
			var g = new PathGeometry([], [], regel, true);
			var aktuell = default(Point);
			var start = default(Point);
			var letzteKontrolle = default(Point);
			var letzterBefehl = ' ';
			var offen = false;
			Leerraum();
			while (_stelle < _text.Length)
			{
				var befehl = _text[_stelle];
				if (!char.IsLetter(befehl))
				{
					// Weitere Zahlen wiederholen den letzten Befehl, nach M als L.
					if (letzterBefehl == ' ' || char.ToUpperInvariant(letzterBefehl) == 'Z')
					{
						fehler = $"Pfaddaten: Befehl erwartet an Stelle {_stelle + 1}.";
						return null;
					}
					befehl = letzterBefehl switch { 'M' => 'L', 'm' => 'l', _ => letzterBefehl };
				}
				else
				{
					_stelle++;
				}
				if (g._befehlZahl == 0 && befehl is not ('M' or 'm'))
				{
					fehler = $"Pfaddaten: sie beginnen mit M, nicht mit „{befehl}“.";
					return null;
				}
				var relativ = char.IsLower(befehl);
				var basis = relativ ? aktuell : default;
				double x, y;
				switch (char.ToUpperInvariant(befehl))
				{
					case 'M':
						if (!Punkt(basis, out var m))
						{
							return Fehler(out fehler);
						}
						g.Befehl(PathVerb.MoveTo, m);
						aktuell = start = letzteKontrolle = m;
						offen = true;
						break;
					case 'L':
						if (!Punkt(basis, out var l))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						g.Befehl(PathVerb.LineTo, l);
						aktuell = letzteKontrolle = l;
						break;
					case 'H':
						if (!Zahl(out x))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						aktuell = letzteKontrolle = new Point(relativ ? aktuell.X + x : x, aktuell.Y);
						g.Befehl(PathVerb.LineTo, aktuell);
						break;
					case 'V':
						if (!Zahl(out y))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						aktuell = letzteKontrolle = new Point(aktuell.X, relativ ? aktuell.Y + y : y);
						g.Befehl(PathVerb.LineTo, aktuell);
						break;
					case 'C':
					{
						if (!Punkt(basis, out var c1) || !Punkt(basis, out var c2) || !Punkt(basis, out var e))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						g.Befehl(PathVerb.CubicTo, c1, c2, e);
						letzteKontrolle = c2;
						aktuell = e;
						break;
					}
					case 'S':
					{
						if (!Punkt(basis, out var c2) || !Punkt(basis, out var e))
						{
							return Fehler(out fehler);
						}
						var c1 = char.ToUpperInvariant(letzterBefehl) is 'C' or 'S'
							? new Point(2 * aktuell.X - letzteKontrolle.X, 2 * aktuell.Y - letzteKontrolle.Y)
							: aktuell;
						Beginne(g, ref offen, start);
						g.Befehl(PathVerb.CubicTo, c1, c2, e);
						letzteKontrolle = c2;
						aktuell = e;
						break;
					}
					case 'Q':
					{
						if (!Punkt(basis, out var c) || !Punkt(basis, out var e))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						g.Befehl(PathVerb.QuadraticTo, c, e);
						letzteKontrolle = c;
						aktuell = e;
						break;
					}
					case 'T':
					{
						if (!Punkt(basis, out var e))
						{
							return Fehler(out fehler);
						}
						var c = char.ToUpperInvariant(letzterBefehl) is 'Q' or 'T'
							? new Point(2 * aktuell.X - letzteKontrolle.X, 2 * aktuell.Y - letzteKontrolle.Y)
							: aktuell;
						Beginne(g, ref offen, start);
						g.Befehl(PathVerb.QuadraticTo, c, e);
						letzteKontrolle = c;
						aktuell = e;
						break;
					}
					case 'A':
					{
						if (!Zahl(out var rx) || !Zahl(out var ry) || !Zahl(out var drehung)
							|| !Flagge(out var gross) || !Flagge(out var uhrzeiger) || !Punkt(basis, out var e))
						{
							return Fehler(out fehler);
						}
						Beginne(g, ref offen, start);
						Bogen(g, aktuell, e, Math.Abs(rx), Math.Abs(ry), drehung, gross, uhrzeiger);
						aktuell = letzteKontrolle = e;
						break;
					}
					case 'Z':
						if (offen)
						{
							g.Befehl(PathVerb.Close);
							offen = false;
						}
						aktuell = letzteKontrolle = start;
						break;
					default:
						fehler = $"Pfaddaten: unbekannter Befehl „{befehl}“ an Stelle {_stelle}.";
						return null;
				}
				letzterBefehl = befehl;
				Leerraum();
			}
			return g;
		}

		// Ein Zeichenbefehl ohne offene Figur beginnt eine am Anfang der letzten.
		private static void Beginne(PathGeometry g, ref bool offen, Point start)
		{
			if (!offen)
			{
				g.Befehl(PathVerb.MoveTo, start);
				offen = true;
			}
		}

		private readonly PathGeometry? Fehler(out string fehler)
		{
			fehler = _stelle < _text.Length
				? $"Pfaddaten: Zahl erwartet an Stelle {_stelle + 1}, gefunden „{_text[_stelle]}“."
				: "Pfaddaten: Zahl erwartet, der Text endet vorher.";
			return null;
		}

		private void Leerraum()
		{
			while (_stelle < _text.Length && (char.IsWhiteSpace(_text[_stelle]) || _text[_stelle] == ','))
			{
				_stelle++;
			}
		}

		private bool Punkt(Point basis, out Point punkt)
		{
			if (Zahl(out var x) && Zahl(out var y))
			{
				punkt = new Point(basis.X + x, basis.Y + y);
				return true;
			}
			punkt = default;
			return false;
		}

		private bool Flagge(out bool wert)
		{
			Leerraum();
			wert = false;
			if (_stelle < _text.Length && _text[_stelle] is '0' or '1')
			{
				wert = _text[_stelle++] == '1';
				return true;
			}
			return false;
		}

		private bool Zahl(out double wert)
		{
			Leerraum();
			var anfang = _stelle;
			var i = _stelle;
			if (i < _text.Length && _text[i] is '+' or '-')
			{
				i++;
			}
			var ziffern = false;
			while (i < _text.Length && char.IsAsciiDigit(_text[i]))
			{
				i++;
				ziffern = true;
			}
			if (i < _text.Length && _text[i] == '.')
			{
				i++;
				while (i < _text.Length && char.IsAsciiDigit(_text[i]))
				{
					i++;
					ziffern = true;
				}
			}
			if (ziffern && i < _text.Length && _text[i] is 'e' or 'E')
			{
				var j = i + 1;
				if (j < _text.Length && _text[j] is '+' or '-')
				{
					j++;
				}
				if (j < _text.Length && char.IsAsciiDigit(_text[j]))
				{
					while (j < _text.Length && char.IsAsciiDigit(_text[j]))
					{
						j++;
					}
					i = j;
				}
			}
			wert = 0;
			if (!ziffern || !double.TryParse(_text.AsSpan(anfang, i - anfang), System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out wert) || !double.IsFinite(wert))
			{
				return false;
			}
			_stelle = i;
			return true;
		}
	}

	/// <summary>Der elliptische Bogen nach SVG als kubische Kurven, je höchstens ein Viertel.</summary>
	private static void Bogen(PathGeometry g, Point von, Point bis, double rx, double ry, double drehungGrad, bool gross, bool uhrzeiger)
	{
		if (von == bis)
		{
			return;
		}
		if (rx == 0 || ry == 0)
		{
			g.Befehl(PathVerb.LineTo, bis);
			return;
		}
		var phi = drehungGrad * Math.PI / 180;
		var (sin, cos) = Math.SinCos(phi);
		double dx = (von.X - bis.X) / 2, dy = (von.Y - bis.Y) / 2;
		var x1 = cos * dx + sin * dy;
		var y1 = -sin * dx + cos * dy;
		// Zu kleine Radien werden wie bei SVG vergrößert.
		var lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
		if (lambda > 1)
		{
			var f = Math.Sqrt(lambda);
			rx *= f;
			ry *= f;
		}
		var zaehler = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
		var nenner = rx * rx * y1 * y1 + ry * ry * x1 * x1;
		var faktor = Math.Sqrt(Math.Max(0, zaehler / nenner)) * (gross == uhrzeiger ? -1 : 1);
		var cx1 = faktor * rx * y1 / ry;
		var cy1 = -faktor * ry * x1 / rx;
		var cx = cos * cx1 - sin * cy1 + (von.X + bis.X) / 2;
		var cy = sin * cx1 + cos * cy1 + (von.Y + bis.Y) / 2;
		var anfang = Math.Atan2((y1 - cy1) / ry, (x1 - cx1) / rx);
		var ende = Math.Atan2((-y1 - cy1) / ry, (-x1 - cx1) / rx);
		var spanne = ende - anfang;
		if (uhrzeiger && spanne < 0)
		{
			spanne += 2 * Math.PI;
		}
		else if (!uhrzeiger && spanne > 0)
		{
			spanne -= 2 * Math.PI;
		}
		var teile = Math.Max(1, (int)Math.Ceiling(Math.Abs(spanne) / (Math.PI / 2) - 1e-9));
		var schritt = spanne / teile;
		var a = 4.0 / 3.0 * Math.Tan(schritt / 4);
		for (var i = 0; i < teile; i++)
		{
			var w1 = anfang + i * schritt;
			var w2 = w1 + schritt;
			var (s1, c1) = Math.SinCos(w1);
			var (s2, c2) = Math.SinCos(w2);
			var ende2 = i == teile - 1 ? bis : Auf(c2, s2);
			g.Befehl(PathVerb.CubicTo, Auf(c1 - a * s1, s1 + a * c1), Auf(c2 + a * s2, s2 - a * c2), ende2);
		}

		Point Auf(double ex, double ey)
		{
			double x = rx * ex, y = ry * ey;
			return new Point(cos * x - sin * y + cx, sin * x + cos * y + cy);
		}
	}

	#endregion
}
