using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>Packt seinen Inhalt in die Fugen, die das Fenster freilässt - die Notch vor allem, aber auch die Home-Leiste am Boden.
/// Ein Bereich ohne Einzüge macht nichts: die Fugen sind dann 0, der Inhalt nimmt den ganzen Platz ein.</summary>
[Wellavik.UI.Markup.ContentProperty("Child")]
public class SichererBereich : FrameworkElement
{
    private static readonly WellavikPropertyKey<Thickness> EinzuegeKey = WellavikProperty.RegisterAttachedReadOnly<SichererBereich, Thickness>(
        "Einzuege", new PropertyMetadata<Thickness>(default) { Inherits = true, Geaendert = (o, _, _) => (o as SichererBereich)?.Neuberechnen() });

    /// <summary>Die geerbten Fugen, die am Inhalt ankommen.</summary>
    public static readonly WellavikProperty<Thickness> EinzuegeProperty = EinzuegeKey.Property;

    /// <summary>Liest die Fugen, die am <paramref name="element"/> ankommen.</summary>
    public static Thickness GetEinzuege(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(EinzuegeProperty);
    }

    /// <summary>Die Fugen, die an diesem Bezirk freibleiben - die Notch vor allem, oder beide Ränder des Bildschirms; was innerhalb bleibt, legt der Inhalt eine Schicht tiefer auf eigene Einzüge.</summary>
    public static readonly WellavikProperty<Kanten> KantenProperty = WellavikProperty.Register<SichererBereich, Kanten>(
        nameof(Kanten), new PropertyMetadata<Kanten>(Kanten.Alle) { Validierung = k => (byte)k <= 15, Geaendert = (o, _, _) => ((SichererBereich)o).Neuberechnen() });

    /// <summary>Ob der Sicherheitsbereich an physischen Fenster-Kanten hängt; eine Änderung meldet sich bei der Fensterwurzel.</summary>
    public static readonly WellavikProperty<bool> RandZuRandProperty = WellavikProperty.RegisterAttached<SichererBereich, bool>(
        "RandZuRand", new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => FensterwurzelVon(o)?.EinzuegeGeaendert() });

    /// <summary>Liest, ob der <paramref name="element"/>-Sicherheitsbereich an physischen Fenster-Kanten hängt.</summary>
    public static bool GetRandZuRand(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(RandZuRandProperty);
    }

    /// <summary>Setzt, ob der <paramref name="element"/>-Sicherheitsbereich an physischen Fenster-Kanten hängt.</summary>
    public static void SetRandZuRand(UIElement element, bool wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(RandZuRandProperty, wert);
    }

    /// <summary>Die Anpassung, wenn eine Bildschirmtastatur eingeblendet wird. Standard: verkleinern.</summary>
    public static readonly WellavikProperty<TastaturAnpassung> TastaturAnpassungProperty = WellavikProperty.RegisterAttached<SichererBereich, TastaturAnpassung>(
        nameof(TastaturAnpassung), new PropertyMetadata<TastaturAnpassung>(TastaturAnpassung.Verkleinern) { Validierung = a => (byte)a <= 2, Geaendert = (o, _, _) => FensterwurzelVon(o)?.EinzuegeGeaendert() });

    /// <summary>Liest die <see cref="TastaturAnpassung"/> des <paramref name="element"/>-Sicherheitsbereichs.</summary>
    public static TastaturAnpassung GetTastaturAnpassung(UIElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(TastaturAnpassungProperty);
    }

    /// <summary>Setzt die <see cref="TastaturAnpassung"/> am <paramref name="element"/>-Sicherheitsbereich.</summary>
    public static void SetTastaturAnpassung(UIElement element, TastaturAnpassung wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(TastaturAnpassungProperty, wert);
    }

    /// <summary>Die Fugen, die an diesem Bezirk freibleiben - Maske über den geerbten Einzügen; was an nicht gewählten Kanten
    /// bleibt, steht dem Inhalt zu.</summary>
    public Kanten Kanten
    {
        get => GetValue(KantenProperty);
        set => SetValue(KantenProperty, value);
    }

    private UIElement? _kind;

    /// <summary>Der eine Inhalt — der Bereich ist ein Rahmen, der einen Platz hält, mehr nicht.</summary>
    public UIElement? Child
    {
        get => _kind;
        set
        {
            PruefeZugriff();
            if (ReferenceEquals(value, _kind))
            {
                return;
            }

            if (value is not null)
            {
                AddVisualChild(value);
            }

            var alter = _kind;
            _kind = value;
            if (alter is not null)
            {
                alter.ClearValue(EinzuegeKey);
                RemoveVisualChild(alter);
            }

            InvalidateMeasure();
            Neuberechnen();
        }
    }

    /// <summary>Die Fugen, die der Bereich gerade nimmt - aus den geerbten Einzügen, nach der Kanten-Wahl.</summary>
    public Thickness Einrueckung => Maske(GetValue(EinzuegeProperty), Kanten);

    private Thickness _gemessen;

    private static Fensterwurzel? FensterwurzelVon(WellavikObject o) => (o as Visual)?.VisualParent as Fensterwurzel;

    private void Neuberechnen()
    {
        var fugen = GetValue(EinzuegeProperty);
        Thickness gemessen = Maske(fugen, Kanten);
        if (gemessen != _gemessen)
        {
            InvalidateMeasure();
        }

        if (_kind is not null)
        {
            _kind.SetValue(EinzuegeKey, Abzug(fugen, gemessen));
        }
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        Thickness fugen = Einrueckung;
        _gemessen = fugen;
        if (_kind is null)
        {
            return new Size(fugen.Waagrecht, fugen.Senkrecht);
        }

        _kind.Measure(new Size(Math.Max(0, verfuegbar.Width - fugen.Waagrecht), Math.Max(0, verfuegbar.Height - fugen.Senkrecht)));

        return new Size(_kind.DesiredSize.Width + fugen.Waagrecht, _kind.DesiredSize.Height + fugen.Senkrecht);
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Thickness fugen = Einrueckung;
        _kind?.Arrange(new Rect(fugen.Left, fugen.Top, Math.Max(0, endgroesse.Width - fugen.Waagrecht), Math.Max(0, endgroesse.Height - fugen.Senkrecht)));
        return endgroesse;
    }

    /// <summary>Die <paramref name="kanten"/>, die nicht gewählt wurden, rücken auf null - was innerhalb bleibt, legt der
    /// Inhalt eine Schicht tiefer auf eigene Einzüge.</summary>
    internal static Thickness Maske(Thickness t, Kanten kanten) => new Thickness(
        (kanten & Kanten.Links) != 0 ? t.Left : 0,
        (kanten & Kanten.Oben) != 0 ? t.Top : 0,
        (kanten & Kanten.Rechts) != 0 ? t.Right : 0,
        (kanten & Kanten.Unten) != 0 ? t.Bottom : 0);

    /// <summary>Zieht <paramref name="b"/> von <paramref name="a"/> ab - Kante für Kante, nie unter null.</summary>
    internal static Thickness Abzug(Thickness a, Thickness b) => new Thickness(
        Math.Max(0, a.Left - b.Left), Math.Max(0, a.Top - b.Top), Math.Max(0, a.Right - b.Right), Math.Max(0, a.Bottom - b.Bottom));

    /// <summary>Die größere der beiden Fugen, Kante für Kante - die Wahl unter Quellen (Fenster, Bereich).</summary>
    internal static Thickness Groesser(Thickness a, Thickness b) => new Thickness(
        Math.Max(a.Left, b.Left), Math.Max(a.Top, b.Top), Math.Max(a.Right, b.Right), Math.Max(a.Bottom, b.Bottom));

    /// <summary>Nur endliche, nicht-negative Fugen gelten - was anderes wirft die Messung in den Fehler.</summary>
    internal static Thickness Saubere(Thickness t) => new Thickness(Sauber(t.Left), Sauber(t.Top), Sauber(t.Right), Sauber(t.Bottom));

    private static double Sauber(double wert) => double.IsFinite(wert) && wert > 0 ? Math.Min(wert, 100000) : 0;

    /// <summary>Schreibt die verbleibenden Fugen an den <paramref name="kind"/>-Inhalt - siehe <see cref="EinzuegeKey"/>.</summary>
    internal static void SetzeAnKind(UIElement kind, Thickness rest) => kind.SetValue(EinzuegeKey, rest);

    /// <summary>Räumt die Fugen vom <paramref name="kind"/>-Inhalt — wird ein <see cref="Child"/> abgelöst.</summary>
    internal static void LoescheAnKind(UIElement kind) => kind.ClearValue(EinzuegeKey);
}
