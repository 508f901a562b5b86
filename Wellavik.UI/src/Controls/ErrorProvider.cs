using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Animation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Notes a validation error assigned to a control under a text with a
/// <see cref="UIElement"/>. The error symbol appears as an <see cref="Adorner"/>
/// beside the affected element.
/// </summary>
public sealed class ErrorProvider
{
    // Error symbol: diameter beside the element (WinForms: symbol drops outside the control).
    public const double Symbolgroesse = 16;

    // Blink measure: number of transitions until the symbol remains steadily (WinForms: six blinks).
    public const int Blinkwechsel = 6;

    /// <summary>
    /// One symbol per element with an error; an entry here is what makes HasErrors true and GetIcon
    /// non-null.
    /// </summary>
    private readonly Dictionary<UIElement, Fehlerschmuck> _fehler = [];
    /// <summary>
    /// Alignment and padding are kept per element independently of errors, so they survive Clear
    /// and the removal of an error.
    /// </summary>
    private readonly Dictionary<UIElement, (ErrorIconAlignment Lage, double Abstand)> _lagen = [];
    private int _blinkRate = 250;

    /// <summary>When the error symbol blinks.</summary>
    public ErrorBlinkStyle BlinkStyle { get; set; }

    /// <summary>Blink rate in milliseconds.</summary>
    public int BlinkRate
    {
        get => _blinkRate;
        set
        {
            if (value < 0)
            {
                // Zero is accepted and turns blinking off, because Blinke does not start the
                // timing for a rate of 0 or less.
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            _blinkRate = value;
        }
    }

    /// <summary>Whether any of the established controls currently has an error.</summary>
    public bool HasErrors => _fehler.Count > 0;

    /// <summary>Text of the existing error for a control; empty if there is none.</summary>
    public string GetError(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return _fehler.TryGetValue(element, out Fehlerschmuck? schmuck) ? schmuck.Text : "";
    }

    /// <summary>
    /// Assigns or removes (empty text) an error for the control; new or different
    /// error texts blink per the <see cref="BlinkStyle"/>.
    /// </summary>
    public void SetError(UIElement element, string? text)
    {
        ArgumentNullException.ThrowIfNull(element);
        // A null text is treated like an empty one, so it removes an existing error.
        text ??= "";

        if (_fehler.TryGetValue(element, out Fehlerschmuck? vorhanden))
        {
            if (text.Length == 0)
            {
                Entferne(element, vorhanden);
                return;
            }

            // Same error texts blink only in AlwaysBlink (WinForms UpdateBinding).
            bool geaendert = vorhanden.Text != text;
            // The comparison above must run before Setze, because Setze overwrites Text.
            vorhanden.Setze(text);

            if ((BlinkStyle == ErrorBlinkStyle.AlwaysBlink)
                || (geaendert && BlinkStyle == ErrorBlinkStyle.BlinkIfDifferentError))
            {
                vorhanden.Blinke(_blinkRate);
            }

            return;
        }

        // Clearing an element without an error does nothing, so it needs no window.
        if (text.Length == 0)
        {
            return;
        }

        // This throws before anything is stored, so a control outside a window is left without an
        // entry.
        var ebene = AdornerLayer.GetAdornerLayer(element)
                    ?? throw new InvalidOperationException("Das Control liegt in keinem Fenster.");

        vorhanden = new Fehlerschmuck(this, element);
        vorhanden.Setze(text);
        _fehler[element] = vorhanden;
        ebene.Add(vorhanden);

        if (BlinkStyle != ErrorBlinkStyle.NeverBlink)
        {
            vorhanden.Blinke(_blinkRate);
        }
    }

    /// <summary>Removes all established errors.</summary>
    public void Clear()
    {
        // The copy is needed because Entferne removes entries from _fehler during the loop.
        foreach ((UIElement element, Fehlerschmuck schmuck) in _fehler.ToArray())
        {
            Entferne(element, schmuck);
        }
    }

    /// <summary>Location of the error symbol beside the control (WinForms <c>ErrorIconAlignment</c>).</summary>
    public ErrorIconAlignment GetIconAlignment(UIElement element) =>
        _lagen.TryGetValue(element, out var l) ? l.Lage : ErrorIconAlignment.MiddleRight;

    public void SetIconAlignment(UIElement element, ErrorIconAlignment lage)
    {
        ArgumentNullException.ThrowIfNull(element);
        // The range check assumes the alignment values run without gaps from TopLeft to
        // BottomRight.
        if (lage is < ErrorIconAlignment.TopLeft or > ErrorIconAlignment.BottomRight)
        {
            throw new ArgumentOutOfRangeException(nameof(lage));
        }

        // The existing padding is kept; only the alignment changes.
        _lagen[element] = (lage, GetIconPadding(element));

        if (_fehler.TryGetValue(element, out Fehlerschmuck? s))
        {
            s.InvalidateVisual();
        }
    }

    /// <summary>Distance between the error symbol and the control (WinForms <c>IconPadding</c>); 0 by default.</summary>
    public double GetIconPadding(UIElement element) =>
        _lagen.TryGetValue(element, out var l) ? l.Abstand : 0;

    public void SetIconPadding(UIElement element, double abstand)
    {
        ArgumentNullException.ThrowIfNull(element);
        // NaN and infinities are rejected; negative padding is allowed and moves the symbol toward
        // the control.
        if (!double.IsFinite(abstand))
        {
            throw new ArgumentOutOfRangeException(nameof(abstand));
        }

        _lagen[element] = (GetIconAlignment(element), abstand);
        if (_fehler.TryGetValue(element, out Fehlerschmuck? s))
        {
            s.InvalidateVisual();
        }
    }

    /// <summary>Error symbol of the control, if any is displayed.</summary>
    public FrameworkElement? GetIcon(UIElement element) =>
        _fehler.GetValueOrDefault(element);

    private void Entferne(UIElement element, Fehlerschmuck schmuck)
    {
        // A negative rate marks the symbol as not running and visible, so the next tick ends its
        // timing.
        schmuck.Blinke(-1);
        _fehler.Remove(element);
        schmuck.Ebene?.Remove(schmuck);
    }

    // Error symbol at the margin of the established control (WinForms: symbol drops outside).
    private sealed class Fehlerschmuck : Adorner, ITaktTeilnehmer
    {
        private readonly ErrorProvider _besitzer;
        private int _rate;
        private long? _beginn;
        private bool _laeuft;
        private bool _aus;   // aktueller Blinkzustand: sichtbar = false.

        public Fehlerschmuck(ErrorProvider besitzer, UIElement element) : base(element)
        {
            _besitzer = besitzer;
            Automation.Rolle = AutomationRolle.Bild;
        }

        public string Text { get; private set; } = "";

        public void Setze(string text)
        {
            Text = text;

            // Accessibility: as «image» (Error-Mark) with this error text.
            Automation.Name = text;
            ToolTipService.SetToolTip(this, text);
        }

        // Six transitions at BlinkRate; afterwards the symbol remains steadily (WinForms Blink).
        public void Blinke(int rate)
        {
            // A restart always begins visible and counts from the next tick, even while a blink is
            // already running.
            _aus = false;
            _beginn = null;
            _rate = rate;
            InvalidateVisual();

            // Without a rate, with reduced motion or without an input manager, the symbol stays
            // steadily visible.
            if (rate <= 0 || Bewegung.GetReduziert(this) || EingabeVerwaltung.Von(AdornedElement) is not { } v)
            {
                _laeuft = false;
                return;
            }

            // The symbol is registered for ticks only once; a second call only resets the
            // counting.
            if (!_laeuft)
            {
                _laeuft = true;
                v.MeldeAnimation(this);
            }
        }

        bool ITaktTeilnehmer.Takt(long zeit)
        {
            if (!_laeuft || _rate <= 0)
            {
                return false;
            }

            _beginn ??= zeit;
            // n counts the elapsed rate intervals, e.g. rate 250 and 600 ms elapsed gives n = 2.
            long n = (zeit - _beginn.Value) / _rate;

            // Odd intervals are hidden while n is 0 to 5; at rate 250 this is 250–499, 750–999 and
            // 1250–1499 ms, and the symbol is steady from 1500 ms on.
            bool aus = n < Blinkwechsel && n % 2 == 1;
            if (aus != _aus)
            {
                _aus = aus;
                InvalidateVisual();
            }

            if (n < Blinkwechsel)
            {
                return true;
            }

            // From n = 6 on, _aus is already false, so stopping leaves the symbol visible.
            _laeuft = false;
            return false;
        }

        // Error symbol in the chosen location beside the control.
        public Rect Symbol
        {
            get
            {
                double b = Bounds.Width;
                double h = Bounds.Height;
                const double g = Symbolgroesse;
                double abstand = _besitzer.GetIconPadding(AdornedElement);

                ErrorIconAlignment lage = _besitzer.GetIconAlignment(AdornedElement);
                bool links = lage is ErrorIconAlignment.TopLeft or ErrorIconAlignment.MiddleLeft or ErrorIconAlignment.BottomLeft;

                // WinForms ErrorIconAlignment: the symbol drops outside the control (offset by IconPadding).
                double x = links ? -g - abstand - 2 : b + abstand + 2;

                // For example, with h = 24 the middle places the 16-pixel symbol at y = 4, the
                // bottom at y = 8.
                double y = lage switch
                {
                    ErrorIconAlignment.TopLeft or ErrorIconAlignment.TopRight => 0,
                    ErrorIconAlignment.BottomLeft or ErrorIconAlignment.BottomRight => h - g,
                    _ => (h - g) / 2,
                };

                return new Rect(x, y, g, g);
            }
        }

        /// <summary>
        /// Only the symbol takes hits, so clicks on the adorned control itself are not caught by
        /// this layer.
        /// </summary>
        protected override bool HitTestCore(Point lokal) => Symbol.Contains(lokal);

        // The symbol is drawn outside; own drawing area.
        internal override Rect Zeichenbereich
        {
            get
            {
                Rect s = Symbol;
                // The area joins the control bounds with the symbol; a left symbol at x = -18
                // gives x = -18 and width b + 18.
                double x = Math.Min(0, s.X);
                double y = Math.Min(0, s.Y);
                return new Rect(x, y, Math.Max(Bounds.Width, s.Right) - x, Math.Max(Bounds.Height, s.Bottom) - y);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // In the hidden blink phase nothing is drawn.
            if (_aus)
            {
                return;
            }

            Rect r = Symbol;

            // Red disc (semantically Kritisch) with a white «!».
            dc.DrawEllipse(FindResource<Brush>(ThemeFarben.Kritisch) ?? new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)),
                           null,
                           new Media.Point(r.X + (r.Width / 2), r.Y + (r.Height / 2)),
                           r.Width / 2,
                           r.Height / 2);

            var weiss = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));
            // With the 16-pixel symbol the bar spans y + 3 to y + 10 and the dot y + 11 to y + 13.
            dc.DrawRectangle(weiss, null, new Rect(r.X + (r.Width / 2) - 1, r.Y + 3, 2, r.Height - 9));
            dc.DrawRectangle(weiss, null, new Rect(r.X + (r.Width / 2) - 1, r.Y + r.Height - 5, 2, 2));
        }
    }
}
