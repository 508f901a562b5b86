using Wellavik.UI.Ereignisse;
using System;
using System.ComponentModel;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das Kennwortfeld.
/// <para>
/// Es zeigt für jedes Zeichen des Kennworts <see cref="PasswordChar"/> an. Es gibt kein Kopieren,
/// kein Ausschneiden, keine Wortgrenzen-Treffer und <b>keine</b> <i>IME</i>-Komposition.
/// Was das Feld nach außen gibt, heißt <see cref="Password"/>.
/// </para>
/// </summary>
[DefaultEvent("PasswordChanged")]
public class PasswordBox : TextBoxBase
{
	/// <summary>
	/// Wird eigens gemeldet, nicht im Strom <see cref="TextBoxBase.TextChanged"/>.
	/// </summary>
	public static readonly RoutedEvent<RoutedEventArgs> PasswordChangedEvent =
		EventManager.Register<RoutedEventArgs>(nameof(PasswordChanged), RoutingStrategy.Bubble, typeof(PasswordBox));

	/// <summary>Das Maskenzeichen.</summary>
	public static readonly WellavikProperty<char> PasswordCharProperty =
		WellavikProperty.Register<PasswordBox, char>(nameof(PasswordChar), new PropertyMetadata<char>('●')
		{
			// Eine Ersatzhälfte oder ein Steuerzeichen gäbe nichts Sichtbares
			Validierung = c => !char.IsSurrogate(c) && !char.IsControl(c),
			Geaendert = (o, _, _) => ((PasswordBox)o).Ansicht.InvalidateMeasure(),
		});

	// Die Argumente für PasswordChanged werden wiederverwendet; die Maske wird nur neu erzeugt, wenn sie sich ändert
	private readonly RoutedEventArgs _args = new RoutedEventArgs(PasswordChangedEvent);
	private string _maske = "";

	public PasswordBox()
	{
		Automation.Rolle = Wellavik.UI.Automation.AutomationRolle.Kennwortfeld;
	}

	protected override Wellavik.UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
	{
		return new Wellavik.UI.Automation.Peers.PasswordBoxAutomationPeer(this);
	}

	public event RoutedEventHandler<RoutedEventArgs> PasswordChanged { add => AddHandler(PasswordChangedEvent, value); remove => RemoveHandler(PasswordChangedEvent, value); }

	/// <summary>
	/// Das Zeichen, das für jedes Zeichen des Kennworts angezeigt wird.
	/// </summary>
	public char PasswordChar
	{
		get => GetValue(PasswordCharProperty);
		set => SetValue(PasswordCharProperty, value);
	}

	/// <summary>
	/// Das Kennwort, wie es das Feld gerade hält.
	/// <para>
	/// Von außen gesetzt wird es wie der Inhalt selbst (<see cref="TextBoxBase.SetzeTextVonAussen"/>).
	/// </para>
	/// </summary>
	/// <remarks>
	/// Das Ergebnis ist eine neue Zeichenkette; ohne sie kommen
	/// <see cref="PasswordLength"/> und <see cref="KopiereKennwort(Span{char}, out int)"/> aus.
	/// </remarks>
	public string Password
	{
		get => Puffer.ToString();
		// The access check runs before the buffer is emptied, so a failing check leaves the old
		// password in place. A null value becomes an empty span.
		set { PruefeZugriff(); Puffer.Leere(); SetzeTextVonAussen(value.AsSpan()); }
	}

	/// <summary>Die Länge des Kennworts — ohne ein <c>string</c> zulegen zu müssen.</summary>
	public int PasswordLength => Puffer.Laenge;

	/// <summary>
	/// Das Kennwort in den Puffer des Aufrufers kopieren — der einzige Weg an das Kennwort,
	/// der dabei kein <c>string</c> erzeugt.
	/// </summary>
	public bool KopiereKennwort(Span<char> ziel, out int laenge)
	{
		laenge = Puffer.Laenge;
		// laenge is set even when the copy fails, so a caller whose buffer was too short can size
		// one and call again.
		return Puffer.Text.TryCopyTo(ziel);
	}

	/// <summary>Das Kennwort löschen.</summary>
	public void Clear()
	{
		PruefeZugriff();
		// Clearing an already empty box raises no PasswordChanged.
		bool war = Puffer.Laenge != 0;
		Puffer.Leere();
		if (war)
			SetzeTextVonAussen(default);
	}

	protected override bool KopierenErlaubt => false;

	protected override bool ImeErlaubt => false;

	protected override bool Kennwortfeld => true;

	protected override bool ProtokollErlaubt => false;

	protected override bool WortgrenzenErlaubt => false;

	protected internal override string AnzeigeText()
	{
		// Die Maske erzeugt sich nur, wenn sie wechselt — Länge und Zeichen bestimmen sie
		if (_maske.Length != Puffer.Laenge || (_maske.Length > 0 && _maske[0] != PasswordChar))
			_maske = new string(PasswordChar, Puffer.Laenge);
		return _maske;
	}

	protected override void OnTextGeaendert()
	{
		// Sind die gemeinsamen Argumente gerade unterwegs, bekommt die verschachtelte Meldung eigene
		if (_args.Source != null)
			RaiseEvent(new RoutedEventArgs(PasswordChangedEvent));
		else
		{
			try
			{
				// Handled is reset because the args are shared; a handler that set it on an
				// earlier change would otherwise mark this change as handled before anyone sees
				// it.
				_args.Handled = false;
				RaiseEvent(_args);
			}
			finally
			{
				// The nested-raise check treats a non-null Source as in flight, so it is cleared
				// in finally; after a throwing handler, every later change would otherwise
				// allocate new args.
				_args.Source = null;
			}
		}
	}
}
