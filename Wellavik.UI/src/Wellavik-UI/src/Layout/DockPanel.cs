/*
 * Docks children one after another along the panel's edges in collection order, each taking a
 * strip of the space its predecessors left. MeasureOverride adds up how much width and height the
 * docked strips need. ArrangeOverride walks the children again, tracking consumed space on all
 * four edges, and gives the whole remaining rectangle to the last child when LastChildFill is
 * true. Both passes clamp subtractions at zero through Rest and cap overflowing sums through
 * Summe, and collapsed children take no space.
 */
#nullable enable

using Wellavik.UI.Media;
using System;

namespace Wellavik.UI.Layout
{
    /// <summary>
    /// Ordnet ihre Kinder anhand angehefteter Ränder an. Jedes Kind belegt den Bereich entlang
    /// eines Panel-Randes; was davon übrig bleibt, erhält das letzte Kind – ist <see cref="LastChildFill"/>
    /// gesetzt, versteht sich.
    /// </summary>
    public class DockPanel : Panel
    {
        /// <summary>
        /// Attached to children with Left as default; only the four edge values pass validation.
        /// </summary>
        public static readonly WellavikProperty<Dock> DockProperty =
            WellavikProperty.RegisterAttached<DockPanel, Dock>(
                "Dock",
                new PropertyMetadata<Dock>(Dock.Left)
                {
                    Validierung = wert => wert is Dock.Left or Dock.Top or Dock.Right or Dock.Bottom,
                    Geaendert = (o, _, _) => ElternNeuMessen<DockPanel>(o)
                });

        /// <summary>
        /// Read only in ArrangeOverride, which is why a change invalidates only the arrange.
        /// </summary>
        public static readonly WellavikProperty<bool> LastChildFillProperty =
            WellavikProperty.Register<DockPanel, bool>(
                "LastChildFill",
                new PropertyMetadata<bool>(true)
                {
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateArrange()
                });

        public bool LastChildFill
        {
            get => GetValue(LastChildFillProperty);
            set => SetValue(LastChildFillProperty, value);
        }

        public static Dock GetDock(UIElement element)
        {
            ArgumentNullException.ThrowIfNull(element);
            return element.GetValue(DockProperty);
        }

        public static void SetDock(UIElement element, Dock wert)
        {
            ArgumentNullException.ThrowIfNull(element);
            element.SetValue(DockProperty, wert);
        }

        /// <summary>
        /// Each child is measured with the width left after all left/right strips so far and the
        /// height left after all top/bottom strips so far, since links and oben hold those running
        /// totals for both sides. unten and rechts record the largest extent across the docking
        /// direction. Example: a Left child 50x100 then a Top child 200x30 give unten 100 and links
        /// 50, then rechts 50+200=250 and oben 30, so the panel asks for 250x100.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar)
        {
            double links = 0;
            double oben = 0;
            double rechts = 0;
            double unten = 0;

            using var kinder = NimmKinderStand();

            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }

                // Measured before the visibility check, so collapsed children still receive a
                // measure call but add nothing to the totals.
                kind.Measure(new Size(Rest(verfuegbar.Width, links), Rest(verfuegbar.Height, oben)));

                if (kind.Visibility == Visibility.Collapsed)
                {
                    continue;
                }

                var gemessen = kind.DesiredSize;
                switch (GetDock(kind))
                {
                    case Dock.Left or Dock.Right:
                        unten = Math.Max(unten, Summe(oben, gemessen.Height));
                        links = Summe(links, gemessen.Width);
                        break;
                    default:
                        rechts = Math.Max(rechts, Summe(links, gemessen.Width));
                        oben = Summe(oben, gemessen.Height);
                        break;
                }
            }

            // Frei übrig gebliebener Raum gehört nicht zum gemessenen Inhalt: ein Panel, dessen
            // Kind lediglich weniger verlangt als vergeben ist, wächst nicht.
            return new Size(Math.Max(rechts, links), Math.Max(oben, unten));
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            double links = 0;
            double oben = 0;
            double rechts = 0;
            double unten = 0;

            using var kinder = NimmKinderStand();

            // Index of the last UIElement in the collection regardless of its visibility; -1 means
            // no child fills, so with LastChildFill false every child is docked by its own edge.
            int letztes = -1;
            if (LastChildFill)
            {
                for (int i = kinder.Length - 1; i >= 0; i--)
                {
                    if (kinder[i] is UIElement)
                    {
                        letztes = i;
                        break;
                    }
                }
            }

            for (int i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }

                if (kind.Visibility == Visibility.Collapsed)
                {
                    // Collapsed children are arranged with a default Rect and do not advance any
                    // edge total.
                    kind.Arrange(default);
                    continue;
                }

                var gemessen = kind.DesiredSize;
                // The rectangle left after all strips placed so far; the fill child receives it
                // whole.
                var platz = new Rect(
                    links,
                    oben,
                    Rest(Rest(endgroesse.Width, links), rechts),
                    Rest(Rest(endgroesse.Height, oben), unten));

                if (i != letztes)
                {
                    switch (GetDock(kind))
                    {
                        case Dock.Left:
                            // Left and Top strips use the desired size along their docking axis
                            // and the full remaining extent across it.
                            platz = new Rect(platz.X, platz.Y, gemessen.Width, platz.Height);
                            links = Summe(links, gemessen.Width);
                            break;
                        case Dock.Right:
                            // Right strips sit against the right edge inside the strips already
                            // docked there, e.g. width 400, rechts 50 and desired width 60 give x
                            // = 290; Bottom below mirrors this vertically.
                            platz = new Rect(Rest(Rest(endgroesse.Width, rechts), gemessen.Width), platz.Y, gemessen.Width, platz.Height);
                            rechts = Summe(rechts, gemessen.Width);
                            break;
                        case Dock.Top:
                            platz = new Rect(platz.X, platz.Y, platz.Width, gemessen.Height);
                            oben = Summe(oben, gemessen.Height);
                            break;
                        default:
                            platz = new Rect(platz.X, Rest(Rest(endgroesse.Height, unten), gemessen.Height), platz.Width, gemessen.Height);
                            unten = Summe(unten, gemessen.Height);
                            break;
                    }
                }

                kind.Arrange(platz);
            }

            return endgroesse;
        }

        /// <summary>
        /// Subtracts without going below zero, e.g. Rest(100, 130) is 0 and Rest(100, 30) is 70; an
        /// infinite available size stays infinite.
        /// </summary>
        private static double Rest(double platz, double belegt) =>
            belegt >= platz ? 0 : platz - belegt;

        /// <summary>
        /// Returns double.MaxValue whenever the sum is not finite, so running totals never become
        /// infinity even when a child reports an infinite desired size.
        /// </summary>
        private static double Summe(double a, double b) =>
            double.IsFinite(a + b) ? a + b : double.MaxValue;
    }
}
