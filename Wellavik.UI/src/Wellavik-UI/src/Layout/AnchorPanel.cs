/*
 * Lays out children either by docking them against the panel's edges or by placing them at their
 * Canvas Left/Top coordinates and adjusting them by anchor. MeasureOverride and ArrangeOverride
 * both walk the children from last to first, so the last child in the collection takes the
 * outermost docked strip and earlier children dock into what remains. Anchored children are
 * shifted or stretched by the difference between the final size and a reference size. That
 * reference is DesignWidth/DesignHeight when set, otherwise the size recorded on the first arrange
 * and kept in _ersteBreite/_ersteHoehe. Changing a child's Anchor or Dock invalidates the measure
 * of its visual parent.
 */
#nullable enable

using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Layout
{
    /// <summary>
    /// Ordnet ihre Kinder nach Dock oder Anker an. Verdockte Kinder belegen einen Rand des Panels
    /// oder füllen den verbleibenden Platz (<see cref="DockStyle.Fill"/>). Nicht verdockte Kinder stehen an ihren
    /// <see cref="Canvas.Left"/>- und <see cref="Canvas.Top"/>-Koordinaten und werden gemäß ihren Ankern
    /// verschoben oder gestreckt, sobald die Größe des Panels von <see cref="DesignWidth"/> und
    /// <see cref="DesignHeight"/> – ersatzweise von der Größe beim ersten Anordnen – abweicht.
    /// Hat ein verankertes Kind beide gegenüberliegenden Kanten angeheftet, wächst es mit.
    /// </summary>
    public class AnchorPanel : Panel
    {
        /// <summary>
        /// Mask of the four anchor bits; the Anchor validation rejects any value with a bit outside
        /// it.
        /// </summary>
        private const AnchorStyles AlleAnker =
            AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        /// <summary>
        /// Attached to children; the default Top|Left keeps a child at its position and size
        /// however the panel resizes, because Verankere then takes the near-edge-only branch.
        /// </summary>
        public static readonly WellavikProperty<AnchorStyles> AnchorProperty =
            WellavikProperty.RegisterAttached<AnchorPanel, AnchorStyles>(
                "Anchor",
                new PropertyMetadata<AnchorStyles>(AnchorStyles.Top | AnchorStyles.Left)
                {
                    Validierung = anker => (anker & ~AlleAnker) == AnchorStyles.None,
                    Geaendert = (o, _, _) => AnkerGeaendert(o)
                });

        /// <summary>
        /// Attached to children; only these six values pass validation, and None routes a child to
        /// the anchor branch of both measure and arrange.
        /// </summary>
        public static readonly WellavikProperty<DockStyle> DockProperty =
            WellavikProperty.RegisterAttached<AnchorPanel, DockStyle>(
                "Dock",
                new PropertyMetadata<DockStyle>(DockStyle.None)
                {
                    Validierung = dock => dock is DockStyle.None or DockStyle.Fill or
                        DockStyle.Top or DockStyle.Bottom or DockStyle.Left or DockStyle.Right,
                    Geaendert = (o, _, _) => AnkerGeaendert(o)
                });

        /// <summary>
        /// Reference sizes for anchoring; NaN, the default, means the size from the first arrange
        /// is used instead.
        /// </summary>
        public static readonly WellavikProperty<double> DesignWidthProperty = Entwurf("DesignWidth");
        public static readonly WellavikProperty<double> DesignHeightProperty = Entwurf("DesignHeight");

        /// <summary>
        /// Padding insets only the docked layout, since anchored children are positioned from
        /// Canvas.Left/Top without it; a change re-measures because MeasureOverride adds the
        /// padding to the desired size.
        /// </summary>
        public static readonly WellavikProperty<Thickness> PaddingProperty =
            WellavikProperty.Register<AnchorPanel, Thickness>(
                "Padding",
                new PropertyMetadata<Thickness>(default)
                {
                    Validierung = padding => padding.IstEndlich,
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
                });

        // Die beim ersten Anordnen erhaltenen Abmessungen sind die Blaupause, solange keine
        // Entwurfsgröße vergeben ist.
        private double _ersteBreite = double.NaN;
        /// <summary>
        /// NaN marks "not yet recorded"; ArrangeOverride fills both once and never resets them, so
        /// all later size changes are compared with that first size.
        /// </summary>
        private double _ersteHoehe = double.NaN;

        public AnchorPanel()
        {
        }

        public static AnchorStyles GetAnchor(UIElement element)
        {
            ArgumentNullException.ThrowIfNull(element);
            return element.GetValue(AnchorProperty);
        }

        public static void SetAnchor(UIElement element, AnchorStyles wert)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(AnchorProperty, wert);
        }

        public static DockStyle GetDock(UIElement element)
        {
            ArgumentNullException.ThrowIfNull(element);
            return element.GetValue(DockProperty);
        }

        public static void SetDock(UIElement element, DockStyle wert)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(DockProperty, wert);
        }

        public double DesignWidth
        {
            get => GetValue(DesignWidthProperty);
            set => SetValue(DesignWidthProperty, value);
        }

        public double DesignHeight
        {
            get => GetValue(DesignHeightProperty);
            set => SetValue(DesignHeightProperty, value);
        }

        public Thickness Padding
        {
            get => GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        /// <summary>
        /// Sums docked children in the same last-to-first order as ArrangeOverride: Top/Bottom
        /// heights accumulate in oben and shrink innenHoehe, Left/Right widths accumulate in links
        /// and shrink innenBreite, while freieBreite/freieHoehe track the largest extent reached
        /// across the docking direction. Example, no padding, collection [Left 30x50, Top 100x20]:
        /// Top comes first, giving oben 20 and freieBreite 100; Left then gives freieHoehe 20+50=70
        /// and links 30, so the result is 100x70.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            using var kinder = NimmKinderStand();
            var padding = Padding;
            // These can go negative once docked children exceed the available size; each Measure
            // call below clamps them to zero.
            double innenBreite = verfuegbar.Width - padding.Left - padding.Right;
            double innenHoehe = verfuegbar.Height - padding.Top - padding.Bottom;
            double oben = 0, links = 0;
            double freieBreite = 0, freieHoehe = 0;
            double innereBreite = 0, innereHoehe = 0;

            for (int i = kinder.Length - 1; i >= 0; i--)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }

                switch (GetDock(kind))
                {
                    case DockStyle.Top:
                    case DockStyle.Bottom:
                        // Nicht kleiner messen, als es anschließend angeordnet wird – sonst lief das
                        // Kind beim Strecken aus seiner gemessenen Hülle heraus.
                        kind.Measure(new Size(Math.Max(0, innenBreite), double.PositiveInfinity));
                        freieBreite = Math.Max(freieBreite, links + kind.DesiredSize.Width);
                        oben += kind.DesiredSize.Height;
                        innenHoehe -= kind.DesiredSize.Height;
                        break;

                    case DockStyle.Left:
                    case DockStyle.Right:
                        kind.Measure(new Size(double.PositiveInfinity, Math.Max(0, innenHoehe)));
                        freieHoehe = Math.Max(freieHoehe, oben + kind.DesiredSize.Height);
                        links += kind.DesiredSize.Width;
                        innenBreite -= kind.DesiredSize.Width;
                        break;

                    case DockStyle.Fill:
                        kind.Measure(new Size(Math.Max(0, innenBreite), Math.Max(0, innenHoehe)));
                        freieBreite = Math.Max(freieBreite, links + kind.DesiredSize.Width);
                        freieHoehe = Math.Max(freieHoehe, oben + kind.DesiredSize.Height);
                        break;

                    // Anchored children are measured without constraint and counted at their
                    // Canvas position, an unset coordinate reading as 0, so an element at Left 40
                    // with desired width 60 asks for 100.
                    default:
                        kind.Measure(Size.Unendlich);
                        innereBreite = Math.Max(innereBreite,
                            Lage(Canvas.GetLeft(kind)) + kind.DesiredSize.Width);
                        innereHoehe = Math.Max(innereHoehe,
                            Lage(Canvas.GetTop(kind)) + kind.DesiredSize.Height);
                        break;
                }
            }

            // Padding is added only when docked content has a nonzero extent; an empty or purely
            // anchored panel reports its anchored bounds without padding.
            var breite = Math.Max(freieBreite, links);
            var hoehe = Math.Max(freieHoehe, oben);

            return new Size(
                Math.Max(innereBreite, breite > 0 ? breite + padding.Left + padding.Right : 0),
                Math.Max(innereHoehe, hoehe > 0 ? hoehe + padding.Top + padding.Bottom : 0));
        }

        /// <summary>
        /// Records the first arranged size once, computes the offset from the reference size, then
        /// places docked children in a shrinking interior rectangle and anchored children through
        /// Verankere.
        /// </summary>
        protected override Size ArrangeOverride(Size endgroesse)
        {
            using var kinder = NimmKinderStand();

            if (double.IsNaN(_ersteBreite))
            {
                _ersteBreite = endgroesse.Width;
            }

            if (double.IsNaN(_ersteHoehe))
            {
                _ersteHoehe = endgroesse.Height;
            }

            // Kehrt sich in den negativen Bereich um, sobald das Panel schmaler wird als die Blaupause.
            var aenderungX = endgroesse.Width - (double.IsNaN(DesignWidth) ? _ersteBreite : DesignWidth);
            // Same as the horizontal offset: with DesignHeight unset and a first arrange 300 high,
            // a later arrange 250 high gives aenderungY of -50.
            var aenderungY = endgroesse.Height - (double.IsNaN(DesignHeight) ? _ersteHoehe : DesignHeight);
            var padding = Padding;
            double links = padding.Left;
            double oben = padding.Top;

            // Docked children share this interior rectangle; each edge child takes at most what
            // remains, so children processed later can be squeezed to zero.
            double breite = Math.Max(0, endgroesse.Width - padding.Left - padding.Right);
            double hoehe = Math.Max(0, endgroesse.Height - padding.Top - padding.Bottom);

            for (int i = kinder.Length - 1; i >= 0; i--)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }

                var gemessen = kind.DesiredSize;
                var dock = GetDock(kind);

                switch (dock)
                {
                    case DockStyle.Top:
                    {
                        // Clamped to the remaining height so the strip stays inside the free area;
                        // the child is stretched across the full remaining width.
                        var h = Math.Min(gemessen.Height, hoehe);
                        kind.Arrange(new Rect(links, oben, breite, h));
                        oben += h;
                        hoehe -= h;
                        break;
                    }

                    case DockStyle.Bottom:
                    {
                        var h = Math.Min(gemessen.Height, hoehe);
                        // Bottom strips sit against the lower edge of the remaining area and
                        // shrink it from below, leaving oben unchanged; Right strips below mirror
                        // this horizontally.
                        kind.Arrange(new Rect(links, oben + hoehe - h, breite, h));
                        hoehe -= h;
                        break;
                    }

                    case DockStyle.Left:
                    {
                        var bb = Math.Min(gemessen.Width, breite);
                        kind.Arrange(new Rect(links, oben, bb, hoehe));
                        links += bb;
                        breite -= bb;
                        break;
                    }

                    case DockStyle.Right:
                    {
                        var bb = Math.Min(gemessen.Width, breite);
                        kind.Arrange(new Rect(links + breite - bb, oben, bb, hoehe));
                        breite -= bb;
                        break;
                    }

                    case DockStyle.Fill:
                        // Fill takes whatever remains at its turn without reducing it, so any
                        // docked child processed after it is placed in the same area.
                        kind.Arrange(new Rect(links, oben, breite, hoehe));
                        break;

                    default:
                    {
                        // Each axis is resolved separately from its near and far anchor bits,
                        // using the Canvas coordinates directly without the padding offset.
                        var anker = GetAnchor(kind);
                        var (x, w) = Verankere(Lage(Canvas.GetLeft(kind)), gemessen.Width, aenderungX,
                            (anker & AnchorStyles.Left) != 0, (anker & AnchorStyles.Right) != 0);
                        var (y, h) = Verankere(Lage(Canvas.GetTop(kind)), gemessen.Height, aenderungY,
                            (anker & AnchorStyles.Top) != 0, (anker & AnchorStyles.Bottom) != 0);
                        kind.Arrange(new Rect(x, y, w, h));
                        break;
                    }
                }
            }

            // The panel always claims exactly the size it was given.
            return endgroesse;
        }

        // An beiden Kanten angeheftet wächst das Kind mit, nur an der nahen bleibt es stehen,
        // nur an der fernen wandert es mit, ohne Anker bleibt es mittig.
        private static (double Lage, double Groesse) Verankere(
            double lage, double groesse, double aenderung, bool nah, bool fern) =>
            nah switch
            {
                true when fern => (lage, groesse + aenderung),
                true => (lage, groesse),
                false when fern => (lage + aenderung, groesse),
                _ => (lage + aenderung / 2, groesse)
            };

        /// <summary>
        /// Runs when Anchor or Dock changes on an element; the pattern binds the element itself,
        /// and its visual parent is re-measured only when that parent is an AnchorPanel or
        /// TableLayoutPanel, otherwise nothing happens.
        /// </summary>
        private static void AnkerGeaendert(WellavikObject kind)
        {
            if (kind is Visual { VisualParent: AnchorPanel or TableLayoutPanel } eltern)
            {
                ((UIElement)eltern.VisualParent!).InvalidateMeasure();
            }
        }

        /// <summary>
        /// Unset Canvas coordinates are NaN; reading them as 0 keeps the sums in measure and
        /// arrange from turning into NaN.
        /// </summary>
        private static double Lage(double wert) => double.IsNaN(wert) ? 0 : wert;

        /// <summary>
        /// Registers a non-attached design-size property where NaN means unset and otherwise only
        /// finite non-negative values are accepted; a change invalidates only the arrange, since
        /// MeasureOverride never reads the design size.
        /// </summary>
        private static WellavikProperty<double> Entwurf(string name)
        {
            return WellavikProperty.Register<AnchorPanel, double>(
                name,
                new PropertyMetadata<double>(double.NaN)
                {
                    Validierung = w => double.IsNaN(w) || (double.IsFinite(w) && w >= 0),
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange()
                });
        }
    }
}
