/*
 * A find-and-replace bar that sits at the top right of a CodeEditor and drives the editor's
 * search. Typing or toggling an option searches again from the caret position saved when the bar
 * opened, while the arrow buttons, Enter and F3 step onward from the current hit. After every
 * action, Aktualisiere hands the term and options to the editor, shows the editor's status text
 * and tells the editor the hits changed. Closing, by button or Escape, goes through the editor's
 * CloseFindBar.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

public sealed class CodeSuchleiste : Control
{
	/// <summary>
	/// The default look wraps the content in a padded, rounded border whose brushes follow the
	/// theme's surface and strong-border resources.
	/// </summary>
	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<CodeSuchleiste>((leiste, k) =>
	{
		Border rand = new() { Padding = new Thickness(6), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = leiste.Inhalt };

		k.Binde(rand, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Flaeche));
		k.Binde(rand, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.RandStark));
		return rand;
	});

	private readonly CodeEditor _editor;
	private readonly StackPanel _ersatzZeile;
	private readonly TextBox _such = new() { Width = 180 };
	private readonly TextBox _ersatz = new() { Width = 180 };
	private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0), MinWidth = 70 };
	private readonly ToggleButton _grossKlein = Schalter("Aa", Standardtext.GrossKleinBeachten);
	private readonly ToggleButton _ganzesWort = Schalter("ab", Standardtext.GanzesWort);
	private readonly ToggleButton _regex = Schalter(".*", Standardtext.RegulaererAusdruck);
	/// <summary>
	/// Caret offset saved by Oeffne; incremental searches restart from here instead of from the
	/// last hit.
	/// </summary>
	private int _start;

	internal CodeSuchleiste(CodeEditor editor)
	{
		_editor = editor;
		Automation.Rolle = AutomationRolle.Gruppe;
		Automation.Name = Standardtexte.Text(Standardtext.Suchen);
		_such.Automation.Name = Standardtexte.Text(Standardtext.Suchen);
		_ersatz.Automation.Name = Standardtexte.Text(Standardtext.Ersetzen);
		DockSymbolKnopf vor = Knopf(Symbole.ChevronOben, Standardtext.VorigerTreffer, (_, _) => Wandere(true));
		DockSymbolKnopf voraus = Knopf(Symbole.ChevronUnten, Standardtext.NaechsterTreffer, (_, _) => Wandere(false));
		DockSymbolKnopf schliessen = Knopf(Symbole.Schliessen, Standardtext.Schliessen, (_, _) => _editor.CloseFindBar());

		foreach (ToggleButton schalter in new[] { _grossKlein, _ganzesWort, _regex })
		{
			// Changing an option reruns the search from the saved start.
			schalter.Click += (_, _) => Suche();
		}

		Button ersetze = new() { Content = Standardtexte.Text(Standardtext.Ersetzen), Margin = new Thickness(6, 0, 0, 0) };
		ersetze.Click += (_, _) => ErsetzeNaechsten();
		Button alleErsetze = new() { Content = Standardtexte.Text(Standardtext.AlleErsetzen), Margin = new Thickness(6, 0, 0, 0) };
		alleErsetze.Click += (_, _) => ErsetzeAlle();
		StackPanel suchZeile = new() { Orientation = Orientation.Horizontal, Children = { _such, _status, vor, voraus, _grossKlein, _ganzesWort, _regex, schliessen } };
		_ersatzZeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed, Children = { _ersatz, ersetze, alleErsetze } };
		Inhalt = new StackPanel { Children = { suchZeile, _ersatzZeile } };
		_such.TextChanged += (_, _) => Suche();
		// Registered as a preview handler, so Taste sees Enter, Tab and Escape while either text
		// box has focus.
		AddHandler<KeyEventArgs>(PreviewKeyDownEvent, (_, e) => Taste(e), false);
		HorizontalAlignment = HorizontalAlignment.Right;
		VerticalAlignment = VerticalAlignment.Top;
		Margin = new Thickness(0, 4, 20, 0);
	}

	private StackPanel Inhalt { get; }

	protected override ControlTemplate StandardVorlage => Standard;

	public TextBox SuchFeld => _such;

	public TextBox ErsatzFeld => _ersatz;

	public string SearchText { get => _such.Text; set => _such.Text = value ?? ""; }

	public string ReplaceText { get => _ersatz.Text; set => _ersatz.Text = value ?? ""; }

	public string Status => _status.Text;

	public bool IsReplaceVisible => _ersatzZeile.Visibility == Visibility.Visible;

	public CodeSuchOptionen Optionen => new(_grossKlein.IsChecked ?? false, _ganzesWort.IsChecked ?? false, _regex.IsChecked ?? false);

	/// <summary>
	/// Shows or hides the replace row, remembers the caret and optionally prefills the term. The
	/// term is then selected, so typing overwrites it.
	/// </summary>
	internal void Oeffne(bool ersetzen, string? vorgabe)
	{
		_ersatzZeile.Visibility = ersetzen ? Visibility.Visible : Visibility.Collapsed;
		_start = _editor.SelectionStart;
		ApplyTemplate();
		_such.ApplyTemplate();
		if (vorgabe is not null)
		{
			_such.Text = vorgabe;
		}
		_such.Focus();
		_such.SelectAll();
		Aktualisiere();
	}

	private void Suche()
	{
		// An empty term clears the highlights but leaves the caret where it is.
		if (_such.Text.Length == 0)
		{
			_editor.SetzeBegriff("", Optionen);
			Aktualisiere();
			return;
		}
		// Resetting the caret first makes each keystroke search from the same start, so typing
		// "ab" after "a" can keep the same hit.
		_editor.CaretIndex = _start;
		_editor.FindNext(_such.Text, Optionen);
		Aktualisiere();
	}

	private void Wandere(bool rueckwaerts)
	{
		if (_such.Text.Length > 0)
		{
			_editor.FindNext(_such.Text, Optionen, rueckwaerts);
		}
		Aktualisiere();
	}

	private void ErsetzeNaechsten()
	{
		_editor.ReplaceNext(_such.Text, _ersatz.Text, Optionen);
		Aktualisiere();
	}

	private void ErsetzeAlle()
	{
		_editor.ReplaceAll(_such.Text, _ersatz.Text, Optionen);
		Aktualisiere();
	}

	private void Aktualisiere()
	{
		_editor.SetzeBegriff(_such.Text, Optionen);
		_status.Text = _editor.SuchStatus();
		_editor.TrefferGeaendert();
	}

	private void Taste(KeyEventArgs e)
	{
		// Shift only flips the direction, and the other modifiers are compared without it. So
		// Shift+Enter or Shift+F3 goes to the previous hit, and Shift+Escape still closes the bar.
		bool rueck = (e.Modifikatoren & ModifierKeys.Shift) != 0;
		ModifierKeys ohneShift = e.Modifikatoren & ~ModifierKeys.Shift;

		switch (e.Key)
		{
			case Key.Escape when ohneShift == ModifierKeys.None:
				e.Handled = true;
				_editor.CloseFindBar();
				return;
			case Key.Enter or Key.F3 when ohneShift == ModifierKeys.None:
				// Enter in the replace box replaces the next hit, while F3 always navigates. Enter
				// in any other focused element navigates too.
				if (!_ersatz.IsFocused || e.Key == Key.F3)
				{
					e.Handled = true;
					Wandere(rueck);
				}
				else if (e.Key == Key.Enter)
				{
					e.Handled = true;
					ErsetzeNaechsten();
				}
				return;
			// Tab swaps focus between the two boxes only while the replace row is visible;
			// otherwise the key is left unhandled here.
			case Key.Tab when ohneShift == ModifierKeys.None && IsReplaceVisible && (_such.IsFocused || _ersatz.IsFocused):
				e.Handled = true;
				(_such.IsFocused ? _ersatz : _such).Focus();
				return;
			// Alt+R and Alt+A replace the next hit and all hits, but only while the replace row is
			// shown.
			case Key.R when ohneShift == ModifierKeys.Alt && IsReplaceVisible:
				e.Handled = true;
				ErsetzeNaechsten();
				return;
			case Key.A when ohneShift == ModifierKeys.Alt && IsReplaceVisible:
				e.Handled = true;
				ErsetzeAlle();
				return;
		}
	}

	/// <summary>
	/// Option toggle that shows a short glyph as its content and carries the localized name for
	/// automation.
	/// </summary>
	private static ToggleButton Schalter(string text, Standardtext name)
	{
		return new ToggleButton { Content = text, Margin = new Thickness(2, 0, 0, 0), Padding = new Thickness(5, 2, 5, 2), MinWidth = 0, Automation = { Name = Standardtexte.Text(name) } };
	}

	private static DockSymbolKnopf Knopf(PathGeometry symbol, Standardtext name, RoutedEventHandler<RoutedEventArgs> klick)
	{
		DockSymbolKnopf knopf = new(symbol, Standardtexte.Text(name));
		knopf.Click += klick;
		return knopf;
	}
}
