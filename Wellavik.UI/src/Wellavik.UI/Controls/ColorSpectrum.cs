namespace Wellavik.UI.Controls
{
    using Wellavik.UI.Automation;
    using Wellavik.UI.Automation.Peers;
    using Wellavik.UI.Ereignisse;
    using Wellavik.UI.Eingabe;
    using Wellavik.UI.Media;
    using Wellavik.UI.Themes;
    using System;
    using System.ComponentModel;

    /// <summary>Farbfläche zur Wahl von Farbton, Sättigung und Helligkeit, als Rechteck oder als Ring.</summary>
    [DefaultEvent(nameof(ColorChanged))]
    public class ColorSpectrum : Control
    {
        #region Abhängigkeitseigenschaften

        /// <summary>Liefert den gewählten Farbwert.</summary>
        public static readonly WellavikProperty<Color> ColorProperty =
            WellavikProperty.Register<ColorSpectrum, Color>(nameof(Color), new PropertyMetadata<Color>(Color.FromRgb(255, 255, 255)) { Geaendert = (o, alt, neu) => ((ColorSpectrum)o).FarbeGeaendert(alt, neu) });

        /// <summary>Liefert den gewählten Farbwert als HSV — H 0–360 Grad, S, V und A 0–1.</summary>
        public static readonly WellavikProperty<HsvColor> HsvColorProperty =
            WellavikProperty.Register<ColorSpectrum, HsvColor>(nameof(HsvColor), new PropertyMetadata<HsvColor>(HsvColor.FromHsv(0, 0, 1, 1)) { Begrenzung = (_, w) => HsvColor.FromHsv(w.H, w.S, w.V, w.A), Geaendert = (o, _, neu) => ((ColorSpectrum)o).HsvGeaendert(neu) });

        /// <summary>Liefert die in die Fläche eingebauten Achsen.</summary>
        public static readonly WellavikProperty<ColorSpectrumComponents> ComponentsProperty =
            WellavikProperty.Register<ColorSpectrum, ColorSpectrumComponents>(nameof(Components), new PropertyMetadata<ColorSpectrumComponents>(ColorSpectrumComponents.SaturationValue) { Validierung = w => (uint)w <= 2, Geaendert = (o, _, _) => ((ColorSpectrum)o).InvalidateVisual() });

        /// <summary>Liefert die Form.</summary>
        public static readonly WellavikProperty<ColorSpectrumShape> ShapeProperty =
            WellavikProperty.Register<ColorSpectrum, ColorSpectrumShape>(nameof(Shape), new PropertyMetadata<ColorSpectrumShape>(ColorSpectrumShape.Box) { Validierung = w => (uint)w <= 1, Geaendert = (o, _, _) => ((ColorSpectrum)o).InvalidateVisual() });

        #endregion

        /// <summary>Verhindert, dass sich Farbe und HSV-Wert beim Nachstimmen gegenseitig erneut auslösen.</summary>
        private bool _sync;

        /// <summary><see langword="true"/> während einer laufenden Meldung, damit eine währenddessen erhobene Meldung eigene Angaben erhält statt die laufenden zu überschreiben.</summary>
        private bool _meldet;

        /// <summary>Hält die Meldungsangabe außerhalb des Meldens einer Meldung wieder bereit.</summary>
        private ColorChangedEventArgs _args;

        /// <summary>Bezeichnet den aufgenommenen Zeiger; löst den eigenen Zustand aus der Zeigerkennung aus.</summary>
        private uint? _zeiger;

        /// <summary>Hält den hellen Stift der Zeigermarke in der Ringdicke aus dem Thema.</summary>
        private Pen _hell;

        /// <summary>Hält den dunklen Stift der Zeigermarke.</summary>
        private Pen _dunkel;

        /// <summary>Hält den Stift für den Rand der Fläche, ein Pixel breit.</summary>
        private Pen _rand;

        /// <summary>Bezeichnet den Pinsel, aus dem <see cref="_rand"/> abgeleitet ist, damit der Stift nur bei geändertem Pinsel neu angelegt wird.</summary>
        private Brush _randPinsel;

        /// <summary>Hält die derzeitige Ringdicke, um bei einer Änderung des Themas neu zu legen.</summary>
        private double _ringDicke = -1;

        /// <summary>Hält Weiß in jeder der 256 Deckkraftstufen als einmal angelegten Pinsel vor.</summary>
        private static readonly SolidColorBrush[] WeissStufen = new SolidColorBrush[256];

        /// <summary>Meldet die Klassenhandler für Zeiger und Tasten an.</summary>
        static ColorSpectrum()
        {
            EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ColorSpectrum), PointerPressedEvent, (object s, PointerEventArgs e) => ((ColorSpectrum)s).Gedrueckt(e));

            EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ColorSpectrum), PointerMovedEvent, (object s, PointerEventArgs e) => ((ColorSpectrum)s).Bewegt(e));

            EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ColorSpectrum), PointerReleasedEvent, (object s, PointerEventArgs e) => ((ColorSpectrum)s).Losgelassen(e));

            EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ColorSpectrum), PointerCaptureLostEvent, (object s, PointerEventArgs e) => ((ColorSpectrum)s).FangVerloren(e));

            EventManager.RegisterClassHandler<KeyEventArgs>(typeof(ColorSpectrum), KeyDownEvent, (object s, KeyEventArgs e) => ((ColorSpectrum)s).Taste(e));
        }

        /// <summary>Legt die Fläche an.</summary>
        public ColorSpectrum()
        {
            EigeneRichtung();

            // Focus is required for the arrow-key handling to receive keys.
            Focusable = true;
            Automation.Rolle = AutomationRolle.Schieberegler;
            Automation.Aktionen = AutomationAktionen.WertSetzen;
        }

        /// <summary>Liefert den gewählten Farbwert.</summary>
        public Color Color
        {
            get => GetValue<Color>(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        /// <summary>Liefert den gewählten Farbwert als HSV — H 0–360 Grad, S, V und A 0–1.</summary>
        public HsvColor HsvColor
        {
            get => GetValue<HsvColor>(HsvColorProperty);
            set => SetValue(HsvColorProperty, value);
        }

        /// <summary>Liefert die in die Fläche eingebauten Achsen.</summary>
        public ColorSpectrumComponents Components
        {
            get => GetValue<ColorSpectrumComponents>(ComponentsProperty);
            set => SetValue(ComponentsProperty, value);
        }

        /// <summary>Liefert die Form.</summary>
        public ColorSpectrumShape Shape
        {
            get => GetValue<ColorSpectrumShape>(ShapeProperty);
            set => SetValue(ShapeProperty, value);
        }

        /// <summary>Tritt bei jeder Änderung der Farbe ein.</summary>
        public event EventHandler<ColorChangedEventArgs> ColorChanged;

        /// <summary>Liefert das Gegenstück für die Hilfstechnik.</summary>
        protected override AutomationPeer OnCreateAutomationPeer() => new ColorSpectrumAutomationPeer(this);

        /// <summary>Nimmt eine geänderte Farbe auf und meldet sie.</summary>
        private void FarbeGeaendert(Color alt, Color neu)
        {
            // Writing HsvColor runs HsvGeaendert, which would write Color back. The flag stops
            // that loop, while ColorChanged is still raised for this change.
            if (!_sync)
            {
                _sync = true;
                try
                {
                    HsvColor = Farbrechnung.Mitgenommen(neu, HsvColor);
                }
                finally
                {
                    _sync = false;
                }
            }

            InvalidateVisual();

            // A notification raised while another is still running gets its own args object, so
            // the outer handler's OldColor and NewColor are not overwritten. Outside of that, one
            // cached args object is reused for every change.
            ColorChangedEventArgs a = _meldet ? new ColorChangedEventArgs() : _args ?? (_args = new ColorChangedEventArgs());

            a.OldColor = alt;
            a.NewColor = neu;

            // The previous flag is saved and restored rather than cleared, so a nested
            // notification does not end the outer one's state.
            bool u = _meldet;
            _meldet = true;
            try
            {
                ColorChanged?.Invoke(this, a);
            }
            finally
            {
                _meldet = u;
            }
        }

        /// <summary>Nimmt einen geänderten HSV-Wert auf und stimmt die Farbe nach.</summary>
        private void HsvGeaendert(HsvColor neu)
        {
            // The redraw happens even during synchronisation, because the marker position depends
            // on the HSV value.
            InvalidateVisual();

            if (!_sync)
            {
                _sync = true;
                try
                {
                    // This re-enters FarbeGeaendert. There the flag skips writing HSV back, but
                    // the color change is still reported.
                    Color = neu.ToColor();
                }
                finally
                {
                    _sync = false;
                }
            }
        }

        /// <summary>Rechnet die Stelle eines Farbwertes auf einer Fläche der angegebenen Größe aus.</summary>
        internal static Point Lage(HsvColor f, double b, double h, ColorSpectrumShape form, ColorSpectrumComponents achsen)
        {
            if (form == ColorSpectrumShape.Ring)
            {
                // The radius is half the shorter side, so the circle fits. Setze must use the same
                // centre, radius and angle direction, or clicks and the marker drift apart.
                double r = Math.Min(b, h) / 2;
                double i = f.H * Math.PI / 180;

                // Hue is the angle counterclockwise from the right-hand axis, and saturation is
                // the distance from the centre. Y is subtracted because screen Y grows downward.
                // With a 200×100 area, H=90 and S=1, r is 50 and the point is (100, 0), the top
                // middle.
                return new Point(b / 2 + (f.S * r * Math.Cos(i)), h / 2 - (f.S * r * Math.Sin(i)));
            }

            // Hue runs across the width, and the vertical axis is inverted so that 1 sits at the
            // top. With H=180 and a width of 200, x is 100.
            return achsen switch
            {
                ColorSpectrumComponents.HueSaturation => new Point((f.H / 360) * b, (1 - f.S) * h),
                ColorSpectrumComponents.HueValue => new Point((f.H / 360) * b, (1 - f.V) * h),
                _ => new Point(f.S * b, (1 - f.V) * h),
            };
        }

        /// <summary>Übernimmt die Lage als neuen Farbwert.</summary>
        private void Setze(Point lokal)
        {
            var (breite, hoehe) = (Bounds.Width, Bounds.Height);

            // A zero-sized area or a non-finite position is ignored, which also prevents the
            // divisions below from producing infinity or NaN.
            if (breite <= 0 || hoehe <= 0 || !double.IsFinite(lokal.X) || !double.IsFinite(lokal.Y))
            {
                return;
            }

            HsvColor a = HsvColor;

            if (Shape == ColorSpectrumShape.Ring)
            {
                double r = Math.Min(breite, hoehe) / 2;
                double x = lokal.X - (breite / 2);
                double y = (hoehe / 2) - lokal.Y;
                // Atan2 yields −180 to 180 degrees, so negative angles are shifted by 360. A point
                // straight below the centre gives −90, which becomes 270.
                double d = Math.Atan2(y, x) * 180 / Math.PI;

                // Distance is capped at 1, so dragging outside the ring keeps full saturation at
                // the pointer's angle.
                HsvColor = HsvColor.FromHsv(d < 0 ? d + 360 : d, r > 0 ? Math.Min(Math.Sqrt((x * x) + (y * y)) / r, 1) : 0, a.V, a.A);

                return;
            }

            double b = Math.Clamp(lokal.X / breite, 0, 1);
            double v = Math.Clamp(1 - (lokal.Y / hoehe), 0, 1);

            // Hue at the right edge is held at 359.999, so it stays below a full turn. Coordinates
            // outside the area are clamped to 0–1 first.
            HsvColor = Components switch
            {
                ColorSpectrumComponents.HueSaturation => HsvColor.FromHsv(Math.Min(b * 360, 359.999), v, a.V, a.A),
                ColorSpectrumComponents.HueValue => HsvColor.FromHsv(Math.Min(b * 360, 359.999), a.S, v, a.A),
                _ => HsvColor.FromHsv(a.H, b, v, a.A),
            };
        }

        /// <summary>Zeichnet die Fläche, die Zeigermarke und den Fokusring.</summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            double b = Bounds.Width, h = Bounds.Height;
            if (b <= 0 || h <= 0)
            {
                return;
            }

            HsvColor f = HsvColor;

            if (Shape == ColorSpectrumShape.Ring)
            {
                double radius = Math.Min(b, h) / 2;

                // Die Keile liegen im Einheitskreis; die Matrix bringt sie auf den Radius und in die Mitte.
                dc.PushTransform(new Matrix(radius, 0, 0, radius, b / 2, h / 2));
                PathGeometry[] keile = Farbvorrat.Keile;
                for (int i = 0; i < keile.Length; i++)
                {
                    dc.DrawGeometry(Farbvorrat.Farbton(i), null, keile[i]);
                }

                // Weiß zur Mitte hin, darüber die Abdunkelung nach der Helligkeit.
                dc.DrawGeometry(Farbvorrat.WeissMitte, null, Farbvorrat.Kreis);
                // Darkening grows as value falls. V=0.25 gives a dark layer of 0.75.
                dc.DrawGeometry(Farbvorrat.Abdunkeln(1d - f.V), null, Farbvorrat.Kreis);
                dc.Pop();
            }
            else
            {
                // The layers are drawn in a unit square stretched to the full size.
                dc.PushTransform(new Matrix(b, 0, 0, h, 0, 0));
                switch (Components)
                {
                    case ColorSpectrumComponents.HueSaturation:
                        dc.DrawGeometry(Farbvorrat.FarbtonVerlauf, null, Farbvorrat.Einheit);
                        dc.DrawGeometry(Farbvorrat.WeissUnten, null, Farbvorrat.Einheit);
                        dc.DrawGeometry(Farbvorrat.Abdunkeln(1d - f.V), null, Farbvorrat.Einheit);
                        break;

                    case ColorSpectrumComponents.HueValue:
                        dc.DrawGeometry(Farbvorrat.FarbtonVerlauf, null, Farbvorrat.Einheit);
                        // White covers the hue band with opacity 1 − S. With S=0.2 the overlay is
                        // 0.8 opaque, at step 204.
                        dc.DrawGeometry(Weiss(1d - f.S), null, Farbvorrat.Einheit);
                        dc.DrawGeometry(Farbvorrat.SchwarzUnten, null, Farbvorrat.Einheit);
                        break;

                    default:
                        dc.DrawGeometry(Farbvorrat.Farbton(f.H), null, Farbvorrat.Einheit);
                        dc.DrawGeometry(Farbvorrat.WeissLinks, null, Farbvorrat.Einheit);
                        dc.DrawGeometry(Farbvorrat.SchwarzUnten, null, Farbvorrat.Einheit);
                        break;
                }

                dc.Pop();

                // The pens are needed here already, because the border pen only exists after this
                // call.
                SetzeStifte();

                if (_rand != null)
                {
                    var radius = FindResource(ThemeMasse.FarbflaecheRadius, new CornerRadius()).TopLeft;
                    // The half-pixel offset centres the one-pixel pen on the pixel grid. Max keeps
                    // the size from going negative below one pixel.
                    dc.DrawRoundedRectangle(null, _rand, new Rect(0.5, 0.5, Math.Max(b - 1, 0), Math.Max(h - 1, 0)), radius, radius);
                }
            }

            // In the ring shape this is the first time the pens are prepared this frame.
            SetzeStifte();
            Point lage = Lage(f, b, h, Shape, Components);

            // Auf hellen Stellen liegt der dunkle Stift innen, sonst der helle.
            double dicke = Math.Max(_ringDicke, 1);
            // Bright spots, meaning high value with low saturation or hue between 40 and 200
            // degrees, put the dark pen on the inner circle for contrast.
            bool dunkel = f.V > 0.6 && (f.S < 0.5 || (f.H > 40 && f.H < 200));
            dc.DrawEllipse(null, dunkel ? _dunkel : _hell, lage, 7, 7);
            // The outer circle sits one ring thickness outside the inner radius of 7.
            dc.DrawEllipse(null, dunkel ? _hell : _dunkel, lage, 7 + dicke, 7 + dicke);

            if (IsFocusVisible && FindResource(ThemeFarben.FokusAussen, null) is Brush fokus && _rand != null)
            {
                dc.DrawRoundedRectangle(null, new Pen(fokus, 2), new Rect(-3, -3, b + 6, h + 6), 4, 4);
            }
        }

        /// <summary>Liefert Weiß mit der angegebenen Undurchsichtigkeit aus der Stufenspeicherung.</summary>
        private static SolidColorBrush Weiss(double deckkraft)
        {
            // Opacity is reduced to 256 steps, and NaN or infinity counts as 0. An opacity of 0.5
            // gives 127.5, which rounds to 128.
            int i = (int)Math.Round(Math.Clamp(double.IsFinite(deckkraft) ? deckkraft : 0, 0, 1) * 255);
            // Each step's brush is created on first use and shared by all instances.
            return WeissStufen[i] ??= new SolidColorBrush(Color.FromArgb((byte)i, 255, 255, 255));
        }

        /// <summary>Legt die Stifte der Zeigermarke nach der Ringdicke des Themas und den Randstift nach dem Randpinsel des Themas an.</summary>
        private void SetzeStifte()
        {
            // The theme thickness defaults to 2 and is kept between 1 and 8.
            double dicke = Math.Clamp(FindResource(ThemeMasse.FarbauswahlRing, 2), 1, 8);
            // The pens are rebuilt only when the thickness changes. The dark pen always stays one
            // pixel wide.
            if (dicke != _ringDicke || _hell == null || _dunkel == null)
            {
                _ringDicke = dicke;
                _hell = new Pen(new SolidColorBrush(Color.FromRgb(255, 255, 255)), dicke);
                _dunkel = new Pen(new SolidColorBrush(Color.FromRgb(0, 0, 0)), 1);
            }

            Brush rand = FindResource(ThemeFarben.FarbflaecheRand, null);
            // Comparison is by reference, so a new brush object rebuilds the pen even if it looks
            // the same. A missing brush means no border.
            if (!ReferenceEquals(rand, _randPinsel))
            {
                _randPinsel = rand;
                _rand = rand is null ? null : new Pen(rand, 1);
            }
        }

        /// <summary>Zieht den Zeiger auf.</summary>
        private void Gedrueckt(PointerEventArgs e)
        {
            // Only the left button starts a drag, and only while no pointer is held, so a second
            // pointer is ignored.
            if (e.Handled || !IsEnabled || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null)
            {
                return;
            }

            // The press is consumed and focus taken even when capture then fails.
            e.Handled = true;
            Focus();

            // Without capture no drag state is recorded, so moves are ignored.
            if (!CapturePointer(e.ZeigerId))
            {
                return;
            }

            _zeiger = e.ZeigerId;
            Setze(e.PositionIn(this));
        }

        /// <summary>Führt die Markierung beim Ziehen mit.</summary>
        private void Bewegt(PointerEventArgs e)
        {
            // An unheld pointer never matches, because a null id differs from any id.
            if (_zeiger != e.ZeigerId)
            {
                return;
            }

            e.Handled = true;
            Setze(e.PositionIn(this));
        }

        /// <summary>Löst den Zeiger aus.</summary>
        private void Losgelassen(PointerEventArgs e)
        {
            if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links)
            {
                return;
            }

            e.Handled = true;
            // The id is cleared before release, so any capture-lost notification raised by the
            // release finds nothing left to reset.
            _zeiger = null;
            ReleasePointerCapture(e.ZeigerId);
        }

        /// <summary>Vergißt den Zeiger, wenn der Fang an anderer Stelle verloren geht.</summary>
        private void FangVerloren(PointerEventArgs e)
        {
            // Losing capture elsewhere ends the drag but keeps the last value.
            if (_zeiger == e.ZeigerId)
            {
                _zeiger = null;
            }
        }

        /// <summary>Verschiebt den Farbwert mit den Pfeiltasten, Pos1 und Ende.</summary>
        private void Taste(KeyEventArgs e)
        {
            // Only no modifier or Control alone is handled. Any other combination passes on to
            // other handlers.
            if (e.Handled || !IsEnabled || (e.Modifikatoren is not (ModifierKeys.None or ModifierKeys.Control)))
            {
                return;
            }

            // Mit Strg zehnfache Schritte.
            double s = e.Modifikatoren == ModifierKeys.Control ? 10 : 1;
            HsvColor f = HsvColor;
            bool ring = Shape == ColorSpectrumShape.Ring;
            // A hue axis exists in the ring and in both hue-based box layouts.
            bool farbton = ring || Components != ColorSpectrumComponents.SaturationValue;

            // Left and Right move hue by 1 or 10 degrees, or saturation by 1 or 10 hundredths
            // rounded to hundredths. Up and Down move by 0.01 or 0.1. End stops hue at 359.
            HsvColor? neu = e.Key switch
            {
                Key.Left or Key.Right => Waagrecht(f, farbton, (e.Key == Key.Right ? 1 : -1) * s),
                Key.Up or Key.Down => Senkrecht(f, ring, (e.Key == Key.Up ? 1 : -1) * s / 100),
                Key.Home => farbton ? f with { H = 0 } : f with { S = 0 },
                Key.End => farbton ? HsvColor.FromHsv(359, f.S, f.V, f.A) : f with { S = 1 },
                _ => null,
            };

            // Other keys stay unhandled, so they keep travelling.
            if (neu is not { } g)
            {
                return;
            }

            e.Handled = true;
            HsvColor = g;
        }

        /// <summary>Liefert den waagerecht verschobenen Farbwert — den Farbton in Grad oder die Sättigung in Hundertstel.</summary>
        private static HsvColor Waagrecht(HsvColor f, bool farbton, double schritt)
            => farbton ? HsvColor.FromHsv(Math.Clamp(f.H + schritt, 0, 359), f.S, f.V, f.A)
                       : HsvColor.FromHsv(f.H, Math.Round((f.S * 100) + schritt) / 100, f.V, f.A);

        /// <summary>Liefert den senkrecht verschobenen Farbwert — im Ring und bei Farbton/Sättigung die Sättigung, sonst die Helligkeit, auf Hundertstel gerundet.</summary>
        private HsvColor Senkrecht(HsvColor f, bool ring, double schritt)
            => ring || Components == ColorSpectrumComponents.HueSaturation ? HsvColor.FromHsv(f.H, Math.Round((f.S + schritt) * 100) / 100, f.V, f.A)
                                                  : HsvColor.FromHsv(f.H, f.S, Math.Round((f.V + schritt) * 100) / 100, f.A);

        /// <summary>Liefert die gerundeten Werte der Markierung und den Farbnamen als einen Text.</summary>
        internal string Wertetext()
        {
            HsvColor f = HsvColor;
            // The invariant culture keeps the numbers free of locale-specific formatting.
            // Saturation and value are shown as whole percentages.
            return FormattableString.Invariant($"{Standardtexte.Text(Standardtext.Farbton)} {Math.Round(f.H):0}, {Standardtexte.Text(Standardtext.Saettigung)} {Math.Round(f.S * 100):0} %, {Standardtexte.Text(Standardtext.Helligkeit)} {Math.Round(f.V * 100):0} %, {Farbnamen.Name(f, Standardtexte.Sprache)}");
        }
    }
}
