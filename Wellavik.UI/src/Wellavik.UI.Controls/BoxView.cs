using System;

using Medien = Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Farbiges Rechteck oder Kreis als Platzhalter oder Dekor. Instanz über <see cref="Color"/> und <see cref="CornerRadius"/>.</summary>
public sealed class BoxView : FrameworkElement
{
	/// <summary>Abhängige Eigenschaft für <see cref="Color"/>.</summary>
	public static readonly WellavikProperty<Medien.Brush?> ColorProperty = WellavikProperty.Register<BoxView, Medien.Brush?>("Color", new PropertyMetadata<Medien.Brush?>(null) { Geaendert = (o, _, _) => ((BoxView)o).InvalidateVisual() });

	/// <summary>Abhängige Eigenschaft für <see cref="CornerRadius"/>.</summary>
	public static readonly WellavikProperty<CornerRadius> CornerRadiusProperty = WellavikProperty.Register<BoxView, CornerRadius>("CornerRadius", new PropertyMetadata<CornerRadius>(default) { Geaendert = (o, _, _) => ((BoxView)o).InvalidateVisual() });

	/// <summary>Standardgröße, mit der sich das Kästchen misst, solange nichts anderes vorgegeben ist.</summary>
	public const double Standardgroesse = 40;

	/// <summary>Erstellt ein BoxView.</summary>
	public BoxView() => Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Bild;

	/// <summary>Farbe.</summary>
	public Medien.Brush? Color { get => GetValue(ColorProperty); set => SetValue(ColorProperty, value); }

	/// <summary>Eckenradius.</summary>
	public CornerRadius CornerRadius { get => GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }

	/// <summary>
	/// Caps each axis at Standardgroesse but never exceeds the available space, e.g. available
	/// 25×100 gives 25×40.
	/// </summary>
	protected override Medien.Size MeasureOverride(Medien.Size verfuegbar) => new(Math.Min(Standardgroesse, verfuegbar.Width), Math.Min(Standardgroesse, verfuegbar.Height));

	protected override void OnRender(Medien.DrawingContext dc)
	{
		base.OnRender(dc);
		Medien.Brush? pinsel = Color;
		// Without a color nothing is drawn beyond the base rendering.
		if (pinsel is null)
			return;
		Medien.Rect ziel = new(0, 0, Bounds.Width, Bounds.Height);
		// Only TopLeft is read, clamped to half the shorter side: 100×40 with TopLeft 30 gives
		// radius 20, a pill shape.
		double radius = Math.Min(CornerRadius.TopLeft, Math.Min(ziel.Width, ziel.Height) / 2);
		// A zero or negative radius draws a plain rectangle.
		if (radius > 0)
			dc.DrawRoundedRectangle(pinsel, null, ziel, radius, radius);
		else
			dc.DrawRectangle(pinsel, null, ziel);
	}
}
