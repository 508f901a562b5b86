using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Wellavik.UI;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls
{
	/// <summary>
	/// Drehfeld zur Auswahl aus einer Liste von Einträgen, angezeigt als Text.
	/// Die Auswahl steht allein in <see cref="SelectedIndex"/>.
	/// </summary>
	[ContentProperty("Items")]
	[DefaultEvent("SelectedItemChanged")]
	public class DomainUpDown : Control
	{
		/// <summary>Wie weit die Suche nach einem getippten Anfang reicht.</summary>
		public const int MaxSuche = 100000;

		public static readonly WellavikProperty<int> SelectedIndexProperty
			= WellavikProperty.Register<DomainUpDown, int>(nameof(SelectedIndex), new(-1)
			{
				Begrenzung = (sender, wert) => wert >= 0 && wert < ((DomainUpDown)sender).Items.Count
					? wert : -1,
				Geaendert = (o, _, _) => ((DomainUpDown)o).StelleGewechselt(),
			});

		public static readonly WellavikProperty<bool> WrapProperty
			= WellavikProperty.Register<DomainUpDown, bool>(nameof(Wrap), new(false)
			{
				Geaendert = (o, _, _) => ((DomainUpDown)o).Richtungen(),
			});

		/// <summary>Setzen auf true sortiert die vorhandenen Einträge um.</summary>
		public static readonly WellavikProperty<bool> SortedProperty
			= WellavikProperty.Register<DomainUpDown, bool>(nameof(Sorted), new(false)
			{
				Geaendert = (o, _, neu) =>
				{
					if (neu) { ((DomainUpDown)o).Sortiere(); }
				},
			});

		public static readonly WellavikProperty<bool> ReadOnlyProperty
			= WellavikProperty.Register<DomainUpDown, bool>(nameof(ReadOnly), new(false)
			{
				Geaendert = (o, _, neu) => ((DomainUpDown)o)._text?.SetValue(TextBox.IsReadOnlyProperty, neu),
			});

		/// <summary>Standardvorlage, einmal je Typ gebaut.</summary>
		private static readonly ControlTemplate Standard = ControlTemplate.Fuer<DomainUpDown>(static (_, k) => Baue(k));

		static DomainUpDown()
		{
			EventManager.RegisterClassHandler<SpinEventArgs>(typeof(DomainUpDown),
				global::Wellavik.UI.Controls.Spinner.SpinEvent, (object s, SpinEventArgs e) => ((DomainUpDown)s).Gedreht(e));
			EventManager.RegisterClassHandler<KeyEventArgs>(typeof(DomainUpDown),
				UIElement.KeyDownEvent, (object s, KeyEventArgs e) => ((DomainUpDown)s).TasteRunter(e));
			// Auch bereits behandelte Texteingaben des Textfelds annehmen.
			EventManager.RegisterClassHandler<TextInputEventArgs>(typeof(DomainUpDown),
				UIElement.TextInputEvent, (object s, TextInputEventArgs e) => ((DomainUpDown)s).Buchstabe(e), true);
			EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DomainUpDown),
				UIElement.LostFocusEvent, (object s, RoutedEventArgs e) => ((DomainUpDown)s).Verlassen(e), true);
			// Fokus auf dem Steuerelement selbst ans Textfeld weiterreichen.
			EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(DomainUpDown),
				UIElement.GotFocusEvent, (object s, RoutedEventArgs e) =>
				{
					if (s == e.Source) { ((DomainUpDown)s)._text?.Focus(); }
				});
		}

		private string _anzeige = "";

		public DomainUpDown()
		{
			Items = new DomainUpDownItemCollection(this);
			Items.CollectionChanged += EintraegeGeaendert;
			Focusable = true;
			IsTabStop = false;
			Automation.Rolle = AutomationRolle.Drehfeld;
			Automation.Aktionen = AutomationAktionen.WertSetzen;
		}

		public DomainUpDownItemCollection Items { get; }

		public int SelectedIndex
		{
			get => GetValue(SelectedIndexProperty);
			set => SetValue(SelectedIndexProperty, value);
		}

		public object? SelectedItem
		{
			get => SelectedIndex < 0 ? null : Items[SelectedIndex];
			set => SelectedIndex = Items.IndexOf(value);
		}

		public bool Wrap
		{
			get => GetValue(WrapProperty);
			set => SetValue(WrapProperty, value);
		}

		public bool Sorted
		{
			get => GetValue(SortedProperty);
			set => SetValue(SortedProperty, value);
		}

		public bool ReadOnly
		{
			get => GetValue(ReadOnlyProperty);
			set => SetValue(ReadOnlyProperty, value);
		}

		/// <summary>Nur die Anzeige; Schreiben ändert die Auswahl nicht, erst <see cref="Uebernimm"/> tut das.</summary>
		public string Text
		{
			get => _text?.Text ?? _anzeige;
			set
			{
				_anzeige = value ?? "";
				if (_text != null)
				{
					_text.Text = _anzeige;
				}
			}
		}

		/// <summary>Das Textfeld aus der Vorlage.</summary>
		public TextBox? Textfeld => _text;
		/// <summary>Der Stellknopf aus der Vorlage.</summary>
		public ButtonSpinner? Spinner => _spinner;

		public event EventHandler? SelectedItemChanged;

		private TextBox? _text;
		private ButtonSpinner? _spinner;
		private object? _gewaehlt;
		private bool _nurStelle;
		protected override ControlTemplate StandardVorlage => Standard;
		protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
			=> new global::Wellavik.UI.Automation.Peers.DomainUpDownAutomationPeer(this);

		/// <summary>
		/// Vorlage: der Stellknopf mit einem rahmenlosen Textfeld als gestrecktem Inhalt;
		/// der Innenabstand wird ans Textfeld gebunden.
		/// </summary>
		public static ButtonSpinner Baue(VorlagenKontext k)
		{
			ArgumentNullException.ThrowIfNull(k);
			var text = k.Teil("PART_Text", new TextBox
			{
				Template = TextBox.RahmenloseVorlage, Background = null, BorderThickness = default, MinHeight = 0,
				VerticalAlignment = VerticalAlignment.Center,
			});
			k.Binde(text, PaddingProperty, PaddingProperty);
			return k.Teil("PART_Spinner", new ButtonSpinner
			{
				Content = text, HorizontalContentAlignment = HorizontalAlignment.Stretch,
				HorizontalAlignment = HorizontalAlignment.Stretch,
			});
		}

		protected override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			_spinner = GetTemplateChild<ButtonSpinner>("PART_Spinner");
			_text = GetTemplateChild<TextBox>("PART_Text");
			if (_text != null)
			{
				_text.SetValue(TextBox.IsReadOnlyProperty, ReadOnly);
				_text.Text = _anzeige;
			}
			Richtungen();
		}

		/// <summary>Hat das Steuerelement selbst den Fokus, geht er nach dem Anordnen ans Textfeld.</summary>
		protected override global::Wellavik.UI.Media.Size ArrangeOverride(global::Wellavik.UI.Media.Size endgroesse)
		{
			var groesse = base.ArrangeOverride(endgroesse);
			if (IsFocused)
			{
				_text?.Focus();
			}
			return groesse;
		}

		public void UpButton()
		{
			var n = Items.Count;
			if (n == 0)
			{
				return;
			}
			if (SelectedIndex > 0)
			{
				SelectedIndex--;
			}
			else if (Wrap)
			{
				SelectedIndex = n - 1;
			}
		}

		public void DownButton()
		{
			var n = Items.Count;
			if (n == 0)
			{
				return;
			}
			if (SelectedIndex < n - 1)
			{
				SelectedIndex++;
			}
			else if (Wrap)
			{
				SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Übernimmt den Text als Auswahl: den ersten Eintrag, der mit ihm beginnt, und zeigt dessen ganzen Text.
		/// Passt der Text schon aufs Gewählte, bleibt es dabei. Passt kein Eintrag, bleibt alles, wie es ist,
		/// und das Ergebnis ist false.
		/// </summary>
		public bool Uebernimm()
		{
			var text = Text;
			if (SelectedIndex >= 0 && text == Anzeige(Items[SelectedIndex]))
			{
				return true;
			}
			int i = Suche(text);
			if (i < 0)
			{
				return false;
			}
			SelectedIndex = i;
			Zeige();
			return true;
		}

		/// <summary>Der erste Eintrag, der mit dem Anfang beginnt, unter den ersten <see cref="MaxSuche"/>.</summary>
		internal int Suche(string anfang)
		{
			if (anfang.Length == 0)
			{
				return -1;
			}
			var n = Math.Min(Items.Count, MaxSuche);
			for (var i = 0; i < n; i++)
			{
				if (Anzeige(Items[i]).StartsWith(anfang, StringComparison.OrdinalIgnoreCase))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>Anzeigetext eines Eintrags; leer für null.</summary>
		internal static string Anzeige(object? eintrag) => eintrag?.ToString() ?? "";

		private void StelleGewechselt()
		{
			var neu = SelectedIndex >= 0 ? Items[SelectedIndex] : null;
			// Nur die Stelle desselben Eintrags hat sich verschoben: kein Ereignis.
			var nurVerschoben = _nurStelle && neu == _gewaehlt;
			_gewaehlt = neu;
			if (nurVerschoben)
			{
				return;
			}
			Zeige();
			Richtungen();
			SelectedItemChanged?.Invoke(this, EventArgs.Empty);
		}

		private void Zeige()
		{
			Text = SelectedIndex >= 0 ? Anzeige(Items[SelectedIndex]) : Text;
		}

		private void Richtungen()
		{
			if (_spinner is null)
			{
				return;
			}
			var n = Items.Count;
			var i = SelectedIndex;
			var r = ValidSpinDirections.None;
			if (n > 0 && (Wrap || i > 0))
			{
				r |= ValidSpinDirections.Increase;
			}
			if (n > 0 && (Wrap || i < n - 1))
			{
				r |= ValidSpinDirections.Decrease;
			}
			_spinner.ValidSpinDirection = r;
		}

		private void Gedreht(SpinEventArgs e)
		{
			if (e.Source != _spinner)
			{
				return;
			}
			e.Handled = true;
			if (!ReadOnly)
			{
				Uebernimm();
			}
			if (e.Direction == SpinDirection.Increase)
			{
				UpButton();
			}
			else
			{
				DownButton();
			}
		}

		private void TasteRunter(KeyEventArgs e)
		{
			if (e.Handled || e.Key != Key.Enter || e.Modifikatoren != ModifierKeys.None || e.Source != _text)
			{
				return;
			}
			e.Handled = true;
			if (!ReadOnly)
			{
				Uebernimm();
			}
		}

		private void Verlassen(RoutedEventArgs e)
		{
			if (_text != null && e.Source == _text && !ReadOnly)
			{
				Uebernimm();
			}
		}

		/// <summary>
		/// Bei schreibgeschütztem Textfeld springt ein getippter Buchstabe oder eine Ziffer zum nächsten Eintrag,
		/// der mit ihm beginnt.
		/// </summary>
		private void Buchstabe(TextInputEventArgs e)
		{
			if (!ReadOnly || e.Source != _text || !e.Zeichen.IsBmp)
			{
				return;
			}
			var buchstabe = char.ToUpperInvariant((char)e.Zeichen.Value);
			if (!char.IsLetterOrDigit(buchstabe))
			{
				return;
			}
			e.Handled = true;
			var n = Items.Count;
			var begin = n > 0 ? (SelectedIndex < 0 ? -1 : SelectedIndex) : 0;
			var runden = Math.Min(n, MaxSuche);
			for (var schritt = 1; schritt <= runden; schritt++)
			{
				var i = (begin + schritt) % n;
				var treffer = Anzeige(Items[i]);
				if (treffer.Length > 0 && char.ToUpperInvariant(treffer[0]) == buchstabe)
				{
					SelectedIndex = i;
					break;
				}
			}
		}

		/// <summary>
		/// Hält die Auswahl beim Ändern der Einträge auf demselben Eintrag: Einfügen davor verschiebt sie,
		/// Entfernen oder Ersetzen des Gewählten hebt sie auf, sonst wird der gewählte Eintrag neu gesucht.
		/// </summary>
		private void EintraegeGeaendert(object? sender, NotifyCollectionChangedEventArgs e)
		{
			var alt = SelectedIndex;
			var neu = alt;
			if (alt >= 0)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0:
						if (e.NewStartingIndex <= alt)
						{
							neu = alt + e.NewItems!.Count;
						}
						break;
					case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0:
						int von = e.OldStartingIndex, zahl = e.OldItems!.Count;
						neu = alt >= von + zahl ? alt - zahl : alt >= von ? -1 : alt;
						break;
					case NotifyCollectionChangedAction.Replace when e.OldStartingIndex >= 0:
						if (alt >= e.OldStartingIndex && alt < e.OldStartingIndex + e.OldItems!.Count)
						{
							neu = -1;
						}
						break;
					default:
						neu = SucheGewaehlt();
						break;
				}
			}
			_nurStelle = true;
			try
			{
				SetValue(SelectedIndexProperty, neu);
			}
			finally
			{
				_nurStelle = false;
			}
			Richtungen();
		}

		/// <summary>Stelle des zuletzt gewählten Eintrags, gleich oder gleichwertig; -1, wenn er fehlt.</summary>
		private int SucheGewaehlt()
		{
			if (_gewaehlt == null)
			{
				return -1;
			}
			var n = Math.Min(Items.Count, MaxSuche);
			for (var i = 0; i < n; i++)
			{
				if (Items[i] == _gewaehlt || Equals(Items[i], _gewaehlt))
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>Sortiert die Einträge stabil nach ihrem Anzeigetext, ohne Groß-/Kleinschreibung zu beachten.</summary>
		private void Sortiere()
		{
			var n = Items.Count;
			var anzeigen = new string[n];
			var ordnung = new int[n];
			for (var i = 0; i < n; i++)
			{
				anzeigen[i] = Anzeige(Items[i]);
				ordnung[i] = i;
			}
			// Bei gleichem Text entscheidet die alte Stelle: so bleibt die Sortierung stabil.
			Array.Sort(ordnung, (a, b) =>
			{
				int c = string.Compare(anzeigen[a], anzeigen[b], StringComparison.OrdinalIgnoreCase);
				return c != 0 ? c : a.CompareTo(b);
			});
			var neu = new object?[n];
			for (var i = 0; i < n; i++)
			{
				neu[i] = Items[ordnung[i]];
			}
			Items.Ersetze(neu);
		}
	}

	/// <summary>
	/// Einträge eines <see cref="DomainUpDown"/>; bei <see cref="DomainUpDown.Sorted"/> kommt jeder neue Eintrag
	/// an seine sortierte Stelle.
	/// </summary>
	public sealed class DomainUpDownItemCollection : System.Collections.ObjectModel.ObservableCollection<object?>
	{
		private readonly DomainUpDown _besitzer;

		internal DomainUpDownItemCollection(DomainUpDown besitzer) => _besitzer = besitzer;

		/// <summary>
		/// Bei <see cref="DomainUpDown.Sorted"/> vor den ersten Eintrag, dessen Text größer ist, ohne Groß-/Kleinschreibung
		/// zu beachten; die angegebene Stelle gilt dann nicht.
		/// </summary>
		protected override void InsertItem(int index, object? item)
		{
			if (_besitzer.Sorted)
			{
				var z = DomainUpDown.Anzeige(item);
				index = Count;
				for (var i = 0; i < Count; i++)
				{
					if (string.Compare(DomainUpDown.Anzeige(this[i]), z, StringComparison.OrdinalIgnoreCase) > 0)
					{
						index = i;
						break;
					}
				}
			}
			base.InsertItem(index, item);
		}

		/// <summary>Ersetzt alle Einträge auf einmal, mit einer einzigen Meldung zum Zurücksetzen.</summary>
		internal void Ersetze(object?[] neu)
		{
			CheckReentrancy();
			Items.Clear();
			foreach (var e in neu)
			{
				Items.Add(e);
			}
			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
