using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Zeichnet die Figur <see cref="Data"/>, von der <see cref="Entwurfsgroesse"/> auf die
/// verfügbare Fläche skaliert und darin zentriert.
/// </summary>
/// <remarks>
/// <see cref="MirrorInRightToLeft"/> bestimmt, ob die Figur bei rechts-nach-links gespiegelt
/// wird; ohne Wert entscheidet die Figur selbst, ob sie eine Richtung hat.
/// </remarks>
public class PathIcon : FrameworkElement
{
	/// <summary>
	/// Die obere Grenze für die Symbolgröße aus dem Thema.
	/// </summary>
	public const double MaxIconGroesse = 1000;

	/// <summary>Die Figur.</summary>
	public static readonly WellavikProperty<PathGeometry> DataProperty =
		WellavikProperty.Register<PathIcon, PathGeometry>(nameof(Data), new PropertyMetadata<PathGeometry>(null)
		{
			Geaendert = (o, _, _) => ((PathIcon)o).SpiegelungGeaendert(),
		});

	/// <summary>
	/// Ob die Figur bei rechts-nach-links gespiegelt wird — leer heißt: nur, wenn die Figur
	/// eine Richtung hat.
	/// </summary>
	public static readonly WellavikProperty<bool?> MirrorInRightToLeftProperty =
		WellavikProperty.Register<PathIcon, bool?>(nameof(MirrorInRightToLeft), new PropertyMetadata<bool?>(null)
		{
			Geaendert = (o, _, _) => ((PathIcon)o).SpiegelungGeaendert(),
		});

	/// <summary>
	/// Die Größe, in der die Figur entworfen ist.
	/// </summary>
	public static readonly WellavikProperty<double> EntwurfsgroesseProperty =
		WellavikProperty.Register<PathIcon, double>(nameof(Entwurfsgroesse), new PropertyMetadata<double>(16.0)
		{
			// Nur endliche, positive Werte sind eine Größe
			Validierung = w => double.IsFinite(w) && w > 0,
			Geaendert = (o, _, _) => { ((UIElement)o).InvalidateMeasure(); ((Visual)o).InvalidateVisual(); },
		});

	public PathIcon()
	{
		// Fuellung picks a different theme brush when disabled, so IsEnabled changes need a
		// redraw.
		Abonniere(IsEnabledProperty, InvalidateVisual);
	}

	/// <summary>Die Figur.</summary>
	public PathGeometry Data
	{
		get => GetValue(DataProperty);
		set => SetValue(DataProperty, value);
	}

	/// <inheritdoc cref="MirrorInRightToLeftProperty"/>
	public bool? MirrorInRightToLeft
	{
		get => GetValue(MirrorInRightToLeftProperty);
		set => SetValue(MirrorInRightToLeftProperty, value);
	}

	/// <summary>
	/// An explicit MirrorInRightToLeft wins; without one, Symbole.HatRichtung decides.
	/// </summary>
	internal override bool BleibtUngespiegelt => !(MirrorInRightToLeft ?? Symbole.HatRichtung(Data));

	/// <summary>
	/// The figure does not affect the measured size, so only a redraw is needed.
	/// </summary>
	private void SpiegelungGeaendert() => InvalidateVisual();

	/// <inheritdoc cref="EntwurfsgroesseProperty"/>
	public double Entwurfsgroesse
	{
		get => GetValue(EntwurfsgroesseProperty);
		set => SetValue(EntwurfsgroesseProperty, value);
	}

	/// <summary>
	/// Die Füllfarbe der Figur. Nicht gesetzt, kommt sie aus dem Thema.
	/// </summary>
	public Brush Foreground
	{
		get => GetValue(TextElement.ForegroundProperty);
		set => SetValue(TextElement.ForegroundProperty, value);
	}

	protected override Size MeasureOverride(Size verfuegbar)
	{
		double groesse = Entwurfsgroesse;
		// Only a locally set Entwurfsgroesse is measured as is. Otherwise the theme size applies,
		// capped at MaxIconGroesse, with 16 for non-finite or non-positive values. Example: theme
		// 5000 gives 1000 by 1000.
		if (!TryReadLocalValue(EntwurfsgroesseProperty, out _))
		{
			double wert = FindResource(ThemeMasse.IconGroesse, 16.0);
			groesse = double.IsFinite(wert) && wert > 0 ? Math.Min(wert, MaxIconGroesse) : 16.0;
		}
		return new Size(groesse, groesse);
	}

	protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

	protected override void OnRender(DrawingContext dc)
	{
		PathGeometry figur = Data;
		if (figur == null)
			return;
		double groesse = Entwurfsgroesse;
		// Proportional mit dem kleineren Faktor, in der Mitte der Fläche
		double faktor = Math.Min(Bounds.Width, Bounds.Height) / groesse;
		// This catches a zero-sized area and NaN. groesse is validated positive, so it never
		// divides by zero.
		if (!(faktor > 0))
			return;
		dc.PushTransform(new Matrix(faktor, 0, 0, faktor, (Bounds.Width - groesse * faktor) / 2, (Bounds.Height - groesse * faktor) / 2));
		dc.DrawGeometry(Fuellung(), null, figur);
		dc.Pop();
	}

	// Gesetzte Farbe, dann die Farbe aus dem Thema, dann der wirksame Vordergrund
	private Brush Fuellung() => GetValue(TextElement.ForegroundProperty)
		?? FindResource<Brush>(IsEnabled ? ThemeFarben.Icon : ThemeFarben.IconAus, null)
			?? TextElement.WirksamerVordergrund(this);
}
