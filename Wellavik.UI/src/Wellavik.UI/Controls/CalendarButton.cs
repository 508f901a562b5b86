using Wellavik.UI.Automation.Peers;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Repräsentiert die Anzeige eines Monats, eines Jahres oder eines 10-Jahres-Segments im
/// Calendar-Steuerelement.
/// </summary>
public sealed class CalendarButton : Button
{
	/// <summary>
	/// Only the owning calendar creates these cells. They can take focus but are not tab stops, so
	/// Tab skips the individual cells.
	/// </summary>
	internal CalendarButton(Calendar besitzer, Int32 zelle, Zelltext text)
    {
        _besitzer = besitzer;
        Zelle = zelle;
        Content = text;
        // Content and Zahl are the same object, so updating text through Zahl changes what the
        // button shows without replacing Content.
        Zahl = text;

		Focusable = true;
		IsTabStop = false;
    }

    /// <summary>
    /// The keys stay private, so outside code can read IsInactive and HasSelectedDays but only
    /// Setze writes them.
    /// </summary>
    private readonly static WellavikPropertyKey<Boolean> IsInactiveKey = WellavikProperty.RegisterReadOnly<CalendarButton, Boolean>(nameof(IsInactive));
	private readonly static WellavikPropertyKey<Boolean> HasSelectedDaysKey = WellavikProperty.RegisterReadOnly<CalendarButton, Boolean>(nameof(HasSelectedDays));

	internal Zelltext Zahl { get; }
	internal Int32 Zelle { get; }

	private Calendar? _besitzer;
	internal Calendar? Besitzer => _besitzer;

	private DateTime _datum;
	internal DateTime Datum => _datum;
	
	private Boolean _hatDatum;
	internal Boolean HatDatum => _hatDatum;

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob CalendarButton ein inaktives Datum enthält.
	/// </summary>
	public Boolean IsInactive => GetValue(IsInactiveProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob das aktuelle Datum für die Anzeige innerhalb
	/// eines Monats, eines Jahres oder eines 10-Jahres-Segments hervorgehoben wird.
	/// </summary>
	public Boolean HasSelectedDays => GetValue(HasSelectedDaysProperty);

	/// <summary>
	/// After this call OnClick finds no owner, so clicks raise nothing.
	/// </summary>
	internal void Loese()
	{
		_besitzer = null;
	}

	/// <summary>
	/// A null datum leaves the cell hidden and disabled, with Datum reset to DateTime.MinValue.
	/// HatDatum separates this from a real MinValue date.
	/// </summary>
	internal void Setze(DateTime? datum, ReadOnlySpan<Char> text, Boolean inaktiv, Boolean gewaehlt, Boolean aktiv)
    {
        _hatDatum = datum.HasValue;
        _datum    = datum ?? DateTime.MinValue;

        Zahl.SetzeText(text);

        SetValue(IsInactiveKey,     inaktiv);
        SetValue(HasSelectedDaysKey, gewaehlt);

        Boolean enabled = datum.HasValue && aktiv;
        // Assigning only on change avoids needless property-change work for cells that stay the
        // same.
        if (IsEnabled != enabled) IsEnabled = enabled;

        Visibility sichtbar = datum.HasValue ? Visibility.Visible : Visibility.Hidden;
        if (Visibility != sichtbar) Visibility = sichtbar;
    }

    /// <summary>
    /// Tritt ein, wenn ein <see cref="Button"/> von der linken Maustaste geklickt wird
    /// oder wenn die Leertaste gedrückt und beim Tastenaufloser in
    /// <see cref="Button"/><see cref="Button"/> gestoppt wird.
    /// </summary>
    protected override void OnClick()
    {
        // The local copy keeps ButtonGeklickt going to the same owner even if a Click handler
        // calls Loese.
        var besitzer = _besitzer;
        if (besitzer is null) return;

        base.OnClick();
        besitzer.ButtonGeklickt(this);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CalendarButtonAutomationPeer(this);
    }

    /// <summary>
    /// Identifiziert den Inaktiv-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsInactiveProperty = IsInactiveKey.Property;

    /// <summary>
    /// Identifiziert den Hat-Ausgewähltes-Datum-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> HasSelectedDaysProperty = HasSelectedDaysKey.Property;
}
