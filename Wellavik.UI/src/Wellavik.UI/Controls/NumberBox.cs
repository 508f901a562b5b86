/*
 * A numeric entry control that keeps a double Value, shows it formatted in an embedded text field,
 * and turns typed text back into a number on Enter, on leaving the field and before each step.
 * Property metadata passes every incoming Value through Begrenze and reports each change to
 * WertGeaendert, which rewrites the field and raises ValueChanged; changes to Minimum or Maximum
 * re-clamp the current value. Keys, the mouse wheel and the two repeat buttons all lead into
 * Schritt, which first commits any pending text through Uebernimm. With AcceptsExpression set, the
 * text is evaluated by the nested recursive-descent Rechner instead of being parsed as a single
 * number. Each member that uses a template child checks it for null, so the control still holds a
 * value when no template has been applied.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Math = System.Math;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Eingabe einer Zahl mit Knöpfen zum Erhöhen und Senken und wahlweise
    /// einem Rechenausdruck.
    ///
    /// Die Vorgabe für <see cref="NumberBoxSpinButtonPlacementMode"/> ist
    /// <b>Verborgen</b>. Bei <i>Compact</i> sind die Knöpfe nur sichtbar,
    /// solange das Eingabefeld den Fokus hat.
    /// </summary>
    [DefaultEvent(nameof(ValueChanged))]
    public class NumberBox : Control
    {
        /// <summary>
        /// Die größte Länge eines Ausdrucks: ein längerer Ausdruck wird
        /// als ungültig gewertet statt gerechnet.
        /// </summary>
        public const int MaxAusdruck = 1000;

        /// <summary>
        /// Klammertiefe: geht ein Ausdruck darüber, ist er ungültig.
        /// </summary>
        public const int MaxTiefe = 64;

        /// <summary>
        /// Starts as NaN, so a new box shows an empty field. Every assigned value goes through
        /// Begrenze first, and each change reaches WertGeaendert with the old and new values.
        /// </summary>
        public static readonly WellavikProperty<double> ValueProperty =
            WellavikProperty.Register<NumberBox, double>("Value", new PropertyMetadata<double>(double.NaN)
            {
                Begrenzung = (o, w) => ((NumberBox)o).Begrenze(w),
                Geaendert = (o, alt, neu) => ((NumberBox)o).WertGeaendert(alt, neu),
            });

        /// <summary>
        /// Defaults to double.MinValue, which Schritt reads as "no lower bound" when it decides
        /// whether to wrap.
        /// </summary>
        public static readonly WellavikProperty<double> MinimumProperty = Grenze("Minimum", double.MinValue);

        public static readonly WellavikProperty<double> MaximumProperty = Grenze("Maximum", double.MaxValue);

        /// <summary>
        /// Registered through the Schritt helper, which admits only finite, non-negative steps;
        /// callers supply the direction by negating the step.
        /// </summary>
        public static readonly WellavikProperty<double> SmallChangeProperty = Schritt("SmallChange", 1d);

        public static readonly WellavikProperty<double> LargeChangeProperty = Schritt("LargeChange", 10d);

        /// <summary>
        /// Registered through Textwert, so null is stored as "" and a change refreshes the header
        /// text and the automation name.
        /// </summary>
        public static readonly WellavikProperty<string> HeaderProperty = Textwert("Header");

        public static readonly WellavikProperty<string> PlaceholderTextProperty = Textwert("PlaceholderText");

        /// <summary>
        /// Formatiert applies this format with the current culture; a change rewrites the field
        /// from the current Value.
        /// </summary>
        public static readonly WellavikProperty<string> NumberFormatProperty =
            WellavikProperty.Register<NumberBox, string>("NumberFormat", new PropertyMetadata<string>("G")
            {
                // Leerung wendet die Vorgabe.
                Begrenzung = (_, w) => string.IsNullOrEmpty(w) ? "G" : w,
                Geaendert = (o, _, _) => ((NumberBox)o).ZeigeWert(),
            });

        /// <summary>Der Rechner: arithmetische Ausdrücke im Eingabefeld.</summary>
        public static readonly WellavikProperty<bool> AcceptsExpressionProperty =
            WellavikProperty.Register<NumberBox, bool>("AcceptsExpression", new PropertyMetadata<bool>(false));

        /// <summary>Umlauf: aus dem Höchsten stellt der Knopf den Tiefsten, und umgekehrt.</summary>
        public static readonly WellavikProperty<bool> IsWrapEnabledProperty =
            WellavikProperty.Register<NumberBox, bool>("IsWrapEnabled", new PropertyMetadata<bool>(false));

        /// <summary>
        /// Validation admits only the three named members, so an arbitrary integer cast to the enum
        /// is refused; a change re-runs Aktualisiere to show or hide the buttons.
        /// </summary>
        public static readonly WellavikProperty<NumberBoxSpinButtonPlacementMode> SpinButtonPlacementModeProperty =
            WellavikProperty.Register<NumberBox, NumberBoxSpinButtonPlacementMode>(nameof(SpinButtonPlacementMode),
                new PropertyMetadata<NumberBoxSpinButtonPlacementMode>(NumberBoxSpinButtonPlacementMode.Hidden)
                {
                    Validierung = m => m == NumberBoxSpinButtonPlacementMode.Hidden
                        || m == NumberBoxSpinButtonPlacementMode.Compact
                        || m == NumberBoxSpinButtonPlacementMode.Inline,
                    Geaendert = (o, _, _) => ((NumberBox)o).Aktualisiere()
                });

        /// <summary>
        /// Only the two named modes pass validation. Uebernimm reads this value to decide whether
        /// invalid text is replaced, and Schritt reads it to decide whether a step still happens.
        /// </summary>
        public static readonly WellavikProperty<NumberBoxValidationMode> ValidationModeProperty =
            WellavikProperty.Register<NumberBox, NumberBoxValidationMode>(nameof(ValidationMode),
                new PropertyMetadata<NumberBoxValidationMode>(NumberBoxValidationMode.InvalidInputOverwritten)
                {
                    Validierung = m => m == NumberBoxValidationMode.InvalidInputOverwritten
                        || m == NumberBoxValidationMode.Disabled,
                });

        /// <summary>
        /// Built once and shared by every instance that has no template of its own; OnApplyTemplate
        /// looks up children by the names given here.
        /// </summary>
        private static readonly ControlTemplate Standard = ControlTemplate.Fuer<NumberBox>((_, k) =>
        {
            var kopf = k.Teil("PART_Kopf", new TextBlock { Margin = new Thickness(0, 0, 0, 4) });
            DockPanel.SetDock(kopf, Dock.Top);

            // The buttons are not focusable, so clicking them does not take focus away from the
            // text field.
            var hoch = k.Teil("PART_Hoch", new RepeatButton { Content = new PathIcon { Data = Symbole.ChevronOben, Width = 10, Height = 10 }, Focusable = false, Width = 28 });
            var runter = k.Teil("PART_Runter", new RepeatButton { Content = new PathIcon { Data = Symbole.ChevronUnten, Width = 10, Height = 10 }, Focusable = false, Width = 28 });
            // Docked to the right before the text field is added, because DockPanel docks its
            // children in the order they appear.
            var knoepfe = k.Teil("PART_Knoepfe", new StackPanel { Orientation = Orientation.Horizontal, Children = { hoch, runter } });
            DockPanel.SetDock(knoepfe, Dock.Right);

            var text = k.Teil("PART_Text", new TextBox());

            return new DockPanel { Children = { kopf, knoepfe, text } };
        });

        /// <summary>
        /// Class handlers are registered once for the type and forward to the instance methods.
        /// Gaining focus refreshes button visibility; losing focus also commits the text first.
        /// </summary>
        static NumberBox()
        {
            EventManager.RegisterClassHandler<KeyEventArgs>(typeof(NumberBox), KeyDownEvent,
                (s, e) => ((NumberBox)s).Taste(e), false);
            EventManager.RegisterClassHandler<PointerWheelEventArgs>(typeof(NumberBox), PointerWheelChangedEvent,
                (s, e) => ((NumberBox)s).Rad(e), false);
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(NumberBox), LostFocusEvent,
                (s, _) => ((NumberBox)s).Verlassen(), false);
            EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(NumberBox), GotFocusEvent,
                (s, _) => ((NumberBox)s).Aktualisiere(), false);

        }

        public NumberBox()
        {
            // Exposes the control to accessibility as a spin field; Aktualisiere later sets its
            // name from Header, and WertGeaendert sets its help text.
            Automation.Rolle = AutomationRolle.Drehfeld;

            // The control itself takes no focus. Keyboard input goes to the embedded text field,
            // and its key events reach Taste through the class handler.
            Focusable = false;
        }

        /// <summary>Der Wert; <see cref="double.NaN"/>: kein Wert. Er wird auf <see cref="Minimum"/> und <see cref="Maximum"/> begrenzt.</summary>
        public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }

        public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public double SmallChange { get => GetValue(SmallChangeProperty); set => SetValue(SmallChangeProperty, value); }

        public double LargeChange { get => GetValue(LargeChangeProperty); set => SetValue(LargeChangeProperty, value); }

        public string Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }

        public string PlaceholderText { get => GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

        public string NumberFormat { get => GetValue(NumberFormatProperty); set => SetValue(NumberFormatProperty, value); }

        /// <summary>Übernimmt auch einen Ausdruck: „2+3“ wird zu 5.</summary>
        public bool AcceptsExpression { get => GetValue(AcceptsExpressionProperty); set => SetValue(AcceptsExpressionProperty, value); }

        public bool IsWrapEnabled { get => GetValue(IsWrapEnabledProperty); set => SetValue(IsWrapEnabledProperty, value); }

        public NumberBoxSpinButtonPlacementMode SpinButtonPlacementMode { get => GetValue(SpinButtonPlacementModeProperty); set => SetValue(SpinButtonPlacementModeProperty, value); }

        public NumberBoxValidationMode ValidationMode { get => GetValue(ValidationModeProperty); set => SetValue(ValidationModeProperty, value); }

        /// <summary>
        /// Der Text des Eingabefelds; ohne Vorlage wird er aus
        /// <see cref="Value"/> und <see cref="NumberFormat"/> gebildet.
        /// </summary>
        public string Text { get => _text?.Text ?? Formatiert(Value); set { ApplyTemplate(); if (_text != null) _text.Text = value ?? ""; } }

        /// <summary>Das eingebettete Eingabefeld.</summary>
        public TextBox? TextBox => _text;

        /// <summary>Der Erhöhe-Knopf des Drehfelds.</summary>
        public RepeatButton? UpButton => _hoch;

        /// <summary>Der Senke-Knopf des Drehfelds.</summary>
        public RepeatButton? DownButton => _runter;

        protected override ControlTemplate StandardVorlage => Standard;

        private TextBox? _text;
        private TextBlock? _kopf;
        private Panel? _knoepfe;
        private RepeatButton? _hoch;
        private RepeatButton? _runter;
        /// <summary>
        /// Set only while ZeigeWert writes the field. WertGeaendert checks it and skips its own
        /// ZeigeWert, so the write is not repeated from inside itself.
        /// </summary>
        private bool _setztText;

        public event EventHandler<NumberBoxValueChangedEventArgs>? ValueChanged;

        protected override void OnApplyTemplate()
        {
            // Template children are looked up by name and may be absent; every later use checks
            // them for null.
            _kopf = GetTemplateChild<TextBlock>("PART_Kopf", false);
            _text = GetTemplateChild<TextBox>("PART_Text", false);
            _knoepfe = GetTemplateChild<Panel>("PART_Knoepfe", false);

            // Die Knöpfe einer früheren Vorlage abmelden, damit ein Klick
            // nicht doppelt zählt.
            if (_hoch != null) _hoch.Click -= Hoch;
            if (_runter != null) _runter.Click -= Runter;
            _hoch = GetTemplateChild<RepeatButton>("PART_Hoch", false);
            _runter = GetTemplateChild<RepeatButton>("PART_Runter", false);
            if (_hoch != null) _hoch.Click += Hoch;
            if (_runter != null) _runter.Click += Runter;
            // Shows the current Value in the new field and applies the header, placeholder and
            // button visibility, since a fresh template carries none of these.
            ZeigeWert();
            Aktualisiere();
        }

        /// <summary>
        /// Button clicks step by SmallChange; LargeChange is reached only through PageUp and
        /// PageDown.
        /// </summary>
        private void Hoch(object? sender, RoutedEventArgs e) => Schritt(SmallChange);
        private void Runter(object? sender, RoutedEventArgs e) => Schritt(-SmallChange);

        /// <summary>
        /// Übernimmt die Eingabe in den Wert. <c>false</c> bei ungültiger
        /// Eingabe; je nach <see cref="ValidationMode"/> zeigt das Feld
        /// dann wieder den letzten gültigen Wert.
        /// </summary>
        public bool Uebernimm()
        {
            // Without a template there is no text to commit, which counts as success.
            if (_text == null) return true;
            var text = _text.Text ?? "";
            // Blank or whitespace-only input clears the value to NaN instead of being rejected.
            if (string.IsNullOrWhiteSpace(text))
            {
                Value = double.NaN;
                return true;
            }

            // Expression mode uses Rechne with the current culture; otherwise Lies parses a single
            // number. Both return null for text they cannot use.
            double? zahl = AcceptsExpression
                ? Rechne(text, CultureInfo.CurrentCulture)
                : Lies(text);

            // A NaN result is treated like a failed parse. After assignment the field is rewritten
            // from the clamped Value, so typing 15 with a Maximum of 10 shows 10.
            if (zahl is double w && !double.IsNaN(w))
            {
                Value = w; // der Kreis begrenzt
                ZeigeWert();
                return true;
            }

            // In Disabled mode the invalid text stays in the field; in either mode Value keeps its
            // previous number.
            if (ValidationMode == NumberBoxValidationMode.InvalidInputOverwritten)
                ZeigeWert(); // der Wert bleibt der letztgültige
            return false;
        }

        private static double? Lies(string text)
        {
            // NumberStyles.Float admits a leading sign, a decimal separator and an exponent, but
            // no group separators, so "1e3" gives 1000. A result that overflows to infinity is
            // rejected by IsFinite.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out var w) && double.IsFinite(w)
                ? w
                : null;
        }

        /// <summary>
        /// Der Rechner: ein Ausdruck aus Zahlen, Rechenzeichen, Potenz
        /// und Klammern, in der Kultur gelesen. Ein ungültiger Ausdruck
        /// ergibt <c>null</c>; was das bedeutet, entscheidet
        /// <see cref="Uebernimm"/>.
        /// </summary>
        public static double? Rechne(string ausdruck, CultureInfo kultur)
        {
            ArgumentNullException.ThrowIfNull(ausdruck);
            ArgumentNullException.ThrowIfNull(kultur);
            // Ein übergroßer Ausdruck ist ein ungültiger, kein gekappter.
            if (ausdruck.Length > MaxAusdruck) return null;

            // One Rechner per call holds the read position; Summe(0) parses the whole grammar
            // starting at depth zero.
            var r = new Rechner(ausdruck, kultur);
            double? w = r.Summe(0);
            // Trailing whitespace is skipped, so AmEnde fails only on real leftovers: for "2)"
            // parsing stops at ")" and the result is null.
            r.Leer();
            // A non-finite result also gives null, for example the infinity from 1/0 or the NaN
            // from 0/0.
            return w != null && r.AmEnde && double.IsFinite(w.Value) ? w : null;
        }

        /// <summary>
        /// Der Rechner: rekursiver Abstieg über Summen, Produkte, Vorzeichen,
        /// Potenz und Klammern; die Zahlen liest die
        /// Kultur. Bei einem Fehler — leerer Ausdruck, zu tiefe Klammer,
        /// Rest am Ende — ergibt er <c>null</c>.
        /// </summary>
        private sealed class Rechner
        {
            public Rechner(string text, CultureInfo kultur)
            {
                this.text = text;
                this.kultur = kultur;
            }

            /// <summary>
            /// True once the read position is past the last character.
            /// </summary>
            public bool AmEnde => i >= text.Length;

            public void Leer()
            {
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            }

            /// <summary>
            /// Skips whitespace, then consumes c only if it comes next. Otherwise the position
            /// stays where it is, so callers can try several operators in turn.
            /// </summary>
            private bool Nimm(char c)
            {
                Leer();
                if (i < text.Length && text[i] == c) { i++; return true; }
                return false;
            }

            /// <summary>
            /// The lowest precedence level: addition and subtraction over products, associating to
            /// the left, so 8-3-2 is (8-3)-2 = 3. Tracing "2+3*4": the first Produkt returns 2, the
            /// '+' is taken, and the next Produkt reads 3*4 = 12, giving 14. A failed operand makes
            /// the whole sum null.
            /// </summary>
            public double? Summe(int tiefe)
            {
                if (Produkt(tiefe) is not double a) return null;
                while (true)
                {
                    if (Nimm('+')) { if (Produkt(tiefe) is not double b) return null; a += b; continue; }
                    if (Nimm('-')) { if (Produkt(tiefe) is not double b) return null; a -= b; continue; }
                    return a;
                }
            }

            /// <summary>
            /// Multiplication and division over powers, associating to the left, so 8/4/2 is 1.
            /// Division by zero is not caught here; Rechne rejects the resulting infinity.
            /// </summary>
            private double? Produkt(int tiefe)
            {
                if (Potenz(tiefe) is not double a) return null;
                while (true)
                {
                    if (Nimm('*')) { if (Potenz(tiefe) is not double b) return null; a *= b; continue; }
                    if (Nimm('/')) { if (Potenz(tiefe) is not double b) return null; a /= b; continue; }
                    return a;
                }
            }

            private double? Potenz(int tiefe)
            {
                // The base is read through Vorzeichen, so a leading sign binds tighter than the
                // power: "-2^2" parses as (-2)^2 = 4.
                if (Vorzeichen(tiefe) is not double a) return null;
                // Die Potenz klammert nach rechts: 2^3^2 = 2^(3^2).
                if (!Nimm('^')) return a;
                // The exponent recurses into Potenz one level deeper, which makes the power
                // associate to the right; at MaxTiefe the chain stops with null.
                return tiefe < MaxTiefe && Potenz(tiefe + 1) is double b
                    ? Math.Pow(a, b)
                    : null;
            }

            /// <summary>
            /// Handles unary signs, parentheses and plain numbers. Each sign and each opening
            /// parenthesis adds one level, so 63 nested parentheses are accepted and a 64th yields
            /// null; "--5" uses two levels and gives 5.
            /// </summary>
            private double? Vorzeichen(int tiefe)
            {
                if (tiefe >= MaxTiefe) return null;
                if (Nimm('-')) return Vorzeichen(tiefe + 1) is double w ? -w : null;
                if (Nimm('+')) return Vorzeichen(tiefe + 1);
                // A parenthesis starts again at Summe one level deeper and must be closed;
                // otherwise the result is null.
                if (Nimm('('))
                {
                    if (Summe(tiefe + 1) is not double w || !Nimm(')')) return null;
                    return w;
                }

                Leer();
                int start = i;
                // The separator comes from the passed culture. With a comma culture "1,5" is 1.5;
                // with a period culture the number ends at the comma, the comma is left over, and
                // Rechne returns null.
                var trenner = kultur.NumberFormat.NumberDecimalSeparator;
                // Digits and separator strings are collected greedily, with no sign, exponent or
                // group separator. Under a period culture "1.2.3" is consumed whole and then
                // rejected by TryParse.
                while (i < text.Length && (char.IsDigit(text[i]) || string.CompareOrdinal(text, i, trenner, 0, trenner.Length) == 0))
                    // Eine Ziffer zählt eins, der Dezimaltrenner seine Länge.
                    i += char.IsDigit(text[i]) ? 1 : trenner.Length;
                // No digit at this position, as with an empty expression or "2+", means there is
                // no operand.
                if (i == start) return null;
                // Allows only the decimal point, matching what the loop collected.
                return double.TryParse(text.AsSpan(start, i - start), NumberStyles.AllowDecimalPoint, kultur, out var v)
                    ? v
                    : null;
            }

            private readonly string text;
            private readonly CultureInfo kultur;
            /// <summary>
            /// The read position into text; only Leer, Nimm and the number loop advance it.
            /// </summary>
            private int i;
        }

        /// <summary>
        /// Begrenzt den Wert auf <see cref="Minimum"/> und
        /// <see cref="Maximum"/>; ein unendlicher Wert wird auf den
        /// darstellbaren Bereich begrenzt.
        /// </summary>
        private double Begrenze(double w)
        {
            // NaN means no value and is returned unchanged, so clearing the box is never clamped.
            if (double.IsNaN(w)) return w;
            if (!double.IsFinite(w)) return Math.Clamp(w, double.MinValue, double.MaxValue);
            // Math.Max keeps the upper bound at least as large as Minimum, because Math.Clamp
            // throws when min exceeds max. With Minimum 5 and Maximum 3, every finite value
            // becomes 5.
            return Math.Clamp(w, Minimum, Math.Max(Minimum, Maximum));
        }

        private void WertGeaendert(double alt, double neu)
        {
            // Runs for every accepted change, including assignments from code, so the field
            // follows Value.
            if (!_setztText) ZeigeWert();
            // Publishes the formatted value as automation help text; NaN publishes an empty
            // string.
            Automation.Hilfetext = Formatiert(neu);
            ValueChanged?.Invoke(this, new NumberBoxValueChangedEventArgs(alt, neu));
        }

        /// <summary>
        /// NaN formats as an empty field; any other value uses NumberFormat in the current culture.
        /// </summary>
        private string Formatiert(double w) => double.IsNaN(w) ? "" : w.ToString(NumberFormat, CultureInfo.CurrentCulture);

        /// <summary>
        /// Die Anzeige folgt dem Wert.
        /// </summary>
        private void ZeigeWert()
        {
            if (_text == null) return;
            // Set around the write so WertGeaendert knows the display is already being updated.
            _setztText = true;
            try { _text.Text = Formatiert(Value); }
            finally { _setztText = false; }
        }

        private void Schritt(double um)
        {
            // Ist die Eingabe ungültig und wird sie nicht überschrieben,
            // bleibt auch der Schritt aus.
            if (!Uebernimm() && ValidationMode == NumberBoxValidationMode.Disabled)
                return;

            // An empty box steps from 0: with a SmallChange of 1, pressing Up on an empty field
            // gives 1, subject to clamping.
            double w = double.IsNaN(Value) ? 0 : Value;
            w += um;
            // Wrapping needs both bounds moved off their unbounded defaults. It jumps to the
            // opposite bound instead of carrying the remainder: with Minimum 0, Maximum 10 and a
            // value of 9, a step of 5 gives 14, which wraps to 0.
            if (IsWrapEnabled && Minimum > double.MinValue && Maximum < double.MaxValue)
            {
                if (w > Maximum) w = Minimum;
                else if (w < Minimum) w = Maximum;
            }
            // Without wrapping, an overshoot is clamped by Begrenze. ZeigeWert rewrites the field
            // whether or not Value actually changed.
            Value = w; // der Kreis begrenzt
            ZeigeWert();
        }

        private void Taste(KeyEventArgs e)
        {
            // Events already handled and any key pressed with a modifier are ignored, which leaves
            // those combinations to other handlers.
            if (e.Handled || e.Modifikatoren != ModifierKeys.None) return;
            switch (e.Key)
            {
                case Key.Up: Schritt(SmallChange); e.Handled = true; break;
                case Key.Down: Schritt(-SmallChange); e.Handled = true; break;
                case Key.PageUp: Schritt(LargeChange); e.Handled = true; break;
                case Key.PageDown: Schritt(-LargeChange); e.Handled = true; break;
                // Enter commits the text. Its false result is not acted on here, since Uebernimm
                // has already restored or kept the text according to ValidationMode.
                case Key.Enter: Uebernimm(); e.Handled = true; break;
                // Escape discards the edit by rewriting the field from the current Value.
                case Key.Escape: ZeigeWert(); e.Handled = true; break;
            }
        }

        private void Rad(PointerWheelEventArgs e)
        {
            // The wheel steps only while the inner text field holds focus and the vertical delta
            // is nonzero. Any positive delta counts as one SmallChange, whatever its size.
            if (e.Handled || _text == null || EingabeVerwaltung.Von(this)?.Fokus != _text || e.RadY == 0) return;
            e.Handled = true;
            Schritt(e.RadY > 0 ? SmallChange : -SmallChange);
        }

        private void Verlassen()
        {
            // Commits only when the text field no longer holds focus, then refreshes so that
            // Compact mode hides the buttons.
            if (_text != null && EingabeVerwaltung.Von(this)?.Fokus != _text)
                Uebernimm();
            Aktualisiere();
        }

        /// <summary>
        /// Called on template application, on focus changes and on changes to Header,
        /// PlaceholderText and the placement mode. It recomputes all of this state from the
        /// properties, so the order of calls does not matter.
        /// </summary>
        private void Aktualisiere()
        {
            Automation.Name = Header;
            // An empty header collapses the header block so that it takes no space.
            if (_kopf != null) { _kopf.Text = Header; _kopf.Visibility = string.IsNullOrEmpty(Header) ? Visibility.Collapsed : Visibility.Visible; }
            if (_text != null) _text.PlaceholderText = PlaceholderText;
            if (_knoepfe != null)
            {
                // Im kompakten Modus sind die Knöpfe nur sichtbar, solange
                // das Eingabefeld den Fokus hat.
                bool hat = _text != null && EingabeVerwaltung.Von(this)?.Fokus == _text;
                // Hidden falls to the last arm and collapses the buttons.
                _knoepfe.Visibility = SpinButtonPlacementMode switch
                {
                    NumberBoxSpinButtonPlacementMode.Compact => hat ? Visibility.Visible : Visibility.Collapsed,
                    NumberBoxSpinButtonPlacementMode.Inline => Visibility.Visible,
                    _ => Visibility.Collapsed,
                };
            }
        }

        /// <summary>
        /// Shared registration for Minimum and Maximum. A NaN bound fails validation, and any
        /// accepted change re-clamps the current Value.
        /// </summary>
        private static WellavikProperty<double> Grenze(string name, double vorgabe) =>
            WellavikProperty.Register<NumberBox, double>(name, new PropertyMetadata<double>(vorgabe)
            {
                // NaN ist als Grenze nicht erlaubt.
                Validierung = w => !double.IsNaN(w),
                Geaendert = (o, _, _) => ((NumberBox)o).Neubegrenzen()
            });

        /// <summary>
        /// NaN stays as no value. Any other value is reassigned through Begrenze, so lowering
        /// Maximum from 10 to 5 turns a value of 8 into 5 and raises ValueChanged.
        /// </summary>
        private void Neubegrenzen()
        {
            if (!double.IsNaN(Value))
                Value = Begrenze(Value);
        }

        /// <summary>
        /// A SmallChange of 0 leaves the value unchanged, except that an empty box takes 0, clamped
        /// into range.
        /// </summary>
        private static WellavikProperty<double> Schritt(string name, double vorgabe) =>
            WellavikProperty.Register<NumberBox, double>(name, new PropertyMetadata<double>(vorgabe)
            {
                Validierung = w => double.IsFinite(w) && w >= 0
            });

        /// <summary>
        /// Text properties default to "", store null as "", and refresh the visuals when they
        /// change.
        /// </summary>
        private static WellavikProperty<string> Textwert(string name) =>
            WellavikProperty.Register<NumberBox, string>(name, new PropertyMetadata<string>("")
            {
                Begrenzung = (_, w) => w ?? "",
                Geaendert = (o, _, _) => ((NumberBox)o).Aktualisiere()
            });
    }
}
