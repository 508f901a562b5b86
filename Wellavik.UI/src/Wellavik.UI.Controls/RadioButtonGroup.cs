using System;

namespace Wellavik.UI.Controls;

/// <summary>Anhänge-Eigenschaften, mit denen Optionsfelder zu Gruppen zusammengefasst werden.</summary>
public static class RadioButtonGroup
{
	/// <summary>Abhängige Eigenschaft für <see cref="GetGroupName"/> und <see cref="SetGroupName"/>.</summary>
	public static readonly WellavikProperty<string> GroupNameProperty = WellavikProperty.RegisterAttached<UIElement, string>("GroupName", new PropertyMetadata<string>("") { Inherits = true, Begrenzung = (_, w) => w ?? "" });

	/// <summary>Gruppe des Elements; erbt von Vorfahren.</summary>
	public static string GetGroupName(UIElement element) => (element ?? throw new ArgumentNullException(nameof(element))).GetValue(GroupNameProperty);

	/// <summary>Legt die Gruppe des Elements fest.</summary>
	public static void SetGroupName(UIElement element, string wert) => (element ?? throw new ArgumentNullException(nameof(element))).SetValue(GroupNameProperty, wert);
}
