using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using Wellavik.UI.Reaktiv;
using Media = Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Der Bauplan für einen Baum aus zeichnenden <see cref="Visual"/>-Kindern.
/// </summary>
public abstract class Visual : WellavikObject
{
	#region Abhängigkeitseigenschaften

	/// <summary>Die affine Verwandlung zu den Eltern.</summary>
	public static readonly WellavikProperty<Media.Matrix> RenderTransformProperty = WellavikProperty.Register<Visual, Media.Matrix>(
		nameof(RenderTransform), new PropertyMetadata<Media.Matrix>(Media.Matrix.Identity)
		{
			Geaendert = static (o, alt, _) => ((Visual) o).TransformGeaendert(alt)
		});

	/// <summary>Die Deckkraft: 0 bis 1.</summary>
	public static readonly WellavikProperty<double> OpacityProperty = WellavikProperty.Register<Visual, double>(
		nameof(Opacity), new PropertyMetadata<double>(1d)
		{
			Begrenzung = static (_, wert) => double.IsNaN(wert) ? 0d : Math.Clamp(wert, 0d, 1d),
			Geaendert = static (o, _, _) => ((Visual) o).MeldeTeilbaum()
		});

	/// <summary>Eine Beschneidung in den eigenen Zeichnungsraum.</summary>
	public static readonly WellavikProperty<Media.PathGeometry?> ClipProperty = WellavikProperty.Register<Visual, Media.PathGeometry?>(
		nameof(Clip), new PropertyMetadata<Media.PathGeometry?>(null)
		{
			Geaendert = static (o, _, _) => ((Visual) o).MeldeTeilbaum()
		});

	/// <summary>Ob auch die eigene Zeichnung (nicht nur die Kinder) sichtbar ist.</summary>
	public static readonly WellavikProperty<Visibility> VisibilityProperty = WellavikProperty.Register<Visual, Visibility>(
		nameof(Visibility), new PropertyMetadata<Visibility>(Visibility.Visible)
		{
			Validierung = static wert => wert is Visibility.Visible or Visibility.Hidden or Visibility.Collapsed,
			Geaendert = static (o, alt, neu) => ((Visual) o).SichtbarkeitGeaendert(alt, neu)
		});

	/// <summary>Ob der Treffertest dieses <see cref="Visual"/> dieses zählt.</summary>
	public static readonly WellavikProperty<bool> IsHitTestVisibleProperty = WellavikProperty.Register<Visual, bool>(
		nameof(IsHitTestVisible), new PropertyMetadata<bool>(true));

	/// <summary>Ob die Kinder auf die eigene Zeichnung beschnitten werden.</summary>
	public static readonly WellavikProperty<bool> ClipToBoundsProperty = WellavikProperty.Register<Visual, bool>(
		nameof(ClipToBounds), new PropertyMetadata<bool>(false)
		{
			Geaendert = static (o, _, _) => ((Visual) o).MeldeTeilbaum()
		});

	#endregion

	#region Zeichenstand

	private Visual[] _kinder = Array.Empty<Visual>();
	private int _anzahl;
	private int _leser; // Anzahl laufender Leser des Kinderfeldes (siehe NimmKinderStand())

	// ----- der Zeichenstand (siehe NimmKinderStand()) ----------------
	/// <summary>
	/// Der zuletzt vergebene, noch offene Stand.
	/// </summary>
	private long _obersterStand;

	/// <summary>
	/// Zählt die Zeitstände für die in einen neuen Schnappschuss gelegten
	/// Kinderfelder
	/// </summary>
	private long _standZaehler;

	private Media.DrawingList? _zeichnung;
	private Media.DrawingList? _letzte;
	private Media.DrawingList? _puffer;
	private bool _nimmtAuf;
	private bool _aufgenommenGespiegelt;
	private long _letzteBild;
	private long _pufferBild;
	private Media.PathGeometry? _grenze;

	/// <summary>Ob im Teilbaum dieses Knotens Verweise hängen.</summary>
	internal bool TeilbaumHatVerweise;

	internal int VerweisSchritte;

	[ThreadStatic]
	private static Media.DrawingContext? t_aufzeichner;

	[ThreadStatic]
	private static long t_bild;

	[ThreadStatic]
	private static int t_zeichneTiefe;

	#endregion

	#region Öffentliches Grundgerüst

	/// <summary>Die affine Verwandlung zu den <see cref="VisualParent">Eltern</see>.</summary>
	/// <remarks>Die Verschiebung wird zusätzlich aus <see cref="Bounds"/> entnommen.</remarks>
	public Media.Matrix RenderTransform
	{
		get => GetValue(RenderTransformProperty);
		set => SetValue(RenderTransformProperty, value);
	}

	/// <summary>Die Deckkraft: <c>0</c> unsichtbar, <c>1</c> deckend.</summary>
	public double Opacity
	{
		get => GetValue(OpacityProperty);
		set => SetValue(OpacityProperty, value);
	}

	/// <summary>Eine Beschneidung in den eigenen Zeichnungsraum.</summary>
	public Media.PathGeometry? Clip
	{
		get => GetValue(ClipProperty);
		set => SetValue(ClipProperty, value);
	}

	/// <summary>Ob die Kinder auf die eigene Zeichnung beschnitten werden.</summary>
	public bool ClipToBounds
	{
		get => GetValue(ClipToBoundsProperty);
		set => SetValue(ClipToBoundsProperty, value);
	}

	/// <summary>Ob auch die eigene Zeichnung (nicht nur die Kinder) sichtbar ist.</summary>
	public Visibility Visibility
	{
		get => GetValue(VisibilityProperty);
		set => SetValue(VisibilityProperty, value);
	}

	/// <summary>Ob der Treffertest dieses <see cref="Visual"/> es zählt.</summary>
	public bool IsHitTestVisible
	{
		get => GetValue(IsHitTestVisibleProperty);
		set => SetValue(IsHitTestVisibleProperty, value);
	}

	/// <summary>Das Rechteck des eigenen Zeichnungsraums, in den Eltern-Koordinaten.</summary>
	/// <remarks>
	/// Von der Anordnung des Elterns gesetzt (<see cref="SetzeLage"/>).
	/// </remarks>
	public Media.Rect Bounds { get; private set; } = default;

	/// <summary>Das erste Eltern-<see cref="Visual"/>; <c>null</c> an der <see cref="WellavikHost">Wurzel</see>.</summary>
	public Visual? VisualParent { get; private set; }

	/// <summary>Die Anzahl der Kindzeiger im Feld (ohne <c>null</c>-Lücken).</summary>
	public int VisualChildrenCount => _anzahl;

	/// <summary>
	/// Merkt den Hinweis Teilbaum-Verweise an diesem Knoten und denen seiner
	/// Eltern (<see cref="TeilbaumHatVerweise"/>); die Grenze
	/// <see cref="MaxBaumTiefe"/> schützt vor einer Endlosschleife am Bau.
	/// </summary>
	internal void MerkeVerweise()
	{
		var tiefe = 0;
		for (Visual? knoten = this; knoten != null && !knoten.TeilbaumHatVerweise
			&& tiefe < MaxBaumTiefe; knoten = knoten.RoutenEltern, tiefe++)
		{
			knoten.TeilbaumHatVerweise = true;
		}
	}

	/// <summary>Das Kind an <paramref name="index"/>; schmeißt bei einem Versatz.</summary>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Wenn <paramref name="index"/> außerhalb von <c>0</c>...<see cref="VisualChildrenCount"/>-1 liegt.
	/// </exception>
	public Visual GetVisualChild(int index)
	{
		return TryGetVisualChild(index, out Visual? kind)
			? kind
			: throw new ArgumentOutOfRangeException(nameof(index));
	}

	/// <summary>Versucht, das Kind an <paramref name="index"/> zu geben.</summary>
	public bool TryGetVisualChild(int index, [NotNullWhen(true)] out Visual? kind)
	{
		var feld = _kinder;
		var anzahl = Math.Min(_anzahl, feld.Length);
		kind = (uint) index < (uint) anzahl ? feld[index] : null;
		return kind != null;
	}

	/// <summary>
	/// Die Verwandlung vom eigenen in den Eltern-Raum: die
	/// <see cref="RenderTransform"/> und die Verschiebung auf <see cref="Bounds"/>.
	/// </summary>
	public Media.Matrix LokalZuEltern
	{
		get
		{
			Media.Matrix verwandlung = RenderTransform
				* Media.Matrix.CreateTranslation(Bounds.X, Bounds.Y);
			// Die Spiegelung wirkt erst hier, nach der Verschiebung: sie dreht
			// innerhalb der Breite.
			return Gespiegelt
				? new Media.Matrix(-1, 0, 0, 1, Bounds.Width, 0) * verwandlung
				: verwandlung;
		}
	}

	#endregion

	#region Inneres Grundgerüst

	/// <summary>Die feste Eigenschaft der Richtung, die <see cref="Gespiegelt"/> vergleicht.</summary>
	internal virtual bool DarstellungRechtsNachLinks => false;

	/// <summary>
	/// Ob dieser Knoten sein Teilbild links-rechts gespiegelt zeichnet: seine
	/// Richtung weicht von der des <see cref="VisualParent"/> ab.
	/// </summary>
	internal bool Gespiegelt
	{
		get
		{
			return DarstellungRechtsNachLinks != (VisualParent?.DarstellungRechtsNachLinks ?? false);
		}
	}

	/// <summary>
	/// Ob der Knoten auf dem Schirm gespiegelt erscheint: die Verkettung der
	/// <see cref="Gespiegelt"/> von der Wurzel her.
	/// </summary>
	internal bool AufSchirmGespiegelt
	{
		get
		{
			var gespiegelt = false;
			var tiefe = 0;
			for (Visual? knoten = this; knoten != null && tiefe < MaxBaumTiefe;
				knoten = knoten.VisualParent, tiefe++)
			{
				gespiegelt ^= knoten.Gespiegelt;
			}
			return gespiegelt;
		}
	}

	/// <summary>
	/// Die Richtung, mit der das Teilbild zuletzt gezeichnet wurde;
	/// <see cref="Gespiegelt"/> ändert sich per Eltern-Wechsel und hinkt
	/// der Darstellung dann hinterher, diese nicht.
	/// </summary>
	internal bool GezeichnetGespiegelt { get; private set; }

	/// <summary>
	/// Meldet einen Wechsel der Richtung als geänderten Teilbaum.
	/// </summary>
	private protected void MeldeSpiegelung() => MeldeTeilbaum();

	/// <summary>Die affine Verwandlung bis zur <see cref="WellavikHost">Wurzel</see> hin.</summary>
	public Media.Matrix LokalZuWurzel
	{
		get
		{
			Media.Matrix zuWurzel = LokalZuEltern;
			var tiefe = 1;
			for (Visual? eltern = VisualParent; eltern != null && tiefe < MaxBaumTiefe; eltern = eltern.VisualParent, tiefe++)
			{
				zuWurzel *= eltern.LokalZuEltern;
			}
			return zuWurzel;
		}
	}

	/// <summary>
	/// Der <see cref="Visual"/>-Vorfahr für die Route; hier der <see cref="VisualParent"/>.
	/// </summary>
	internal virtual Visual? RoutenEltern => VisualParent;

	/// <summary>
	/// Die Ausdehnung des letzten nicht abgeholten Zeichnungswechsels, im
	/// Wurzel-Raum: leer, bis eine geändert wird; <see cref="NimmSchmutzBereich"/>
	/// holt sie.
	/// </summary>
	public Media.Rect SchmutzBereich { get; private set; }

	/// <summary>Heißt: die Zeichnung dieses Knotens hat sich geändert; der Takt malt den Bau neu.</summary>
	public event Action? BildAngefordert;

	/// <summary>Meldet die <see cref="BildAngefordert">Zeichnungsbitte</see>.</summary>
	private protected void FordereBildAn() => BildAngefordert?.Invoke();

	/// <summary>
	/// Ob die Vorlage ersetzt wurde, seit der Bau aufgezeichnet ist.
	/// </summary>
	internal bool VorlageErsetzt { get; set; }

	/// <summary>Die Anzahl wirklicher Aufzeichnungen dieses Teilbildes (der Arbeits- und Prüfzähler).</summary>
	internal int RenderAnzahl { get; private set; }

	#endregion

	#region Bau und Leben

	/// <summary>
	/// Holt den Schmutzbereich und leert ihn; damit löscht und
	/// zeichnet der Takt nur den geänderten Bereich.
	/// </summary>
	public Media.Rect NimmSchmutzBereich()
	{
		Media.Rect bereich = SchmutzBereich;
		SchmutzBereich = default;
		return bereich;
	}

	/// <summary>
	/// Setzt die Anordnungslage (vom Elternknoten) und leert nur bei geändertem Maß das Zeichenergebnis.
	/// </summary>
	internal void SetzeLage(Media.Rect lage)
	{
		PruefeZugriff();
		if (lage == Bounds)
		{
			return;
		}
		// Nur ein geändertes Maß verwirft die Zeichnung und die Randbeschneidung.
		var gemaessAenderung = lage.Width != Bounds.Width || lage.Height != Bounds.Height;
		MeldeTeilbaum();
		Bounds = lage;
		if (gemaessAenderung)
		{
			_zeichnung = null;
			_grenze = null;
		}
		MeldeTeilbaum();
	}

	/// <summary>
	/// Heißt: das Zeichenergebnis dieses Knotens veraltet, die Vorlage baut
	/// <see cref="OnRender"/> bei Gelegenheit neu.
	/// </summary>
	public void InvalidateVisual()
	{
		PruefeZugriff();
		_zeichnung = null;
		MeldeFlaeche();
	}

	#endregion

	#region Zeichnung

	/// <summary>Baut die eigene <see cref="Media.DrawingList">Zeichnung</see>; nach <see cref="InvalidateVisual"/> erneut gerufen.</summary>
	protected virtual void OnRender(Media.DrawingContext dc)
	{
	}

	/// <summary>Hängt <paramref name="kind"/> ans Ende an.</summary>
	protected void AddVisualChild(Visual kind)
	{
		ArgumentNullException.ThrowIfNull(kind);
		FuegeEin(_anzahl, kind);
	}

	/// <summary>Fügt <paramref name="kind"/> in die Reihe ein: <paramref name="index"/> von 0 bis <see cref="VisualChildrenCount"/>.</summary>
	/// <exception cref="ArgumentOutOfRangeException">
	/// Wenn <paramref name="index"/> außerhalb von 0...<see cref="VisualChildrenCount"/> liegt.
	/// </exception>
	protected void InsertVisualChild(int index, Visual kind)
	{
		ArgumentNullException.ThrowIfNull(kind);
		if ((uint) index > (uint) _anzahl)
		{
			throw new ArgumentOutOfRangeException(nameof(index), index,
				$"Erlaubt ist 0 bis {_anzahl}.");
		}
		FuegeEin(index, kind);
	}

	/// <summary>Baut das Einfügen ohne die Argumentprüfung.</summary>
	private void FuegeEin(int index, Visual kind)
	{
		PruefeZugriff();
		kind.PruefeZugriff();
		if (kind.VisualParent != null)
		{
			throw new InvalidOperationException("Das Visual hat schon einen Elternteil; zuerst dort entfernen.");
		}
		for (Visual? knoten = this; knoten != null; knoten = knoten.VisualParent)
		{
			if (ReferenceEquals(knoten, kind))
			{
				throw new InvalidOperationException("Ein Visual kann nicht unter sich selbst oder einem Nachkommen hängen.");
			}
		}
		if (_leser > 0 || _anzahl == _kinder.Length)
		{
			Ersetze(_anzahl == _kinder.Length ? Math.Max(4, _anzahl * 2) : _kinder.Length);
		}
		Array.Copy(_kinder, index, _kinder, index + 1, _anzahl - index);
		_kinder[index] = kind;
		_anzahl++;
		kind.VisualParent = this;
		// Der Elternwechsel zuletzt: die Schmutzmeldung geht einmal an den
		// fertigen Baum, nicht an die Zwischenschritte der Einhängung.
		ExceptionDispatchInfo? spaeterFehler = null;
		try
		{
			kind.SetzeVererbungsEltern(this);
		}
		catch (Exception fehler)
		{
			if (!ReferenceEquals(kind.VererbungsEltern, this))
			{
				Array.Copy(_kinder, index + 1, _kinder, index, _anzahl - index - 1);
				_kinder[--_anzahl] = null!;
				kind.VisualParent = null;
				throw;
			}
			// Der Elternwechsel hielt die Einhängung fest: der Fehler geht erst
			// nach dem Übergang durch.
			spaeterFehler = ExceptionDispatchInfo.Capture(fehler);
		}

		// Trägt das Kind Verweise im Teilbaum, werden sie auch hier vermerkt.
		if (kind.TeilbaumHatVerweise)
		{
			MerkeVerweise();
		}
		try
		{
			FrameworkElement.VerweiseNachEinhaengen(kind);
		}
		catch (Exception fehler)
		{
			// Der erste Fehler gewinnt; er geht erst nach der Schmutzmeldung hinaus.
			spaeterFehler ??= ExceptionDispatchInfo.Capture(fehler);
		}

		kind.SchmutzBereich = default;
		kind.MeldeTeilbaum();
		spaeterFehler?.Throw();
	}

	/// <summary>Nimmt <paramref name="kind"/> aus; das erste Vorkommen am Feldende rückwärts.</summary>
	protected void RemoveVisualChild(Visual kind)
	{
		ArgumentNullException.ThrowIfNull(kind);
		PruefeZugriff();
		if (!ReferenceEquals(kind.VisualParent, this))
		{
			throw new InvalidOperationException("Das Visual ist kein Kind dieses Elternteils.");
		}
		// Schmutz vor dem Elternwechsel: solange das Kind noch im Baum hängt,
		// erreicht die Meldung die Wurzel.
		kind.MeldeTeilbaum();
		var index = Array.LastIndexOf(_kinder, kind, _anzahl - 1, _anzahl);
		// Eine überdimensionierte Reihe wird kleiner gemacht.
		if (_kinder.Length > 16 && _anzahl - 1 <= _kinder.Length / 4)
		{
			Ersetze(_kinder.Length / 2);
		}
		else if (_leser > 0)
		{
			Ersetze(_kinder.Length);// dasselbe Ausmaß in neuem Feld; der Schnappschuss bleibt
		}
		Array.Copy(_kinder, index + 1, _kinder, index, _anzahl - index - 1);
		_kinder[--_anzahl] = null!;
		kind.VisualParent = null;
		SignalArgs.Betrete();
		try
		{
			try
			{
				kind.SetzeVererbungsEltern(null);
			}
			catch (Exception fehler)
			{
				// Das Kind ist aus dem Baum genommen; der Abbau läuft trotzdem zu Ende.
				try
				{
					KindEntfernt(kind);// der Baum ist schon ohne das Kind
				}
				catch (Exception spaeter)
				{
					SignalArgs.MeldeEinmal(spaeter);
				}
				SignalArgs.MerkeUnbehandelt(fehler);
				throw;
			}
			KindEntfernt(kind);
		}
		finally
		{
			SignalArgs.Verlasse();
		}
	}

	/// <summary>
	/// Wird gerufen, nachdem ein Kind aus dem Feld genommen wurde.
	/// </summary>
	private protected virtual void KindEntfernt(Visual kind)
	{
	}

	/// <summary>Neue Reihe der Länge <paramref name="kapazitaet"/> mit dem bisherigen Bestand, Leserstand null.</summary>
	private void Ersetze(int kapazitaet)
	{
		Visual[] neues = new Visual[kapazitaet];
		Array.Copy(_kinder, neues, _anzahl);
		_kinder = neues;
		_leser = 0;
		_obersterStand = 0;
	}

	// ----- der Leserstand-Schnappschuss (NimmKinderStand) ------------------

	/// <summary>Die Anzahl der Kindzeiger im Feld.</summary>
	protected internal override int VererbungsKinderAnzahl => _anzahl;

	/// <summary>Das Kind an <paramref name="index"/>.</summary>
	protected internal override WellavikObject VererbungsKind(int index) => GetVisualChild(index);

	/// <summary>Ein Leserstand des Kinderfeldes.</summary>
	internal override KinderStand NimmVererbungsStand() => NimmKinderStand();

	/// <summary>
	/// Bildet den Stand des Kinderfeldes ab: solange der Stand offen ist,
	/// legt ein Einfügen oder Entfernen ein neues Feld an und lässt das
	/// abgebildete unberührt.
	/// </summary>
	internal KinderStand NimmKinderStand()
	{
		Visual[] feld = _kinder;
		var anzahl = Math.Min(_anzahl, feld.Length);
		if (!HatZugriff || _leser == int.MaxValue)
		{
			// Ohne Zugriff oder bei vollem Leserzähler ein Stand ohne Nummer,
			// der beim Freigeben nichts zurückgibt.
			return new KinderStand(this, feld, anzahl, 0, 0);
		}
		_leser++;
		var vorherige = _obersterStand;
		_obersterStand = ++_standZaehler;
		return new KinderStand(this, feld, anzahl, _obersterStand, vorherige);
	}

	/// <summary>
	/// Gibt einen Leserstand zurück; nur der oberste Stand am aktuellen Feld
	/// senkt den Leserzähler.
	/// </summary>
	internal override void GibVererbungsStand(WellavikObject[] feld, long nummer, long vorherige)
	{
		if (!HatZugriff || nummer != _obersterStand || feld != _kinder)
		{
			return;
		}
		_obersterStand = vorherige;
		if (_leser > 0)
		{
			_leser--;
		}
	}

	/// <summary>
	/// Zeichnet dieses <see cref="Visual"/>: erst die eigene Zeichnung, dann die
	/// Kinder in Baumreihenfolge, zuletzt die Überzeichnung.
	/// </summary>
	public void Zeichne(Media.DrawingContext ziel)
	{
		ArgumentNullException.ThrowIfNull(ziel);
		if (t_zeichneTiefe++ == 0)
		{
			// Neue Bildrunde.
			t_bild++;
		}
		try
		{
			Zeichne(ziel, 0, false);
		}
		finally
		{
			t_zeichneTiefe--;
		}
	}

	private void Zeichne(Media.DrawingContext ziel, int tiefe, bool spiegelEltern)
	{
		if (tiefe >= MaxBaumTiefe || Visibility != Visibility.Visible)
		{
			return;
		}
		var deckkraft = Opacity;
		if (deckkraft <= 0)
		{
			return;
		}
		Media.Matrix verwandlung = LokalZuEltern;
		// Die Richtung dieses Augenblicks wird für die Darstellung festgehalten.
		var gespiegelt = Gespiegelt;
		GezeichnetGespiegelt = gespiegelt;
		var spiegelBaum = spiegelEltern ^ gespiegelt;
		Media.PathGeometry? maske = Clip;
		var hatVerwandlung = !verwandlung.IsIdentity;
		var hatTransparenz = deckkraft < 1;
		var geschachtelt = 0;
		try
		{
			if (hatVerwandlung)
			{
				ziel.PushTransform(verwandlung);
				geschachtelt++;
			}
			if (hatTransparenz)
			{
				ziel.PushOpacity(deckkraft);
				geschachtelt++;
			}
			if (maske != null)
			{
				ziel.PushClip(maske);
				geschachtelt++;
			}
			if (ClipToBounds)
			{
				ziel.PushClip(_grenze ??= Media.PathGeometry.Rectangle(new Media.Rect(0, 0, Bounds.Width, Bounds.Height)));
				geschachtelt++;
			}
			Media.DrawingList eigene = EigeneZeichnung(spiegelBaum);
			if (HatZugriff)
			{
				_letzteBild = t_bild;
			}
			ziel.DrawDrawing(eigene);
			if (_anzahl > 0)
			{
				using KinderStand kinder = NimmKinderStand();
				for (var index = 0; index < kinder.Length; index++)
				{
					if (kinder[index] is Visual kind)
					{
						kind.Zeichne(ziel, tiefe + 1, spiegelBaum);
					}
				}
			}
			if (HatUeberzeichnung && Ueberzeichnung() is { } aufsatz)
			{
				ziel.DrawDrawing(aufsatz);
			}
		}
		finally
		{
			for (; geschachtelt > 0; geschachtelt--)
			{
				ziel.Pop();
			}
		}
	}

	#endregion

	#region Überzeichnung

	/// <summary>Ob dieses Visual ein <see cref="Ueberzeichnung"/> ausliefert.</summary>
	internal bool HatUeberzeichnung { get; private protected set; }

	/// <summary>
	/// Die aktuellen Zeichnungsbefehle der Überzeichnung, also jenseits der Kinder;
	/// <c>null</c> ohne Aufsatz.
	/// </summary>
	internal virtual Media.DrawingList? Ueberzeichnung() => null;

	// ----- die Zeichnung: Aufzeichnung, Wiederholung, Aufnahmesperre -------

	/// <summary>
	/// Das letzte vollständige Ergebnis; nach <see cref="InvalidateVisual"/> oder
	/// bei geänderter Richtung entsteht eine neue Aufzeichnung.
	/// </summary>
	/// <remarks>
	/// Während einer laufenden Aufnahme liefert ein Wiedereintritt das letzte
	/// Ergebnis. <paramref name="gespiegelt"/> gibt die Grundspiegelung der Aufnahme.
	/// </remarks>
	internal Media.DrawingList EigeneZeichnung(bool gespiegelt = false)
	{
		if (_zeichnung != null && _aufgenommenGespiegelt == gespiegelt)
		{
			return _zeichnung;
		}
		_zeichnung = null;
		PruefeZugriff();
		if (_nimmtAuf)
		{
			// Die Aufnahmesperre: ein Wiedereintritt bekommt das letzte Ergebnis.
			return _letzte ?? Media.DrawingList.Empty;
		}
		// Der Doppelpuffer: die anhaltende Zeichnung ruht, während drinnen aufgenommen wird.
		// Ein Puffer, der in dieser Bildrunde schon gezeichnet wurde, wird nicht wiederverwendet.
		Media.DrawingList neu = _puffer is { } alter && (_pufferBild == 0 || _pufferBild != t_bild)
			? alter
			: Media.DrawingList.CreateReusable();
		var aufnehmer = t_aufzeichner ?? new Media.DrawingContext();
		t_aufzeichner = null;
		aufnehmer.Open(neu);
		aufnehmer.Grundspiegelung = gespiegelt;
		_aufgenommenGespiegelt = gespiegelt;
		_nimmtAuf = true;
		try
		{
			OnRender(aufnehmer);
		}
		finally
		{
			_nimmtAuf = false;
		}
		Media.DrawingList ergebnis = aufnehmer.Close();
		t_aufzeichner = aufnehmer;
		_puffer = _letzte;
		_pufferBild = _letzteBild;
		_letzte = ergebnis;
		_letzteBild = 0;
		_zeichnung = ergebnis;
		RenderAnzahl++;
		return ergebnis;
	}

	#endregion

	#region Hinzeichnung

	/// <summary>
	/// Das oberste sichtbare <see cref="Visual"/> unter dem Punkt
	/// <paramref name="punkt"/> in den Eltern-Koordinaten; <c>null</c> ohne Treffer.
	/// </summary>
	public Visual? HitTest(Media.Point punkt)
	{
		if (!double.IsFinite(punkt.X) || !double.IsFinite(punkt.Y))
		{
			return null;
		}
		SignalArgs.Betrete();
		try
		{
			return Treffer(punkt, 0);
		}
		finally
		{
			SignalArgs.Verlasse();
		}
	}

	private Visual? Treffer(Media.Point imEltern, int tiefe)
	{
		if (tiefe >= MaxBaumTiefe || Visibility != Visibility.Visible || !IsHitTestVisible)
		{
			return null;
		}
		if (!LokalZuEltern.TryInvert(out var zuLokal))
		{
			return null;
		}
		var lokal = zuLokal.Transform(imEltern);
		Media.PathGeometry? maske = Clip;
		if (maske != null && !maske.Contains(lokal))
		{
			return null;
		}
		if (ClipToBounds && !new Media.Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal))
		{
			return null;
		}
		Visual[] feld = _kinder;
		for (var index = Math.Min(_anzahl, feld.Length) - 1; index >= 0; index--)
		{
			if (feld[index] is Visual kind && kind.Treffer(lokal, tiefe + 1) is Visual treffer)
			{
				return treffer;// die Reihenfolge rückwärts: spätere Kinder liegen oben
			}
		}
		// Eine Ausnahme der Trefferform gilt als verfehlt und läuft nicht nach oben.
		bool getroffen;
		try
		{
			getroffen = HitTestCore(lokal);
		}
		catch (Exception fehler) when (SignalArgs.MeldeEinmal(fehler))
		{
			getroffen = false;
		}
		return getroffen ? this : null;
	}

	/// <summary>
	/// Die eigene Trefferform in den eigenen Koordinaten; Ableitungen übersteuern sie
	/// für eigene Formen.
	/// </summary>
	protected virtual bool HitTestCore(Media.Point lokal)
	{
		return new Media.Rect(0, 0, Bounds.Width, Bounds.Height).Contains(lokal);
	}

	#endregion

	#region Schmutz

	/// <summary>Die Zeichenausdehnung des eigenen Kerns in den eigenen Koordinaten.</summary>
	internal virtual Media.Rect Zeichenbereich => new Media.Rect(0, 0, Bounds.Width, Bounds.Height);

	/// <summary>Meldet der Zeichnungskern einen Wechsel.</summary>
	private void MeldeFlaeche() => MeldeFlaeche(Zeichenbereich, LokalZuEltern);

	/// <summary>Meldet die Ausdehnung des ganzen Teilbaums als geändert.</summary>
	private void MeldeTeilbaum() => MeldeFlaeche(Ausdehnung(0), LokalZuEltern);

	/// <summary>
	/// Die Ausdehnung des eigenen Kerns und der sichtbaren Kinder seines Teilbaums,
	/// in den eigenen Koordinaten.
	/// </summary>
	internal Media.Rect Ausdehnung(int tiefe)
	{
		Media.Rect ausdehnung = Zeichenbereich;
		if (tiefe >= MaxBaumTiefe)
		{
			return ausdehnung;
		}
		Visual[] feld = _kinder;
		for (var index = 0; index < Math.Min(_anzahl, feld.Length); index++)
		{
			if (feld[index] is Visual kind && kind.Visibility == Visibility.Visible)
			{
				ausdehnung = ausdehnung.Union(Transformiere(kind.Ausdehnung(tiefe + 1), kind.LokalZuEltern));
			}
		}
		return ausdehnung;
	}

	/// <summary>Trägt den Bereich in den Schmutzbereich der Wurzel ein.</summary>
	private void MeldeFlaeche(Media.Rect lokal, Media.Matrix eigene)
	{
		Media.Rect imKnoten = Transformiere(lokal, eigene);
		if (imKnoten.IsEmpty)
		{
			return;
		}
		Visual knoten = this;
		var tiefe = 1;
		for (Visual? eltern = knoten.VisualParent; eltern != null && tiefe < MaxBaumTiefe; eltern = eltern.VisualParent, tiefe++)
		{
			knoten = eltern;
			imKnoten = Transformiere(imKnoten, eltern.LokalZuEltern);
		}
		var erst = knoten.SchmutzBereich.IsEmpty;
		knoten.SchmutzBereich = knoten.SchmutzBereich.Union(imKnoten);
		// Nur die Wurzel löst die Bitte, und nur beim ersten Schmutz.
		if (erst && knoten.VisualParent == null)
		{
			knoten.FordereBildAn();
		}
	}

	/// <summary>Nach einem Wechsel der <see cref="Visibility"/>.</summary>
	private protected virtual void SichtbarkeitGeaendert(Visibility alt, Visibility neu)
	{
		MeldeTeilbaum();
		OverlayEbene.Von(this)?.SichtbarkeitGeaendert();
		if (neu == Visibility.Visible && alt != Visibility.Visible)
		{
			SichtbarWieder();
			WeckeNachkommen(1);
		}
	}

	/// <summary>
	/// Wird gerufen, wenn der Knoten wieder sichtbar wird.
	/// </summary>
	private protected virtual void SichtbarWieder()
	{
	}

	/// <summary>Baumlauf wie die Zeichnung, aber für die erklärten Sichtbaren.</summary>
	private void WeckeNachkommen(int tiefe)
	{
		for (var index = 0; index < _anzahl; index++)
		{
			if (_kinder[index] is Visual kind && kind.Visibility == Visibility.Visible)
			{
				kind.SichtbarWieder();
				if (tiefe < MaxBaumTiefe)
				{
					kind.WeckeNachkommen(tiefe + 1);
				}
			}
		}
	}

	private void TransformGeaendert(Media.Matrix alt)
	{
		Media.Rect ausdehnung = Ausdehnung(0);
		MeldeFlaeche(ausdehnung, alt * Media.Matrix.CreateTranslation(Bounds.X, Bounds.Y));
		MeldeFlaeche(ausdehnung, LokalZuEltern);
	}

	/// <summary>
	/// Das achsenparallele Einhüllende des Rechtecks unter der Matrix.
	/// </summary>
	internal static Media.Rect Transformiere(Media.Rect r, Media.Matrix m)
	{
		if (m.IsIdentity)
		{
			return r;
		}
		Media.Point a = m.Transform(new Media.Point(r.Left, r.Top));
		Media.Point b = m.Transform(new Media.Point(r.Right, r.Top));
		Media.Point c = m.Transform(new Media.Point(r.Left, r.Bottom));
		Media.Point d = m.Transform(new Media.Point(r.Right, r.Bottom));
		var min = Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
		var min2 = Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
		var max = Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
		var max2 = Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
		return new Media.Rect(min, min2, max - min, max2 - min2);
	}

	#endregion
}

/// <summary>
/// Die Abbildung eines Kinderfeldes mit dem Leserstand, der sie hält.
/// </summary>
/// <remarks>
/// <see cref="Dispose"/> gibt den Leserstand an den Besitzer zurück.
/// </remarks>
internal readonly struct KinderStand : IDisposable
{
	private readonly WellavikObject _besitzer;
	private readonly WellavikObject[] _feld;
	private readonly long _nummer;
	private readonly long _vorherige;

	internal KinderStand(WellavikObject besitzer, WellavikObject[] feld, int anzahl,
		long nummer, long vorherige)
	{
		_besitzer = besitzer;
		_feld = feld;
		Length = Math.Clamp(anzahl, 0, feld.Length);
		_nummer = nummer;
		_vorherige = vorherige;
	}

	/// <summary>Ob Kindzeiger geliehen sind; das voreingestellte Abbild dagegen nicht.</summary>
	public bool Gueltig => _feld != null;

	/// <summary>Die Anzahl der nutzbaren Kindzeiger.</summary>
	public int Length { get; }

	/// <summary>Der Kindzeiger an <paramref name="index"/>.</summary>
	/// <exception cref="ArgumentOutOfRangeException">Wenn <paramref name="index"/> außerhalb von <c>0</c>...<see cref="Length"/>-1 liegt.</exception>
	public WellavikObject this[int index]
	{
		get
		{
			if ((uint) index >= (uint) Length)
			{
				throw new ArgumentOutOfRangeException(nameof(index));
			}
			return _feld[index];
		}
	}

	/// <summary>
	/// Gibt den Leserstand an den Besitzer zurück; ein Stand ohne Nummer gibt nichts zurück.
	/// </summary>
	public void Dispose()
	{
		if (_nummer != 0)
		{
			_besitzer.GibVererbungsStand(_feld, _nummer, _vorherige);
		}
	}
}
