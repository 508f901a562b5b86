using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Zeigt ein <see cref="DateTimePicker"/> hinsichtlich der
/// <see cref="IValueProvider"/>- und (im klappbaren Modus)
/// <see cref="IExpandCollapseProvider"/>-Muster der Bedienungshilfe. <c>Wert</c> ist der
/// angezeigte Inhalt. Im klappbaren Modus (<see cref="DateTimePicker.ShowUpDown"/>
/// <c>= false</c>) trägt das Feld den Zustand
/// <see cref="AutomationZustand.HatPopup"/> und ist aufklappbar. Das Aufklappen öffnet und
/// schließt das Popup.
/// </summary>
public class DateTimePickerAutomationPeer : UIElementAutomationPeer, IValueProvider,
	IExpandCollapseProvider
{
	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public DateTimePickerAutomationPeer(DateTimePicker owner) : base(owner)
	{
	}

	/// <summary>Das Feld.</summary>
	private DateTimePicker Feld => (DateTimePicker)Owner;

	/// <summary>Der Zustand: <see cref="AutomationZustand.HatPopup"/> im klappbaren
	/// Modus; im Drehfeldmodus der Grundzustand.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand() =>
		Feld.ShowUpDown ? base.GetZustand() : base.GetZustand() | AutomationZustand.HatPopup;

	/// <summary>Holt die Eingabe ins <see cref="Segmentfeld">Feldteil</see>.</summary>
	[UebersetzungsNeutral]
	public override bool SetFocus() => Feld.Segmente?.Focus() == true;

	/// <summary>Der angezeigte Inhalt.</summary>
	[UebersetzungsNeutral]
	public string Value => Feld.Text;

	/// <summary><c>true</c>, wenn der Inhalt nicht geändert werden kann.</summary>
	[UebersetzungsNeutral]
	public bool IsReadOnly => !Feld.IsEnabled || (Feld.ShowCheckBox && !Feld.Checked);

	/// <summary>Ob das Popup geöffnet ist.</summary>
	[UebersetzungsNeutral]
	public ExpandCollapseState ExpandCollapseState =>
		Feld.IstOffen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

	/// <summary>Das angeforderte Muster; im klappbaren Modus auch
	/// <see cref="IExpandCollapseProvider">AufUndZuklapper</see>.</summary>
	public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
	{
		PatternInterface.Value => this,
		PatternInterface.ExpandCollapse when !Feld.ShowUpDown => this,
		_ => base.GetPattern(patternInterface)
	};

	/// <summary>Liest den Inhalt aus <paramref name="value"/>; das Feld muss aktiv
	/// sein.</summary>
	[UebersetzungsNeutral]
	public void SetValue(string value)
	{
		// The null check comes first, so a null value fails with ArgumentNullException even when
		// the field is inactive.
		ArgumentNullException.ThrowIfNull(value);
		// The enabled check runs before LiesText, so an inactive field's content is not touched.
		ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
		Feld.LiesText(value);
	}

	/// <summary><see cref="IExpandCollapseProvider">Ausklappen</see> im klappbaren
	/// Modus.</summary>
	[UebersetzungsNeutral]
	public void Expand()
	{
		// GetPattern hands out this pattern only while ShowUpDown is false. Opening goes through
		// Oeffne rather than a property, and ExpandCollapseState reads IstOffen.
		ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
		Feld.Oeffne();
	}

	/// <summary><see cref="IExpandCollapseProvider">Zuklappen</see> im klappbaren
	/// Modus.</summary>
	[UebersetzungsNeutral]
	public void Collapse()
	{
		// Like Expand, closing is refused on an inactive field, so an open popup on a disabled
		// field cannot be closed through automation.
		ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
		Feld.Schliesse();
	}
}
