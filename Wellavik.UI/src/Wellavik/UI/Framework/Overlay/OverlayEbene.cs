using System;
using Wellavik.UI.Media;

namespace Wellavik.UI;

/// <summary>
/// Die oberste Ebene einer <see cref="Fensterwurzel"/>: sie hält die offenen
/// <see cref="OverlayEintrag">Einträge</see> über dem übrigen Inhalt des Fensters, legt jeden
/// über das ganze Fenster und lässt ihn seinen Inhalt platzieren. Der zuletzt geöffnete liegt oben.
/// </summary>
/// <remarks>
/// Ein Eintrag erbt von seinem <see cref="OverlayEintrag.Besitzer"/>, nicht von der Ebene; fällt der
/// Besitzer aus dem Baum, schließt der Eintrag mit.
/// </remarks>
public sealed class OverlayEbene : FrameworkElement
{
	internal OverlayEbene()
	{
	}

	/// <summary>Die Anzahl der offenen Einträge.</summary>
	public int Anzahl => VisualChildrenCount;

	/// <summary>
	/// Die Ebene des Fensters, in dem <paramref name="element"/> steht - auch aus einem offenen
	/// Eintrag heraus; <see langword="null"/>, solange das Element in keinem Fenster hängt.
	/// </summary>
	public static OverlayEbene? Von(Visual element)
	{
		ArgumentNullException.ThrowIfNull(element);
		Visual knoten = element;
		for (int tiefe = 0; tiefe < MaxBaumTiefe; tiefe++)
		{
			if (knoten is OverlayEbene ebene)
				return ebene;
			if (knoten is Fensterwurzel wurzel)
				return wurzel.Overlay;
			if (knoten.VisualParent is not { } eltern)
				return null;
			knoten = eltern;
		}
		return null;
	}

	/// <summary>Öffnet <paramref name="eintrag"/> zuoberst in dieser Ebene.</summary>
	/// <exception cref="InvalidOperationException">
	/// Der Eintrag ist schon offen, oder sein Besitzer steht nicht im Fenster dieser Ebene.
	/// </exception>
	public void Oeffne(OverlayEintrag eintrag)
	{
		ArgumentNullException.ThrowIfNull(eintrag);
		PruefeZugriff();
		if (eintrag.VisualParent is not null)
			throw new InvalidOperationException("Der Eintrag ist schon offen.");
		if (!ReferenceEquals(Von(eintrag.Besitzer), this))
			throw new InvalidOperationException("Der Besitzer des Eintrags steht nicht in diesem Fenster.");

		AddVisualChild(eintrag);
		// Der Eintrag zählt als Vererbungskind seines Besitzers.
		eintrag.Besitzer.MerkeOverlay(eintrag);
		eintrag.SetzeVererbungsEltern(eintrag.Besitzer);
		InvalidateMeasure();
	}

	/// <summary>Nimmt <paramref name="eintrag"/> aus der Ebene; ein hier nicht offener Eintrag bleibt unberührt.</summary>
	public void Schliesse(OverlayEintrag eintrag)
	{
		ArgumentNullException.ThrowIfNull(eintrag);
		PruefeZugriff();
		if (!ReferenceEquals(eintrag.VisualParent, this))
			return;
		try
		{
			RemoveVisualChild(eintrag);
		}
		finally
		{
			eintrag.Besitzer.VergissOverlay(eintrag);
		}
	}

	/// <summary>Ein Element des Fensters hat seine Sichtbarkeit gewechselt: Einträge, die ihr folgen, platzieren neu.</summary>
	internal void SichtbarkeitGeaendert()
	{
		for (int i = 0; i < VisualChildrenCount; i++)
		{
			if (GetVisualChild(i) is OverlayEintrag { FolgtSichtbarkeit: true } eintrag)
				eintrag.InvalidateArrange();
		}
	}

	/// <summary>
	/// <paramref name="teil"/> ist aus dem Fenster genommen: jeder Eintrag, dessen Besitzer darin
	/// steht, verliert ihn.
	/// </summary>
	internal void TeilbaumEntfernt(Visual teil)
	{
		// Ein Schließen kann weitere Einträge mitnehmen; darum rückwärts und mit Prüfung.
		for (int i = VisualChildrenCount - 1; i >= 0; i--)
		{
			if (i >= VisualChildrenCount || GetVisualChild(i) is not OverlayEintrag eintrag || !Liegt(eintrag.Besitzer, teil))
				continue;
			try
			{
				eintrag.BesitzerVerloren();
			}
			catch (Exception e) when (Anwendung.MeldeAusnahme(e))
			{
			}
		}
	}

	/// <summary>Platziert den Inhalt jedes offenen Eintrags; läuft in jedem Bild, damit er seinem Besitzer folgt.</summary>
	internal void PlatziereEintraege()
	{
		for (int i = 0; i < VisualChildrenCount; i++)
		{
			if (GetVisualChild(i) is OverlayEintrag eintrag)
				eintrag.PlatziereKind();
		}
	}

	/// <summary>Ob <paramref name="element"/> <paramref name="teil"/> ist oder darunter hängt.</summary>
	private static bool Liegt(Visual element, Visual teil)
	{
		Visual? knoten = element;
		for (int tiefe = 0; knoten is not null && tiefe < MaxBaumTiefe; knoten = knoten.VisualParent, tiefe++)
		{
			if (ReferenceEquals(knoten, teil))
				return true;
		}
		return false;
	}

	/// <summary>Die Ebene selbst ist durchlässig; getroffen werden nur ihre Einträge.</summary>
	protected override bool HitTestCore(Point lokal) => false;

	protected override Size MeasureOverride(Size verfuegbar)
	{
		for (int i = 0; i < VisualChildrenCount; i++)
		{
			if (GetVisualChild(i) is UIElement eintrag)
				eintrag.Measure(verfuegbar);
		}
		return default;
	}

	protected override Size ArrangeOverride(Size endgroesse)
	{
		var fenster = new Rect(0, 0, endgroesse.Width, endgroesse.Height);
		for (int i = 0; i < VisualChildrenCount; i++)
		{
			if (GetVisualChild(i) is not OverlayEintrag eintrag)
				continue;
			eintrag.Arrange(fenster);
			eintrag.PlatziereKind();
		}
		return endgroesse;
	}
}
