/*
 * Builds the chip's default visual tree. Baue asks the template context for two named parts, a
 * path icon and a close button, and binds their look to the chip's properties. It docks them left
 * and right in a panel with the content presenter between them, and wraps that panel in a border
 * that takes its thickness, corner radius and padding from the chip.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using System;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Vorlage des Chips: Symbol links, Schließknopf rechts, Inhalt dazwischen, in einem Rahmen.
/// </summary>
public partial class Chip
{
	public static Border Baue (VorlagenKontext k)
	{
		ArgumentNullException.ThrowIfNull (k);

		PathIcon symbol = k.Teil<PathIcon> ("PART_Symbol", new PathIcon
		{
			Width           = 14,
			Height          = 14,
			Margin          = new Thickness (0, 0, 6, 0),
			VerticalAlignment = VerticalAlignment.Center,
		});
		// A set check mark wins over Icon: a checked chip that has an Icon shows the check
		// geometry. Both properties the lambda reads are passed along with it.
		k.Binde (symbol, PathIcon.DataProperty, static c => ((Chip) c).HakenSichtbar ? Symbole.Haken : ((Chip) c).Icon, null, HakenSichtbarProperty, IconProperty);
		// The symbol collapses only when neither the check mark nor an Icon is there to show.
		k.Binde (symbol, Visual.VisibilityProperty, static c => ((Chip) c).HakenSichtbar || ((Chip) c).Icon is not null ? Visibility.Visible : Visibility.Collapsed, null, HakenSichtbarProperty, IconProperty);
		DockPanel.SetDock (symbol, Dock.Left);

		// The default part is a Schliessknopf, which the chip later hooks up by the name
		// PART_Schliessknopf.
		Button schliess = k.Teil<Button> ("PART_Schliessknopf", new Schliessknopf
		{
			Margin = new Thickness (4, 0, -4, 0),
		});
		k.Binde (schliess, Visual.VisibilityProperty, static c => ((Chip) c).IsCloseIconVisible ? Visibility.Visible : Visibility.Collapsed, null, IsCloseIconVisibleProperty);
		DockPanel.SetDock (schliess, Dock.Right);

		DockPanel innen = new() { VerticalAlignment = VerticalAlignment.Center };
		innen.Children.Add (symbol);
		innen.Children.Add (schliess);
		// The content goes in after the two docked parts, so it sits in the space between them.
		innen.Children.Add (ContentControl.Darsteller (k));

		Border rahmen = new() { Child = innen };
		k.Binde (rahmen, Border.BorderThicknessProperty, BorderThicknessProperty);
		k.Binde (rahmen, Border.CornerRadiusProperty, CornerRadiusProperty);
		k.Binde (rahmen, Border.PaddingProperty, PaddingProperty);
		return rahmen;
	}
}
