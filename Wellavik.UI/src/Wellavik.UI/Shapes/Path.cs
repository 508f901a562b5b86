/*
 * Draws the geometry assigned to Data. DefiningGeometry returns that object itself rather than a
 * copy, and every change to Data calls GeometrieGeaendert. Data defaults to null.
 */
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Shapes;

/// <summary>
/// Der Umriss, den seine <c>Data</c>-Geometrie vorgibt.
/// </summary>
[AblageVorgabe("Data=\"M0,0 L100,0 L50,60 Z\" Fill=\"#0078D4\"")]
public sealed class Path : Shape
{
	public static readonly WellavikProperty<PathGeometry> DataProperty =
		WellavikProperty.Register<Path, PathGeometry>(
			nameof(Data),
			new PropertyMetadata<PathGeometry>(null)
			{
				Geaendert = static (o, _, _) => ((Path)o).GeometrieGeaendert()
			});

	public PathGeometry Data
	{
		get => GetValue(DataProperty);
		set => SetValue(DataProperty, value);
	}

	protected override PathGeometry DefiningGeometry => Data;
}
