namespace Wellavik.UI.Controls.Charts;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Eine zugrundeliegende Achse eines Diagramms.
/// </summary>
public abstract class Axis : WellavikObject
{
	/// <summary>
	/// Die höchstens erzeugte Zahl von Teilstrichen einer Achse.
	/// </summary>
	public const int MaxTicks = 1000;

	/// <summary>
	/// Die Beschriftung der Achse.
	/// </summary>
	public static readonly WellavikProperty<string?> TitleProperty = WellavikProperty.Register<Axis, string?>(
		nameof(Title),
		new PropertyMetadata<string?>(null)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	/// <summary>
	/// Der kleinste Wert der Achse, oder <c>NaN</c> für den Wert aus den Daten.
	/// </summary>
	public static readonly WellavikProperty<double> MinimumProperty = WellavikProperty.Register<Axis, double>(
		nameof(Minimum),
		new PropertyMetadata<double>(double.NaN)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	/// <summary>
	/// Der grösste Wert der Achse, oder <c>NaN</c> für den Wert aus den Daten.
	/// </summary>
	public static readonly WellavikProperty<double> MaximumProperty = WellavikProperty.Register<Axis, double>(
		nameof(Maximum),
		new PropertyMetadata<double>(double.NaN)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	/// <summary>
	/// Ob zu den Teilstrichen der Achse auch Linien quer durch den Plot gezeichnet werden.
	/// </summary>
	public static readonly WellavikProperty<bool> ShowGridLinesProperty = WellavikProperty.Register<Axis, bool>(
		nameof(ShowGridLines),
		new PropertyMetadata<bool>(true)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	/// <summary>
	/// Ob die Achse gezeichnet wird.
	/// </summary>
	public static readonly WellavikProperty<bool> IsVisibleProperty = WellavikProperty.Register<Axis, bool>(
		nameof(IsVisible),
		new PropertyMetadata<bool>(true)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	/// <summary>
	/// Das Muster der Beschriftungen, etwa <c>"N2"</c> oder <c>"d.M.yyyy"</c>.
	/// </summary>
	public static readonly WellavikProperty<string?> LabelFormatProperty = WellavikProperty.Register<Axis, string?>(
		nameof(LabelFormat),
		new PropertyMetadata<string?>(null)
		{
			Geaendert = static (o, _, _) => Neu(o)
		});

	private double _von;
	private double _bis;
	private double _pixelVon;
	private double _pixelBis = 1;
	private List<double> _ticks = new();

	/// <summary>
	/// Erstellt eine Achse.
	/// </summary>
	protected Axis()
	{
	}

	/// <summary>
	/// Die Beschriftung der Achse.
	/// </summary>
	/// <value>
	/// Die Beschriftung.
	/// </value>
	public string? Title
	{
		get => GetValue<string?>(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	/// <summary>
	/// Der kleinste Wert der Achse.
	/// </summary>
	/// <value>
	/// Der Wert, oder <c>NaN</c> für den Wert aus den Daten.
	/// </value>
	public double Minimum
	{
		get => GetValue<double>(MinimumProperty);
		set => SetValue(MinimumProperty, value);
	}

	/// <summary>
	/// Der grösste Wert der Achse.
	/// </summary>
	/// <value>
	/// Der Wert, oder <c>NaN</c> für den Wert aus den Daten.
	/// </value>
	public double Maximum
	{
		get => GetValue<double>(MaximumProperty);
		set => SetValue(MaximumProperty, value);
	}

	/// <summary>
	/// Ob zu den Teilstrichen der Achse auch Linien quer durch den Plot gezeichnet werden.
	/// </summary>
	/// <value>
	/// <c>true</c> falls Gitterlinien gezeichnet werden, sonst <c>false</c>.
	/// </value>
	public bool ShowGridLines
	{
		get => GetValue<bool>(ShowGridLinesProperty);
		set => SetValue(ShowGridLinesProperty, value);
	}

	/// <summary>
	/// Ob die Achse gezeichnet wird.
	/// </summary>
	/// <value>
	/// <c>true</c> falls die Achse sichtbar ist, sonst <c>false</c>.
	/// </value>
	public bool IsVisible
	{
		get => GetValue<bool>(IsVisibleProperty);
		set => SetValue(IsVisibleProperty, value);
	}

	/// <summary>
	/// Das Muster der Beschriftungen.
	/// </summary>
	/// <value>
	/// Ein Zahlen- oder ein Zeitmuster.
	/// </value>
	public string? LabelFormat
	{
		get => GetValue<string?>(LabelFormatProperty);
		set => SetValue(LabelFormatProperty, value);
	}

	/// <summary>
	/// Ermittelt die Beschriftung eines Wertes.
	/// </summary>
	/// <value>
	/// Die Funktion, die zu einem Wert seinen Text liefert, oder <c>null</c>.
	/// </value>
	public Func<double, string>? LabelFormatter { get; set; }

	/// <summary>
	/// Wo die Achse am Diagramm steht.
	/// </summary>
	/// <value>
	/// Die Lage der Achse.
	/// </value>
	public AxisPosition Position { get; internal set; }

	/// <summary>
	/// Der kleinste Wert, der gezeigt wird.
	/// </summary>
	/// <value>
	/// Der Wert.
	/// </value>
	public double ActualMinimum => _von;

	/// <summary>
	/// Der grösste Wert, der gezeigt wird.
	/// </summary>
	/// <value>
	/// Der Wert.
	/// </value>
	public double ActualMaximum => _bis;

	/// <summary>
	/// Die Teilstriche der Achse, in der Reihenfolge ihrer Werte.
	/// </summary>
	/// <value>
	/// Die Werte der Teilstriche.
	/// </value>
	public IReadOnlyList<double> Ticks => _ticks;

	/// <summary>
	/// Das Diagramm, dem die Achse angehört.
	/// </summary>
	internal CartesianChart? Besitzer { get; set; }

	/// <summary>
	/// Ob die Achse senkrecht steht.
	/// </summary>
	internal bool Senkrecht => Position == AxisPosition.Left || Position == AxisPosition.Right;

	// <summary>
	// Der gezoomte Bereich der Achse, oder <c>NaN</c> falls nicht gezoomt ist.
	// </summary>
	internal (double Von, double Bis) Zoom { get; set; } = (double.NaN, double.NaN);

	/// <summary>
	/// Rechnet den Wert in Bildpunkte um.
	/// </summary>
	/// <param name="wert">Der Wert.</param>
	/// <returns>
	/// Der Bildpunkt.
	/// </returns>
	public double ToPixel(double wert) => _pixelVon + (Normiert(wert) - Normiert(_von)) / (Normiert(_bis) - Normiert(_von)) * (_pixelBis - _pixelVon);

	/// <summary>
	/// Rechnet den Bildpunkt in einen Wert der Achse um.
	/// </summary>
	/// <param name="pixel">Der Bildpunkt.</param>
	/// <returns>
	/// Der Wert.
	/// </returns>
	public double FromPixel(double pixel) => Entnormiert(Normiert(_von) + (pixel - _pixelVon) / (_pixelBis - _pixelVon) * (Normiert(_bis) - Normiert(_von)));

	/// <summary>
	/// Ermittelt den Text der Beschriftung des Wertes.
	/// </summary>
	/// <param name="wert">Der Wert.</param>
	/// <returns>
	/// Der Text.
	/// </returns>
	public virtual string Beschriftung(double wert)
	{
		Func<double, string>? f = LabelFormatter;
		if (f != null)
			return f(wert) ?? "";
		string? m = LabelFormat;
		return m != null ? wert.ToString(m, CultureInfo.CurrentCulture) : StandardBeschriftung(wert);
	}

	// <summary>
	// Der Wert in der Form, in der die Achse rechnet.
	// </summary>
	internal virtual double Normiert(double wert) => wert;

	// <summary>
	// Der übliche Wert zu einem normierten.
	// </summary>
	internal virtual double Entnormiert(double wert) => wert;

	// <summary>
	// Ob ein Wert auf der Achse gültig ist.
	// </summary>
	internal virtual bool Gueltig(double wert) => double.IsFinite(wert);

	private protected virtual string StandardBeschriftung(double wert) => Zahl(wert, _ticks.Count > 1 ? _ticks[1] - _ticks[0] : 1);

	private protected static string Zahl(double wert, double schritt)
	{
		if (Math.Abs(wert) < schritt * 1e-9)
			wert = 0;
		int n = schritt > 0 && double.IsFinite(schritt)
			? Math.Clamp(-(int)Math.Floor(Math.Log10(schritt) + 1e-9), 0, 12)
			: 0;
		double s = schritt * Math.Pow(10, n);
		if (n < 12 && Math.Abs(s - Math.Round(s)) > Math.Abs(s) * 1e-9)
			n++;
		return Math.Abs(wert) >= 1e15 || wert != 0 && Math.Abs(wert) < 1e-12
			? wert.ToString("G4", CultureInfo.CurrentCulture)
			: wert.ToString("N" + n.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
	}

	/// <summary>
	/// Berechnet die sichtbaren Werte der Achse, anhand der Werte der Daten.
	/// </summary>
	/// <param name="datenVon">Der kleinste Wert der Daten.</param>
	/// <param name="datenBis">Der grösste Wert der Daten.</param>
	/// <param name="aufrunden">Ob die Grenzen der Achse auf volle Teilstriche gestreckt werden.</param>
	/// <param name="hoechstens">Die höchstens gewünschte Zahl von Teilstrichen.</param>
	internal virtual void Berechne(double datenVon, double datenBis, bool aufrunden, int hoechstens)
	{
		if (Gezoomt)
		{
			(double Von, double Bis) zoom = Zoom;
			_von = zoom.Von;
			_bis = zoom.Bis;
			_ticks = Teilstriche(_von, _bis, Schritt(_von, _bis, hoechstens));
			return;
		}
		bool min = Gueltig(Minimum), max = Gueltig(Maximum);
		double von = min ? Minimum : datenVon;
		double bis = max ? Maximum : datenBis;
		if (!Gueltig(von) || !Gueltig(bis))
			(von, bis) = StandardBereich;
		if (von > bis)
			(von, bis) = (bis, von);
		if (Normiert(bis) - Normiert(von) < Math.Max(Math.Abs(Normiert(von)), 1) * 1e-12)
			(von, bis) = Umgebung(von);
		double schritt = Schritt(von, bis, hoechstens);
		if (aufrunden)
		{
			if (!min)
				von = Abrunden(von, schritt);
			if (!max)
				bis = Aufrunden(bis, schritt);
		}
		_von = von;
		_bis = bis;
		_ticks = Teilstriche(von, bis, schritt);
	}

	/// <summary>
	/// Setzt die Bildpunkte, zwischen denen die Achse liegt.
	/// </summary>
	/// <param name="von">Der Bildpunkt des kleinsten Werts.</param>
	/// <param name="bis">Der Bildpunkt des grössten Werts.</param>
	internal void SetzePixel(double von, double bis)
	{
		_pixelVon = von;
		_pixelBis = bis;
	}

	// <summary>
	// Ob ein gültiger Zoombereich gesetzt ist.
	// </summary>
	internal bool Gezoomt => Gueltig(Zoom.Von) && Gueltig(Zoom.Bis) && Zoom.Bis > Zoom.Von;

	// <summary>
	// Der Bereich, der ohne gültige Werte gezeigt wird.
	// </summary>
	internal virtual (double Von, double Bis) StandardBereich => (0, 1);

	// <summary>
	// Ein Bereich um einen einzelnen Wert.
	// </summary>
	internal virtual (double Von, double Bis) Umgebung(double wert)
	{
		if (wert != 0)
			return (wert - Math.Abs(wert) * 0.1, wert + Math.Abs(wert) * 0.1);
		return (-1, 1);
	}

	/// <summary>
	/// Der Abstand der Teilstriche für einen Bereich.
	/// </summary>
	/// <param name="von">Der Anfang des Bereichs.</param>
	/// <param name="bis">Das Ende des Bereichs.</param>
	/// <param name="hoechstens">Die höchstens gewünschte Zahl von Teilstrichen.</param>
	/// <returns>
	/// Der Schritt zwischen zwei Teilstrichen.
	/// </returns>
	internal virtual double Schritt(double von, double bis, int hoechstens) => SchoenerSchritt((bis - von) / Math.Max(1, hoechstens));

	/// <summary>
	/// Rundet auf ein Vielfaches des Schritts ab.
	/// </summary>
	/// <param name="wert">Der Wert.</param>
	/// <param name="schritt">Der Schritt, wie von <see cref="Schritt"/>.</param>
	/// <returns>
	/// Der abgerundete Wert.
	/// </returns>
	internal virtual double Abrunden(double wert, double schritt) => Math.Floor(wert / schritt + 1e-9) * schritt;

	/// <summary>
	/// Rundet auf ein Vielfaches des Schritts auf.
	/// </summary>
	/// <param name="wert">Der Wert.</param>
	/// <param name="schritt">Der Schritt, wie von <see cref="Schritt"/>.</param>
	/// <returns>
	/// Der aufgerundete Wert.
	/// </returns>
	internal virtual double Aufrunden(double wert, double schritt) => Math.Ceiling(wert / schritt - 1e-9) * schritt;

	/// <summary>
	/// Alle Teilstriche eines Bereichs.
	/// </summary>
	/// <param name="von">Der Anfang des Bereichs.</param>
	/// <param name="bis">Das Ende des Bereichs.</param>
	/// <param name="schritt">Der Schritt zwischen zwei Teilstrichen.</param>
	/// <returns>
	/// Die Werte der Teilstriche, leer falls der Schritt nicht positiv und endlich ist.
	/// </returns>
	internal virtual List<double> Teilstriche(double von, double bis, double schritt)
	{
		List<double> n = new();
		if (!(schritt > 0) || !double.IsFinite(schritt))
			return n;
		double ersterTeilstrich = Math.Ceiling(von / schritt - 1e-9) * schritt;
		for (int i = 0; i < MaxTicks; i++)
		{
			double wert = ersterTeilstrich + i * schritt;
			if (wert > bis + schritt * 1e-9)
				break;
			n.Add(Math.Abs(wert) < schritt * 1e-9 ? 0 : wert);
		}
		return n;
	}

	/// <summary>
	/// Rundet einen Rohwert auf die nächste schöne Zahl auf.
	/// </summary>
	/// <param name="roh">Der Rohwert.</param>
	/// <returns>
	/// Die schöne Zahl.
	/// </returns>
	internal static double SchoenerSchritt(double roh)
	{
		if (!(roh > 0) || !double.IsFinite(roh))
			return 1;
		double zehner = Math.Pow(10, Math.Floor(Math.Log10(roh)));
		double n = roh / zehner;
		return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10) * zehner;
	}

	private static void Neu(WellavikObject o) => ((Axis)o).Besitzer?.DatenGeaendert();
}

/// <summary>
/// Eine Achse, deren Werte Zahlen sind.
/// </summary>
public class NumericAxis : Axis
{
	/// <summary>
	/// Erstellt eine Achse für Zahlen.
	/// </summary>
	public NumericAxis()
	{
	}
}
