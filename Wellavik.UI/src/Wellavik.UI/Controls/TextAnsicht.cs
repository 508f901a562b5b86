using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Textanzeige der Textbox-Steuerelemente: zeichnet den umbrochenen Text und seine Auswahl, und hält
/// als Kind den blinkenden Strich ein.
/// </summary>
internal sealed class TextAnsicht : FrameworkElement {
        private readonly TextBoxBase _besitzer;
        private readonly CaretStrich _caret = new();
        private readonly global::System.Collections.Generic.List<Rect> _auswahl = new();
        private PathGeometry? _auswahlFlaeche;
        private TextLayout? _flaechenLayout;
        private int _flaechenVon = -1, _flaechenBis = -1;
        private readonly global::System.Collections.Generic.List<Rect> _stuecke = new();

        // Layout-Cache: Darstellung, Schrift, Größe, Breite und Ausrichtung.
        private string? _text;
        private Schrift? _schrift;
        private double _groesse, _breite = double.NaN;
        private TextAusrichtung _ausrichtung;
        private bool _rechtsNachLinks;

        // Bis zu dieser Textlänge werden gedämpfte Läufe einzeln gezeichnet; darüber wird der Text
        // ungedämpft gezeichnet.
        private const int MaxGedaempft = 4096;

        public TextAnsicht(TextBoxBase besitzer) {
            _besitzer = besitzer;
            AddVisualChild(_caret);
        }

        /// <summary>Das Layout das zuletzt berechnet wurde - im Umbruchmodus das bei Arrange gesetzte.</summary>
        public TextLayout? Layout { get; private set; }

        /// <summary>
        /// Das Layout für den aktuellen Text bei der zuletzt verwendeten Breite; ohne eine solche Breite
        /// das zuletzt berechnete Layout.
        /// </summary>
        public TextLayout? AktuellesLayout() =>
            double.IsNaN(_breite) ? Layout : Setze(_breite);

        /// <summary>Die Höhe der ersten Zeile des Layouts - 0 ohne Layout oder Zeilen.</summary>
        public double ZeilenHoehe { get {
            if (Layout is { Zeilen: { Count: > 0 } } layout) return layout.Zeilen[0].Hoehe;
            return 0;
        } }

        /// <summary>Ob der blinkende Strich sichtbar ist.</summary>
        public bool CaretSichtbar {
            get => _caret.Visibility == Visibility.Visible;
            set => _caret.Visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public Rect CaretBei(int index) {
            if (Layout is not { } layout) return default;
            Rect caret = layout.Caret(index);
            // Der Strich wird um eine halbe Breite nach links versetzt, aber nicht über den linken Rand.
            return new Rect(global::System.Math.Max(0, caret.X - 0.5), caret.Y, 1, caret.Height);
        }

        protected override Size MeasureOverride(Size verfuegbar) {
            double breite = _besitzer.TextWrapping == TextWrapping.Wrap
                ? verfuegbar.Width - 1 : double.PositiveInfinity;
            TextLayout? layout = Setze(breite);
            _caret.Measure(new Size(1, ZeilenHoehe));
            // Rechts bleibt Raum für die Breite des Strichs.
            return layout is null ? default : new Size(layout.Breite + 1, layout.Hoehe);
        }

        protected override Size ArrangeOverride(Size endgroesse) {
            bool umbruch = _besitzer.TextWrapping == TextWrapping.Wrap
                || !LinksBuendig(_besitzer.TextAlignment);

            // Mit Umbruch oder nicht linksbündiger Ausrichtung gilt das Layout bei der endgültigen Breite,
            // sonst wird ohne Breitenbegrenzung formatiert.
            Setze(umbruch ? endgroesse.Width - 1 : double.PositiveInfinity);
            _caret.Arrange(CaretBei(_besitzer.CaretIndex));
            return endgroesse;
        }

        protected override void OnRender(DrawingContext dc) {
            if (Layout is not { } layout) return;
            Brush? vordergrund = TextElement.WirksamerVordergrund(_besitzer);
            _caret.Pinsel = _besitzer.CaretBrush
                ?? _besitzer.FindResource<Brush>(TextBoxBase.CaretFarbe)
                ?? vordergrund;

            PathGeometry? auswahl = null;
            if (_besitzer.IsFocused && _besitzer.SelectionLength > 0) auswahl = AuswahlFlaeche(layout);

            Unterstreiche(dc, layout, vordergrund);

            if (auswahl is null) {
                ZeichneText(dc, layout, vordergrund);
                return;
            }
            dc.DrawGeometry(_besitzer.SelectionBrush
                ?? _besitzer.FindResource<Brush>(TextBoxBase.AuswahlFarbe)
                ?? TextBoxBase.StandardAuswahl, null, auswahl);
            ZeichneText(dc, layout, vordergrund);
            dc.PushClip(auswahl);
            TextZeichner.DrawTextLayout(dc,
                _besitzer.FindResource<Brush>(TextBoxBase.AuswahlTextFarbe) ?? TextBoxBase.StandardAuswahlText, layout);
            dc.Pop();
        }

        /// <summary>Die Fläche der Auswahl als Pfad aus den Rechtecken ihrer Zeilen.</summary>
        private PathGeometry? AuswahlFlaeche(TextLayout layout) {
            int von = _besitzer.SelectionStart;
            int bis = von + _besitzer.SelectionLength;
            // Die Darstellung der Auswahl wird während des Blinkens und bei Bewegungen neu gemacht, das
            // Layout und der Bereich bleiben meistens, so bleibt der Pfad liegen.
            if (ReferenceEquals(layout, _flaechenLayout) && von == _flaechenVon && bis == _flaechenBis)
                return _auswahlFlaeche;

            _flaechenLayout = layout;
            _flaechenVon = von;
            _flaechenBis = bis;
            _auswahl.Clear();
            layout.Auswahl(von, bis, _auswahl);
            if (_auswahl.Count == 0) return _auswahlFlaeche = null;

            PathBuilder pfad = new();
            foreach (Rect rechteck in _auswahl) {
                pfad.MoveTo(rechteck.X, rechteck.Y).LineTo(rechteck.Right, rechteck.Y)
                    .LineTo(rechteck.Right, rechteck.Bottom).LineTo(rechteck.X, rechteck.Bottom).Close();
            }
            return _auswahlFlaeche = pfad.Build(FillRule.NonZero);
        }

        private void ZeichneText(DrawingContext dc, TextLayout layout, Brush? vordergrund) {
            // Gedämpfte Zeichen werden mit dem Platzhalter-Pinsel gezeichnet; das Layout bleibt das des
            // Textes.
            if (_besitzer.HatGedaempfte && layout.Laenge <= MaxGedaempft
                && _besitzer.FindResource<Brush>(ThemeFarben.PlatzhalterText) is { } gedaempftPinsel) {
                // In Läufen gedämpft zeichnen: jeder Lauf zeichnet das ganze Layout, beschnitten auf die
                // Flächen seiner Zeichen, so bleibt jedes Zeichen an seiner Stelle.
                int ende = layout.Laenge;
                int anfang = 0;
                while (anfang < ende) {
                    bool gedaempft = _besitzer.IstGedaempft(anfang);
                    int bis = anfang + 1;
                    while (bis < ende && _besitzer.IstGedaempft(bis) == gedaempft) bis++;
                    _stuecke.Clear();
                    layout.Auswahl(anfang, bis, _stuecke);
                    foreach (Rect stueck in _stuecke) {
                        dc.PushClip(stueck);
                        TextZeichner.DrawTextLayout(dc, gedaempft ? gedaempftPinsel : vordergrund, layout);
                        dc.Pop();
                    }
                    anfang = bis;
                }
                return;
            }
            TextZeichner.DrawTextLayout(dc, vordergrund, layout);
        }

        /// <summary>Unterstreicht den Kompositionsbereich mit einem Strich unten an seinen Flächen.</summary>
        private void Unterstreiche(DrawingContext dc, TextLayout layout, Brush? pinsel) {
            (int von, int länge) = _besitzer.KompositionsBereich;
            if (länge == 0) return;
            _stuecke.Clear();
            layout.Auswahl(von, von + länge, _stuecke);
            foreach (Rect stueck in _stuecke)
                dc.DrawRectangle(pinsel, null, new Rect(stueck.X, stueck.Bottom - 1, stueck.Width, 1));
        }

        /// <summary>Ob eine Zeile bei dieser Ausrichtung auf der linken Randlinie enden muss.</summary>
        private bool LinksBuendig(TextAusrichtung ausrichtung) => ausrichtung == TextAusrichtung.Left
            || ausrichtung == TextAusrichtung.Stretch && _besitzer.FlowDirection == FlowDirection.LeftToRight;

        internal override bool BleibtUngespiegelt => true;
        private protected override void SchreibrichtungGeaendert() {
            InvalidateMeasure();
            InvalidateVisual();
        }

        private sealed class CaretStrich : FrameworkElement {
            private Brush? _pinsel;
            public Brush? Pinsel {
                get => _pinsel;
                set {
                    if (ReferenceEquals(value, _pinsel)) return;
                    _pinsel = value;
                    InvalidateVisual();
                }
            }

            protected override void OnRender(DrawingContext dc) {
                if (_pinsel is not null) dc.DrawRectangle(_pinsel, null, new Rect(0, 0, Bounds.Width, Bounds.Height));
            }

            protected override bool HitTestCore(Point lokal) => false;
        }

        private TextLayout? Setze(double breite) {
            if (TextElement.LoeseSchrift(_besitzer) is not { } schrift) return Layout = null;
            string text = _besitzer.AnzeigeText();
            double groesse = TextElement.WirksameGroesse(_besitzer);
            TextAusrichtung ausrichtung = _besitzer.TextAlignment;
            if (breite < 0) breite = 0;
            // Die wirksame Schreibrichtung des Absatzes.
            bool rechtsNachLinks = _besitzer.FlowDirection == FlowDirection.RightToLeft;
            if (Layout is not null && ReferenceEquals(text, _text) && ReferenceEquals(schrift, _schrift)
                && groesse == _groesse && breite.Equals(_breite) && ausrichtung == _ausrichtung
                && rechtsNachLinks == _rechtsNachLinks)
                return Layout;
            Layout = new TextFormatierer(TextElement.WirksameBibliothek(_besitzer))
                { AbsatzRechtsNachLinks = rechtsNachLinks }
                .Formatiere(text, schrift, groesse, breite, ausrichtung);
            (_text, _schrift, _groesse, _breite, _ausrichtung, _rechtsNachLinks) = (text, schrift, groesse, breite, ausrichtung, rechtsNachLinks);
            InvalidateVisual();
            return Layout;
        }
    }
