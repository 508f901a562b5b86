using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using Math = System.Math;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Segment in der <see cref="SegmentedControl"/>: ein drückbarer Knopf im Schild der Satzgruppe. <see cref="Eingetragen"/> nennt die Satzgruppe, in die es eingetragen ist, sonst <see langword="null"/>. Ob es gedrückt ist, steht in <see cref="IsSelected"/>.
/// Ein Segment kann ein Symbol (<see cref="Icon"/>) neben seinem Inhalt tragen.
/// </summary>
public class SegmentedControlItem : ContentControl
{
	private bool _namenGeprueft;

	/// <summary>Das Segment: fokussierbar, als Optionsfeld für die Bedienungshilfen.</summary>
	public SegmentedControlItem()
	{
		Focusable = true;
		Automation.Rolle = AutomationRolle.Optionsfeld;

		// The handler runs on every IsSelected change, including ones set in markup before the
		// segment has a container.
		Abonniere(Selector.IsSelectedProperty, AuswahlGesetzt);
	}

	/// <summary>Die Satzgruppe, in deren Einträge das Segment selbst eingetragen ist.</summary>
	internal SegmentedControl Eingetragen { get; set; }

	/// <summary>Ein gewähltes Segment, das noch keinen Platz in der Satzreihe hat, wird in die Auswahl der Satzgruppe nachgeholt.</summary>
	private void AuswahlGesetzt()
	{
		// The selection is only pulled into the group here when the segment is selected,
		// registered with a group, and not yet a container of any items control. Otherwise the
		// items control keeps handling its own selection.
		if (IsSelected && Eingetragen is { } satzgruppe && ItemsControl.ItemsControlFromItemContainer(this) is null)
		{
			satzgruppe.Vorgewaehlt(this);
		}
	}

	/// <summary>Das Symbol des Segments, neben dem Inhalt gezeigt.</summary>
	public static readonly WellavikProperty<PathGeometry> IconProperty = WellavikProperty.Register<SegmentedControlItem, PathGeometry>(
		 name: nameof(Icon),
		 metadata: null
		);

	/// <summary>Wo ein Segment in seiner Gruppe steht: das erste, in der Mitte, das letzte oder allein. Geschrieben von der <see cref="SegmentedControl"/>.</summary>
	private static readonly WellavikPropertyKey<SegmentLage> LageKey = WellavikProperty.RegisterReadOnly<SegmentedControlItem, SegmentLage>(
		  name: nameof(Lage),
		  metadata: null);

	/// <summary><inheritdoc cref="LageKey"/></summary>
	public static readonly WellavikProperty<SegmentLage> LageProperty = LageKey.Property;

	/// <summary>Ob auf dem Segment gerade gedrückt wird.</summary>
	private static readonly WellavikPropertyKey<bool> IsPressedKey = WellavikProperty.RegisterReadOnly<SegmentedControlItem, bool>(
		 name: nameof(IsPressed),
		 metadata: null);

	/// <summary><inheritdoc cref="IsPressedKey"/></summary>
	public static readonly WellavikProperty<bool> IsPressedProperty = IsPressedKey.Property;

	/// <summary>Die Standardvorlage des Segments.</summary>
	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<SegmentedControlItem>((_, k) => Baue(k));

	/// <summary>Das Symbol des Segments.</summary>
	public PathGeometry Icon
	{
		get => GetValue(IconProperty);
		set => SetValue(IconProperty, value);
	}

	/// <summary>Ob das Segment gedrückt ist.</summary>
	public bool IsSelected
	{
		get => GetValue(Selector.IsSelectedProperty);
		set => SetValue(Selector.IsSelectedProperty, value);
	}

	/// <summary><inheritdoc cref="LageKey"/></summary>
	public SegmentLage Lage => GetValue(LageProperty);

	/// <summary><inheritdoc cref="IsPressedKey"/></summary>
	public bool IsPressed => GetValue(IsPressedProperty);

	/// <inheritdoc />
	protected override ControlTemplate StandardVorlage => Standard;

	/// <summary>
	/// The segment's own peer reports it to assistive tools in the Optionsfeld role.
	/// </summary>
	protected override AutomationPeer OnCreateAutomationPeer() => new SegmentedControlItemAutomationPeer(this);

	/// <summary>Das Segment: ein Schild mit einer Reihe aus Symbol und Inhalt. Das Symbol zeigt den Haken, wenn das Thema ihn verlangt und das Segment gedrückt ist, sonst das <see cref="Icon"/>.</summary>
	public static Border Baue(VorlagenKontext k)
	{
		ArgumentNullException.ThrowIfNull(k);

		PathIcon symbol = k.Teil("PART_Symbol", new PathIcon
		{
			Width = 14,
			Height = 14,
			Margin = new Thickness(0, 0, 6, 0),
			VerticalAlignment = VerticalAlignment.Center,
		});

		// The symbol data is recomputed only when Icon or IsSelected changes. When the check is
		// shown, it replaces the Icon rather than appearing next to it.
		k.Binde(symbol, PathIcon.DataProperty,
			c => MitHaken(c) ? Symbole.Haken : ((SegmentedControlItem)c).Icon,
			null, IconProperty, Selector.IsSelectedProperty);
		// The symbol collapses when there is neither a check nor an Icon. That way an empty 14×14
		// slot and its right margin do not push the content off centre.
		k.Binde(symbol, Visual.VisibilityProperty,
			c => MitHaken(c) || ((SegmentedControlItem)c).Icon is not null ? Visibility.Visible : Visibility.Collapsed,
			null, IconProperty, Selector.IsSelectedProperty);

		// Abstand zum Inhalt nur, wenn es einen Inhalt gibt
		k.Binde(symbol, FrameworkElement.MarginProperty,
			c => c is not ContentControl zc || zc.Content is not null ? new Thickness(0, 0, 6, 0) : default,
			null, ContentControl.ContentProperty);

		StackPanel reihe = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
		};

		reihe.Children.Add(symbol);
		reihe.Children.Add(ContentControl.Darsteller(k));

		Border schild = new Border { Child = reihe };

		// The border takes its background, brush, thickness and padding from the control. Styles
		// set on the segment therefore reach the template.
		k.Binde(schild, Border.BackgroundProperty, Control.BackgroundProperty);
		k.Binde(schild, Border.BorderBrushProperty, Control.BorderBrushProperty);
		k.Binde(schild, Border.BorderThicknessProperty, Control.BorderThicknessProperty);
		k.Binde(schild, Border.PaddingProperty, Control.PaddingProperty);
		return schild;
	}

	/// <summary>Ob das Segment den Haken zeigt: gedrückt und vom Thema über <see cref="ThemeMasse.SegmentHaken"/> verlangt.</summary>
	private static bool MitHaken(Control c) => ((SegmentedControlItem)c).IsSelected && c.FindResource<bool>(ThemeMasse.SegmentHaken, false);

	/// <summary>Setzt die Lage des Segments in seiner Gruppe, nur wenn sie sich ändert.</summary>
	internal void SetzeLage(SegmentLage lage)
	{
		if (Lage != lage)
		{
			SetValue(LageKey, lage);
		}
	}

	/// <summary>Setzt, ob auf dem Segment gedrückt wird, nur wenn es sich ändert.</summary>
	internal void SetzeGedrueckt(bool gedrueckt)
	{
		if (IsPressed != gedrueckt)
		{
			SetValue(IsPressedKey, gedrueckt);
		}
	}

	/// <summary>Ob das Segment einen Namen für die Bedienungshilfen hat: einen Automation-Namen, einen Text als Inhalt oder ein Element als Inhalt.</summary>
	internal bool HatNamen => Automation.Name.Length > 0
		|| Content is string text && text.Length > 0
		|| Content is UIElement;

	protected override void OnRender(DrawingContext dc)
	{
		base.OnRender(dc);

		if (_namenGeprueft)
		{
			return;
		}

		// The flag is set before the check, so the report comes at most once per segment. A name
		// removed after the first render is never checked again.
		_namenGeprueft = true;
		// An empty Automation name or empty text counts as no name. So does content that is
		// neither a string nor a UIElement, such as a number.
		if (!HatNamen)
		{
			// ein Segment ohne Namen bleibt für Bildschirmleser stumm, das wird einmal gemeldet
			Anwendung.MeldeAusnahme(new InvalidOperationException(
				 "Ein Segment nur mit Symbol braucht einen Namen (Automation.Name) für den Bildschirmleser."));
		}
	}
}
