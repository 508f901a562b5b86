using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Controls;

/// <summary>
/// Eine Gruppe von Chips als Auswahl: je nach <see cref="SelectionMode"/> darf einer oder dürfen mehrere geschaltet sein.
/// Die Gruppe entscheidet über das Schalten ihrer Chips und hält ihr <see cref="ToggleButton.IsChecked"/> gleich mit der Auswahl.
/// </summary>
public class ChipGroup : Selector
{
	/// <summary>Wie viele Chips geschaltet sein dürfen; <see cref="SelectionMode.Extended"/> gilt wie <see cref="SelectionMode.Multiple"/>.</summary>
	public static readonly WellavikProperty<SelectionMode> SelectionModeProperty = WellavikProperty.Register<ChipGroup, SelectionMode>(nameof(SelectionMode),
		new PropertyMetadata<SelectionMode>(SelectionMode.Single)
		{
			Validierung = wert => wert <= SelectionMode.Extended,
			Geaendert   = (o, _, neu) => ((ChipGroup)o).Auswahl.Modus = neu == SelectionMode.Extended ? SelectionMode.Multiple : neu,
		});

	/// <summary>Ob mindestens ein Chip geschaltet bleiben muss.</summary>
	public static readonly WellavikProperty<bool> IsSelectionRequiredProperty = WellavikProperty.Register<ChipGroup, bool>(nameof(IsSelectionRequired));

	/// <summary>Solange die Gruppe die Chips der Auswahl nachführt, meldet ein Chip sein Setzen nicht zurück.</summary>
	private bool _gleicht;

	/// <summary>Wie viele Chips geschaltet sein dürfen.</summary>
	public SelectionMode SelectionMode
	{
		get => GetValue (SelectionModeProperty);
		set => SetValue (SelectionModeProperty, value);
	}

	/// <summary>Ob mindestens ein Chip geschaltet bleiben muss.</summary>
	public bool IsSelectionRequired
	{
		get => GetValue (IsSelectionRequiredProperty);
		set => SetValue (IsSelectionRequiredProperty, value);
	}

	/// <inheritdoc />
	protected override AutomationPeer OnCreateAutomationPeer () => new ChipGroupAutomationPeer (this);

	/// <summary>Ein schon geschaltet angelegter Chip wird in die Auswahl nachgeholt.</summary>
	protected override void PrepareContainerForItemOverride (UIElement container, object item)
	{
		base.PrepareContainerForItemOverride (container, item);
		if (container is Chip { IsChecked: true } && !Auswahl.IstAusgewaehlt (item))
		{
			Auswahl.Fuege (item);
			SetIsSelected (container, true);
		}
	}

	/// <summary>Führt das <see cref="ToggleButton.IsChecked"/> der Chips der Auswahl nach.</summary>
	protected override void OnSelectionChanged (SelectionChangedEventArgs e)
	{
		base.OnSelectionChanged (e);
		_gleicht = true;
		try
		{
			foreach (object weg in e.RemovedItems)
				if (ItemContainerGenerator.ContainerFromItem (weg) is Chip chip)
					chip.IsChecked = false;
			foreach (object hinzu in e.AddedItems)
				if (ItemContainerGenerator.ContainerFromItem (hinzu) is Chip chip)
					chip.IsChecked = true;
		}
		finally
		{
			_gleicht = false;
		}
	}

	/// <summary>
	/// Der Chip will umschalten: ein geschalteter wird nur gelöst, wenn die Mindestauswahl es erlaubt; ein anderer kommt
	/// in die Auswahl, bei Einzelwahl an Stelle des bisherigen.
	/// </summary>
	internal void ChipGeschaltet (Chip chip)
	{
		if (ItemContainerGenerator.ItemFromContainer (chip) is not { } eintrag)
			return;
		if (!Auswahl.IstAusgewaehlt (eintrag))
			Auswahl.Fuege (eintrag);
		else if (!IsSelectionRequired || SelectedItems.Count > 1)
			Auswahl.Entferne (eintrag);
	}

	/// <summary>Der Chip ist von außen gesetzt worden; die Auswahl folgt ihm.</summary>
	internal void ChipGesetzt (Chip chip, bool an)
	{
		if (_gleicht || ItemContainerGenerator.ItemFromContainer (chip) is not { } eintrag || Auswahl.IstAusgewaehlt (eintrag) == an)
			return;
		if (an)
			Auswahl.Fuege (eintrag);
		else
			Auswahl.Entferne (eintrag);
	}
}
