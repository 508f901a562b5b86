using Wellavik.UI.Animation;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein <see cref="ContentControl"/>, das neuen Inhalt mit einem Übergang zeigt: überblendet, geschoben oder beides
/// entlang einer geteilten Achse; <see cref="IsTransitionReversed"/> kehrt die Richtung um (etwa beim Zurückgehen).
/// </summary>
public class TransitioningContentControl : ContentControl
{
	/// <summary>Die Art des Übergangs beim Wechsel des Inhalts.</summary>
	public static readonly WellavikProperty<UebergangsArt> UebergangProperty = WellavikProperty.Register<TransitioningContentControl, UebergangsArt>(
		nameof(Uebergang), new PropertyMetadata<UebergangsArt>(UebergangsArt.Ueberblenden) { Validierung = static a => a <= UebergangsArt.GeteilteAchse });

	public static readonly WellavikProperty<bool> IsTransitionReversedProperty = WellavikProperty.Register<TransitioningContentControl, bool>(
		nameof(IsTransitionReversed), new PropertyMetadata<bool>(false));

	/// <summary>Die waagrechte Verschiebung des Inhalts während des Übergangs.</summary>
	private static readonly WellavikProperty<double> VersatzProperty = WellavikProperty.Register<TransitioningContentControl, double>(
		"Versatz", new PropertyMetadata<double>(0d) { Geaendert = static (o, _, neu) => ((TransitioningContentControl)o).Verschiebe(neu) });

	/// <summary>Die Strecke der geteilten Achse.</summary>
	private const double Achsenweg = 30;

	private static readonly Uebergang<double> Verlauf = new(TimeSpan.FromMilliseconds(250), Interpolationen.Zahl, Beschleunigungen.Ausrollen);

	public UebergangsArt Uebergang
	{
		get => GetValue(UebergangProperty);
		set => SetValue(UebergangProperty, value);
	}

	/// <summary>Ob der Übergang umgekehrt läuft: der neue Inhalt kommt von links statt von rechts.</summary>
	public bool IsTransitionReversed
	{
		get => GetValue(IsTransitionReversedProperty);
		set => SetValue(IsTransitionReversedProperty, value);
	}

	protected override void OnContentChanged(object? neu)
	{
		base.OnContentChanged(neu);
		var art = Uebergang;
		if (art == UebergangsArt.Keiner || GetTemplateChild<ContentPresenter>("PART_Inhalt") is not { } darsteller)
			return;
		if (art != UebergangsArt.Schieben)
			darsteller.Animiere(OpacityProperty, 0d, 1d, Verlauf);
		if (art != UebergangsArt.Ueberblenden)
		{
			var weg = art == UebergangsArt.Schieben ? ActualWidth : Achsenweg;
			this.Animiere(VersatzProperty, IsTransitionReversed ? -weg : weg, 0d, Verlauf);
		}
	}

	private void Verschiebe(double versatz)
	{
		if (GetTemplateChild<ContentPresenter>("PART_Inhalt") is { } darsteller)
			darsteller.RenderTransform = Matrix.CreateTranslation(versatz, 0);
	}
}
