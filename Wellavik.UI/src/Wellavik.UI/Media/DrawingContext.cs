namespace Wellavik.UI.Media;

/// <summary>
/// Der Aufzeichner: nimmt Zeichenbefehle in eine geöffnete <see cref="DrawingList"/> auf.
/// Ein Aufzeichner wird wiederverwendet: <see cref="Open"/>, zeichnen, <see cref="Close"/>.
/// </summary>
/// <remarks>
/// Befehle ohne sichtbare Wirkung (weder Pinsel noch Stift) werden nicht aufgenommen. Was
/// bei <see cref="Close"/> noch geschachtelt ist, wird dort geschlossen: jede Liste ist in sich
/// ausgeglichen.
/// </remarks>
public partial class DrawingContext
{
	private DrawingList? _liste;
	private int _tiefe;

	/// <summary>
	/// Ob die Aufnahme in einem gespiegelten Baum läuft (rechts nach links); Zeichner von Text
	/// lesen es, um Schrift nicht seitenverkehrt zu zeigen.
	/// </summary>
	public bool Grundspiegelung { get; set; }

	/// <summary>Beginnt die Aufnahme in <paramref name="ziel"/>; dessen bisherige Befehle entfallen.</summary>
	/// <exception cref="InvalidOperationException">Eine Aufnahme läuft schon, oder die Liste ist nicht wiederverwendbar.</exception>
	public void Open(DrawingList ziel)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		if (_liste is not null)
		{
			throw new InvalidOperationException("Der Aufzeichner nimmt schon auf; erst Close rufen.");
		}
		ziel.Oeffne();
		_liste = ziel;
		_tiefe = 0;
		Grundspiegelung = false;
	}

	/// <summary>Beendet die Aufnahme und gibt die fertige Liste.</summary>
	/// <exception cref="InvalidOperationException">Es läuft keine Aufnahme.</exception>
	public DrawingList Close()
	{
		var liste = Liste;
		for (; _tiefe > 0; _tiefe--)
		{
			liste.Fuege(PopBefehl.Wert);
		}
		liste.Schliesse();
		_liste = null;
		return liste;
	}

	private DrawingList Liste => _liste ?? throw new InvalidOperationException("Der Aufzeichner ist nicht geöffnet (Open).");

	public void DrawRectangle(Brush? brush, Pen? pen, Rect rechteck)
	{
		if (brush is not null || pen is not null)
		{
			Liste.Fuege(new RechteckBefehl(brush, pen, rechteck));
		}
	}

	public void DrawRoundedRectangle(Brush? brush, Pen? pen, Rect rechteck, double radiusX, double radiusY)
	{
		if (brush is not null || pen is not null)
		{
			Liste.Fuege(new RundesRechteckBefehl(brush, pen, rechteck, radiusX, radiusY));
		}
	}

	public void DrawEllipse(Brush? brush, Pen? pen, Point mitte, double radiusX, double radiusY)
	{
		if (brush is not null || pen is not null)
		{
			Liste.Fuege(new EllipseBefehl(brush, pen, mitte, radiusX, radiusY));
		}
	}

	public void DrawLine(Pen? pen, Point von, Point bis)
	{
		if (pen is not null)
		{
			Liste.Fuege(new LinieBefehl(pen, von, bis));
		}
	}

	public void DrawGeometry(Brush? brush, Pen? pen, PathGeometry? geometrie)
	{
		if (geometrie is not null && (brush is not null || pen is not null))
		{
			Liste.Fuege(new GeometrieBefehl(brush, pen, geometrie));
		}
	}

	public void DrawImage(ImageSource? bild, Rect rechteck) => DrawImage(bild, rechteck, BitmapScalingMode.Unspecified);

	public void DrawImage(ImageSource? bild, Rect rechteck, BitmapScalingMode abtastung)
	{
		if (bild is not null)
		{
			Liste.Fuege(new BildBefehl(bild, rechteck, abtastung));
		}
	}

	/// <summary>Spielt <paramref name="zeichnung"/> an dieser Stelle ab; eine leere, abgeschlossene wird übergangen.</summary>
	public void DrawDrawing(DrawingList? zeichnung)
	{
		if (zeichnung is not null && (zeichnung.Befehle.Count > 0 || zeichnung.Offen))
		{
			Liste.Fuege(new ZeichnungBefehl(zeichnung));
		}
	}

	public void PushTransform(Matrix matrix) => Push(new VerwandlungBefehl(matrix));

	public void PushOpacity(double deckkraft) => Push(new DeckkraftBefehl(deckkraft));

	public void PushClip(PathGeometry maske)
	{
		ArgumentNullException.ThrowIfNull(maske);
		Push(new BeschnittBefehl(maske));
	}

	public void PushClip(Rect rechteck) => Push(new RechteckBeschnittBefehl(rechteck));

	/// <summary>Beendet das letzte Push.</summary>
	/// <exception cref="InvalidOperationException">Es ist nichts geschachtelt.</exception>
	public void Pop()
	{
		var liste = Liste;
		if (_tiefe == 0)
		{
			throw new InvalidOperationException("Pop ohne passendes Push.");
		}
		_tiefe--;
		liste.Fuege(PopBefehl.Wert);
	}

	private void Push(Zeichenbefehl befehl)
	{
		Liste.Fuege(befehl);
		_tiefe++;
	}
}
