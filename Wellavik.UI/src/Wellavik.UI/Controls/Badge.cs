using System;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Haengt einen Aufsatz (etwa einen <see cref="InfoBadge"/>) irgendeinem
/// <see cref="UIElement"/> als angehaengte Eigenschaft an und legt ihn in der
/// <see cref="OverlayEbene"/> ueber dessen obere rechte Ecke.
/// </summary>
public static class Badge {
    public static readonly WellavikProperty<UIElement?> InhaltProperty =
        WellavikProperty.RegisterAttached<UIElement, UIElement?>("Inhalt",
            new PropertyMetadata<UIElement?>(null)
            {
                Geaendert = (o, _, neu) => Gewechselt((UIElement)o, neu),
            });

    private static readonly WellavikProperty<Eintrag?> EintragProperty =
        WellavikProperty.RegisterAttached<UIElement, Eintrag?>("BadgeEintrag", null);

    public static UIElement? GetInhalt(UIElement element) {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(InhaltProperty);
    }

    public static void SetInhalt(UIElement element, UIElement? inhalt) {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(InhaltProperty, inhalt);
    }

    /// <summary>
    /// Closes and empties the old entry first, so a new value never leaves a second entry open in
    /// the overlay.
    /// </summary>
    private static void Gewechselt(UIElement ziel, UIElement? neu) {
        if (ziel.GetValue(EintragProperty) is { } alt) {
            if (alt.VisualParent is OverlayEbene ebene) {
                ebene.Schliesse(alt);
            }

            // Detaching the child frees it so it can be given a parent again.
            alt.Child = null;
            ziel.ClearValue(EintragProperty);
        }

        // Set before the null return, so clearing the content also clears the flag.
        ziel.HatBadge = neu != null;

        if (neu == null) return;

        ziel.SetValue(EintragProperty, new Eintrag(ziel) { Child = neu });
        Angeordnet(ziel);
        ziel.InvalidateArrange();
    }

    /// <summary>
    /// Oeffnet den noch nicht angezeigten Aufsatz des Ziels in dessen
    /// <see cref="OverlayEbene"/>, sobald eine solche gefunden wird.
    /// </summary>
    internal static void Angeordnet(UIElement ziel) {
        // Can run again on later arrange passes; IstOffen stops a second open, and without an
        // overlay layer this waits for a later call.
        if (ziel.GetValue(EintragProperty) is not { } eintrag) return;
        if (eintrag.IstOffen) return;

        var ebene = OverlayEbene.Von(ziel);
        if (ebene == null) return;

        ebene.Oeffne(eintrag);
    }

    /// <summary>
    /// Der Ueberlagerungseintrag, der dem Ziel in Lage und Sichtbarkeit folgt.
    /// </summary>
    private sealed class Eintrag : OverlayEintrag {
        public Eintrag(UIElement ziel) : base(ziel) { }

        internal override bool FolgtSichtbarkeit => true;

        protected override Point Platziere(Size fenster, Size kind) {
            var sichtbar = Sichtbar(Besitzer);
            var sicht = sichtbar
                ? Visibility.Visible
                : Visibility.Hidden;

            // Written only when it differs, not on every placement.
            if (Visibility != sicht) Visibility = sicht;

            // Obere rechte Ecke des Ziels in Wurzelkoordinaten, die Kindmitte darauf.
            var ecke = Besitzer.LokalZuWurzel.Transform(new Point(Besitzer.Bounds.Width, 0d));
            // Centres the child on the corner: corner (100, 0) with a 20x10 child gives (90, -5).
            return new Point(ecke.X - kind.Width / 2d, ecke.Y - kind.Height / 2d);
        }

        private static bool Sichtbar(Visual element) {
            var tiefe = 0;
            // Stops after MaxBaumTiefe ancestors and then counts the element as visible.
            for (Visual? x = element; x != null && tiefe < MaxBaumTiefe; x = x.VisualParent, tiefe++)
                if (x.Visibility != Visibility.Visible)
                    return false;
            return true;
        }
    }
}
