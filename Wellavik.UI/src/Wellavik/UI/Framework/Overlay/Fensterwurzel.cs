using System;
using System.Collections.Generic;
using System.Threading;
using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Threading;

namespace Wellavik.UI;

/// <summary>
/// Die Wurzel eines nativen Fensters: sie trägt das <see cref="Window"/> als <see cref="Inhalt"/>,
/// darüber die <see cref="Schmuckebene"/> und zuoberst die <see cref="Overlay">Overlay-Ebene</see>,
/// und besitzt die <see cref="EingabeVerwaltung"/> des Baums. Der Host legt sie beim Verbinden an
/// und holt mit <see cref="Bild"/> jedes Bild ab.
/// </summary>
public sealed class Fensterwurzel : FrameworkElement
{
	/// <summary>Die lebenden Wurzeln aller Threads, für <see cref="RichtungDerAnwendungGeaendert"/>.</summary>
	private static readonly List<WeakReference<Fensterwurzel>> Lebende = new();
	private static readonly Lock LebendeSperre = new();

	/// <summary>Die Schmuckebenen der Dekoratoren, die in jedem Bild ihren Elementen folgen.</summary>
	private readonly List<AdornerLayer> _schmuckebenen = new();
	private readonly Dispatcher? _dispatcher;
	private Thickness _sichereZone;
	private Thickness _tastatur;

	/// <summary>Legt die Wurzel für <paramref name="fenster"/> an; das Fenster darf noch keinen Elternteil haben.</summary>
	public Fensterwurzel(Window fenster)
	{
		ArgumentNullException.ThrowIfNull(fenster);
		// Die statischen Konstruktoren hängen ihre Klassenbehandlungen an die Wurzel.
		Gesten.Aktiviere();
		ContextMenuService.Aktiviere();

		Inhalt = fenster;
		Schmuckebene = new AdornerLayer();
		Overlay = new OverlayEbene();
		AddVisualChild(fenster);
		AddVisualChild(Schmuckebene);
		AddVisualChild(Overlay);
		Eingabe = new EingabeVerwaltung(this);
		FlowDirection = Anwendung.WirksameFlowDirection;

		_dispatcher = Dispatcher.Aktuell;
		using (LebendeSperre.EnterScope())
		{
			Lebende.RemoveAll(w => !w.TryGetTarget(out _));
			Lebende.Add(new WeakReference<Fensterwurzel>(this));
		}
	}

	/// <summary>Der Inhalt des Fensters: das <see cref="Window"/>.</summary>
	public UIElement Inhalt { get; }

	/// <summary>Die Ebene der schwebenden Einträge (Popups, Tooltips, Dialoge) über dem Inhalt.</summary>
	public OverlayEbene Overlay { get; }

	/// <summary>Die Schmuckebene des Fensters, für Elemente ohne eigenen <see cref="AdornerDecorator"/>.</summary>
	public AdornerLayer Schmuckebene { get; }

	/// <summary>Die Eingabe, der Fokus und der Takt dieses Baums.</summary>
	public EingabeVerwaltung Eingabe { get; }

	/// <summary>Die Benachrichtigungen des Fensters, sobald sie jemand braucht.</summary>
	internal Benachrichtigungen? Benachrichtigungen { get; set; }

	/// <summary>Der Beobachter der Barrierefreiheit, den der Host anhängt.</summary>
	internal IAutomationsBeobachter? Beobachter { get; set; }

	/// <summary>Der sichere Bereich: die Einzüge, die Notch, Ränder und Systemleisten vom Fenster nehmen. Der Host setzt ihn.</summary>
	public Thickness SichereZone
	{
		get => _sichereZone;
		set
		{
			PruefeZugriff();
			if (value == _sichereZone) return;
			_sichereZone = value;
			EinzuegeGeaendert();
		}
	}

	/// <summary>Der Einzug einer eingeblendeten Bildschirmtastatur. Der Host setzt ihn.</summary>
	public Thickness Tastatur
	{
		get => _tastatur;
		set
		{
			PruefeZugriff();
			if (value == _tastatur) return;
			_tastatur = value;
			EinzuegeGeaendert();
		}
	}

	/// <summary>Nimmt eine Schmuckebene auf, die in jedem Bild ihren Elementen nachgeführt wird.</summary>
	internal void MeldeSchmuckebene(AdornerLayer ebene)
	{
		if (!_schmuckebenen.Contains(ebene))
			_schmuckebenen.Add(ebene);
	}

	/// <summary>
	/// Die Einzüge oder ihre Wahl am Inhalt haben sich geändert: randlos hängt der Inhalt an den Fensterkanten und
	/// bekommt die Einzüge weitergereicht, sonst liegt er im sicheren Bereich und erbt keine.
	/// </summary>
	internal void EinzuegeGeaendert()
	{
		if (SichererBereich.GetRandZuRand(Inhalt))
			SichererBereich.SetzeAnKind(Inhalt, Fugen());
		else
			SichererBereich.LoescheAnKind(Inhalt);
		InvalidateMeasure();
	}

	/// <summary>Die Schreibrichtung der Anwendung hat sich geändert: jede lebende Wurzel übernimmt sie auf ihrem Thread.</summary>
	public static void RichtungDerAnwendungGeaendert()
	{
		List<Fensterwurzel> wurzeln = new();
		using (LebendeSperre.EnterScope())
		{
			Lebende.RemoveAll(w => !w.TryGetTarget(out _));
			foreach (WeakReference<Fensterwurzel> w in Lebende)
			{
				if (w.TryGetTarget(out Fensterwurzel? wurzel))
					wurzeln.Add(wurzel);
			}
		}
		foreach (Fensterwurzel wurzel in wurzeln)
		{
			if (wurzel.HatZugriff)
				wurzel.RichtungUebernehmen();
			else
				wurzel._dispatcher?.Post(DispatcherPrioritaet.Normal, wurzel.RichtungUebernehmen);
		}
	}

	private void RichtungUebernehmen() => FlowDirection = Anwendung.WirksameFlowDirection;

	/// <summary>
	/// Baut ein Bild: Takt der Animationen, Messen und Anordnen auf <paramref name="groesse"/>, Nachführen
	/// des Schmucks und der offenen Einträge, dann die Aufzeichnung. Liefert die Zeichnung und den Bereich,
	/// der sich seit dem letzten Bild geändert hat.
	/// </summary>
	public (DrawingList Bild, Rect Schmutz) Bild(long zeit, Size groesse)
	{
		PruefeZugriff();
		Eingabe.Takt(zeit);
		Ordne(groesse);

		// Schmuck, dessen Element gewandert ist, misst neu; eine Ebene ohne Schmuck fällt aus der Liste.
		for (int i = _schmuckebenen.Count - 1; i >= 0; i--)
		{
			if (!_schmuckebenen[i].FuehreNach(this))
				_schmuckebenen.RemoveAt(i);
		}
		Overlay.PlatziereEintraege();
		if (!IsMeasureValid || !IsArrangeValid)
			Ordne(groesse);

		var dc = new DrawingContext();
		dc.Open(DrawingList.CreateReusable());
		Zeichne(dc);
		DrawingList bild = dc.Close();
		return (bild, NimmSchmutzBereich());
	}

	private void Ordne(Size groesse)
	{
		Measure(groesse);
		Arrange(new Rect(0, 0, groesse.Width, groesse.Height));
	}

	/// <summary>Die Einzüge des Fensters; mit <see cref="TastaturAnpassung.Verkleinern"/> zählt die Bildschirmtastatur dazu.</summary>
	private Thickness Fugen()
	{
		Thickness sicher = SichererBereich.Saubere(_sichereZone);
		return SichererBereich.GetTastaturAnpassung(Inhalt) == TastaturAnpassung.Verkleinern
			? SichererBereich.Groesser(sicher, SichererBereich.Saubere(_tastatur))
			: sicher;
	}

	/// <summary>
	/// Der Platz des Inhalts: randlos das ganze Fenster, sonst der sichere Bereich. Mit
	/// <see cref="TastaturAnpassung.Verschieben"/> rückt er um die Tastatur nach oben.
	/// </summary>
	private Rect InhaltsRahmen(Size groesse)
	{
		Thickness fugen = SichererBereich.GetRandZuRand(Inhalt) ? default : Fugen();
		double hoch = 0;
		if (SichererBereich.GetTastaturAnpassung(Inhalt) == TastaturAnpassung.Verschieben)
			hoch = Math.Max(0, SichererBereich.Saubere(_tastatur).Bottom - fugen.Bottom);
		return new Rect(fugen.Left, fugen.Top - hoch,
			Math.Max(0, groesse.Width - fugen.Left - fugen.Right),
			Math.Max(0, groesse.Height - fugen.Top - fugen.Bottom));
	}

	protected override Size MeasureOverride(Size verfuegbar)
	{
		Rect rahmen = InhaltsRahmen(verfuegbar);
		Inhalt.Measure(new Size(rahmen.Width, rahmen.Height));
		Schmuckebene.Measure(verfuegbar);
		Overlay.Measure(verfuegbar);
		return verfuegbar;
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		var fenster = new Rect(0, 0, endgroesse.Width, endgroesse.Height);
		Inhalt.Arrange(InhaltsRahmen(endgroesse));
		Schmuckebene.Arrange(fenster);
		Overlay.Arrange(fenster);
		return endgroesse;
	}
}
