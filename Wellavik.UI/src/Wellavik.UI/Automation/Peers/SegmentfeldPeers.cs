using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Automation.Peers;

/// <summary>
/// Ein <see cref="UIElementAutomationPeer"/>, dessen
/// <see cref="UIElementAutomationPeer.GetFokusNachfahre">Fokusnachfahre</see> der Peer der
/// aktiven Zelle des <see cref="Segmentfeld">Feldteils</see> ist.
/// </summary>
internal sealed class SegmentfeldPeer : UIElementAutomationPeer
{
	/// <summary>Das Feldteil.</summary>
	private Segmentfeld _feld;

	/// <summary>Der Peer für <paramref name="owner"/>.</summary>
	public SegmentfeldPeer(Segmentfeld owner) : base(owner)
	{
		_feld = owner;
	}

	/// <summary>Der Peer der aktiven Zelle, solange das Feldteil den Fokus hat; sonst
	/// <c>null</c>.</summary>
	[UebersetzungsNeutral]
	public override AutomationPeer? GetFokusNachfahre()
	{
		if (_feld.IsFocused && _feld.Zelle(_feld.AktivesSegment) is { } zelle)
		{
			return CreatePeerForElement(zelle);
		}
		return null;
	}
}

/// <summary>
/// Eine <see cref="Segmentzelle">Feldzelle</see> als eigener Eingabepunkt der
/// Bedienungshilfe unter dem <see cref="Segmentfeld">Feldteil</see>. Eine bearbeitbare
/// Zelle bietet die <see cref="IRangeValueProvider"/>- und
/// <see cref="IValueProvider"/>-Muster; <c>Wert</c> und <c>Bereich</c> sind die der Zelle.
/// </summary>
internal sealed class SegmentzellePeer(Segmentzelle zelle) : UIElementAutomationPeer(zelle), IRangeValueProvider, IValueProvider
{
	/// <summary>Die Zelle.</summary>
	private Segmentzelle _zelle = zelle;

	/// <summary>Das Feldteil.</summary>
	[UebersetzungsNeutral]
	private Segmentfeld? Feld => _zelle.Besitzer;

	/// <summary>Die Rolle: Eine <see cref="Segmentart.Literal">Trennzelle</see> hat
	/// <see cref="AutomationRolle.Keine">keine</see>, eine Wochentagszelle ist
	/// <see cref="AutomationRolle.Text">Text</see>, jede andere ein
	/// <see cref="AutomationRolle.Drehfeld">Drehfeld</see>.</summary>
	[UebersetzungsNeutral]
	public override AutomationRolle GetRolle() => _zelle.Art switch
	{
		Segmentart.Literal => AutomationRolle.Keine,
		Segmentart.Wochentag => AutomationRolle.Text,
		_ => AutomationRolle.Drehfeld
	};

	/// <summary>Der Name der Zelle: ihre Einheit („Stunde", „Minute", ...); bei einer
	/// Wochentagszelle ihr Text.</summary>
	[UebersetzungsNeutral]
	public override string? GetName() => _zelle.Art switch
	{
		Segmentart.Tag => Standardtexte.Text(Standardtext.Tag),
		Segmentart.Monat or Segmentart.MonatName => Standardtexte.Text(Standardtext.Monat),
		Segmentart.Jahr2 or Segmentart.Jahr4 => Standardtexte.Text(Standardtext.Jahr),
		Segmentart.Stunde24 or Segmentart.Stunde12 => Standardtexte.Text(Standardtext.Stunde),
		Segmentart.Minute => Standardtexte.Text(Standardtext.Minute),
		Segmentart.Sekunde => Standardtexte.Text(Standardtext.Sekunde),
		Segmentart.Tageszeit => Standardtexte.Text(Standardtext.Tageszeit),
		Segmentart.Wochentag => Feld?.TextVon(_zelle.Index) ?? "",
		_ => ""
	};

	/// <summary>Die Position der Zelle im Feldteil; <c>0</c> ohne Feldteil.</summary>
	[UebersetzungsNeutral]
	public override int GetPositionInSet() => Feld is { } feld
		? feld.Position(_zelle.Index, out _)
		: 0;

	/// <summary>Die Zahl der Zellen, unter denen die Position gezählt wird; <c>0</c> ohne
	/// Feldteil.</summary>
	[UebersetzungsNeutral]
	public override int GetSizeOfSet()
	{
		if (Feld is not { } feld)
		{
			return 0;
		}
		feld.Position(_zelle.Index, out int zahl);
		return zahl;
	}

	/// <summary>Der Zustand ohne die geerbten Fokusbits: Fokussierbar ist eine bearbeitbare
	/// Zelle, fokussiert die aktive, schreibgeschützt eine Zelle eines schreibgeschützten
	/// Feldteils.</summary>
	[UebersetzungsNeutral]
	public override AutomationZustand GetZustand()
	{
		AutomationZustand zustand =
			base.GetZustand() & ~(AutomationZustand.Fokussierbar | AutomationZustand.Fokussiert);
		if (Feld is { } feld)
		{
			if (Segmente.IstBearbeitbar(_zelle.Art))
			{
				zustand |= AutomationZustand.Fokussierbar;
			}
			if (feld.HatAktivenFokus(_zelle.Index))
			{
				zustand |= AutomationZustand.Fokussiert;
			}
			if (feld.IsReadOnly)
			{
				zustand |= AutomationZustand.Schreibgeschuetzt;
			}
		}
		return zustand;
	}

	/// <summary>Holt die Eingabe ins Feldteil, mit der Zelle als Zielsegment, über
	/// <see cref="Segmentfeld.Aktiviere(int)"/>.</summary>
	[UebersetzungsNeutral]
	public override bool SetFocus() => Feld?.Aktiviere(_zelle.Index) == true;

	/// <summary>Das angeforderte Muster: <see cref="IRangeValueProvider"/> und
	/// <see cref="IValueProvider"/> an einer bearbeitbaren Zelle.</summary>
	[UebersetzungsNeutral]
	public override object? GetPattern(PatternInterface patternInterface) => patternInterface switch
	{
		PatternInterface.RangeValue or PatternInterface.Value
			when Segmente.IstBearbeitbar(_zelle.Art) => this,
		_ => base.GetPattern(patternInterface)
	};

	/// <summary>Der Wert der Zelle; <c>0</c>, wenn sie dem Feldteil nicht angehört.</summary>
	[UebersetzungsNeutral]
	public double Value => Feld?.Zahl(_zelle.Index) ?? 0;

	/// <summary>Der kleinste Wert; <c>0</c> ohne Feldteil.</summary>
	[UebersetzungsNeutral]
	public double Minimum
	{
		get
		{
			if (Feld is not { } feld)
			{
				return 0;
			}
			feld.Bereich(_zelle.Index, out int min, out _);
			return min;
		}
	}

	/// <summary>Der größte Wert; <c>0</c> ohne Feldteil.</summary>
	[UebersetzungsNeutral]
	public double Maximum
	{
		get
		{
			if (Feld is not { } feld)
			{
				return 0;
			}
			feld.Bereich(_zelle.Index, out _, out int max);
			return max;
		}
	}

	/// <summary>Die kleine Schrittweite: stets eins.</summary>
	[UebersetzungsNeutral]
	public double SmallChange => 1;

	/// <summary>Die große Schrittweite: ebenfalls eins.</summary>
	[UebersetzungsNeutral]
	public double LargeChange => 1;

	/// <summary><c>true</c>, wenn der Inhalt nicht geändert werden kann.</summary>
	[UebersetzungsNeutral]
	public bool IsReadOnly
	{
		get
		{
			Segmentfeld? feld = Feld;
			return feld is null || feld.IsReadOnly || !feld.IsEnabled;
		}
	}

	/// <summary>Der Wert der Zelle als Text.</summary>
	[UebersetzungsNeutral]
	string IValueProvider.Value => Feld?.TextVon(_zelle.Index) ?? "";

	/// <summary>Setzt die gerundete Zahl ins Feldteil; ein nicht finiter Wert wird
	/// übergangen, ein zu großer auf den Bereich von <see cref="int"/> begrenzt.</summary>
	[UebersetzungsNeutral]
	public void SetValue(double value)
	{
		if (Feld is not { } feld)
		{
			return;
		}
		Pruefe(feld);
		if (!Double.IsFinite(value))
		{
			return;
		}
		feld.SetzeSegment(_zelle.Index, (int)Math.Clamp(Math.Round(value), Int32.MinValue, Int32.MaxValue));
	}

	/// <summary>Setzt eine <see cref="Segmentfeld.SetzeSegmentText(int, string?)">Eingabe</see>
	/// ins Feldteil.</summary>
	[UebersetzungsNeutral]
	public void SetValue(string value)
	{
		ArgumentNullException.ThrowIfNull(value);
		if (Feld is not { } feld)
		{
			return;
		}
		Pruefe(feld);
		feld.SetzeSegmentText(_zelle.Index, value);
	}

	/// <summary>Das Wertsetzen prüfen: Das Feld muss aktiv und beschreibbar sein.</summary>
	private static void Pruefe(Segmentfeld feld)
	{
		ElementNotEnabledException.WennInaktiv(feld, "Wert setzen");
		if (feld.IsReadOnly)
		{
			throw new ElementNotEnabledException(
				"Wert setzen ist nicht möglich: Das Feld ist schreibgeschützt.");
		}
	}
}
