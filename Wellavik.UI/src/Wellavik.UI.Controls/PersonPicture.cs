namespace Wellavik.UI.Controls;

using System.Globalization;
using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

/// <summary>
/// Rundes Bild einer Person oder einer Gruppe, optional mit Abzeichen rechts oben in der Akzentfarbe.
/// Ohne Bild erscheinen Initialen auf einer gedrückten Fläche, bei einer Gruppe das Gruppensymbol
/// in Sekundärfarbe.
/// </summary>
public class PersonPicture : FrameworkElement
{
    /// <summary>Standarddurchmesser in DIU: 100 DIU.</summary>
    public const double StandardGroesse = 100;

    /// <summary>Anzeigename: Bezeichnung und automatisch abgeleitete Initialen.</summary>
    public static readonly WellavikProperty<string> DisplayNameProperty = Text(nameof(DisplayName));
    /// <summary>Vorgabe der Initialen; ist sie leer, leitet das Bild sie aus dem Anzeigenamen ab.</summary>
    public static readonly WellavikProperty<string> InitialsProperty = Text(nameof(Initials));
    /// <summary>Vorgabe des Abzeichentexts; ist er leer, wird die Zahl angezeigt.</summary>
    public static readonly WellavikProperty<string> BadgeTextProperty = Text(nameof(BadgeText));

    /// <summary>Zahl für das Abzeichen; Null zeigt kein Abzeichen, mehr als 99 zeigt sich als 99+.</summary>
    public static readonly WellavikProperty<int> BadgeNumberProperty = WellavikProperty.Register<PersonPicture, int>(
        nameof(BadgeNumber), new PropertyMetadata<int>(0)
        {
            Validierung = n => n >= 0,
            Geaendert = static (o, _, _) => ((PersonPicture)o).Aktualisiere()
        });

    /// <summary>Das Bild der Person; ohne Bild tritt das Surrogat ein.</summary>
    public static readonly WellavikProperty<ImageSource?> ProfilePictureProperty = WellavikProperty.Register<PersonPicture, ImageSource?>(
        nameof(ProfilePicture), new PropertyMetadata<ImageSource?>(null) { Geaendert = static (o, _, _) => ((PersonPicture)o).Aktualisiere() });

    /// <summary>Gruppe statt Person: ohne Bild erscheint das Gruppensymbol an Stelle der Initialen.</summary>
    public static readonly WellavikProperty<bool> IsGroupProperty = WellavikProperty.Register<PersonPicture, bool>(
        nameof(IsGroup), new PropertyMetadata<bool>(false) { Geaendert = static (o, _, _) => ((PersonPicture)o).Aktualisiere() });

    private readonly TextBlock _initialen = new() { IsHitTestVisible = false };
    private readonly TextBlock _abzeichen = new() { IsHitTestVisible = false };

    public PersonPicture()
    {
        Automation.Rolle = AutomationRolle.Bild;
        _initialen.SetValue(TextElement.FontWeightProperty, 600);
        AddVisualChild(_initialen);
        AddVisualChild(_abzeichen);
        // Runs once with the defaults, so ShownInitials, ShownBadge and the automation name are
        // set before any property changes.
        Aktualisiere();
    }

    /// <summary>Anzeigename der Person oder der Gruppe.</summary>
    public string DisplayName
    {
        get => GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    /// <summary>Initialen als Vorgabe; leer – der Anzeigename gibt sie vor.</summary>
    public string Initials
    {
        get => GetValue(InitialsProperty);
        set => SetValue(InitialsProperty, value);
    }

    /// <summary>Bild der Person; es wird kreisrund beschnitten.</summary>
    public ImageSource? ProfilePicture
    {
        get => GetValue(ProfilePictureProperty);
        set => SetValue(ProfilePictureProperty, value);
    }

    /// <summary>Gruppendarstellung: das Gruppensymbol tritt an die Stelle der Initialen.</summary>
    public bool IsGroup
    {
        get => GetValue(IsGroupProperty);
        set => SetValue(IsGroupProperty, value);
    }

    /// <inheritdoc cref="BadgeNumberProperty"/>
    public int BadgeNumber
    {
        get => GetValue(BadgeNumberProperty);
        set => SetValue(BadgeNumberProperty, value);
    }

    /// <inheritdoc cref="BadgeTextProperty"/>
    public string BadgeText
    {
        get => GetValue(BadgeTextProperty);
        set => SetValue(BadgeTextProperty, value);
    }

    /// <summary>Die Initialen, wie das Bild sie zuletzt ableitete; leer bei Bild oder Gruppe.</summary>
    public string ShownInitials => _initialen.Text ?? "";

    /// <summary>Der Abzeichentext, wie das Bild ihn zuletzt ableitete; leer ohne Abzeichen.</summary>
    public string ShownBadge => _abzeichen.Text ?? "";

    /// <summary>
    /// Initialen aus einem Namen: aus dem ersten und dem letzten Wort zwei Großbuchstaben,
    /// aus einem einzigen Wort einer, sonst leer.
    /// </summary>
    public static string InitialenAus(string? name)
    {
        // Splits on spaces only. Words not starting with a letter or digit are dropped, so "(Anna)
        // Berg" gives "B". Trimmed empty entries are removed, so w[0] always exists.
        string[] worte = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        if (worte.Length == 0)
        {
            return "";
        }
        string erster = char.ToUpperInvariant(worte[0][0]).ToString();
        // "anna maria berg" gives "AB", "anna" gives "A", and null or blank gives "".
        return worte.Length == 1 ? erster : erster + char.ToUpperInvariant(worte[^1][0]).ToString();
    }

    private void Aktualisiere()
    {
        Automation.Name = DisplayName;
        // A picture or group always hides the initials. Explicit Initials take precedence over
        // those derived from DisplayName.
        _initialen.Text = ProfilePicture is not null || IsGroup
            ? ""
            : !string.IsNullOrEmpty(Initials) ? Initials : InitialenAus(DisplayName);
        // BadgeText takes precedence over the number. With no text, 150 shows "99+", 7 shows "7"
        // in the current culture, and 0 shows no badge. Negative numbers are refused by the
        // property's validation.
        _abzeichen.Text = !string.IsNullOrEmpty(BadgeText)
            ? BadgeText
            : BadgeNumber > 99 ? "99+"
            : BadgeNumber > 0 ? BadgeNumber.ToString(CultureInfo.CurrentCulture)
            : "";
        // New text can change the text blocks' desired sizes, so both measure and render are
        // invalidated.
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Starts at 100 and shrinks to each finite side, so 80×∞ gives 80 and ∞×∞ gives 100. Negative
    /// space yields 0.
    /// </summary>
    private double Durchmesser(Size platz)
    {
        double durchmesser = StandardGroesse;
        if (double.IsFinite(platz.Width))
        {
            durchmesser = Math.Min(durchmesser, platz.Width);
        }
        if (double.IsFinite(platz.Height))
        {
            durchmesser = Math.Min(durchmesser, platz.Height);
        }
        return Math.Max(0, durchmesser);
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        double durchmesser = Durchmesser(verfuegbar);
        // Font sizes scale with the diameter: 40 and 14 at 100. The floor of 1 keeps the size
        // valid at diameter 0.
        TextElement.SetFontSize(_initialen, Math.Max(1, durchmesser * 0.4));
        TextElement.SetFontSize(_abzeichen, Math.Max(1, durchmesser * 0.14));
        // Measured without limits, so text is never wrapped by the circle and may exceed it.
        _initialen.Measure(Size.Unendlich);
        _abzeichen.Measure(Size.Unendlich);
        return new Size(durchmesser, durchmesser);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // The smaller side keeps the circle round in a non-square slot. The circle sits at the
        // top-left, not centred.
        double durchmesser = Math.Min(endgroesse.Width, endgroesse.Height);
        Size initialen = _initialen.DesiredSize;
        // Centred in the circle. Text wider than the circle gets a negative offset.
        _initialen.Arrange(new Rect((durchmesser - initialen.Width) / 2, (durchmesser - initialen.Height) / 2, initialen.Width, initialen.Height));
        (Point ort, double groesse) = Abzeichen(durchmesser);
        Size abzeichen = _abzeichen.DesiredSize;
        _abzeichen.Arrange(new Rect(ort.X + (groesse - abzeichen.Width) / 2, ort.Y + (groesse - abzeichen.Height) / 2, abzeichen.Width, abzeichen.Height));
        return endgroesse;
    }

    /// <summary>Lage und Durchmesser des Abzeichens rechts oben.</summary>
    private static (Point Ort, double Groesse) Abzeichen(double durchmesser)
        => (new Point(durchmesser * 0.68, 0), durchmesser * 0.32);

    protected override void OnRender(DrawingContext dc)
    {
        double durchmesser = Math.Min(Bounds.Width, Bounds.Height);
        double radius = durchmesser / 2;
        Point mitte = new(radius, radius);
        if (ProfilePicture is { } bild)
        {
            dc.PushClip(Kreis(mitte, radius));
            dc.DrawImage(bild, new Rect(0, 0, durchmesser, durchmesser));
            dc.Pop();
        }
        else
        {
            // Falls back to a grey fill if the theme lacks the pressed-surface brush.
            Brush flaeche = this.FindResource<Brush>(ThemeFarben.FlaecheGedrueckt)
                ?? new SolidColorBrush(Color.FromRgb(200, 200, 200));
            dc.DrawEllipse(flaeche, null, mitte, radius, radius);
            if (IsGroup)
            {
                Gruppe(dc, this.FindResource<Brush>(ThemeFarben.TextSekundaer), durchmesser);
            }
        }
        // The accent circle is drawn only when a badge text was derived. The text block is a child
        // and renders on its own.
        if (ShownBadge.Length > 0)
        {
            (Point ort, double groesse) = Abzeichen(durchmesser);
            dc.DrawEllipse(this.FindResource<Brush>(ThemeFarben.Akzent), null,
                new Point(ort.X + groesse / 2, ort.Y + groesse / 2), groesse / 2, groesse / 2);
        }
        // Brushes are looked up on every render, so text colours follow the current theme
        // resources.
        _initialen.Foreground = this.FindResource<Brush>(ThemeFarben.Text);
        _abzeichen.Foreground = this.FindResource<Brush>(ThemeFarben.TextAufAkzent);
    }

    /// <summary>Ein Kreis aus vier Bézierbögen.</summary>
    private static PathGeometry Kreis(Point m, double r)
    {
        // Invariant culture keeps a dot as decimal separator in the path text whatever the current
        // culture. Values are rounded to three decimals.
        static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        // 0.5523 is the usual cubic Bézier factor for a quarter circle. For r = 50, k ≈ 27.6.
        double k = r * 0.5523;
        return PathGeometry.Parse(
            $"M{F(m.X - r)} {F(m.Y)}" +
            $"C{F(m.X - r)} {F(m.Y - k)} {F(m.X - k)} {F(m.Y - r)} {F(m.X)} {F(m.Y - r)}" +
            $"C{F(m.X + k)} {F(m.Y - r)} {F(m.X + r)} {F(m.Y - k)} {F(m.X + r)} {F(m.Y)}" +
            $"C{F(m.X + r)} {F(m.Y + k)} {F(m.X + k)} {F(m.Y + r)} {F(m.X)} {F(m.Y + r)}" +
            $"C{F(m.X - k)} {F(m.Y + r)} {F(m.X - r)} {F(m.Y + k)} {F(m.X - r)} {F(m.Y)}Z");
    }

    /// <summary>Das Gruppensymbol: zwei Köpfe mit Schultern auf einem Raster von 16 Einheiten.</summary>
    private static void Gruppe(DrawingContext dc, Brush pinsel, double d)
    {
        // The grid unit is a sixteenth of the diameter. At d = 100, e = 6.25 and the left head has
        // radius 12.5 at (37.5, 40.625).
        double e = d / 16;
        dc.DrawEllipse(pinsel, null, new Point(6 * e, 6.5 * e), 2 * e, 2 * e);
        dc.DrawRoundedRectangle(pinsel, null, new Rect(3 * e, 9.2 * e, 6 * e, 3.3 * e), 1.6 * e, 1.6 * e);
        dc.DrawEllipse(pinsel, null, new Point(10.8 * e, 7 * e), 1.7 * e, 1.7 * e);
        dc.DrawRoundedRectangle(pinsel, null, new Rect(9.6 * e, 9.6 * e, 4.4 * e, 2.9 * e), 1.4 * e, 1.4 * e);
    }

    /// <summary>
    /// Null is coerced to "", so the string properties never return null.
    /// </summary>
    private static WellavikProperty<string> Text(string name)
        => WellavikProperty.Register<PersonPicture, string>(name, new PropertyMetadata<string>("")
        {
            Begrenzung = static (_, w) => w ?? "",
            Geaendert = static (o, _, _) => ((PersonPicture)o).Aktualisiere()
        });
}
