using System.ComponentModel;
using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Bewertung mit Sternen: ein Regler mit Raster. <see cref="StepSize"/> legt fest, wie fein
/// eine Bewertung ausfaellt — ein ganzer Schritt zeigt ganze Sterne, ein halber und darunter
/// Bruchstuecke. <see cref="IsClearEnabled"/> erlaubt es, die Bewertung wieder auf null zu setzen.
/// <see cref="IsDirectionReversed"/> laeuft die Sterne von rechts nach links.
/// </summary>
[AblageVorgabe("Rating=\"3\"")]
[DefaultEvent(nameof(RatingChanged))]
public class RatingBar : Control
{
    /// <summary>Die hoechste erlaubte Zahl der Sterne.</summary>
    public const int MaxSterne = 100;

    /// <summary>Kantenlaenge der Sternsymbole in ihren eigenen Einheiten.</summary>
    private const double Symbol = 16d;

    /// <summary>Wie viele Sterne der Balken traegt.</summary>
    public static readonly WellavikProperty<int> NumStarsProperty =
        WellavikProperty.Register<RatingBar, int>(nameof(NumStars), new PropertyMetadata<int>(5)
        {
            Begrenzung = static (_, w) =>
            {
                if (w is < 1 or > MaxSterne)
                    throw new ArgumentOutOfRangeException(nameof(NumStars), w,
                        $"1 bis {MaxSterne} Sterne.");
                return w;
            },
            Geaendert = static (o, _, _) => ((RatingBar)o).GrenzeGeaendert(),
        });

    /// <summary>Der Wert, er folgt der Schrittweite.</summary>
    public static readonly WellavikProperty<double> RatingProperty =
        WellavikProperty.Register<RatingBar, double>(nameof(Rating), new PropertyMetadata<double>(0d)
        {
            Begrenzung = static (o, w) => ((RatingBar)o).Gerundet(w),
            Geaendert = static (o, alt, neu) => ((RatingBar)o).WertGeaendert(alt, neu),
        });

    /// <summary>Wie groß ein Schritt ist — ganze Sterne, halbe, Zehntel.</summary>
    public static readonly WellavikProperty<double> StepSizeProperty =
        WellavikProperty.Register<RatingBar, double>(nameof(StepSize), new PropertyMetadata<double>(1d)
        {
            Validierung = static w => double.IsFinite(w) && w > 0,
            Geaendert = static (o, _, _) => ((RatingBar)o).GrenzeGeaendert(),
        });

    /// <summary>Nur anzeigen, nicht bewerten.</summary>
    public static readonly WellavikProperty<bool> IsIndicatorProperty =
        WellavikProperty.Register<RatingBar, bool>(nameof(IsIndicator), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, neu) => ((RatingBar)o).AnzeigeGeaendert(neu),
        });

    /// <summary>Ob die Bewertung wieder auf null zurueckgesetzt werden darf.</summary>
    public static readonly WellavikProperty<bool> IsClearEnabledProperty =
        WellavikProperty.Register<RatingBar, bool>(nameof(IsClearEnabled), new PropertyMetadata<bool>(true));

    /// <summary>Die Sterne laufen von rechts nach links.</summary>
    public static readonly WellavikProperty<bool> IsDirectionReversedProperty =
        WellavikProperty.Register<RatingBar, bool>(nameof(IsDirectionReversed), new PropertyMetadata<bool>(false)
        {
            Geaendert = static (o, _, _) => ((RatingBar)o).InvalidateVisual(),
        });

    /// <summary>Die wiederverwendete Instanz der Ereignisdaten.</summary>
    private RatingChangedEventArgs? _args;

    /// <summary>Ob gerade ein Ereigniswurf laeuft — der Wiedereintrittsschutz.</summary>
    private bool _meldet;

    /// <summary>Ob <see cref="Rating"/> gerade vom Benutzer gesetzt wird.</summary>
    private bool _vomBenutzer;

    /// <summary>Welcher Zeiger gerade ein Auswaehlen zieht — immer hoechstens einer.</summary>
    private uint? _zeiger;

    /// <summary>Der Wert beim Druecken, Grundlage der Loeschprobe.</summary>
    private double _startWert;

    /// <summary>Ob ein Loslassen auf dem Anfangswert die Bewertung loescht.</summary>
    private bool _loeschen;

    /// <summary>Wo der Zeiger gerade steht; <c>NaN</c> ohne Zeiger innen.</summary>
    private double _vorschau = double.NaN;

    static RatingBar()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RatingBar), UIElement.PointerPressedEvent,
            new RoutedEventHandler<PointerEventArgs>(static (s, e) => ((RatingBar)s).Gedrueckt(e)), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RatingBar), UIElement.PointerMovedEvent,
            new RoutedEventHandler<PointerEventArgs>(static (s, e) => ((RatingBar)s).Bewegt(e)), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RatingBar), UIElement.PointerReleasedEvent,
            new RoutedEventHandler<PointerEventArgs>(static (s, e) => ((RatingBar)s).Losgelassen(e)), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RatingBar), UIElement.PointerExitedEvent,
            new RoutedEventHandler<PointerEventArgs>(static (s, _) => ((RatingBar)s).SetzeVorschau(double.NaN)), false);
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(RatingBar), UIElement.PointerCaptureLostEvent,
            new RoutedEventHandler<PointerEventArgs>(static (s, e) => ((RatingBar)s).FangVerloren(e)), false);
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(RatingBar), UIElement.KeyDownEvent,
            new RoutedEventHandler<KeyEventArgs>(static (s, e) => ((RatingBar)s).Taste(e)), false);
    }

    public RatingBar()
    {
        Focusable = true;
        Automation.Rolle = AutomationRolle.Schieberegler;
        Automation.Aktionen = AutomationAktionen.WertSetzen;
        SetValue(RatingProperty, 0d, Vorrang.Festlegung);
    }

    /// <summary>Wenn sich die Bewertung aendert.</summary>
    public event EventHandler<RatingChangedEventArgs>? RatingChanged;

    /// <summary>
    /// Wie viele Sterne der Balken traegt.
    /// </summary>
    public int NumStars
    {
        get => GetValue(NumStarsProperty);
        set => SetValue(NumStarsProperty, value);
    }

    /// <summary>
    /// Die Bewertung, auf die Schrittweite gerundet.
    /// </summary>
    public double Rating
    {
        get => GetValue(RatingProperty);
        set => SetValue(RatingProperty, value);
    }

    /// <summary>
    /// Schrittweite.
    /// </summary>
    public double StepSize
    {
        get => GetValue(StepSizeProperty);
        set => SetValue(StepSizeProperty, value);
    }

    /// <summary>Bewerten abschalten.</summary>
    public bool IsIndicator
    {
        get => GetValue(IsIndicatorProperty);
        set => SetValue(IsIndicatorProperty, value);
    }

    /// <summary>Auf 0 zuruecksetzen erlaubt?</summary>
    public bool IsClearEnabled
    {
        get => GetValue(IsClearEnabledProperty);
        set => SetValue(IsClearEnabledProperty, value);
    }

    /// <summary>Sterne umkehren.</summary>
    public bool IsDirectionReversed
    {
        get => GetValue(IsDirectionReversedProperty);
        set => SetValue(IsDirectionReversedProperty, value);
    }

    /// <summary>
    /// Wo der Zeiger gerade steht, in denselben Schritten wie <see cref="Rating"/>;
    /// <c>NaN</c> ohne Zeiger innen.
    /// </summary>
    public double Vorschau => _vorschau;

    /// <summary>
    /// Groesse eines Sterns aus dem Thema, sonst 20; begrenzt auf 1 bis 200.
    /// </summary>
    public double Sterngroesse => Math.Clamp(FindResource(ThemeMasse.BewertungGroesse, 20d), 1, 200);

    /// <summary>
    /// Abstand zwischen den Sternen aus dem Thema, sonst 4; begrenzt auf 0 bis 100.
    /// </summary>
    public double Sternabstand => Math.Clamp(FindResource(ThemeMasse.BewertungAbstand, 4d), 0, 100);

    /// <inheritdoc/>
    protected override UI.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new RatingBarAutomationPeer(this);

    /// <summary>
    /// Rundet auf das Raster der <see cref="StepSize"/> und klemmt auf den Bereich von 0 bis
    /// <see cref="NumStars"/>. Haelften werden von null weg gerundet; ein nicht endlicher Wert wird 0.
    /// </summary>
    private double Gerundet(double wert)
    {
        if (!double.IsFinite(wert)) return 0;
        double schritt = StepSize;
        wert = Math.Round(wert / schritt, MidpointRounding.AwayFromZero) * schritt;
        return Math.Clamp(wert, 0, NumStars);
    }

    private void GrenzeGeaendert()
    {
        CoerceValue(RatingProperty);
        InvalidateMeasure();
        InvalidateVisual();
    }

    private void AnzeigeGeaendert(bool nurAnzeige)
    {
        Focusable = !nurAnzeige;
        SetzeVorschau(double.NaN);
    }

    /// <summary>
    /// Setzt die Bewertung als Eingabe des Benutzers, sodass <see cref="RatingChanged"/> sie
    /// als solche meldet.
    /// </summary>
    internal void SetzeVomBenutzer(double wert)
    {
        bool zuvor = _vomBenutzer;
        _vomBenutzer = true;
        try
        {
            Rating = wert;
        }
        finally
        {
            _vomBenutzer = zuvor;
        }
    }

    private void WertGeaendert(double alt, double neu)
    {
        InvalidateVisual();
        // Die gemerkte Instanz, solange kein Aufruf laeuft; im Wiedereintritt eine frische.
        RatingChangedEventArgs e;
        if (!_meldet)
        {
            e = _args ??= new RatingChangedEventArgs();
        }
        else
        {
            e = new RatingChangedEventArgs();
        }
        e.OldRating = alt;
        e.NewRating = neu;
        e.FromUser = _vomBenutzer;

        bool zuvor = _meldet;
        _meldet = true;
        try
        {
            RatingChanged?.Invoke(this, e);
        }
        finally
        {
            _meldet = zuvor;
        }
    }

    private void SetzeVorschau(double wert)
    {
        if (wert.Equals(_vorschau)) return;
        _vorschau = wert;
        InvalidateVisual();
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        double g = Sterngroesse;
        double a = Sternabstand;
        Thickness rand = Padding;
        return new Size(NumStars * g + (NumStars - 1) * a + rand.Left + rand.Right,
                        g + rand.Top + rand.Bottom);
    }

    /// <summary>Die linke Kante des Sterns <paramref name="i"/>, in Laufrichtung gezaehlt.</summary>
    private double SternX(int i, double g, double a) =>
        IsDirectionReversed ? Bounds.Width - Padding.Right - (i + 1) * g - i * a
                            : Padding.Left + i * (g + a);

    /// <summary>
    /// Der Wert unter der Stelle — auf den naechsten Schritt aufgerundet, mindestens ein
    /// Schritt und hoechstens <see cref="NumStars"/>. Bei umgekehrter Richtung wird von
    /// rechts gemessen.
    /// </summary>
    public double WertBei(Point lokal)
    {
        double g = Sterngroesse;
        double a = Sternabstand;
        double x = IsDirectionReversed ? Bounds.Width - Padding.Right - lokal.X
                                       : lokal.X - Padding.Left;
        if (!double.IsFinite(x)) return StepSize;
        int stern = (int)Math.Clamp(Math.Floor(x / (g + a)), 0, NumStars - 1);
        double anteil = Math.Clamp((x - stern * (g + a)) / g, 0, 1);
        double schritt = StepSize;
        // Der kleinste Wert unter dem Zeiger ist ein Schritt; auf 0 kommt man nur ueber das Loeschen.
        return Math.Clamp(Math.Ceiling((stern + anteil) / schritt - 1e-9) * schritt,
                          schritt, NumStars);
    }

    /// <inheritdoc />
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double g = Sterngroesse;
        double a = Sternabstand;
        double eins = g / Symbol;
        double oben = Padding.Top + Math.Max(0, (Bounds.Height - Padding.Top - Padding.Bottom - g) / 2);

        bool vorschau = !double.IsNaN(_vorschau);
        double wert = vorschau ? _vorschau : Rating;
        Brush leer = FindResource<Brush>(ThemeFarben.BewertungLeer, null) ?? TextElement.WirksamerVordergrund(this);
        Brush farbe = IsEnabled
            ? vorschau ? FindResource<Brush>(ThemeFarben.BewertungVorschau, null)
                         ?? FindResource<Brush>(ThemeFarben.BewertungStern, null)
                       : FindResource<Brush>(ThemeFarben.BewertungStern, null)
            : FindResource<Brush>(ThemeFarben.BewertungAus, null);
        farbe ??= TextElement.WirksamerVordergrund(this);

        for (int i = 0; i < NumStars; i++)
        {
            double x = SternX(i, g, a);
            dc.PushTransform(new Matrix(eins, 0, 0, eins, x, oben));
            dc.DrawGeometry(leer, null, Symbole.SternUmriss);
            double anteil = Math.Clamp(wert - i, 0, 1);
            if (anteil >= 1)
            {
                dc.DrawGeometry(farbe, null, Symbole.Stern);
            }
            else if (anteil > 0)
            {
                // Den angefangenen Stern nur zum Teil fuellen, von der Laufrichtung her.
                double breite = Symbol * anteil;
                dc.PushClip(IsDirectionReversed
                    ? new Rect(Symbol - breite, 0, breite, Symbol)
                    : new Rect(0, 0, breite, Symbol));
                dc.DrawGeometry(farbe, null, Symbole.Stern);
                dc.Pop();
            }
            dc.Pop();
        }

        if (IsFocusVisible)
        {
            Brush? ring = FindResource<Brush>(ThemeFarben.FokusAussen, null);
            if (ring is not null)
                dc.DrawRoundedRectangle(null, new Pen(ring, 2),
                    new Rect(1, 1, Math.Max(Bounds.Width - 2, 0), Math.Max(Bounds.Height - 2, 0)),
                    4d, 4d);
        }
    }

    private bool Innen(Point lokal) =>
        lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    // ───────────── Eingabe ─────────────

    private void Gedrueckt(PointerEventArgs e)
    {
        if (e.Handled || IsIndicator || !IsEnabled
            || e.GeaenderteTaste != ZeigerTasten.Links || _zeiger is not null)
            return;
        e.Handled = true;
        Focus();
        if (!CapturePointer(e.ZeigerId)) return;
        _zeiger = e.ZeigerId;
        _startWert = Rating;
        SetzeVorschau(double.NaN);
        double wert = WertBei(e.PositionIn(this));
        _loeschen = IsClearEnabled && wert == Rating;
        // Ein Druck auf den aktuellen Wert loescht erst beim Loslassen.
        if (!_loeschen) SetzeVomBenutzer(wert);
    }

    private void Bewegt(PointerEventArgs e)
    {
        if (IsIndicator) return;
        if (_zeiger == e.ZeigerId)
        {
            e.Handled = true;
            Point lokal = e.PositionIn(this);
            if (!Innen(lokal))
            {
                SetzeVomBenutzer(_startWert);
                return;
            }
            double wert = WertBei(lokal);
            // Solange der Zeiger auf dem Anfangswert bleibt, bleibt das Loeschen vorgemerkt.
            if (_loeschen && wert == _startWert) return;
            _loeschen = false;
            SetzeVomBenutzer(wert);
            return;
        }
        if (_zeiger is null) SetzeVorschau(Innen(e.PositionIn(this)) ? WertBei(e.PositionIn(this)) : double.NaN);
    }

    private void Losgelassen(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId || e.GeaenderteTaste != ZeigerTasten.Links) return;
        e.Handled = true;
        Point lokal = e.PositionIn(this);
        _zeiger = null;
        ReleasePointerCapture(e.ZeigerId);
        if (!Innen(lokal)) SetzeVomBenutzer(_startWert);
        else if (_loeschen && WertBei(lokal) == _startWert) SetzeVomBenutzer(0);
        _loeschen = false;
    }

    private void FangVerloren(PointerEventArgs e)
    {
        if (_zeiger != e.ZeigerId) return;
        _zeiger = null;
        _loeschen = false;
    }

    private void Taste(KeyEventArgs e)
    {
        Key taste = Schreibrichtung.Waagrecht(this, e.Key);
        if (e.Handled || IsIndicator || !IsEnabled || e.Modifikatoren != ModifierKeys.None) return;
        double schritt = StepSize;
        double? wert = taste switch
        {
            // Im Lauf mit der Achse: ein Stern weiter rechts ist bei gespiegelten Sternen ein
            // kleinerer Wert.
            Key.Up or Key.Right => Rating + (IsDirectionReversed && taste == Key.Right ? -schritt : schritt),
            Key.Down or Key.Left => Rating - (IsDirectionReversed && taste == Key.Left ? -schritt : schritt),
            Key.Home => IsClearEnabled ? 0 : schritt,
            Key.End => NumStars,
            >= Key.D0 and <= Key.D9 => Ziffer(taste - Key.D0),
            >= Key.NumPad0 and <= Key.NumPad9 => Ziffer(taste - Key.NumPad0),
            _ => double.NaN,
        };
        if (wert is not { } wertZeile || double.IsNaN(wertZeile)) return;
        e.Handled = true;
        // Ohne IsClearEnabled fuehren die Pfeiltasten nicht unter einen Schritt.
        if (taste is Key.Left or Key.Up or Key.Right or Key.Down && !IsClearEnabled)
            wertZeile = Math.Max(wertZeile, schritt);
        SetzeVomBenutzer(wertZeile);
    }

    /// <summary>Die Ziffertaste <paramref name="ziffer"/>; die 0 gilt nur mit <see cref="IsClearEnabled"/>.</summary>
    private double? Ziffer(int ziffer)
    {
        if (ziffer == 0) return IsClearEnabled ? 0 : null;
        return ziffer <= NumStars ? ziffer : null;
    }

    /// <summary>Der Wert fuer die Bedienungshilfe.</summary>
    internal string Wertetext()
    {
        double wert = Rating;
        if (wert <= 0) return Standardtexte.Text(Standardtext.KeineBewertung);
        string zahl = wert.ToString("0.##", CultureInfo.InvariantCulture);
        if (Standardtexte.Sprache != "en")
            zahl = zahl.Replace('.', ',');
        return string.Format(CultureInfo.InvariantCulture,
            Standardtexte.Text(Standardtext.SterneVon), zahl, NumStars);
    }
}
