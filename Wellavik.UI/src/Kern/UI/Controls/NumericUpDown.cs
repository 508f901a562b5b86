using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Themes;
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Zahlenfeld mit Drehfeld-Schaltern: <see cref="TextBox"/>
/// mit dem Wert, <see cref="RepeatButton"/> zum Heraufstellen und Herabsetzen.
/// <para>
/// Tastatur: Pfeil ↑/↓ und die Tasten Bild↑/Bild↓ ändern den Wert um
/// <see cref="RangeBase.SmallChange"/> bzw. <see cref="RangeBase.LargeChange"/>; Eingabe und
/// Verlassen des Feldes <see cref="Uebernimm">übernehmen den Text</see> — eine Zahl außerhalb
/// der Grenzen wird in die Grenzen geholt, ein Text, der keine Zahl ist, verworfen.
/// </para>
/// <para>
/// Anzeige und Eingabe rechnen mit <see cref="double"/>; die Grenze liegt bei
/// 15 <see cref="Nachkommastellen"/>.
/// </para>
/// </summary>
public class NumericUpDown : RangeBase
{
	/// <summary>Die Obergrenze für <see cref="Nachkommastellen"/> — mehr trägt <see cref="double"/> nicht.</summary>
	public const int MaxNachkommastellen = 15;

	/// <summary>Wie viele Stellen hinter dem Komma angezeigt werden.</summary>
	public static readonly WellavikProperty<int> NachkommastellenProperty =
		WellavikProperty.Register<NumericUpDown, int>("Nachkommastellen", new PropertyMetadata<int>(0)
		{
			Validierung = w => w >= 0 && w <= MaxNachkommastellen,
			Geaendert = (o, _, _) => { NumericUpDown d = (NumericUpDown)o; d.ZeigeWert(); d.SetzeTastatur(); },
		});

	/// <summary>Nach welcher Kultur Zahl, Dezimaltrennzeichen und Tausendertrennzeichen geschrieben werden.</summary>
	public static readonly WellavikProperty<CultureInfo> KulturProperty =
		WellavikProperty.Register<NumericUpDown, CultureInfo>("Kultur", new PropertyMetadata<CultureInfo>(CultureInfo.InvariantCulture)
		{
			Validierung = k => k != null,
			Geaendert = (o, _, _) => ((NumericUpDown)o).ZeigeWert(),
		});

	private static readonly ControlTemplate Standard = ControlTemplate.Fuer<NumericUpDown>((_, k) =>
	{
		TextBox text = k.Teil<TextBox>("PART_Text", new TextBox());
		k.Binde<Media.Brush>(text, BackgroundProperty, BackgroundProperty);
		k.Binde<Media.Brush>(text, BorderBrushProperty, BorderBrushProperty);
		k.Binde<Thickness>(text, BorderThicknessProperty, BorderThicknessProperty);
		k.Binde<Thickness>(text, PaddingProperty, PaddingProperty);

		RepeatButton hoch = k.Teil("PART_Hoch", new RepeatButton { Content = "▲", Focusable = false, Width = 20 });
		RepeatButton runter = k.Teil("PART_Runter", new RepeatButton { Content = "▼", Focusable = false, Width = 20 });

		// Die Schalter am Rand, das Feld den Rest
		DockPanel.SetDock(hoch, Dock.Right);
		DockPanel.SetDock(runter, Dock.Right);
		return new DockPanel { Children = { runter, hoch, text } };
	});

	// 0 bis 15 Stellen hinter dem Komma
	private static readonly string[] Formate = BaueFormate();

	private static string[] BaueFormate()
	{
		string[] formate = new string[MaxNachkommastellen + 1];
		for (int n = 0; n < formate.Length; n++)
			formate[n] = "F" + n.ToString(CultureInfo.InvariantCulture);
		return formate;
	}

	private TextBox _text;
	private RepeatButton _hoch;
	private RepeatButton _runter;

	static NumericUpDown()
	{
		// Den Tastaturfokus nimmt das Textfeld, nicht das Drehfeld selbst
		FocusableProperty.OverrideMetadata(typeof(NumericUpDown), false);
		MaximumProperty.OverrideMetadata(typeof(NumericUpDown), 100.0);
		SmallChangeProperty.OverrideMetadata(typeof(NumericUpDown), 1.0);
		LargeChangeProperty.OverrideMetadata(typeof(NumericUpDown), 10.0);
		EventManager.RegisterClassHandler<KeyEventArgs>(typeof(NumericUpDown), KeyDownEvent, (s, e) => ((NumericUpDown)s).Taste(e));
		EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(NumericUpDown), ButtonBase.ClickEvent, (s, e) => ((NumericUpDown)s).Geklickt(e));
		EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(NumericUpDown), LostFocusEvent, (s, e) => ((NumericUpDown)s).Verlassen(e), true);
	}

	public NumericUpDown()
	{
		// Vorgabe ist die Kultur des Rechners
		SetValue(KulturProperty, CultureInfo.CurrentCulture, Vorrang.Lokal);
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Drehfeld;
		Automation.Aktionen = Wellavik.UI.Automation.AutomationAktionen.WertSetzen;
		Abonniere(MinimumProperty, SetzeTastatur);
	}

	/// <summary>Die Bildschirmtastatur, die zu den Nachkommastellen und den Grenzen passt.</summary>
	public Tastaturart Tastatur => Nachkommastellen > 0 ? Tastaturart.Dezimalzahl : Minimum < 0 ? Tastaturart.Zahl : Tastaturart.Ziffern;

	private void SetzeTastatur()
	{
		_text?.SetValue(TextBoxBase.TastaturProperty, Tastatur, Vorrang.Lokal);
	}

	protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new Wellavik.UI.Automation.Peers.NumericUpDownAutomationPeer(this);

	/// <summary>0 bis <see cref="MaxNachkommastellen"/> Stellen hinter dem Komma.</summary>
	public int Nachkommastellen
	{
		get => GetValue(NachkommastellenProperty);
		set => SetValue(NachkommastellenProperty, value);
	}

	public CultureInfo Kultur
	{
		get => GetValue(KulturProperty);
		set => SetValue(KulturProperty, value);
	}

	/// <summary>Das Textfeld aus der Vorlage.</summary>
	public TextBox Textfeld => _text;

	/// <summary>Der Wert, so wie er angezeigt wird — auf <see cref="Nachkommastellen"/> gerundet.</summary>
	public string Formatiert(double wert) => wert.ToString(Formate[Nachkommastellen], Kultur);

	/// <summary>
	/// Nimmt den Text des Feldes in den <see cref="RangeBase.Value"/>.
	/// </summary>
	public bool Uebernimm()
	{
		PruefeZugriff();
		if (_text == null)
			return false;
		string text = _text.Text;
		if (text == Formatiert(Value))
			return true;
		bool gelesen = double.TryParse(text, NumberStyles.Float, Kultur, out double wert) && double.IsFinite(wert);
		if (gelesen)
			Value = Math.Clamp(wert, Minimum, Maximum);
		// Die Anzeige folgt immer dem Wert — ein verworfener Text wird überschrieben
		ZeigeWert();
		return gelesen;
	}

	protected override ControlTemplate StandardVorlage => Standard;

	protected override void OnApplyTemplate()
	{
		_text = GetTemplateChild<TextBox>("PART_Text");
		_hoch = GetTemplateChild<RepeatButton>("PART_Hoch", required: false);
		_runter = GetTemplateChild<RepeatButton>("PART_Runter", required: false);
		ZeigeWert();
		SetzeTastatur();
	}

	protected override void OnValueChanged(double alt, double neu)
	{
		ZeigeWert();
		base.OnValueChanged(alt, neu);
	}

	// Den Text nur schreiben, wenn er sich ändert: das Feld rückt sonst bei jedem Schritt den Cursor ein
	private void ZeigeWert()
	{
		if (_text == null)
			return;
		string anzeige = Formatiert(Value);
		if (_text.Text != anzeige)
			_text.Text = anzeige;
	}

	private void Schritt(double schritt) => Value = Math.Clamp(Value + schritt, Minimum, Maximum);

	private void Taste(KeyEventArgs e)
	{
		if (e.Handled || e.Modifikatoren != ModifierKeys.None)
			return;
		switch (e.Key)
		{
			case Key.Up:
				Uebernimm();
				Schritt(SmallChange);
				break;
			case Key.Down:
				Uebernimm();
				Schritt(-SmallChange);
				break;
			case Key.PageUp:
				Uebernimm();
				Schritt(LargeChange);
				break;
			case Key.PageDown:
				Uebernimm();
				Schritt(-LargeChange);
				break;
			case Key.Enter:
				Uebernimm();
				break;
			default:
				return;
		}
		e.Handled = true;
	}

	private void Geklickt(RoutedEventArgs e)
	{
		if (e.Source == null)
			return;
		if (ReferenceEquals(e.Source, _hoch))
		{
			Uebernimm();
			Schritt(SmallChange);
		}
		else if (ReferenceEquals(e.Source, _runter))
		{
			Uebernimm();
			Schritt(-SmallChange);
		}
		else
			return;
		e.Handled = true;
	}

	// Verlässt der Fokus das Textfeld, wird sein Text übernommen
	private void Verlassen(RoutedEventArgs e)
	{
		if (_text != null && ReferenceEquals(e.Source, _text))
			Uebernimm();
	}
}
