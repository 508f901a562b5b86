/*
 * Holds a list of pages, shows one at a time, and keeps an index into that list that changes only
 * through Wechsle. Wechsle raises the cancellable PageChanging, sets the index, clears the
 * message, refreshes, then raises PageChanged. The public navigation methods run from the footer
 * buttons, the key handler or code. GoNext and Finish first run the page's Validating check, and a
 * failed check goes through Melde. Aktualisiere is the single refresh path: it marks the shown
 * page visited, rebuilds the step list and writes titles, button states and the error text into
 * the template parts found in OnApplyTemplate. The page collection calls SeiteDazu, SeiteWeg,
 * SeitenLeer and SeiteErsetzt so the index follows insertions and removals.
 */
using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>Assistent: führt Seite für Seite durch mehrere Seiten, mit Schrittliste und Fußzeile.</summary>
[ContentProperty(nameof(Pages))]
[AblageVorgabe(nameof(Height) + "=\"320\"")]
public class Wizard : Control
{
	/// <summary>Die Höchstzahl der Seiten eines Assistenten.</summary>
	public const int MaxPages = 256;

	/// <summary>Ob die Schrittliste am linken Rand steht.</summary>
	public static readonly WellavikProperty<bool> ShowStepListProperty = WellavikProperty.Register<Wizard, bool>(nameof(ShowStepList), new PropertyMetadata<bool>(true) { Geaendert = (o, _, _) => ((Wizard)o).Aktualisiere() });

	/// <summary>
	/// Built once in the static constructor and shared by every instance as the default template.
	/// </summary>
	private static readonly ControlTemplate Standard;

	private TextBlock? _titel;
	private TextBlock? _beschreibung;
	private TextBlock? _fehler;
	private Border? _inhalt;
	private Button? _zurueck;
	private Button? _weiter;
	private Button? _fertig;
	private Button? _abbrechen;
	/// <summary>
	/// Latest validation message, shown in the error part. Wechsle and a successful Finish reset it
	/// to null.
	/// </summary>
	private string? _meldung;
	private Border? _liste;
	private StackPanel? _schritte;

	static Wizard()
	{
		// Step list in column 0 spans rows 0 to 2; header, content and error sit in column 1; the
		// footer fills row 3 across both columns. Only the PART_ elements are looked up later, and
		// the rest is layout and theme binding.
		Standard = ControlTemplate.Fuer<Wizard>((w, k) =>
		{
			var titel = k.Teil("PART_Titel", new TextBlock { FontWeight = 600 });
			// The title is 1.25 times the control's font size, so a control font of 12 gives a 15
			// title.
			k.Binde(titel, TextElement.FontSizeProperty, c => TextElement.GetFontSize(c) * 1.25, zustände: [TextElement.FontSizeProperty]);

			var beschreibung = k.Teil("PART_Beschreibung", new TextBlock { TextWrapping = TextWrapping.Wrap });
			k.Binde(beschreibung, TextElement.ForegroundProperty, c => c.FindResource<Brush>(ThemeFarben.TextSekundaer));

			var kopf = new Border { Padding = new Thickness(16, 12, 16, 12), Child = new StackPanel { Spacing = 4, Children = { titel, beschreibung } } };
			k.Binde(kopf, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.Rand));
			kopf.BorderThickness = new Thickness(0, 0, 0, 1);

			var inhalt = k.Teil("PART_Inhalt", new Border { Padding = new Thickness(16) });

			var fehler = k.Teil("PART_Fehler", new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 0, 16, 8), Visibility = Visibility.Collapsed });
			k.Binde(fehler, TextElement.ForegroundProperty, c => c.FindResource<Brush>(ThemeFarben.Kritisch));

			var zurueck = k.Teil("PART_Zurueck", new Button { MinWidth = 88 });
			var weiter = k.Teil("PART_Weiter", new Button { MinWidth = 88, IsDefault = true });
			// Starts collapsed; Aktualisiere shows it only on pages that allow early finishing and
			// are not the last page, where the Next button already reads as finish.
			var fertig = k.Teil("PART_Fertig", new Button { MinWidth = 88, Visibility = Visibility.Collapsed });
			var abbrechen = k.Teil("PART_Abbrechen", new Button { MinWidth = 88, IsCancel = true });
			var knoepfe = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { zurueck, weiter, fertig, abbrechen } };
			var unten = new Border { Padding = new Thickness(16, 10, 16, 10), BorderThickness = new Thickness(0, 1, 0, 0), Child = knoepfe };
			k.Binde(unten, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Fenster));
			k.Binde(unten, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.Rand));

			var schrittliste = k.Teil("PART_Schrittliste", new StackPanel { Margin = new Thickness(0, 12, 0, 12) });
			var schritte = k.Teil("PART_Schritte", new WizardSchrittliste(w) { Width = 180, BorderThickness = new Thickness(0, 0, 1, 0), Child = schrittliste });
			k.Binde(schritte, Border.BackgroundProperty, c => c.FindResource<Brush>(ThemeFarben.Fenster));
			k.Binde(schritte, Border.BorderBrushProperty, c => c.FindResource<Brush>(ThemeFarben.Rand));

			var raster = new Grid
			{
				RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition(), new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto } },
				ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() },
				Children = { schritte, kopf, inhalt, fehler, unten }
			};
			// Span of 3 keeps the step list beside header, content and error but leaves the footer
			// row free to run the full width.
			Grid.SetRowSpan(schritte, 3);
			foreach (UIElement element in (UIElement[])[kopf, inhalt, fehler])
			{
				Grid.SetColumn(element, 1);
			}
			Grid.SetRow(inhalt, 1);
			Grid.SetRow(fehler, 2);
			Grid.SetRow(unten, 3);
			Grid.SetColumnSpan(unten, 2);

			var rahmen = new Border { Child = raster };
			// An unset Background or BorderBrush falls back to the theme brushes.
			k.Binde(rahmen, Border.BackgroundProperty, c => c.Background ?? c.FindResource<Brush>(ThemeFarben.Flaeche), zustände: [BackgroundProperty]);
			k.Binde(rahmen, Border.BorderBrushProperty, c => c.BorderBrush ?? c.FindResource<Brush>(ThemeFarben.Rand), zustände: [BorderBrushProperty]);
			k.Binde(rahmen, Border.BorderThicknessProperty, c => c.BorderThickness, zustände: [BorderThicknessProperty]);

			return rahmen;
		});

		// A single class handler serves every wizard, so keys reach Taste even when raised on a
		// child element.
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(Wizard), KeyDownEvent, (s, e) => ((Wizard)s).Taste(e));
	}

	public Wizard()
	{
		// The collection receives this wizard so it can report insertions and removals back
		// through the internal Seite methods.
		Pages = new WizardPageCollection(this);
		BorderThickness = new Thickness(1);
		Automation.Rolle = AutomationRolle.Gruppe;
	}

	/// <summary>
	/// -1 means no page is shown; otherwise it is a valid position in Pages as long as the
	/// collection callbacks run on every change.
	/// </summary>
	private int _index = -1;
	/// <summary>
	/// Pages that have been shown at least once; Schritte marks them Completed and drops entries
	/// for pages no longer in Pages.
	/// </summary>
	private readonly HashSet<WizardPage> _besucht = [];
	/// <summary>
	/// One step item per page, reused across rebuilds so the same element stays in the panel; pages
	/// that left this wizard are removed in Schritte.
	/// </summary>
	private readonly Dictionary<WizardPage, WizardStepItem> _schrittVon = [];
	/// <summary>
	/// Step items in display order, rebuilt by every Schritte call.
	/// </summary>
	private readonly List<WizardStepItem> _schrittListe = [];

	/// <summary>Die Seiten; auch zur Laufzeit veränderbar.</summary>
	public WizardPageCollection Pages { get; }

	/// <summary>Die Nummer der angezeigten Seite; negativ ohne Seiten.</summary>
	public int CurrentIndex => _index;

	/// <summary>Die angezeigte Seite, <c>null</c> ohne Seiten.</summary>
	public WizardPage? CurrentPage => _index < 0 ? null : Pages[_index];

	/// <summary>Ob es eine vorige, einbezogene Seite gibt.</summary>
	public bool CanGoBack => Vorige(_index) >= 0;

	/// <summary>Ob die Seite die letzte ist: keine folgende und damit keine weitere.</summary>
	public bool IsLastPage => _index >= 0 && Naechste(_index) < 0;

	public TextBlock? HeaderTitleElement => _titel;

	public TextBlock? HeaderDescriptionElement => _beschreibung;

	public Button? BackButton => _zurueck;

	public Button? NextButton => _weiter;

	public Button? CancelButton => _abbrechen;

	/// <summary>Ob die Schrittliste am linken Rand steht.</summary>
	public bool ShowStepList { get => GetValue(ShowStepListProperty); set => SetValue(ShowStepListProperty, value); }

	/// <summary>Die Einträge der Schrittliste: jede einbezogene Seite mit ihrem Status und ihrer Nummer.</summary>
	public IReadOnlyList<WizardStepItem> StepItems => _schrittListe;

	/// <summary>Der Rahmen um die Schrittliste – was er enthält, macht das Gerüst selbst in <c>PART_Schrittliste</c>.</summary>
	public Border? StepListElement => _liste;

	/// <summary>Springt zu einer früheren Seite. <c>False</c>, wenn die Seite nicht einbezogen ist, nicht vor der angezeigten liegt, nicht zu diesem Assistenten gehört oder der Wechsel abgebrochen wird.</summary>
	public bool GoBackTo(WizardPage page)
	{
		ArgumentNullException.ThrowIfNull(page);
		PruefeZugriff();
		int index = Pages.IndexOf(page);
		// IndexOf yields -1 for a page from another wizard, so the first test rejects it. The
		// current page is not validated here, unlike GoNext.
		return index >= 0 && index < _index && page.IsIncluded && Wechsle(index);
	}

	public Button? FinishButton => _fertig;

	public TextBlock? ErrorElement => _fehler;

	/// <summary>Die Meldung aus der letzten Prüfung der Seite; <c>null</c> ohne Beanstandung.</summary>
	public string? ErrorMessage => _meldung;

	/// <summary>Vor dem Wechsel der Seite; der Wechsel kann hier abgebrochen werden.</summary>
	public event EventHandler<WizardPageChangingEventArgs>? PageChanging;

	/// <summary>Nachdem die neue Seite angezeigt wird.</summary>
	public event EventHandler<WizardPageChangedEventArgs>? PageChanged;

	/// <summary>Auf „Fertigstellen“, nachdem die Seite geprüft wurde.</summary>
	public event EventHandler? Finished;

	/// <summary>Auf „Abbrechen“; der Abbruch kann hier verhindert werden.</summary>
	public event EventHandler<System.ComponentModel.CancelEventArgs>? Cancelling;

	/// <summary>Nachdem der Assistent abgebrochen wurde, nur wenn ihm niemand widersprochen hat.</summary>
	public event EventHandler? Cancelled;

	/// <summary>Prüft die angezeigte Seite und stellt fertig; <c>False</c> mit Meldung, wenn etwas zu beanstanden ist. Auch per Taste.</summary>
	public bool Finish()
	{
		PruefeZugriff();
		var page = CurrentPage;
		// Example: on page 1 of 3 with CanFinish false, IsLastPage is false, so the call returns
		// false without any message. CanGoNext false blocks finishing on any page.
		if (page is null || !page.CanGoNext || !IsLastPage && !page.CanFinish)
		{
			return false;
		}
		// true tells Validating handlers, through IsFinishing, that this is a finish and not a
		// page turn.
		if (!page.Pruefe(true, out string? meldung))
		{
			return Melde(meldung);
		}
		// Clears a message left by an earlier failed attempt before Finished is raised.
		Melde(null);
		Finished?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Bricht ab, sofern sich niemand widersetzt. Auch per Taste.</summary>
	public bool Cancel()
	{
		PruefeZugriff();
		var e = new System.ComponentModel.CancelEventArgs();
		Cancelling?.Invoke(this, e);
		// Any handler setting Cancel stops the abort, and Cancelled is not raised.
		if (e.Cancel) return false;
		Cancelled?.Invoke(this, EventArgs.Empty);
		return true;
	}

	/// <summary>Prüft die angezeigte Seite und springt zur nächsten einbezogenen Seite; <c>False</c>, wenn es keine gibt, oder mit der Meldung, wenn etwas zu beanstanden ist.</summary>
	public bool GoNext()
	{
		PruefeZugriff();
		int next = Naechste(_index);
		// With no later included page, the call returns false before validation runs, so the last
		// page has to be left through Finish.
		if (next < 0 || CurrentPage is not { CanGoNext: true } page)
		{
			return false;
		}
		// A failed check keeps the current page and returns false after the message is shown.
		if (!page.Pruefe(false, out string? meldung))
		{
			return Melde(meldung);
		}
		return Wechsle(next);
	}

	/// <summary>Springt zur vorigen Seite; ohne eine solche nichts.</summary>
	public bool GoBack()
	{
		PruefeZugriff();
		int back = Vorige(_index);
		// Going back runs no validation, so a page with invalid input can always be left
		// backwards.
		return back >= 0 && Wechsle(back);
	}

	protected override ControlTemplate? StandardVorlage => Standard;

	protected override AutomationPeer OnCreateAutomationPeer() => new WizardAutomationPeer(this);

	protected override void OnApplyTemplate()
	{
		// Unhooks the buttons of the previous template so that reapplying a template does not
		// leave old buttons calling into this wizard.
		if (_zurueck is not null)
		{
			_zurueck.Click -= ZurueckGeklickt;
		}
		if (_weiter is not null)
		{
			_weiter.Click -= WeiterGeklickt;
		}
		if (_fertig is not null)
		{
			_fertig.Click -= FertigGeklickt;
		}
		if (_abbrechen is not null)
		{
			_abbrechen.Click -= AbbrechenGeklickt;
		}
		if (_inhalt is not null)
		{
			// Detaches the page from the old content border before the new border takes it in
			// Aktualisiere.
			_inhalt.Child = null;
		}
		// Any part may be missing, and every later use checks for null.
		_titel = GetTemplateChild<TextBlock>("PART_Titel", false);
		_beschreibung = GetTemplateChild<TextBlock>("PART_Beschreibung", false);
		_inhalt = GetTemplateChild<Border>("PART_Inhalt", false);
		_zurueck = GetTemplateChild<Button>("PART_Zurueck", false);
		_weiter = GetTemplateChild<Button>("PART_Weiter", false);
		_abbrechen = GetTemplateChild<Button>("PART_Abbrechen", false);
		_fertig = GetTemplateChild<Button>("PART_Fertig", false);
		_fehler = GetTemplateChild<TextBlock>("PART_Fehler", false);
		// The reused step items are removed from the old panel before Schritte adds them to the
		// new one.
		_schritte?.Children.Clear();
		_liste = GetTemplateChild<Border>("PART_Schritte", false);
		_schritte = GetTemplateChild<StackPanel>("PART_Schrittliste", false);

		if (_zurueck is not null)
		{
			_zurueck.Click += ZurueckGeklickt;
		}
		if (_weiter is not null)
		{
			_weiter.Click += WeiterGeklickt;
		}
		if (_fertig is not null)
		{
			_fertig.Click += FertigGeklickt;
		}
		if (_abbrechen is not null)
		{
			_abbrechen.Click += AbbrechenGeklickt;
		}
		// Fills the freshly found parts with the current state.
		Aktualisiere();
	}

	private void ZurueckGeklickt(object? sender, RoutedEventArgs e) => GoBack();

	private void WeiterGeklickt(object? sender, RoutedEventArgs e)
	{
		// On the last page this button carries the finish caption, so it finishes instead of
		// calling GoNext, which would return false there.
		if (IsLastPage)
		{
			Finish();
			return;
		}
		GoNext();
	}

	private void FertigGeklickt(object? sender, RoutedEventArgs e) => Finish();

	private void AbbrechenGeklickt(object? sender, RoutedEventArgs e) => Cancel();

	private void Taste(KeyEventArgs e)
	{
		// Keys already handled by a child, such as a text box, are left alone.
		if (e.Handled)
		{
			return;
		}
		switch (e.Key, e.Modifikatoren)
		{
			case (Key.Enter, ModifierKeys.None):
				// With Next disabled or missing, Enter returns without marking the key handled, so
				// other handlers still see it.
				if (_weiter is { IsEnabled: true })
				{
					WeiterGeklickt(this, e);
				}
				else
				{
					return;
				}
				break;
			case (Key.Escape, ModifierKeys.None):
				Cancel();
				break;
			case (Key.Left, ModifierKeys.Alt):
				GoBack();
				break;
			case (Key.Right, ModifierKeys.Alt):
				GoNext();
				break;
			default:
				return;
		}
		// Reached for every recognised key, even when the navigation it started returned false.
		e.Handled = true;
	}

	/// <summary>
	/// Stores the message, shows it, and announces it assertively through automation. It always
	/// returns false so callers can return its result directly.
	/// </summary>
	private bool Melde(string? meldung)
	{
		_meldung = meldung;
		Aktualisiere();
		Automation.Melde(meldung, AutomationLiveSetting.Assertive);
		return false;
	}

	/// <summary>
	/// Scans forward for the next included page; from -1 it finds the first included page.
	/// </summary>
	private int Naechste(int von)
	{
		for (int i = von + 1; i < Pages.Count; i++)
		{
			if (Pages[i].IsIncluded)
			{
				return i;
			}
		}
		return -1;
	}

	private int Vorige(int von)
	{
		// Math.Min clamps a start past the end: von 5 with 3 pages starts at index 2. Von -1
		// starts at -2 and returns -1.
		for (int i = Math.Min(von, Pages.Count) - 1; i >= 0; i--)
		{
			if (Pages[i].IsIncluded)
			{
				return i;
			}
		}
		return -1;
	}

	private void Schritte()
	{
		// Forgets visited pages that were removed from the collection.
		_besucht.IntersectWith(Pages);
		_schrittListe.Clear();
		int nummer = 0;
		for (int i = 0; i < Pages.Count; i++)
		{
			var page = Pages[i];
			// The current page stays listed even if it has been excluded since it was shown.
			if (!page.IsIncluded && i != _index)
			{
				continue;
			}
			if (!_schrittVon.TryGetValue(page, out var schritt))
			{
				_schrittVon[page] = schritt = new WizardStepItem(this, page);
			}
			// Numbers count only listed pages: with page 1 excluded, pages 0, 2 and 3 get 1, 2 and
			// 3. After going back, a visited later page still shows as Completed.
			schritt.Setze(++nummer, i == _index ? WizardStepState.Current : _besucht.Contains(page) ? WizardStepState.Completed : WizardStepState.Upcoming);
			_schrittListe.Add(schritt);
		}
		// ToArray takes a snapshot of the keys because removing from the dictionary while
		// enumerating its keys would throw.
		foreach (var page in _schrittVon.Keys.Where(p => !ReferenceEquals(p.Wizard, this)).ToArray())
		{
			_schrittVon.Remove(page);
		}
		if (_liste is not null)
		{
			_liste.Visibility = ShowStepList ? Visibility.Visible : Visibility.Collapsed;
		}
		if (_schritte is null)
		{
			return;
		}
		// Rebuilds the panel only when the order differs, so a refresh with no change in steps
		// does not re-add every element.
		if (!_schritte.Children.Cast<UIElement>().SequenceEqual(_schrittListe))
		{
			_schritte.Children.Clear();
			foreach (var schritt in _schrittListe)
			{
				_schritte.Children.Add(schritt);
			}
		}
	}

	private bool Wechsle(int neu)
	{
		var alt = CurrentPage;
		var e = new WizardPageChangingEventArgs(alt, Pages[neu]);
		// Handlers see both pages before anything changes and can veto the switch.
		PageChanging?.Invoke(this, e);
		if (e.Cancel)
		{
			return false;
		}
		// The index is set before Aktualisiere so the refresh already shows the new page, and the
		// stale message is cleared along with it.
		_index = neu;
		_meldung = null;
		Aktualisiere();
		PageChanged?.Invoke(this, new WizardPageChangedEventArgs(alt, CurrentPage));
		return true;
	}

	internal void SeiteDazu(int index)
	{
		// A page added to an empty wizard is shown at index 0, wherever it was inserted.
		if (_index < 0)
		{
			_index = 0;
		}
		else if (index <= _index)
		{
			// An insert at or before the current position shifts it so the same page stays shown:
			// current 2, insert at 1, index becomes 3.
			_index++;
		}
		Aktualisiere();
	}

	internal void SeiteErsetzt() => Aktualisiere();

	internal void SeiteWeg(int index)
	{
		// Removing an earlier page shifts the index down. Removing the current page moves to the
		// previous position, except at 0, where the following page slides into place.
		if (index < _index || (index == _index && _index > 0))
		{
			_index--;
		}
		// After removing the only page, Count - 1 gives -1, meaning no page.
		if (_index >= Pages.Count)
		{
			_index = Pages.Count - 1;
		}
		Aktualisiere();
	}

	internal void SeitenLeer()
	{
		_index = -1;
		Aktualisiere();
	}

	internal void Aktualisiere()
	{
		var page = CurrentPage;
		if (page is not null)
		{
			// Marked visited before Schritte so the shown page counts as seen.
			_besucht.Add(page);
		}
		Schritte();
		// Reassigned only when it differs, so an unchanged page is not detached and reattached.
		if (_inhalt is not null && !ReferenceEquals(_inhalt.Child, page))
		{
			_inhalt.Child = page;
		}
		if (_titel is not null)
		{
			_titel.Text = page?.Title ?? "";
		}
		if (_beschreibung is not null)
		{
			_beschreibung.Text = page?.Description ?? "";
			_beschreibung.Visibility = string.IsNullOrEmpty(page?.Description) ? Visibility.Collapsed : Visibility.Visible;
		}
		if (_zurueck is not null)
		{
			_zurueck.Content = Standardtexte.Text(Standardtext.Zurueck);
			_zurueck.IsEnabled = CanGoBack;
		}
		if (_weiter is not null)
		{
			// On the last page Next carries the finish caption, and WeiterGeklickt then calls
			// Finish.
			_weiter.Content = Standardtexte.Text(IsLastPage ? Standardtext.FertigStellen : Standardtext.Weiter);
			_weiter.IsEnabled = page is not null && page.CanGoNext;
		}
		if (_fertig is not null)
		{
			_fertig.Content = Standardtexte.Text(Standardtext.FertigStellen);
			// Shown only for early finishing before the last page; it follows the same CanGoNext
			// gate as Next.
			_fertig.Visibility = page is not null && page.CanFinish && !IsLastPage ? Visibility.Visible : Visibility.Collapsed;
			_fertig.IsEnabled = page is not null && page.CanGoNext;
		}
		if (_weiter is not null)
		{
			// The message also becomes the help text of the Next button for assistive tools.
			_weiter.Automation.Hilfetext = _meldung ?? "";
		}
		if (_fehler is not null)
		{
			_fehler.Text = _meldung ?? "";
			_fehler.Visibility = string.IsNullOrEmpty(_meldung) ? Visibility.Collapsed : Visibility.Visible;
		}
		if (_abbrechen is not null)
		{
			_abbrechen.Content = Standardtexte.Text(Standardtext.Abbrechen);
		}
	}
}
