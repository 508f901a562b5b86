using System;

using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;
using Medien = Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Schaltfläche mit einem Bild als Inhalt. Instanz über <see cref="Source"/> und <see cref="Aspect"/>.</summary>
public sealed class ImageButton : Button
{
	/// <summary>Abhängige Eigenschaft für <see cref="Source"/>.</summary>
	public static readonly WellavikProperty<ImageSource?> SourceProperty = WellavikProperty.Register<ImageButton, ImageSource?>("Source", new PropertyMetadata<ImageSource?>(null) { Geaendert = (o, _, neu) => ((ImageButton)o)._bild.Source = neu });

	/// <summary>Abhängige Eigenschaft für <see cref="Aspect"/>.</summary>
	public static readonly WellavikProperty<Aspect> AspectProperty = WellavikProperty.Register<ImageButton, Aspect>("Aspect", new PropertyMetadata<Aspect>(Controls.Aspect.AspectFit) { Validierung = a => a is >= Controls.Aspect.AspectFit and <= Controls.Aspect.Center, Geaendert = (o, _, neu) => ((ImageButton)o)._bild.Stretch = neu switch { Controls.Aspect.AspectFill => Medien.Stretch.UniformToFill, Controls.Aspect.Fill => Medien.Stretch.Fill, Controls.Aspect.Center => Medien.Stretch.None, _ => Medien.Stretch.Uniform } });

	/// <summary>Erstellt eine ImageButton.</summary>
	public ImageButton()
	{
		using (Lizenzierung.Lizenzwaechter.Innen())
		{
			// Uniform matches the default Aspect.AspectFit, so the inner image fits correctly
			// before Aspect is ever set.
			_bild = new Image { Stretch = Medien.Stretch.Uniform };
			Content = _bild;
			// Clicked is raised from Click with this button as sender and empty arguments.
			Click += (_, _) => Clicked?.Invoke(this, EventArgs.Empty);
			// IsPressed turning true raises Pressed and turning false raises Released, always with
			// this button as sender.
			Abonniere(IsPressedProperty, (o, _, neu) =>
			{
				ImageButton b = (ImageButton)o;
				(neu ? b.Pressed : b.Released)?.Invoke(b, EventArgs.Empty);
			});
		}
	}

	/// <summary>Bild.</summary>
	public ImageSource? Source { get => GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

	/// <summary>Einpassung.</summary>
	public Aspect Aspect { get => GetValue(AspectProperty); set => SetValue(AspectProperty, value); }

	/// <summary>Das innere <see cref="Image"/>-Element.</summary>
	public Image Image => _bild;

	/// <summary>Ereignis bei einem Klick.</summary>
	public event EventHandler? Clicked;

	/// <summary>Ereignis beim Drücken.</summary>
	public event EventHandler? Pressed;

	/// <summary>Ereignis beim Loslassen.</summary>
	public event EventHandler? Released;

	/// <summary>
	/// Created once in the constructor; Source and Aspect changes are written straight to this same
	/// instance, which is also exposed through Image.
	/// </summary>
	private readonly Image _bild;
}
