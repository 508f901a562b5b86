using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Zeigt ein <see cref="TimePicker"/> hinsichtlich der <see cref="IValueProvider"/>- und
/// <see cref="IExpandCollapseProvider"/>-Muster der Bedienungshilfe. <c>Wert</c> ist der
/// angezeigte Inhalt. Das Feld trägt den Zustand
/// <see cref="AutomationZustand.HatPopup"/> und ist aufklappbar. Das Aufklappen öffnet und
/// schließt das Popup.
/// </summary>
public class TimePickerAutomationPeer : UIElementAutomationPeer, IValueProvider,
	IExpandCollapseProvider
{
	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public TimePickerAutomationPeer(TimePicker owner) : base(owner)
	{
	}

	/// <summary>Das Feld.</summary>
	private TimePicker Feld => (TimePicker)Owner;

	/// <summary>Der in der Bedienungshilfe angezeigte Name; ohne ihn der
	/// <see cref="TimePicker.Platzhalter">Platzhalter</see>.</summary>
	[UebersetzungsNeutral]
	public override string? GetName()
	{
		// A null or empty own name falls back to Platzhalter, so an unlabelled field is announced
		// by its placeholder.
		string? name = base.GetName();
		return string.IsNullOrEmpty(name) ? Feld.Platzhalter : name;
	}

	/// <summary>Der Zustand: stets mit <see cref="AutomationZustand.HatPopup"/>.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand() => base.GetZustand() | AutomationZustand.HatPopup;

	/// <summary>Holt die Eingabe ins <see cref="Segmentfeld">Feldteil</see>.</summary>
	[UebersetzungsNeutral]
	public override bool SetFocus() => Feld.Segmente?.Focus() == true;

	/// <summary>Der angezeigte Inhalt.</summary>
	[UebersetzungsNeutral]
	public string Value => Feld.Text;

	/// <summary><c>true</c>, wenn der Inhalt nicht geändert werden kann.</summary>
	[UebersetzungsNeutral]
	public bool IsReadOnly => !Feld.IsEnabled;

	/// <summary>Ob das Popup geöffnet ist.</summary>
	[UebersetzungsNeutral]
	public ExpandCollapseState ExpandCollapseState =>
		Feld.IsDropDownOpen ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

	/// <summary>Das angeforderte Muster.</summary>
	public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
	{
		PatternInterface.Value => this,
		PatternInterface.ExpandCollapse => this,
		_ => base.GetPattern(patternInterface)
	};

	/// <summary>Liest den Inhalt aus <paramref name="value"/>; das Feld muss aktiv
	/// sein.</summary>
	[UebersetzungsNeutral]
	public void SetValue(string value)
	{
		// The null check comes first, then the enabled check, so LiesText never sees null or runs
		// on an inactive field.
		ArgumentNullException.ThrowIfNull(value);
		ElementNotEnabledException.WennInaktiv(Owner, "Wert setzen");
		Feld.LiesText(value);
	}

	/// <summary><see cref="IExpandCollapseProvider">Ausklappen</see>.</summary>
	[UebersetzungsNeutral]
	public void Expand()
	{
		ElementNotEnabledException.WennInaktiv(Owner, "Aufklappen");
		// The popup is opened through IsDropDownOpen, the same property ExpandCollapseState reads,
		// so the reported state follows this call directly.
		Feld.IsDropDownOpen = true;
	}

	/// <summary><see cref="IExpandCollapseProvider">Zuklappen</see>.</summary>
	[UebersetzungsNeutral]
	public void Collapse()
	{
		// Closing is refused on an inactive field too, so an open popup on a disabled field cannot
		// be closed through automation.
		ElementNotEnabledException.WennInaktiv(Owner, "Zuklappen");
		Feld.IsDropDownOpen = false;
	}
}
