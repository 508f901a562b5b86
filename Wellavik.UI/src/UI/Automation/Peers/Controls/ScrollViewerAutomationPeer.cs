using Wellavik.UI.Automation.Provider;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Automation.Peers
{
    /// <summary>
    /// Geist des <see cref="ScrollViewer"/>. Er bietet das Bildlaufmuster: Stellung und Größe der Ansicht
    /// in Prozent und das Verschieben um kleine und große Schritte.
    /// </summary>
    public class ScrollViewerAutomationPeer : UIElementAutomationPeer, IScrollProvider
    {
        /// <summary>
        /// Der kleine Schritt in Punkten.
        /// </summary>
        public const double KleinerSchritt = 48;

        public ScrollViewerAutomationPeer(ScrollViewer owner)
            : base(owner)
        {
        }

        /// <summary>
        /// Auf das Bildlaufmuster antwortet der Geist selbst, alle anderen Muster gehen an die Basis.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Scroll ? this : base.GetPattern(patternInterface);

        /// <summary>
        /// Verschiebt die Ansicht um kleine oder große Schritte. Eine Richtung ohne Bildlauf wirft.
        /// </summary>
        public void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount)
        {
            // The enabled check comes first, so a disabled owner fails before any direction or
            // range check.
            ElementNotEnabledException.WennInaktiv(Owner, "Bildlauf");
            // Both directions are checked before moving, so a refused call moves neither axis.
            // NoAmount is accepted even in a direction without scrolling.
            if (horizontalAmount != ScrollAmount.NoAmount && !HorizontallyScrollable
                || verticalAmount != ScrollAmount.NoAmount && !VerticallyScrollable)
                throw new InvalidOperationException("In dieser Richtung gibt es keinen Bildlauf.");
            // Example: a viewport 300 high moves 300 for LargeIncrement and 48 for SmallIncrement.
            Ansicht.ScrolleUm(
                Schritt(horizontalAmount, Ansicht.ViewportSize.Width),
                Schritt(verticalAmount, Ansicht.ViewportSize.Height));
        }

        /// <summary>
        /// Minus eins lässt die Richtung unverändert. Prozentwerte außerhalb von 0 bis 100 werfen.
        /// </summary>
        public void SetScrollPercent(double horizontalPercent, double verticalPercent)
        {
            ElementNotEnabledException.WennInaktiv(Owner, "Bildlauf");
            var x = Ansicht.Offset.X;
            var y = Ansicht.Offset.Y;
            // Only exactly -1 means unchanged. Any other negative value fails in Stelle, and -1
            // never checks whether that direction scrolls.
            if (horizontalPercent != -1d)
                x = Stelle(horizontalPercent, Ansicht.ExtentSize.Width, Ansicht.ViewportSize.Width, HorizontallyScrollable);
            if (verticalPercent != -1d)
                y = Stelle(verticalPercent, Ansicht.ExtentSize.Height, Ansicht.ViewportSize.Height, VerticallyScrollable);
            Ansicht.ScrolleZu(new Media.Point(x, y));
        }

        /// <summary>
        /// Die Prozente laufen von null bis zur größten Stelle. Eine Richtung ohne Bildlauf liefert minus eins.
        /// </summary>
        private static double Prozent(double versatz, double gesamt, double sicht, bool rollbar)
            => !rollbar ? -1d : Math.Clamp(versatz / (gesamt - sicht) * 100, 0, 100);

        /// <summary>
        /// Welcher Anteil des Inhalts in der Ansicht zu sehen ist, in Prozent. Ohne Inhalt ist alles zu sehen.
        /// </summary>
        private static double Anteil(double gesamt, double sicht)
            => gesamt > 0 ? Math.Clamp(sicht / gesamt * 100, 0, 100) : 100;

        /// <summary>
        /// Der kleine Schritt ist fest, der große eine Ansichtsgröße.
        /// </summary>
        private static double Schritt(ScrollAmount menge, double sicht) => menge switch
        {
            ScrollAmount.SmallDecrement => -KleinerSchritt,
            ScrollAmount.SmallIncrement => KleinerSchritt,
            ScrollAmount.LargeDecrement => -sicht,
            ScrollAmount.LargeIncrement => sicht,
            _ => 0d,
        };

        /// <summary>
        /// Die größte Stelle ist Inhalt minus Ansicht; das Prozent wird auf diese Spanne umgerechnet.
        /// </summary>
        private static double Stelle(double prozent, double gesamt, double sicht, bool rollbar)
        {
            if (!rollbar)
                throw new InvalidOperationException("In dieser Richtung gibt es keinen Bildlauf.");
            if (!double.IsFinite(prozent) || prozent is < 0 or > 100)
                throw new ArgumentOutOfRangeException(nameof(prozent), prozent, "Erlaubt ist 0 bis 100.");
            // Example: extent 1000, viewport 400 and 50 percent give offset 300.
            return prozent / 100 * (gesamt - sicht);
        }

        private ScrollViewer Ansicht => (ScrollViewer)Owner;

        /// <summary>
        /// Prozent tests the scrollable flag first, which requires extent to exceed viewport, so
        /// the division never hits zero. Offset 150 with extent 1000 and viewport 400 gives 25.
        /// </summary>
        public double HorizontalScrollPercent => Prozent(Ansicht.Offset.X, Ansicht.ExtentSize.Width, Ansicht.ViewportSize.Width, HorizontallyScrollable);

        public double VerticalScrollPercent => Prozent(Ansicht.Offset.Y, Ansicht.ExtentSize.Height, Ansicht.ViewportSize.Height, VerticallyScrollable);

        /// <summary>
        /// Example: a viewport of 400 over an extent of 1000 gives 40. A viewport larger than the
        /// extent clamps to 100.
        /// </summary>
        public double HorizontalViewSize => Anteil(Ansicht.ExtentSize.Width, Ansicht.ViewportSize.Width);

        public double VerticalViewSize => Anteil(Ansicht.ExtentSize.Height, Ansicht.ViewportSize.Height);

        /// <summary>
        /// Bildlauf gibt es, solange die Leiste nicht abgeschaltet ist und der Inhalt größer ist als die Ansicht.
        /// </summary>
        public bool HorizontallyScrollable => Ansicht.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled
            && Ansicht.ExtentSize.Width > Ansicht.ViewportSize.Width;

        /// <summary>
        /// A disabled bar counts as no scrolling even when the content overflows.
        /// </summary>
        public bool VerticallyScrollable => Ansicht.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
            && Ansicht.ExtentSize.Height > Ansicht.ViewportSize.Height;
    }
}
