using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Der Peer eines <see cref="ButtonSpinner"/> für die Bedienungshilfe.
/// </summary>
public class ButtonSpinnerAutomationPeer : UIElementAutomationPeer
{
	/// <summary>Ein neuer Peer um <paramref name="owner"/>.</summary>
	public ButtonSpinnerAutomationPeer(ButtonSpinner owner) : base(owner)
	{
	}
}
