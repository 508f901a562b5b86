using Wellavik.UI.Automation.Peers;
using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Repräsentiert ein "Tag"-Element der <see cref="Calendar"/>-Userinterface.
/// </summary>
public sealed class CalendarDayButton : Button
{
    /// <summary>
    /// Block and Zelle fix the button's position for its lifetime, and only Setze changes the date
    /// it holds. It is not a tab stop, so Tab skips the individual day cells.
    /// </summary>
    internal CalendarDayButton(Calendar besitzer, Int32 block, Int32 zelle, Zelltext zahl)
    {
        _besitzer = besitzer;

        Block = block;
        Zelle = zelle;

        Content = zahl;
		// Content and Zahl share one Zelltext, so setting Zahl.Text changes the displayed number
		// in place.
		Zahl = zahl;

		Focusable = true;
		IsTabStop = false;
	}

    /// <summary>
    /// The keys stay private: the six flags are public to read, but only SetzeHeute and Setze write
    /// them.
    /// </summary>
    private readonly static WellavikPropertyKey<Boolean> IsTodayKey      = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsToday));
	private readonly static WellavikPropertyKey<Boolean> IsSelectedKey   = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsSelected));
	private readonly static WellavikPropertyKey<Boolean> IsInactiveKey   = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsInactive));
	private readonly static WellavikPropertyKey<Boolean> IsBlackedOutKey = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsBlackedOut));
	private readonly static WellavikPropertyKey<Boolean> IsHighlightedKey = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsHighlighted));
	private readonly static WellavikPropertyKey<Boolean> IsBoldedKey     = WellavikProperty.RegisterReadOnly<CalendarDayButton, Boolean>(nameof(IsBolded));

	internal Int32 Block { get; }
	internal Int32 Zelle { get; }

    /// <summary>
    /// This sets only IsToday and leaves the date and all other flags untouched.
    /// </summary>
    internal void SetzeHeute(Boolean heute) => SetValue(IsTodayKey, heute);

	internal Zelltext Zahl { get; }

	private Calendar? _besitzer;
	internal Calendar? Besitzer => _besitzer;

	private DateTime _datum;
	/// <summary>
	/// Ruft den Zeitwert des Datums <see cref="CalendarDayButton"/> ab.
	/// </summary>
	public DateTime Datum => _datum;

	private Boolean _hatDatum;
	internal Boolean HatDatum => _hatDatum;

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob das <see cref="CalendarDayButton"/> das aktuelle
	/// Datum enthält.
	/// </summary>
	public Boolean IsToday => GetValue(IsTodayProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob das <see cref="CalendarDayButton"/> ein CDO-Ereignis
	/// enthält, das derzeit ausgewählt ist.
	/// </summary>
	public Boolean IsSelected => GetValue(IsSelectedProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob CalendarDayButton ein inaktives Datum enthält.
	/// </summary>
	public Boolean IsInactive => GetValue(IsInactiveProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob <see cref="CalendarDayButton"/> ein Datum enthält,
	/// das auf dem Kalender als gesperrt angezeigt wird.
	/// </summary>
	public Boolean IsBlackedOut => GetValue(IsBlackedOutProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob das Datum, das von dem <see cref="CalendarDayButton"/> gehalten wird,
	/// im <see cref="Calendar"/> hervorgehoben wird.
	/// </summary>
	public Boolean IsHighlighted => GetValue(IsHighlightedProperty);

	/// <summary>
	/// Ruft einen Wert ab, der angibt, ob das Datum, das von dem <see cref="CalendarDayButton"/> gehalten wird,
	/// fett formatiert gezeichnet wird.
	/// </summary>
	public Boolean IsBolded => GetValue(IsBoldedProperty);

	/// <summary>
	/// After this call OnClick raises no Click event and no TagGeklickt.
	/// </summary>
	internal void Loese()
	{
		_besitzer = null;
	}

	/// <summary>
	/// Every flag is overwritten on each call, so flags from an earlier date never stay on a reused
	/// cell. When fett is not passed, IsBolded is reset to false.
	/// </summary>
	internal void Setze(DateTime? datum, String? zahl, Boolean heute, Boolean gewaehlt, Boolean inaktiv, Boolean gesperrt, Boolean hervorgehoben, Boolean fett = false)
    {
        _hatDatum = datum.HasValue;
        _datum    = datum ?? DateTime.MinValue;

        // A null zahl keeps the current text.
        if (zahl != null) Zahl.Text = zahl;

        SetValue(IsTodayKey,      heute);
        SetValue(IsSelectedKey,   gewaehlt);
        SetValue(IsInactiveKey,   inaktiv);
        SetValue(IsBlackedOutKey, gesperrt);
        SetValue(IsHighlightedKey, hervorgehoben);
        SetValue(IsBoldedKey, fett);

        // Unlike CalendarButton, this depends only on a date being present. Gesperrt and inaktiv
        // cells stay enabled.
        Boolean enabled = datum.HasValue;
        if (IsEnabled != enabled) IsEnabled = enabled;

        Visibility sichtbar = enabled ? Visibility.Visible : Visibility.Hidden;
        if (Visibility != sichtbar) Visibility = sichtbar;
    }

    /// <summary>
    /// Tritt ein, wenn ein <see cref="Button"/> von der linken Maustaste geklickt wird
    /// oder wenn die Leertaste gedrückt und beim Tastenaufloser in
    /// <see cref="Button"/><see cref="Button"/> gestoppt wird.
    /// </summary>
    protected override void OnClick()
    {
        // The local copy keeps TagGeklickt going to the same owner even if a Click handler calls
        // Loese.
        var besitzer = _besitzer;
        if (besitzer is null) return;

		base.OnClick();
        besitzer.TagGeklickt(this);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new CalendarDayButtonAutomationPeer(this);
    }

    /// <summary>
    /// Identifiziert den Heute-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsTodayProperty = IsTodayKey.Property;

    /// <summary>
    /// Identifiziert den Ausgewählt-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsSelectedProperty = IsSelectedKey.Property;

    /// <summary>
    /// Identifiziert den Inaktiv-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsInactiveProperty = IsInactiveKey.Property;

    /// <summary>
    /// Identifiziert den Gesperrt-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsBlackedOutProperty = IsBlackedOutKey.Property;

    /// <summary>
    /// Identifiziert den Hervorgehoben-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsHighlightedProperty = IsHighlightedKey.Property;

    /// <summary>
    /// Identifiziert den Fett-Eigenschaftsschlüssel.
    /// </summary>
    public static readonly WellavikProperty<Boolean> IsBoldedProperty = IsBoldedKey.Property;
}
