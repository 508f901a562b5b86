using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Reiht die Werkzeuge einer <see cref="ToolBar"/> in einer Zeile und verschiebt, was nicht
/// hineinpasst, in deren Überlauf-Menü (<see cref="ToolBar.HasOverflowItems"/>).
/// </summary>
public sealed class ToolBarPanel : Wellavik.UI.Layout.Panel
{
	/// <summary>Die Leiste, deren Werkzeuge dieses Panel anordnet.</summary>
	private ToolBar? Leiste => ItemsControl.GetItemsOwner(this) as ToolBar;

	/// <summary>Ob die Werkzeuge waagrecht liegen, ohne Leiste die gewohnte Lage.</summary>
	private bool Waagrecht => Leiste is not { Orientation: Orientation.Vertical };

	/// <summary>
	/// Ob ein Kind beim Rechnen mitzählt: sichtbar oder im Überlauf zurückgehalten.
	/// </summary>
	private static bool Mitzaehlen(UIElement kind) =>
		kind.Visibility == Visibility.Visible ||
		(kind.Visibility == Visibility.Hidden && ToolBar.GetIsOverflowItem(kind));

	/// <summary>Wie dieses Kind ausweicht; was nicht ausweichen kann, bleibt (<see cref="OverflowMode.Never"/>).</summary>
	private static OverflowMode Modus(UIElement kind) =>
		!ToolBar.KannUeberlaufen(kind) ? OverflowMode.Never : ToolBar.GetOverflowMode(kind);

	/// <inheritdoc />
	protected override Size MeasureOverride(Size verfuegbar)
	{
		ToolBar? leiste = Leiste;
		bool waagrecht = Waagrecht;
		Size unbegrenzt = waagrecht
			? new Size(double.PositiveInfinity, verfuegbar.Height)
			: new Size(verfuegbar.Width, double.PositiveInfinity);
		double grenze = waagrecht ? verfuegbar.Width : verfuegbar.Height;

		using KinderStand kinder = NimmKinderStand();

		double gesamt = 0;
		bool immerUeberlauf = false;
		for (int i = 0; i < kinder.Length; i++)
		{
			if (kinder[i] is not UIElement kind) continue;
			// Stile der Leiste zuweisen, bevor gemessen wird
			leiste?.Leistenstil(kind);
			// Every child is measured, even collapsed ones, so DesiredSize is current for the
			// later passes.
			kind.Measure(unbegrenzt);
			// Hidden overflow tools still count here, so they can return once space frees up.
			if (!Mitzaehlen(kind)) continue;
			if (Modus(kind) == OverflowMode.Always) immerUeberlauf = true;
			else gesamt += Laenge(kind, waagrecht);
		}

		bool vorhanden = immerUeberlauf || gesamt > grenze;
		// Ist der Schalter schon eingeblendet, hat das Raster seinen Platz bereits abgezogen;
		// sonst wird die gemerkte Reserve für ihn freigehalten.
		double schalter = leiste is null || leiste.OverflowButton is { Visibility: Visibility.Visible } ? 0 : leiste.Reserve;
		// Without overflow the limit is infinite, so every AsNeeded tool comes back into the bar.
		double zulaessig = vorhanden ? grenze - schalter : double.PositiveInfinity;

		double belegt = gesamt;
		// Walks from the last tool backwards, so the rear tools move out first. Each AsNeeded tool
		// moved out shrinks belegt until the rest fits. Example: grenze 100, reserve 16 and gesamt
		// 120 give zulaessig 84, so tools move out until at most 84 remain.
		for (int i = kinder.Length - 1; i >= 0; i--)
		{
			if (kinder[i] is not UIElement kind || !Mitzaehlen(kind)) continue;

			OverflowMode modus = Modus(kind);
			bool hinaus = modus == OverflowMode.Always ||
				(modus == OverflowMode.AsNeeded && belegt > zulaessig);
			// Only AsNeeded lengths are subtracted, because Always tools were never added to
			// gesamt.
			if (hinaus && modus == OverflowMode.AsNeeded) belegt -= Laenge(kind, waagrecht);
			Setze(kind, hinaus);
		}

		double laenge = 0;
		double quer = 0;
		bool ueberlauf = false;
		for (int i = 0; i < kinder.Length; i++)
		{
			if (kinder[i] is not UIElement kind) continue;
			// Overflow tools only mark the menu as needed and add nothing to the reported size.
			if (ToolBar.GetIsOverflowItem(kind)) { ueberlauf = true; continue; }
			if (kind.Visibility == Visibility.Collapsed) continue;

			laenge += Laenge(kind, waagrecht);
			quer = Math.Max(quer, waagrecht ? kind.DesiredSize.Height : kind.DesiredSize.Width);
		}

		leiste?.SetzeUeberlauf(ueberlauf);

		// Im Überlauf stehende Einträge zählen nicht zur gemeldeten Größe
		return waagrecht
			? new Size(laenge, quer)
			: new Size(quer, laenge);
	}

	/// <inheritdoc />
	protected override Size ArrangeOverride(Size endgroesse)
	{
		bool waagrecht = Waagrecht;
		double versatz = 0;

		using KinderStand kinder = NimmKinderStand();
		for (int i = 0; i < kinder.Length; i++)
		{
			if (kinder[i] is not UIElement kind) continue;
			if (kind.Visibility == Visibility.Collapsed || ToolBar.GetIsOverflowItem(kind))
			{
				// Tools not shown in the bar get an empty rect and do not advance the offset.
				kind.Arrange(default);
				continue;
			}

			Size gestreckt = kind.DesiredSize;
			if (waagrecht)
			{
				kind.Arrange(new Rect(versatz, 0, gestreckt.Width, endgroesse.Height));
				versatz += gestreckt.Width;
			}
			else
			{
				kind.Arrange(new Rect(0, versatz, endgroesse.Width, gestreckt.Height));
				versatz += gestreckt.Height;
			}
		}

		return endgroesse;
	}

	/// <summary>Die Länge eines Elements in dieser Anordnung.</summary>
	private static double Laenge(UIElement kind, bool waagrecht) =>
		waagrecht ? kind.DesiredSize.Width : kind.DesiredSize.Height;

	/// <summary>
	/// Setzt, ob ein Element im Überlauf steht, und verbirgt es dann in der Leiste.
	/// </summary>
	private static void Setze(UIElement kind, bool hinaus)
	{
		bool war = ToolBar.GetIsOverflowItem(kind);
		if (hinaus == war) return;

		ToolBar.SetzeIstUeberlauf(kind, hinaus);
		kind.Visibility = hinaus ? Visibility.Hidden : Visibility.Visible;
	}
}
