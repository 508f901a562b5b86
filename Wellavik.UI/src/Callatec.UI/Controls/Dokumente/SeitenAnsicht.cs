/*
 * Two elements draw one page of a laid-out DokumentSatz by clipping to the page's vertical band
 * and shifting it so the band's document top lands at the page's content top. SeitenFlaeche draws
 * the on-screen sheet with a shadow and a top margin, and DruckSeite draws the bare content area
 * for printing.
 */
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente
{
    /// <summary>Ein Blatt je Seite mit Schatten, das genau seinen Ausschnitt des Satzes zeigt.</summary>
    internal sealed class SeitenFlaeche : FrameworkElement
    {
        /// <summary>
        /// A null Satz draws a blank sheet with its shadow.
        /// </summary>
        public DokumentSatz? Satz;
        public DokumentSeite Seite;
        public Size Blatt;
        public Thickness Rand;

        private static readonly SolidColorBrush Weiss = new SolidColorBrush(Color.FromRgb(255, 255, 255));
        private static readonly SolidColorBrush Schatten = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0));

        internal override bool BleibtUngespiegelt => true;

        /// <summary>
        /// The extra 4 units make room for the shadow, which is drawn 3 units right and down.
        /// </summary>
        protected override Size MeasureOverride(Size verfuegbar) =>
            new Size(this.Blatt.Width + 4, this.Blatt.Height + 4);

        protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

        protected override void OnRender(DrawingContext dc)
        {
            dc.DrawRectangle(
                Schatten,
                null,
                new Rect(3, 3, this.Blatt.Width, this.Blatt.Height));
            dc.DrawRectangle(
                Weiss,
                null,
                new Rect(0, 0, this.Blatt.Width, this.Blatt.Height));
            if (this.Satz == null)
            {
                return;
            }

            // Clips to the page's content band so lines from neighbouring pages don't show, then
            // moves document ordinate Seite.Oben to Rand.Top; with Oben 800 and Rand.Top 50 the
            // shift is -750. Each Pop undoes one of the two pushes.
            dc.PushClip(new Rect(0, this.Rand.Top, this.Blatt.Width, this.Seite.Hoehe));
            dc.PushTransform(Matrix.CreateTranslation(0, this.Rand.Top - this.Seite.Oben));
            this.Satz.Zeichne(dc, new Rect(0, this.Seite.Oben, this.Blatt.Width, this.Seite.Hoehe));
            dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>Eine Seite zum Ausdruck, an der gesamten Breite des Druckfelds ausgelegt.</summary>
    internal sealed class DruckSeite : FrameworkElement
    {
        private DokumentSatz _satz;
        private DokumentSeite _seite;
        private Size _groesse;

        public DruckSeite(DokumentSatz satz, DokumentSeite seite, Size groesse)
        {
            this._satz = satz;
            this._seite = seite;
            this._groesse = groesse;
        }

        internal override bool BleibtUngespiegelt => true;

        protected override Size MeasureOverride(Size verfuegbar) => this._groesse;

        protected override Size ArrangeOverride(Size endgroesse) => endgroesse;

        protected override void OnRender(DrawingContext dc)
        {
            dc.PushClip(new Rect(0, 0, this._groesse.Width, this._seite.Hoehe));
            // Here the page top goes to 0, as the print area has no margin of its own: Oben 800
            // shifts by -800.
            dc.PushTransform(Matrix.CreateTranslation(0, -this._seite.Oben));
            this._satz.Zeichne(dc, new Rect(0, this._seite.Oben, this._groesse.Width, this._seite.Hoehe));
            dc.Pop();
            dc.Pop();
        }
    }
}
