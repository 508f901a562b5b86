using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Reiter einer <see cref="TabControl"/>: sein <see cref="HeaderedContentControl.Header"/> und sein
/// <see cref="ContentControl.Content"/>; gewählt ist, was <see cref="Selector.IsSelectedProperty"/> trägt.
/// </summary>
public class TabItem : HeaderedContentControl
{
	internal static readonly WellavikPropertyKey<TabStripPlacement> TabStripPlacementPropertyKey =
		WellavikProperty.RegisterReadOnly<TabItem, TabStripPlacement>("TabStripPlacement",
			new PropertyMetadata<TabStripPlacement>(TabStripPlacement.Top));

	/// <summary>Vom Besitzer gesetzt: die Seite, an der die Reiterleiste steht.</summary>
	public static readonly WellavikProperty<TabStripPlacement> TabStripPlacementProperty =
		TabStripPlacementPropertyKey.Property;

	private static readonly ControlTemplate Standard;

	/// <summary>Die Seite, an der die Reiterleiste des Besitzers steht.</summary>
	public TabStripPlacement TabStripPlacement => GetValue(TabStripPlacementProperty);

	static TabItem()
	{
		Standard = ControlTemplate.Fuer<TabItem>((_, k) =>
		{
			Border rahmen = new() { Child = Kopfdarsteller(k) };
			// A null Background falls back to ListBoxItem.Durchsichtig, so the border always gets
			// a brush.
			k.Binde(rahmen, Border.BackgroundProperty, (Control c) => c.Background ?? ListBoxItem.Durchsichtig, null, Control.BackgroundProperty);
			k.Binde(rahmen, Border.PaddingProperty, Control.PaddingProperty);
			return rahmen;
		});

		// Items are not tab stops by default. An owning TabControl decides through TabHaltNeu; a
		// standalone item is a tab stop only while it is selected.
		UIElement.IsTabStopProperty.OverrideMetadata(typeof(TabItem), false);

		// Focus changes are forwarded to the owning TabControl. Items whose owner is not a
		// TabControl ignore them.
		EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TabItem), UIElement.GotFocusEvent,
			(s, _) => (ItemsControl.ItemsControlFromItemContainer((TabItem)s) as TabControl)?.FokusGeholt((TabItem)s), false);

		EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(TabItem), UIElement.LostFocusEvent,
			(s, _) => (ItemsControl.ItemsControlFromItemContainer((TabItem)s) as TabControl)?.FokusVerloren((TabItem)s), false);

		EventManager.RegisterClassHandler<PointerEventArgs>(typeof(TabItem), UIElement.PointerPressedEvent,
			(s, e) =>
			{
				// Only an unhandled press whose changed button is the left one selects the item.
				// Other buttons pass through.
				if (e.Handled || e.GeaenderteTaste is not ZeigerTasten.Links)
					return;
				if (ItemsControl.ItemsControlFromItemContainer((TabItem)s) is not TabControl besitzer)
					return;

				// The press is marked handled before the owner selects, so outer handlers do not
				// act on the same press.
				e.Handled = true;
				besitzer.ReiterGeklickt((TabItem)s);
			}, false);
	}

	public TabItem()
	{
		Automation.Rolle = AutomationRolle.Registerkarte;
		Automation.Aktionen = AutomationAktionen.Auswaehlen;

		// Wechselt die Auswahl, folgen der Automationszustand und der Tabulatorhalt.
		Abonniere(Selector.IsSelectedProperty, (o, _, neu) =>
		{
			var reiter = (TabItem)o;
			// Only the Ausgewaehlt flag is toggled; all other state flags are kept.
			reiter.Automation.Zustand = neu
				? reiter.Automation.Zustand | AutomationZustand.Ausgewaehlt
				: reiter.Automation.Zustand & ~AutomationZustand.Ausgewaehlt;

			if ((ItemsControl.ItemsControlFromItemContainer(reiter) as TabControl) is { } reiterleiste)
			{
				reiterleiste.TabHaltNeu();
			}
			else
			{
				// Without a TabControl owner, the selected item alone becomes a tab stop, set at
				// Vorrang.Vorgabe.
				reiter.SetValue(IsTabStopProperty, neu, Vorrang.Vorgabe);
			}
		});
		// Wird ein Reiter bedienbar oder unbedienbar, bestimmt der Besitzer den Tabulatorhalt neu.
		Abonniere(IsEnabledProperty, (o, _, _) =>
			(ItemsControl.ItemsControlFromItemContainer((TabItem)o) as TabControl)?.TabHaltNeu());

		// Ändert sich die Schablone des gewählten Reiters, übernimmt der Besitzer sie.
		Abonniere(ContentTemplateProperty, (o, _, _) => ((TabItem)o).InhaltGewechselt());
	}

	/// <summary>Ist der Reiter gewählt?</summary>
	public bool IsSelected { get => GetValue(Selector.IsSelectedProperty); set => SetValue(Selector.IsSelectedProperty, value); }

	protected override AutomationPeer OnCreateAutomationPeer() => new TabItemAutomationPeer(this);

	protected override ControlTemplate? StandardVorlage => Standard;

	/// <inheritdoc/>
	protected override void OnContentChanged(object? neu)
	{
		base.OnContentChanged(neu);
		InhaltGewechselt();
	}

	/// <summary>Ist dieser Reiter gewählt, übernimmt der Besitzer seinen Inhalt neu.</summary>
	private void InhaltGewechselt()
	{
		// This is compared by reference. The owner reloads content only when this item itself is
		// its SelectedItem.
		if ((ItemsControl.ItemsControlFromItemContainer(this) as TabControl) is { } reiterleiste &&
			reiterleiste.SelectedItem == (object?)this)
		{
			reiterleiste.InhaltNeu();
		}
	}
}
