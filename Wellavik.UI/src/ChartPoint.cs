namespace Wellavik.UI.Controls.Charts;

/// <summary>Ein Punkt mit frei gewaehltem x.</summary>
public readonly record struct ChartPoint(double X, double Y);
