/*
 * Shows a modal font picker and copies the choice back into plain properties. Reset sets the
 * starting values. Baue builds the lists, the size box, the effect boxes, the colour picker and a
 * preview, and every change refreshes the preview through Bildschirm. Baue returns the content
 * together with Seite, the step that writes the chosen values back to the properties. Until Seite
 * is called, nothing in the dialog changes FontFamily, FontSize or the other settings.
 */
using Wellavik.UI.Layout;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Wellavik.UI.Controls;

/// <summary>
/// Font-Dialog: Familie, Schnitt, Grad (editierbar), Effekte und Farbe; die Vorschau zeigt die gewählten Angaben.
/// </summary>
public sealed class FontDialog : CommonDialog
{
	/// <summary>
	/// Grade, die das Feld vorschlägt.
	/// </summary>
	public static IReadOnlyList<double> Groessen { get; } = [8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];

	public FontDialog ()
	{
		// Sets the defaults so that a new dialog starts at size 12, weight 400, black text and no
		// size limits.
		Reset ();
	}

	/// <summary>Der Familienname.</summary>
	public string FontFamily { get; set; } = "";

	public double FontSize { get; set; }

	public int FontWeight { get; set; }

	public FontStyle FontStyle { get; set; }

	public bool Underline { get; set; }

	public bool Strikeout { get; set; }

	/// <summary>Schriftfarbe; übernimmt der Dialog nur unter <see cref="ShowColor"/>.</summary>
	public Media.Color Color { get; set; }

	/// <summary>Ob der Dialog die Farbe anbietet.</summary>
	public bool ShowColor { get; set; }

	/// <summary>Ob der Dialog die Effekte (Unterstreichen, Durchstreichen) anbietet.</summary>
	public bool ShowEffects { get; set; }

	/// <summary>Grenzen, in denen der Grad blättert; 0 hebt die entsprechende auf.</summary>
	public double MinSize { get; set; }

	/// <summary>Grenzen, in denen der Grad blättert; 0 hebt die entsprechende auf.</summary>
	public double MaxSize { get; set; }

	/// <inheritdoc />
	public override void Reset()
	{
		FontFamily       = "";
		FontSize         = 12;
		FontWeight       = 400;
		FontStyle        = FontStyle.Normal;
		Underline
		                 = Strikeout
		                 = false;
		Color            = Media.Color.FromRgb(0, 0, 0);
		ShowColor        = false;
		ShowEffects      = true;
		// A limit of 0 means no bound; Erlaubt and Grad both read it that way.
		MinSize          = MaxSize = 0;
	}

	private protected override string Standardtitel => Standardtexte.Text(Standardtext.Schriftart);

	/// <summary>
	/// Die Familien der Schriftbibliothek des Elements, ohne Dubletten und sortiert.
	/// </summary>
	public static IReadOnlyList<string> Familien(UIElement owner)
	{
		ArgumentNullException.ThrowIfNull(owner);
		// Uses the standard library when the element has none of its own. Names that differ only
		// in case count as one family, and the first one met is kept.
		return (TextElement.GetSchriftbibliothek(owner) ?? TextElement.StandardBibliothek).Eintraege
		       .Select(static e => e.Familie)
		       .Distinct(StringComparer.OrdinalIgnoreCase)
		       .Order(StringComparer.OrdinalIgnoreCase)
		       .ToArray();
	}

	private protected override (UIElement Inhalt, Action Uebernimm) Baue(Window owner)
	{
		static StackPanel Spalte(Standardtext titel, UIElement inhalt) =>
			new()
			{
				Spacing  = 4,
				Children =
				{
					new TextBlock { Text = Standardtexte.Text(titel) },
					inhalt,
				},
			};

		ListBox   familien   = new() { Name = "Familien", Height = 160, MinWidth = 180 };
		foreach (string f in Familien(owner)) familien.Items.Add(f);
		// Matching ignores case. An empty or unknown FontFamily leaves the list with no selection.
		familien.SelectedItem = familien.Items.Cast<string>().FirstOrDefault(f => string.Equals(f, FontFamily, StringComparison.OrdinalIgnoreCase));

		ListBox   schnitte   = new() { Name = "Schnitte", Height = 160, MinWidth = 110 };
		foreach (Standardtext s in (Standardtext[]) [Standardtext.Normal, Standardtext.Kursiv, Standardtext.Fett, Standardtext.FettKursiv])
			schnitte.Items.Add(Standardtexte.Text(s));
		// The index carries two bits, which only works with the list order Normal, Kursiv, Fett,
		// FettKursiv. A weight of 600 or more adds 2 and italic adds 1, so weight 700 italic gives
		// 3 and weight 500 upright gives 0.
		schnitte.SelectedIndex = (FontWeight >= 600 ? 2 : 0) + (FontStyle == FontStyle.Italic ? 1 : 0);

		ComboBox  groesse    = new() { Name = "Groesse", IsEditable = true, MinWidth = 72 };
		// Only sizes inside the limits are offered. With MinSize 10 and MaxSize 24, the box lists
		// 10 through 24.
		foreach (double g in Groessen.Where(Erlaubt)) groesse.Items.Add(g.ToString(CultureInfo.CurrentCulture));
		// The box is written in the current culture, the same culture Grad parses with.
		groesse.Text = FontSize.ToString(CultureInfo.CurrentCulture);

		CheckBox  unter      = new() { Name = "Unterstrichen", Content = Standardtexte.Text(Standardtext.Unterstrichen), IsChecked = Underline };
		CheckBox  durch      = new() { Name = "Durchgestrichen", Content = Standardtexte.Text(Standardtext.Durchgestrichen), IsChecked = Strikeout };

		ColorPicker farbe    = new()
		{
			Name                 = "Farbe",
			Color                = Color,
			IsColorSpectrumVisible = false,
			IsColorComponentsVisible = false,
			IsHexInputVisible    = false,
			IsAlphaVisible       = false,
		};

		Run   probe  = new() { Text = "AaBbYyZz" };
		TextBlock vorschau = new() { Name = "Vorschau", Margin = new Thickness(0, 12, 0, 0), MinHeight = 48 };
		vorschau.Inlines.Add(probe);

		double Grad()
		{
			// Text that doesn't parse, isn't finite or is 0 or less falls back to the current
			// FontSize. Any other value is clamped to the limits, which default to 1 and 1638, so
			// "2000" with no MaxSize gives 1638.
			if (!double.TryParse(groesse.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double wert) || !double.IsFinite(wert) || wert <= 0)
				return FontSize;
			return Math.Clamp(wert, MinSize > 0 ? MinSize : 1, MaxSize > 0 ? MaxSize : 1638);
		}

		void Bildschirm()
		{
			if (familien.SelectedItem is string f) TextElement.SetFontFamily(vorschau, f);
			TextElement.SetFontSize(vorschau, Grad());
			// The style list only knows 400 and 700, so a starting weight of 600 comes back as
			// 700.
			vorschau.SetValue(TextElement.FontWeightProperty, schnitte.SelectedIndex >= 2 ? 700 : 400);
			vorschau.SetValue(TextElement.FontStyleProperty, schnitte.SelectedIndex % 2 == 1 ? FontStyle.Italic : FontStyle.Normal);
			probe.TextDecorations
			                 = (unter.IsChecked == true ? TextDecorations.Underline : TextDecorations.None)
			                 | (durch.IsChecked == true ? TextDecorations.Strikethrough : TextDecorations.None);
			if (ShowColor) vorschau.Foreground = new Media.SolidColorBrush(farbe.Color);
		}

		familien.SelectionChanged += (_, _) => Bildschirm();
		schnitte.SelectionChanged += (_, _) => Bildschirm();
		groesse.SelectionChanged  += (_, _) => Bildschirm();
		unter.Click               += (_, _) => Bildschirm();
		durch.Click               += (_, _) => Bildschirm();
		farbe.ColorChanged        += (_, _) => Bildschirm();
		// Called once here so the preview matches the starting values before any event fires.
		Bildschirm();

		StackPanel zeile = new()
		{
			Orientation = Orientation.Horizontal,
			Spacing     = 12,
			Children    =
			{
				Spalte(Standardtext.Schriftart,   familien),
				Spalte(Standardtext.Schriftschnitt, schnitte),
				Spalte(Standardtext.Schriftgrad,  groesse),
			},
		};

		StackPanel inhalt = new() { Spacing = 8, Children = { zeile } };
		if (ShowEffects)
			inhalt.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { unter, durch } });
		if (ShowColor)
			inhalt.Children.Add(farbe);
		// The preview is added last, below the effects and colour rows when those are shown.
		inhalt.Children.Add(vorschau);

		void Seite()
		{
			// Without a selection, the old family stays.
			if (familien.SelectedItem is string f) FontFamily = f;
			FontSize       = Grad();
			FontWeight     = schnitte.SelectedIndex >= 2 ? 700 : 400;
			FontStyle      = schnitte.SelectedIndex % 2 == 1 ? FontStyle.Italic : FontStyle.Normal;
			// Hidden effect boxes don't overwrite Underline and Strikeout, and the colour is only
			// copied back when ShowColor is set.
			if (ShowEffects)
			{
				Underline  = unter.IsChecked == true;
				Strikeout  = durch.IsChecked == true;
			}
			if (ShowColor)
				Color      = farbe.Color;
		}

		return (inhalt, Seite);
	}

	/// <summary>
	/// A limit of 0 or less turns that bound off.
	/// </summary>
	private bool Erlaubt(double g) => (MinSize <= 0 || g >= MinSize) && (MaxSize <= 0 || g <= MaxSize);
}
