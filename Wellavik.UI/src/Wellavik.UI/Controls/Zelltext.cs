/*
 * Shows one line of text and, when the given width is too small, cuts it and appends an ellipsis.
 * SetzeText normalizes the input into a reused buffer and increments a version counter. From
 * measure and arrange, Bereite rebuilds the glyph data for that version, either on a fast path
 * that places glyphs by summing advances or through a full text layout. ArrangeOverride then
 * truncates for the final width. OnRender draws only when the prepared version matches the text,
 * showing the kept prefix followed by the ellipsis.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Einzeilige Zellenschrift, die bei Platzmangel mit Auslassungszeichen gekürzt wird.
    /// </summary>
    public sealed class Zelltext : FrameworkElement
    {
        /// <summary>
        /// A change only repaints, because neither the measured width nor the truncation depends on
        /// alignment; values above LeftOrReversed fail validation.
        /// </summary>
        public static readonly WellavikProperty<TextAusrichtung> TextAlignmentProperty =
            WellavikProperty.Register<Zelltext, TextAusrichtung>(nameof(TextAlignment), new PropertyMetadata<TextAusrichtung>(TextAusrichtung.RightOrReversed)
            {
                Validierung = w => w <= TextAusrichtung.LeftOrReversed,
                Geaendert = (o, _, _) => ((Visual)o).InvalidateVisual(),
            });

        public const int MaxZeichen = 4096;
        private const string Auslassung = "…";
        private const int MaxKuerzungsSchritte = 32;

        /// <summary>
        /// Reused buffer whose first _laenge entries are valid; it grows but is never shrunk.
        /// </summary>
        private char[] _zeichen = [];
        private int _laenge;
        /// <summary>
        /// _stand counts text changes and _gesetzterStand holds the count the current layout was
        /// built for; -1 forces a rebuild.
        /// </summary>
        private int _stand;
        private int _gesetzterStand = -1;
        private string? _kopie;

        private Schrift? _schrift;
        private double _groesse;
        private Schriftbibliothek? _bibliothek;
        private bool _schnell;
        /// <summary>
        /// _summe includes trailing spaces; on the fast path _breite ends at the last non-space
        /// glyph, otherwise it is the layout width.
        /// </summary>
        private double _summe;
        private double _breite;
        private double _oben;
        private double _hoehe;
        private int[] _glyphen = [];
        private Point[] _lagen = [];
        private GlyphRun _lauf = new(0);

        private TextLayout? _layout;
        private TextLayout? _auslassung;
        private GlyphRun[] _auslassungsLaeufe = [];
        /// <summary>
        /// Width of the last truncation; NaN makes the next Kuerze call recompute.
        /// </summary>
        private double _kuerzBreite = double.NaN;
        private bool _gekuerzt;
        private int _kurzAnzahl;
        private double _kurzBreite;
        private TextLayout? _kurzLayout;

        /// <summary>Höchstens 4096 UTF-16-Codeeinheiten; überzählige werden verworfen.</summary>
        public string Text
        {
            get => _kopie ??= new string(_zeichen, 0, _laenge);
            set => SetzeText((value ?? "").AsSpan());
        }

        /// <summary>Ausrichtung für die wirklich gezeichnete, sichtbare Zeichenkette.</summary>
        public TextAusrichtung TextAlignment
        {
            get => GetValue(TextAlignmentProperty);
            set => SetValue(TextAlignmentProperty, value);
        }

        public bool IstGekuerzt => _gekuerzt;

        public void SetzeText(ReadOnlySpan<char> text)
        {
            PruefeZugriff();
            var z = _zeichen;
            var n = 0;
            var gleich = true;

            for (var i = 0; i < text.Length && n < MaxZeichen; i++)
            {
                var c = text[i];
                // A CR-LF pair consumes both characters and becomes a single space, so the output
                // can be shorter than the input.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                // When more input follows, a high surrogate is not stored in the last free slot,
                // so the length limit never leaves half a pair.
                if (n == MaxZeichen - 1 && i + 1 < text.Length && char.IsHighSurrogate(c))
                {
                    break;
                }
                var r = c is '\t' or '\n' or '\r' or '\u2028' or '\u2029' ? ' ' : c;
                // While the output still matches the old buffer, nothing is written; the first
                // mismatch switches to copying.
                if (gleich)
                {
                    if (n < _laenge && z[n] == r)
                    {
                        n++;
                        continue;
                    }
                    gleich = false;
                    // The input length bounds the output count, so growing to at least min(4096,
                    // length) keeps later writes in range; for example, a 3000-slot buffer with
                    // 5000 input characters grows to 4096, not 6000.
                    var nötig = Math.Min(MaxZeichen, text.Length);
                    if (z.Length < nötig)
                    {
                        Array.Resize(ref z, Math.Min(MaxZeichen, Math.Max(nötig, 2 * z.Length)));
                        _zeichen = z;
                    }
                }
                z[n++] = r;
            }
            // Matching content of equal length is no change; a shorter prefix of the old text
            // still counts because n differs.
            if (gleich && n == _laenge)
            {
                return;
            }
            _laenge = n;
            _stand++;
            _kopie = null;
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size verfuegbar)
        {
            if (!Bereite())
            {
                return default;
            }
            return new Size(Math.Min(_breite, verfuegbar.Width), _hoehe);
        }

        protected override Size ArrangeOverride(Size endgroesse)
        {
            if (Bereite())
            {
                Kuerze(endgroesse.Width);
            }
            else
            {
                _gekuerzt = false;
            }
            return endgroesse;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A stale version means the layout belongs to older text, so nothing is drawn until
            // Bereite runs again.
            if (_schrift is not { } schrift || _gesetzterStand != _stand)
            {
                return;
            }
            var pinsel = TextElement.WirksamerVordergrund(this);
            // On the fast path the kept width lacks the ellipsis and it is added here; on the full
            // path the width was measured on prefix plus ellipsis.
            var breite = _gekuerzt ? _kurzBreite + (_schnell ? Auslassungsbreite() : 0) : _breite;
            var rtl = !_schnell && (_gekuerzt ? _kurzLayout : _layout)?.Zeilen is { Count: > 0 } z && z[0].RechtsNachLinks;
            // For example, Zentriert with bounds 100 and width 40 gives x = 30; the Reversed
            // values switch edges when the first line runs right to left.
            var x = TextAlignment switch
            {
                TextAusrichtung.Zentriert => (Bounds.Width - breite) / 2d,
                TextAusrichtung.Rechts => Bounds.Width - breite,
                TextAusrichtung.LeftOrReversed => rtl ? 0d : Bounds.Width - breite,
                TextAusrichtung.RightOrReversed => rtl ? Bounds.Width - breite : 0d,
                _ => 0d,
            };
            var y = (Bounds.Height - _hoehe) / 2d;
            if (!_schnell)
            {
                if ((_gekuerzt ? _kurzLayout : _layout) is { } l)
                {
                    TextZeichner.DrawTextLayout(dc, pinsel, l, new Point(x, y));
                }
                return;
            }
            var n = _gekuerzt ? _kurzAnzahl : _laenge;
            if (n > 0)
            {
                _lauf.Setze(schrift, _groesse, new Point(x, y + _oben), _glyphen.AsSpan(0, n), _lagen.AsSpan(0, n));
                dc.DrawGlyphRun(pinsel, _lauf);
            }
            if (_gekuerzt && _auslassung is { Zeilen.Count: > 0 } a)
            {
                var zeile = a.Zeilen[0];
                for (var i = 0; i < zeile.Laeufe.Count && i < _auslassungsLaeufe.Length; i++)
                {
                    var l = zeile.Laeufe[i];
                    var r = _auslassungsLaeufe[i];
                    // Each ellipsis run is placed right after the kept prefix, shifted by its own
                    // line and run offsets.
                    r.Setze(l.Schrift, l.Groesse, new Point(x + _kurzBreite + zeile.X + l.X, y + zeile.Grundlinie), l.Glyphen, l.Positionen);
                    dc.DrawGlyphRun(pinsel, r);
                }
            }
        }

        /// <summary>Formatierung an die Schreibrichtung des Elements angepasst.</summary>
        private TextFormatierer Formatierer(Schriftbibliothek? bibliothek) => new(bibliothek)
        {
            AbsatzRechtsNachLinks = FlowDirection == FlowDirection.RightToLeft,
        };

        /// <summary>Die Schreibrichtung wirkt über die Formatierung; das Element selbst wird nie gespiegelt.</summary>
        internal override bool BleibtUngespiegelt => true;
        private protected override void SchreibrichtungGeaendert()
        {
            // Both the fast-path choice and the formatter depend on FlowDirection, so the prepared
            // layout is marked stale.
            _gesetzterStand = -1;
            InvalidateMeasure();
            InvalidateVisual();
        }

        private bool Bereite()
        {
            var schrift = TextElement.LoeseSchrift(this);
            if (schrift is null)
            {
                _schrift = null;
                _layout = _kurzLayout = null;
                _auslassung = null;
                _gesetzterStand = -1;
                return false;
            }
            var groesse = TextElement.WirksameGroesse(this);
            var bibliothek = TextElement.WirksameBibliothek(this);
            var gleich = schrift == _schrift && groesse == _groesse && bibliothek == _bibliothek;
            if (gleich && _gesetzterStand == _stand)
            {
                return true;
            }
            // The ellipsis layout depends only on font, size and library, so a text change alone
            // keeps it.
            if (!gleich)
            {
                _auslassung = null;
            }
            (_schrift, _groesse, _bibliothek, _gesetzterStand) = (schrift, groesse, bibliothek, _stand);
            _kuerzBreite = double.NaN;
            _gekuerzt = false;
            _kurzLayout = null;
            // Half the line gap sits above the ascent; for example, size 10, LineGap 0.2 and
            // Ascent 0.8 put the baseline 9 below the top.
            _oben = (schrift.LineGap / 2d + schrift.Ascent) * groesse;
            _hoehe = _oben + (schrift.LineGap / 2d - schrift.Descent) * groesse;

            // Schnellweg nur bei Links-nach-rechts, einfachen Zeichen und vorhandenen
            // Glyphen: die Lagen ergeben sich aus der Vorschubsumme.
            _schnell = FlowDirection == FlowDirection.LeftToRight
                && SetzeSchnell(schrift, groesse / schrift.UnitsPerEm);
            if (_schnell)
            {
                _layout = null;
            }
            else
            {
                _layout = Formatierer(bibliothek).Formatiere(Text, schrift, groesse, double.PositiveInfinity, TextAusrichtung.RightOrReversed);
                (_breite, _hoehe) = (_layout.Breite, _layout.Hoehe);
            }
            InvalidateVisual();
            return true;
        }

        private bool SetzeSchnell(Schrift schrift, double skala)
        {
            // The glyph, position and run buffers grow together, at least doubling and capped at
            // 4096.
            if (_glyphen.Length < _laenge)
            {
                var nötig = Math.Min(MaxZeichen, Math.Max(_laenge, 2 * _glyphen.Length));
                _glyphen = new int[nötig];
                _lagen = new Point[nötig];
                _lauf = new GlyphRun(nötig);
            }
            double vorschub = 0, letzteBreite = 0;
            for (var i = 0; i < _laenge; i++)
            {
                var c = _zeichen[i];
                if (!IstEinfach(c))
                {
                    // The partly filled buffers left behind are ignored, because _schnell becomes
                    // false.
                    return false;
                }
                int g = schrift.GlyphFuer(c);
                if (g == 0)
                {
                    return false; // Glyph fehlt: die vollständige Formatierung übernimmt.
                }
                _glyphen[i] = g;
                _lagen[i] = new Point(vorschub, 0);
                // Advances are scaled by size over UnitsPerEm; with advances of 5, "ab " gives
                // _summe 15 while _breite stops at 10.
                vorschub += schrift.Vorschub(g) * skala;
                if (c != ' ')
                {
                    letzteBreite = vorschub;
                }
            }
            (_summe, _breite) = (vorschub, letzteBreite);
            return true;
        }

        /// <summary>
        /// Accepts printable ASCII, U+00A0 to U+024F except the soft hyphen, U+2010 to U+2027 and
        /// the currency block; anything else goes through full formatting.
        /// </summary>
        private static bool IstEinfach(char c) =>
            c is (>= ' ' and <= '~') or (>= '\u00A0' and <= '\u024F' and not '\u00AD')
                 or (>= '\u2010' and <= '\u2027') or (>= '\u20A0' and <= '\u20CF');

        private void Kuerze(double breite)
        {
            if (breite.Equals(_kuerzBreite))
            {
                return;
            }
            _kuerzBreite = breite;
            var vorher = (_gekuerzt, _kurzAnzahl);
            // The comparison is negated so that a NaN width also counts as fitting.
            if (!(_breite > breite))
            {
                _gekuerzt = false;
                _kurzLayout = null;
            }
            else if (_schnell)
            {
                KuerzeSchnell(breite);
            }
            else
            {
                KuerzeVoll(breite);
            }
            // The full path replaces _kurzLayout every time, so it always repaints; the fast path
            // repaints only when the flag or the kept count changed.
            if (vorher != (_gekuerzt, _kurzAnzahl) || !_schnell)
            {
                InvalidateVisual();
            }
        }

        /// <summary>Kürzt nach dem letzten nichtweißen Zeichen, hinter dem die Auslassung noch Platz hat.</summary>
        private void KuerzeSchnell(double breite)
        {
            var auslassung = Auslassungsbreite();
            var n = 0;
            double breiteBinnen = 0, ende = 0;
            for (var i = 1; i <= _laenge; i++)
            {
                // Ends that fall on whitespace are skipped, so the ellipsis never follows a space.
                if (char.IsWhiteSpace(_zeichen[i - 1]))
                {
                    continue;
                }
                ende = i < _laenge ? _lagen[i].X : _summe;
                // For example, glyphs 10 wide, an ellipsis 8 wide and width 30 keep two glyphs (20
                // + 8 = 28); if none fits, only the ellipsis is drawn.
                if (ende + auslassung > breite)
                {
                    break;
                }
                (n, breiteBinnen) = (i, ende);
            }
            (_gekuerzt, _kurzAnzahl, _kurzBreite) = (true, n, breiteBinnen);
        }

        /// <summary>Binäre Suche über die Textlänge; passt nichts, bleibt nur die Auslassung.</summary>
        private void KuerzeVoll(double breite)
        {
            var formatierer = Formatierer(_bibliothek);
            var text = Text;
            var lo = 0;
            var hi = text.Length;
            // lo is always a prefix length known to fit, starting with the ellipsis alone, which
            // is kept even when it is wider than the space.
            var bester = formatierer.Formatiere("…", _schrift!, _groesse, double.PositiveInfinity, TextAusrichtung.RightOrReversed);
            for (var schritt = 0; schritt < MaxKuerzungsSchritte && lo < hi; schritt++)
            {
                // The upper midpoint makes progress; with lo 4 and hi 5 it tests 5.
                var m = (lo + hi + 1) / 2;
                // A midpoint on a low surrogate steps back so a pair is never split; if that
                // reaches lo, there is nothing new left to test.
                if (m < text.Length && char.IsLowSurrogate(text[m]))
                {
                    m--;
                }
                if (m <= lo)
                {
                    break;
                }
                var gebraucht = formatierer.Formatiere(string.Concat(text.AsSpan(0, m).TrimEnd(), Auslassung), _schrift!, _groesse, double.PositiveInfinity, TextAusrichtung.RightOrReversed);
                if (gebraucht.Breite is var gb && gb <= breite)
                {
                    (lo, bester) = (m, gebraucht);
                }
                else
                {
                    hi = m - 1;
                }
            }
            (_gekuerzt, _kurzLayout, _kurzBreite) = (true, bester, bester.Breite);
        }

        /// <summary>Formatiert die Auslassung einmal und legt je Glyphenlauf einen wiederverwendbaren Lauf an.</summary>
        private double Auslassungsbreite()
        {
            if (_auslassung is null)
            {
                // Built once per font, size and library, with one reusable glyph run per layout
                // run that OnRender refills.
                var l = _auslassung = Formatierer(_bibliothek).Formatiere(Auslassung, _schrift!, _groesse, double.PositiveInfinity, TextAusrichtung.RightOrReversed);
                var zählung = l.Zeilen.Count > 0 ? l.Zeilen[0].Laeufe.Count : 0;
                _auslassungsLaeufe = new GlyphRun[zählung];
                for (var i = 0; i < zählung; i++)
                {
                    _auslassungsLaeufe[i] = new GlyphRun(l.Zeilen[0].Laeufe[i].Glyphen.Length);
                }
            }
            return _auslassung.Breite;
        }
    }
}
