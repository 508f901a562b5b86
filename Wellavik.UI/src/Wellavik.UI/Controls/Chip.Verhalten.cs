using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Verhalten, Einschalten und Nachführung des Chips.
/// </summary>
public partial class Chip
{
	/// <summary>
	/// Der Schließknopf steckt in der Vorlage; sein Klick ist hier nachgetragen.
	/// </summary>
	protected override void OnApplyTemplate ()
	{
		if (_schliess is not null)
			_schliess.Click -= SchliessGeklickt;
		base.OnApplyTemplate ();
		_schliess = GetTemplateChild<Button> ("PART_Schliessknopf");
		if (_schliess is null)
			return;
		_schliess.Focusable = false;
		_schliess.IsTabStop = false;
		_schliess.Click    += SchliessGeklickt;
		if (_schliess is Schliessknopf knopf)
			knopf.Besitzer = this;
	}

	private void SchliessGeklickt (object sender, RoutedEventArgs e)
	{
		e.Handled = true;
		if (ReferenceEquals (sender, _schliess) && IsCloseIconVisible)
			RaiseEvent (new RoutedEventArgs (CloseIconClickEvent));
	}

	private void TasteRunter (KeyEventArgs e)
	{
		if (e.Handled || !ReferenceEquals (e.Source, this) || e.Modifikatoren != ModifierKeys.None)
			return;
		if (e.Key is not (Key.Back or Key.Delete))
			return;
		if (!IsCloseIconVisible)
			return;
		e.Handled = true;
		RaiseEvent (new RoutedEventArgs (CloseIconClickEvent));
	}

	/// <summary>
	/// Die Chip-Gruppe, in der der Chip als Element steht, falls eine.
	/// </summary>
	internal ChipGroup Gruppe => ItemsControl.ItemsControlFromItemContainer (this) as ChipGroup;

	/// <summary>
	/// Nur ein schaltbarer Chip schaltet; steht er in einer Gruppe, entscheidet sie über die Schaltung.
	/// </summary>
	protected override void OnToggle ()
	{
		if (!IsCheckable)
			return;
		if (Gruppe is { } verbund)
		{
			verbund.ChipGeschaltet (this);
			return;
		}
		base.OnToggle ();
	}

	/// <summary>
	/// Ein Chip kennt keinen dritten Zustand.
	/// </summary>
	private protected override bool PruefeDreiZustaende (bool wert)
	{
		if (!wert)
			return wert;
		throw new InvalidOperationException ("Ein Chip kennt keinen dritten Zustand.");
	}

	/// <inheritdoc />
	protected override void OnIsCheckedChanged (bool? neu)
	{
		base.OnIsCheckedChanged (neu);
		Nachfuehren ();
		Gruppe?.ChipGesetzt (this, neu == true);
	}

	/// <summary>
	/// Die Automationsrolle: Optionsfeld in einer Gruppe mit Einfachauswahl, sonst Kontrollkästchen,
	/// wenn schaltbar; andernfalls Schaltfläche.
	/// </summary>
	internal AutomationRolle WirksameRolle =>
		    IsCheckable
		    ? Gruppe is { SelectionMode: SelectionMode.Single }
		      ? AutomationRolle.Optionsfeld
		      : AutomationRolle.Kontrollkaestchen
		    : AutomationRolle.Schaltflaeche;

	/// <summary>Der abhängige Zustand des Chips nachgeführt: das Symbol nach Schalter, Rolle und Aktionen.</summary>
	internal void Nachfuehren ()
	{
		SetValue (HakenSichtbarKey, IsCheckable && IsChecked == true && IsCheckedIconVisible);
		Automation.Rolle      = WirksameRolle;
		Automation.Aktionen   = IsCheckable ? AutomationAktionen.Umschalten : AutomationAktionen.Ausloesen;
	}
}
