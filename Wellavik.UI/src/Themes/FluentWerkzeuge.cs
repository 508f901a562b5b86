using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Fluent-Sonderelement „Rand“. Zeichnet einen Rand mit Eckenradien und Dicke. Sind <see cref="Rand"/> und
/// <see cref="Unten"/> verschiedene Vollfarben, läuft der Rand über die unteren 3 DIP von der einen zur anderen Farbe.
/// </summary>
/// <remarks>
/// Das Element nimmt keine Treffer an; ein Klick im Randbereich fällt an das darunterliegende Element durch.
/// </remarks>
public sealed class FluentRand : FrameworkElement
{
	/// <summary>Hauptfarbe des Randes.</summary>
	public static readonly WellavikProperty<Brush?> RandProperty = WellavikProperty.Register<FluentRand, Brush?>(nameof(Rand), new PropertyMetadata<Brush?>(null)
	{
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>Farbe an der Unterkante; darf fehlen.</summary>
	public static readonly WellavikProperty<Brush?> UntenProperty = WellavikProperty.Register<FluentRand, Brush?>(nameof(Unten), new PropertyMetadata<Brush?>(null)
	{
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>Eckenradien des Außenrandes.</summary>
	public static readonly WellavikProperty<CornerRadius> CornerRadiusProperty = WellavikProperty.Register<FluentRand, CornerRadius>(nameof(CornerRadius), new PropertyMetadata<CornerRadius>(default)
	{
		Validierung = r => r.IstGueltig,
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>Dicke des Randes in DIP.</summary>
	public static readonly WellavikProperty<double> DickeProperty = WellavikProperty.Register<FluentRand, double>(nameof(Dicke), new PropertyMetadata<double>(1.0)
	{
		Validierung = d => double.IsFinite(d) && d >= 0,
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>
	/// These fields cache the ring geometry between renders. It is rebuilt only when its inputs
	/// change, so unchanged frames draw without allocating.
	/// </summary>
	private PathGeometry? _ring;
	private bool _ringRund;
	private bool _ringGilt;
	private (Size, CornerRadius, double) _ringSchluessel;

	/// <summary>Hauptfarbe des Randes.</summary>
	public Brush? Rand { get => GetValue(RandProperty); set => SetValue(RandProperty, value); }

	/// <summary>Farbe an der Unterkante.</summary>
	public Brush? Unten { get => GetValue(UntenProperty); set => SetValue(UntenProperty, value); }

	/// <summary>Eckenradien des Außenrandes.</summary>
	public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

	/// <summary>Dicke des Randes in DIP.</summary>
	public double Dicke { get => GetValue(DickeProperty); set => SetValue(DickeProperty, value); }

	/// <inheritdoc />
	protected override void OnRender(DrawingContext dc)
	{
		var randpinsel = Rand;
		// With no brush, zero thickness or an empty size there is nothing to draw. This also keeps
		// the gradient and ring below from being built with a non-positive height.
		if (randpinsel is null || Dicke <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0)
			return;
		var hoehe = Bounds.Height;
		Brush pinsel = randpinsel;
		// The gradient is used only when both brushes are solid and their colours differ. Any
		// other brush pair draws plain in Rand.
		if (randpinsel is SolidColorBrush oben && Unten is SolidColorBrush unten && oben.Color != unten.Color)
			pinsel = Verlauf(oben.Color, unten.Color, hoehe);
		var schluessel = (new Size(Bounds.Width, hoehe), CornerRadius, Dicke);
		var rund = !CornerRadius.IstEckig;
		// The buffer kind is fixed at creation by the corner shape. Switching between square and
		// rounded corners needs a new buffer, and clearing _ringGilt forces the fill below.
		if (_ring is null || _ringRund != rund)
		{
			_ring = PathGeometry.EigenerPuffer(rund);
			_ringRund = rund;
			_ringGilt = false;
		}
		// Refills only when width, height, corner radii or thickness differ from the last fill.
		if (!_ringGilt || schluessel != _ringSchluessel)
		{
			CornerRadius.FuelleRing(_ring, new Rect(0, 0, Bounds.Width, hoehe), new Thickness(Dicke), rund);
			_ringSchluessel = schluessel;
			_ringGilt = true;
		}
		dc.DrawGeometry(pinsel, null, _ring);
	}

	// Kleiner Ringpuffer der zuletzt erzeugten Verläufe, geschlüsselt nach beiden Farben und der Höhe.
	private readonly (Color Oben, Color Unten, double Hoehe, LinearGradientBrush? Verlauf)[] _verlaeufe = new (Color, Color, double, LinearGradientBrush?)[4];
	private int _naechsterVerlauf;

	private LinearGradientBrush Verlauf(Color oben, Color unten, double hoehe)
	{
		foreach (var v in _verlaeufe)
			if (v.Verlauf is { } eintrag && v.Oben == oben && v.Unten == unten && v.Hoehe == hoehe)
				return eintrag;
		// The gradient axis spans only the bottom 3 DIP. For a height of 32 it runs from y 29 to y
		// 32.
		var neu = new LinearGradientBrush(new Point(0, hoehe - 3), new Point(0, hoehe), new GradientStop(0, oben), new GradientStop(1, unten));
		_verlaeufe[_naechsterVerlauf] = (oben, unten, hoehe, neu);
		// Round-robin over 4 slots. A fifth distinct colour/height combination overwrites the
		// oldest entry.
		_naechsterVerlauf = (_naechsterVerlauf + 1) % _verlaeufe.Length;
		return neu;
	}

	/// <remarks>Nimmt nie einen Treffer an.</remarks>
	protected override bool HitTestCore(Point lokal) => false;
}

/// <summary>
/// Fluent-Sonderelement „Glyphe“. Zeichnet eine kleine Status-Glyphe (Haken, Strich oder Pfeil) in der
/// Farbe <see cref="Fuellung"/>, zentriert und auf die Elementgröße skaliert.
/// </summary>
public sealed class FluentGlyphe : FrameworkElement
{
	/// <summary>Form dieser Glyphe.</summary>
	public static readonly WellavikProperty<GlyphenForm> FormProperty = WellavikProperty.Register<FluentGlyphe, GlyphenForm>(nameof(Form), new PropertyMetadata<GlyphenForm>(GlyphenForm.Keine)
	{
		Validierung = f => (byte)f <= 6,
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>Glyphen-Farbe; darf fehlen (keine Glyphe).</summary>
	public static readonly WellavikProperty<Brush?> FuellungProperty = WellavikProperty.Register<FluentGlyphe, Brush?>(nameof(Fuellung), new PropertyMetadata<Brush?>(null)
	{
		Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual()
	});

	/// <summary>Form dieser Glyphe.</summary>
	public GlyphenForm Form { get => GetValue(FormProperty); set => SetValue(FormProperty, value); }

	/// <summary>Glyphen-Farbe.</summary>
	public Brush? Fuellung { get => GetValue(FuellungProperty); set => SetValue(FuellungProperty, value); }

	/// <inheritdoc />
	protected override void OnRender(DrawingContext dc)
	{
		var brush = Fuellung;
		if (brush is null || Form == GlyphenForm.Keine)
			return;
		// Geometrie in einem 20-DIP-Raster, zentriert skaliert; Strichdicke 1,5 DIP.
		var s = Math.Min(Bounds.Width, Bounds.Height) / 20.0;
		// A zero-sized element yields s = 0, and nothing is drawn.
		if (s <= 0)
			return;
		// The 20-unit grid is centred in the element. For 40 × 30, s = 1.5, the grid is 30 DIP
		// square, ox = 5 and oy = 0.
		var ox = (Bounds.Width - 20.0 * s) / 2.0;
		var oy = (Bounds.Height - 20.0 * s) / 2.0;
		// Keine has already returned, so values below 3 here are the two stroked forms. The check
		// depends on that enum order.
		if ((byte)Form < 3)
		{
			var dc2 = new Pen(brush, 1.5 * s, PenLineJoin.Round, PenLineCap.Round);
			var f = new PathBuilder();
			if (Form == GlyphenForm.Haken)
				f.MoveTo(ox + 5.5 * s, oy + 10.5 * s).LineTo(ox + 8.5 * s, oy + 13.5 * s).LineTo(ox + 14.5 * s, oy + 6.5 * s);
			else
				f.MoveTo(ox + 6.0 * s, oy + 10.0 * s).LineTo(ox + 14.0 * s, oy + 10.0 * s);
			dc.DrawGeometry(null, dc2, f.Build());
			return;
		}
		// Pfeile als gefüllte Dreiecke.
		(double Tx, double Ty) Spitze, Ende1, Ende2;
		switch (Form)
		{
			case GlyphenForm.PfeilOben: (Spitze, Ende1, Ende2) = ((10, 7.5), (14, 12.5), (6, 12.5)); break;
			case GlyphenForm.PfeilUnten: (Spitze, Ende1, Ende2) = ((10, 12.5), (6, 7.5), (14, 7.5)); break;
			case GlyphenForm.PfeilLinks: (Spitze, Ende1, Ende2) = ((7.5, 10), (12.5, 6), (12.5, 14)); break;
			// Every other form of 3 or higher lands here and is drawn pointing right.
			default: (Spitze, Ende1, Ende2) = ((12.5, 10), (7.5, 14), (7.5, 6)); break;
		}
		var dreieck = new PathBuilder().MoveTo(ox + Spitze.Tx * s, oy + Spitze.Ty * s).LineTo(ox + Ende1.Tx * s, oy + Ende1.Ty * s).LineTo(ox + Ende2.Tx * s, oy + Ende2.Ty * s).Close();
		dc.DrawGeometry(brush, null, dreieck.Build());
	}

	/// <remarks>Nimmt nie einen Treffer an.</remarks>
	protected override bool HitTestCore(Point lokal) => false;
}
