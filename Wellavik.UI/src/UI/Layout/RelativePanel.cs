using System.Runtime.CompilerServices;
using Wellavik.UI.Media;

namespace Wellavik.UI.Layout;

/// <summary>
/// Platziert seine Kinder relativ zueinander und zum Panelrand. Die Bezüge bringt das Panel
/// in eine Reihenfolge und löst sie Kind für Kind.
/// </summary>
public class RelativePanel : Panel
{
    /// <summary>Die größte Anzahl Kinder, mit der das Panel arbeitet.</summary>
    public const int MaxKinder = 10000;

    /// <summary>Die sechs Kanten jedes Kindes, in der Reihenfolge der Arten.</summary>
    private const int Kanten = 6;

    /// <summary>Die Kante hat keinen Bezug.</summary>
    private const int KeinBezug = -1;

    /// <summary>Der Bezug ist der Panelrand.</summary>
    private const int PanelKante = -2;

    /// <summary>Je Kind und Achse die beiden Kanten, jeweils als Anteil am Panelmaß und Abstand.</summary>
    private double[] _rahmen = [];

    /// <summary>
    /// Je Kind und Kante der Bezug: die Stelle des Kindes um ein Bit verschoben, das unterste Bit
    /// gesetzt, wenn der Bezug an der gegenüberliegenden Kante ansetzt; sonst PanelKante oder
    /// KeinBezug. Die Kanten eines Kindes liegen in einer Folge.
    /// </summary>
    private int[] _bez = [];

    /// <summary>Die Reihenfolge, in der die Kinder zu lösen sind: jedes nach den Kindern, auf die es sich bezieht.</summary>
    private int[] _folge = [];
    private int[] _keller = [];
    private int[] _schritt = [];

    /// <summary>Die Kinder in einer Folge, von denen die Knoten aus gezählt werden.</summary>
    private UIElement?[] _elemente = [];
    private Dictionary<UIElement, int>? _index;

    /// <summary>Wie viele Kinder zu dieser Messung gezählt wurden.</summary>
    private int _n;

    /// <summary>Ist ein Messen oder ein Anordnen schon im Gang.</summary>
    private bool _laeuft;

    /// <summary>Die Prüfsumme des Kreises, der in der letzten Anordnung gelöst wurde; 0 wenn keiner.</summary>
    private ulong _kreis;

    /// <summary>Die Prüfsumme des Kreises, die zuletzt gemeldet wurde; so wird jeder Kreis nur einmal gemeldet.</summary>
    private ulong _kreisGemeldet;

    /// <summary>Gibt es in der letzten Messung mehr Kinder als die Höchstzahl.</summary>
    private bool _zuViele;

    /// <summary>Die Warnung zu dieser Höchstzahl ist schon gemeldet.</summary>
    private bool _zuVieleGemeldet;

    /// <summary>Wie die Lage zum anderen Rand der Kinder steht.</summary>
    public static readonly WellavikProperty<UIElement?> LeftOfProperty = Bezug("LeftOf");
    public static readonly WellavikProperty<UIElement?> RightOfProperty = Bezug("RightOf");
    public static readonly WellavikProperty<UIElement?> AboveProperty = Bezug("Above");
    public static readonly WellavikProperty<UIElement?> BelowProperty = Bezug("Below");

    /// <summary>Wie die Kante am selben Rand der Kinder steht.</summary>
    public static readonly WellavikProperty<UIElement?> AlignLeftWithProperty = Bezug("AlignLeftWith");
    public static readonly WellavikProperty<UIElement?> AlignRightWithProperty = Bezug("AlignRightWith");
    public static readonly WellavikProperty<UIElement?> AlignTopWithProperty = Bezug("AlignTopWith");
    public static readonly WellavikProperty<UIElement?> AlignBottomWithProperty = Bezug("AlignBottomWith");
    public static readonly WellavikProperty<UIElement?> AlignHorizontalCenterWithProperty = Bezug("AlignHorizontalCenterWith");
    public static readonly WellavikProperty<UIElement?> AlignVerticalCenterWithProperty = Bezug("AlignVerticalCenterWith");

    /// <summary>Wie die Kante am Rand des Panels steht.</summary>
    public static readonly WellavikProperty<bool> AlignLeftWithPanelProperty = Kante("AlignLeftWithPanel");
    public static readonly WellavikProperty<bool> AlignRightWithPanelProperty = Kante("AlignRightWithPanel");
    public static readonly WellavikProperty<bool> AlignTopWithPanelProperty = Kante("AlignTopWithPanel");
    public static readonly WellavikProperty<bool> AlignBottomWithPanelProperty = Kante("AlignBottomWithPanel");
    public static readonly WellavikProperty<bool> AlignHorizontalCenterWithPanelProperty = Kante("AlignHorizontalCenterWithPanel");
    public static readonly WellavikProperty<bool> AlignVerticalCenterWithPanelProperty = Kante("AlignVerticalCenterWithPanel");

    /// <summary>Liest das Kind, links von dem dieses steht; es legt die rechte Kante fest.</summary>
    public static UIElement? GetLeftOf(UIElement element) => Lies(element, LeftOfProperty);

    /// <summary>Setzt das Kind, links von dem dieses steht; es legt die rechte Kante fest.</summary>
    public static void SetLeftOf(UIElement element, UIElement? wert) => Setze(element, LeftOfProperty, wert);

    /// <summary>Liest das Kind, rechts von dem dieses steht; es legt die linke Kante fest.</summary>
    public static UIElement? GetRightOf(UIElement element) => Lies(element, RightOfProperty);

    /// <summary>Setzt das Kind, rechts von dem dieses steht; es legt die linke Kante fest.</summary>
    public static void SetRightOf(UIElement element, UIElement? wert) => Setze(element, RightOfProperty, wert);

    /// <summary>Liest das Kind, über dem dieses steht; es legt die untere Kante fest.</summary>
    public static UIElement? GetAbove(UIElement element) => Lies(element, AboveProperty);

    /// <summary>Setzt das Kind, über dem dieses steht; es legt die untere Kante fest.</summary>
    public static void SetAbove(UIElement element, UIElement? wert) => Setze(element, AboveProperty, wert);

    /// <summary>Liest das Kind, unter dem dieses steht; es legt die obere Kante fest.</summary>
    public static UIElement? GetBelow(UIElement element) => Lies(element, BelowProperty);

    /// <summary>Setzt das Kind, unter dem dieses steht; es legt die obere Kante fest.</summary>
    public static void SetBelow(UIElement element, UIElement? wert) => Setze(element, BelowProperty, wert);

    /// <summary>Lies das Kind, bei dem die linke Kante an derselben Kante liegt.</summary>
    public static UIElement? GetAlignLeftWith(UIElement element) => Lies(element, AlignLeftWithProperty);

    /// <summary>Setzt das Kind, bei dem die linke Kante an derselben Kante liegt.</summary>
    public static void SetAlignLeftWith(UIElement element, UIElement? wert) => Setze(element, AlignLeftWithProperty, wert);

    /// <summary>Lies das Kind, bei dem die rechte Kante an derselben Kante liegt.</summary>
    public static UIElement? GetAlignRightWith(UIElement element) => Lies(element, AlignRightWithProperty);

    /// <summary>Setzt das Kind, bei dem die rechte Kante an derselben Kante liegt.</summary>
    public static void SetAlignRightWith(UIElement element, UIElement? wert) => Setze(element, AlignRightWithProperty, wert);

    /// <summary>Lies das Kind, bei dem die obere Kante an derselben Kante liegt.</summary>
    public static UIElement? GetAlignTopWith(UIElement element) => Lies(element, AlignTopWithProperty);

    /// <summary>Setzt das Kind, bei dem die obere Kante an derselben Kante liegt.</summary>
    public static void SetAlignTopWith(UIElement element, UIElement? wert) => Setze(element, AlignTopWithProperty, wert);

    /// <summary>Lies das Kind, bei dem die untere Kante an derselben Kante liegt.</summary>
    public static UIElement? GetAlignBottomWith(UIElement element) => Lies(element, AlignBottomWithProperty);

    /// <summary>Setzt das Kind, bei dem die untere Kante an derselben Kante liegt.</summary>
    public static void SetAlignBottomWith(UIElement element, UIElement? wert) => Setze(element, AlignBottomWithProperty, wert);

    /// <summary>Lies das Kind, an dessen Mitte die waagerechte Mitte liegt.</summary>
    public static UIElement? GetAlignHorizontalCenterWith(UIElement element) => Lies(element, AlignHorizontalCenterWithProperty);

    /// <summary>Setzt das Kind, an dessen Mitte die waagerechte Mitte liegt.</summary>
    public static void SetAlignHorizontalCenterWith(UIElement element, UIElement? wert) => Setze(element, AlignHorizontalCenterWithProperty, wert);

    /// <summary>Lies das Kind, an dessen Mitte die senkrechte Mitte liegt.</summary>
    public static UIElement? GetAlignVerticalCenterWith(UIElement element) => Lies(element, AlignVerticalCenterWithProperty);

    /// <summary>Setzt das Kind, an dessen Mitte die senkrechte Mitte liegt.</summary>
    public static void SetAlignVerticalCenterWith(UIElement element, UIElement? wert) => Setze(element, AlignVerticalCenterWithProperty, wert);

    /// <summary>Lies, ob die linke Kante am Rand des Panels steht.</summary>
    public static bool GetAlignLeftWithPanel(UIElement element) => Lies(element, AlignLeftWithPanelProperty);

    /// <summary>Setzt, ob die linke Kante am Rand des Panels steht.</summary>
    public static void SetAlignLeftWithPanel(UIElement element, bool wert) => Setze(element, AlignLeftWithPanelProperty, wert);

    /// <summary>Lies, ob die rechte Kante am Rand des Panels steht.</summary>
    public static bool GetAlignRightWithPanel(UIElement element) => Lies(element, AlignRightWithPanelProperty);

    /// <summary>Setzt, ob die rechte Kante am Rand des Panels steht.</summary>
    public static void SetAlignRightWithPanel(UIElement element, bool wert) => Setze(element, AlignRightWithPanelProperty, wert);

    /// <summary>Lies, ob die obere Kante am Rand des Panels steht.</summary>
    public static bool GetAlignTopWithPanel(UIElement element) => Lies(element, AlignTopWithPanelProperty);

    /// <summary>Setzt, ob die obere Kante am Rand des Panels steht.</summary>
    public static void SetAlignTopWithPanel(UIElement element, bool wert) => Setze(element, AlignTopWithPanelProperty, wert);

    /// <summary>Lies, ob die untere Kante am Rand des Panels steht.</summary>
    public static bool GetAlignBottomWithPanel(UIElement element) => Lies(element, AlignBottomWithPanelProperty);

    /// <summary>Setzt, ob die untere Kante am Rand des Panels steht.</summary>
    public static void SetAlignBottomWithPanel(UIElement element, bool wert) => Setze(element, AlignBottomWithPanelProperty, wert);

    /// <summary>Lies, ob die waagerechte Mitte in der Mitte des Panels steht.</summary>
    public static bool GetAlignHorizontalCenterWithPanel(UIElement element) => Lies(element, AlignHorizontalCenterWithPanelProperty);

    /// <summary>Setzt, ob die waagerechte Mitte in der Mitte des Panels steht.</summary>
    public static void SetAlignHorizontalCenterWithPanel(UIElement element, bool wert) => Setze(element, AlignHorizontalCenterWithPanelProperty, wert);

    /// <summary>Lies, ob die senkrechte Mitte in der Mitte des Panels steht.</summary>
    public static bool GetAlignVerticalCenterWithPanel(UIElement element) => Lies(element, AlignVerticalCenterWithPanelProperty);

    /// <summary>Setzt, ob die senkrechte Mitte in der Mitte des Panels steht.</summary>
    public static void SetAlignVerticalCenterWithPanel(UIElement element, bool wert) => Setze(element, AlignVerticalCenterWithPanelProperty, wert);

    /// <inheritdoc />
    protected override Size MeasureOverride(Size verfuegbar)
    {
        if (_laeuft)
        {
            return default;
        }
        _laeuft = true;
        try
        {
            Sammle();
            Loese(verfuegbar.Width, verfuegbar.Height, zielAuswaehlen: true);
            Wunsch(out var breite, out var hoehe);
            return new Size(breite, hoehe);
        }
        finally
        {
            _index?.Clear();
            Array.Clear(_elemente, 0, Math.Min(_n, _elemente.Length));
            _laeuft = false;
        }
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size endgroesse)
    {
        if (_laeuft)
        {
            return endgroesse;
        }
        _laeuft = true;
        try
        {
            using var kinder = NimmKinderStand();
            var n = 0;
            for (var i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is UIElement && n < MaxKinder)
                {
                    n++;
                }
            }
            // Hat sich die Zahl der Kinder seit dem Messen nicht geändert, stehen die Ziele noch.
            var nimmVor = n == _n;
            if (nimmVor)
            {
                Loese(endgroesse.Width, endgroesse.Height, zielAuswaehlen: false);
            }
            var platz = 0;
            for (var i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }
                var stelle = platz++;
                if (nimmVor && stelle < _n)
                {
                    ref var knoten = ref _k[stelle];
                    kind.Arrange(new Rect(knoten.X, knoten.Y, knoten.W, knoten.H));
                    continue;
                }
                // Ohne gelöste Lage liegt das Kind links oben in seiner gewünschten Größe.
                var gewuenscht = kind.DesiredSize;
                kind.Arrange(new Rect(0, 0, gewuenscht.Width, gewuenscht.Height));
            }
        }
        finally
        {
            _laeuft = false;
        }
        MeldeBefunde();
        return endgroesse;
    }

    /// <summary>
    /// Meldet einmal je Kreis, dass die Bezüge einen Kreis bilden, und einmal, dass es mehr
    /// Kinder als die Höchstzahl gibt.
    /// </summary>
    private void MeldeBefunde()
    {
        var neuerKreis = _kreis != 0 && _kreis != _kreisGemeldet;
        var neueGrenze = _zuViele && !_zuVieleGemeldet;
        _kreisGemeldet = _kreis;
        _zuVieleGemeldet = _zuViele;
        if (neuerKreis)
        {
            Anwendung.Melde(new InvalidOperationException(
                "Die Bezüge im RelativePanel bilden einen Kreis; die Kinder im Kreis werden ohne Bezüge zu Geschwistern angeordnet."));
        }
        if (neueGrenze)
        {
            Anwendung.Melde(new InvalidOperationException(
                "Das RelativePanel hat mehr als " + MaxKinder.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Kinder; die weiteren liegen ohne Bezüge links oben."));
        }
    }

    /// <summary>
    /// Zählt die Kinder, schreibt sie in die Folge, trägt die Kanten je Kind in die sechs
    /// Felder ein und bestimmt die Reihenfolge, in der sie zu lösen sind.
    /// </summary>
    private void Sammle()
    {
        _index ??= new Dictionary<UIElement, int>(ReferenceEqualityComparer.Instance);
        _index.Clear();
        var gezaehlt = 0;
        using (var kinder = NimmKinderStand())
        {
            for (var i = 0; i < kinder.Length; i++)
            {
                if (kinder[i] is UIElement)
                {
                    gezaehlt++;
                }
            }
            var n = Math.Min(gezaehlt, MaxKinder);
            Platz(n);
            _n = 0;
            for (var i = 0; i < kinder.Length && _n < n; i++)
            {
                if (kinder[i] is not UIElement kind)
                {
                    continue;
                }
                _elemente[_n] = kind;
                _index[kind] = _n;
                _n++;
            }
        }
        _zuViele = gezaehlt > MaxKinder;
        if (!_zuViele)
        {
            _zuVieleGemeldet = false;
        }
        for (var i = 0; i < _n; i++)
        {
            var element = _elemente[i]!;
            var k = i * Kanten;
            WaehleAchse(k,
                GetAlignLeftWithPanel(element), GetAlignRightWithPanel(element), GetAlignHorizontalCenterWithPanel(element),
                GetAlignLeftWith(element), GetAlignRightWith(element), GetAlignHorizontalCenterWith(element),
                GetRightOf(element), GetLeftOf(element));
            WaehleAchse(k + 3,
                GetAlignTopWithPanel(element), GetAlignBottomWithPanel(element), GetAlignVerticalCenterWithPanel(element),
                GetAlignTopWith(element), GetAlignBottomWith(element), GetAlignVerticalCenterWith(element),
                GetBelow(element), GetAbove(element));
            _k[i] = default;
        }
        Ordne();
    }

    /// <summary>
    /// Trägt für eine Achse die Bezüge der beiden Kanten und der Mitte ein.
    /// </summary>
    private void WaehleAchse(int b, bool panelVon, bool panelBis, bool panelMitte, UIElement? buendigVon, UIElement? buendigBis, UIElement? mitteMit, UIElement? angrenzendVon, UIElement? angrenzendBis)
    {
        var vonIndex = Index(buendigVon);
        var bisIndex = Index(buendigBis);
        var mitteIndex = Index(mitteMit);
        var angrenzendVonIndex = Index(angrenzendVon);
        var angrenzendBisIndex = Index(angrenzendBis);
        _bez[b] = panelVon ? PanelKante
            : vonIndex >= 0 ? vonIndex << 1
            : mitteIndex >= 0 ? KeinBezug
            : angrenzendVonIndex >= 0 ? angrenzendVonIndex << 1 | 1
            : KeinBezug;
        _bez[b + 1] = panelBis ? PanelKante
            : bisIndex >= 0 ? bisIndex << 1
            : mitteIndex >= 0 ? KeinBezug
            : angrenzendBisIndex >= 0 ? angrenzendBisIndex << 1 | 1
            : KeinBezug;
        // Eine Mitte zählt nur, wenn keine Kante bündig festliegt.
        var fest = panelVon | panelBis | vonIndex >= 0 | bisIndex >= 0;
        _bez[b + 2] = fest ? KeinBezug
            : mitteIndex >= 0 ? mitteIndex << 1
            : panelMitte && angrenzendVonIndex < 0 && angrenzendBisIndex < 0 ? PanelKante : KeinBezug;
    }

    /// <summary>Die Stelle des Kindes in der Folge; KeinBezug, wenn es keines der Kinder ist.</summary>
    private int Index(UIElement? element)
    {
        return element is null || !_index!.TryGetValue(element, out var index) ? KeinBezug : index;
    }

    /// <summary>
    /// Legt die Reihenfolge fest, in der jedes Kind nach den Kindern kommt, auf die es sich
    /// bezieht. Schließt ein Bezug einen Kreis, verlieren die Kinder im Kreis ihre Bezüge zu
    /// Geschwistern, und der Kreis geht in die Prüfsumme ein.
    /// </summary>
    private void Ordne()
    {
        // Alle Kreise gehen in eine gemeinsame Prüfsumme ein.
        ulong pruefsumme = 0;
        var platz = 0;
        // Eine Tiefensuche ohne Rekursion, weil das Panel 10 000 aneinandergereihte Kinder zulässt.
        for (var wurzel = 0; wurzel < _n; wurzel++)
        {
            if (_k[wurzel].Zustand != 0)
            {
                continue;
            }
            _k[wurzel].Zustand = 1;
            _keller[0] = wurzel;
            _schritt[0] = 0;
            var tief = 1;
            while (tief > 0)
            {
                var j = _keller[tief - 1];
                var nun = _schritt[tief - 1];
                if (nun >= Kanten)
                {
                    _k[j].Zustand = 2;
                    _folge[platz++] = j;
                    tief--;
                    continue;
                }
                _schritt[tief - 1] = nun + 1;
                var zeiger = _bez[j * Kanten + nun];
                if (zeiger < 0)
                {
                    continue;
                }
                var andererIndex = zeiger >> 1;
                var zustand = _k[andererIndex].Zustand;
                if (zustand == 0)
                {
                    _k[andererIndex].Zustand = 1;
                    _keller[tief] = andererIndex;
                    _schritt[tief] = 0;
                    tief++;
                }
                else if (zustand == 1)
                {
                    // Das Ziel liegt im Stapel: die Kinder von ihm bis oben bilden den Kreis.
                    var p = tief - 1;
                    while (_keller[p] != andererIndex)
                    {
                        p--;
                    }
                    for (var q = p; q < tief; q++)
                    {
                        var kreisIndex = _keller[q];
                        for (var kante = 0; kante < Kanten; kante++)
                        {
                            if (_bez[kreisIndex * Kanten + kante] >= 0)
                            {
                                // Der Bezug zu einem Geschwister fällt weg.
                                _bez[kreisIndex * Kanten + kante] = KeinBezug;
                            }
                        }
                        // Reihenfolge und Beginn gehen in die Prüfsumme ein.
                        pruefsumme = unchecked(pruefsumme * 1000003 + (ulong)RuntimeHelpers.GetHashCode(_elemente[kreisIndex]!) + 1);
                    }
                }
            }
        }
        _kreis = pruefsumme == 0 ? 0 : pruefsumme | 1;
        if (_kreis == 0)
        {
            _kreisGemeldet = 0;
        }
    }

    /// <summary>
    /// Löst die Kanten in der Reihenfolge der Bezüge; die Kanten am Panelrand hängen von der
    /// Größe ab. Beim Messen werden die Kinder dabei gemessen.
    /// </summary>
    private void Loese(double breite, double hoehe, bool zielAuswaehlen)
    {
        var endlichBreit = double.IsFinite(breite);
        var endlichHoch = double.IsFinite(hoehe);
        var gesamtBreit = endlichBreit ? breite : 0;
        var gesamtHoch = endlichHoch ? hoehe : 0;
        for (var reihe = 0; reihe < _n; reihe++)
        {
            var j = _folge[reihe];
            var altLinks = Anker(j, 0, gesamtBreit, gesamtHoch);
            var neuLinks = Anker(j, 1, gesamtBreit, gesamtHoch);
            var mitteWaagerecht = Anker(j, 2, gesamtBreit, gesamtHoch);
            var altOben = Anker(j, 3, gesamtBreit, gesamtHoch);
            var neuUnten = Anker(j, 4, gesamtBreit, gesamtHoch);
            var mitteSenkrecht = Anker(j, 5, gesamtBreit, gesamtHoch);
            var placeWaagerecht = Rest(endlichBreit, gesamtBreit, altLinks, neuLinks, mitteWaagerecht);
            var placeSenkrecht = Rest(endlichHoch, gesamtHoch, altOben, neuUnten, mitteSenkrecht);
            if (zielAuswaehlen)
            {
                var kind = _elemente[j]!;
                kind.Measure(new Size(placeWaagerecht, placeSenkrecht));
                var gewuenscht = kind.DesiredSize;
                _k[j].Breite = gewuenscht.Width;
                _k[j].Hoehe = gewuenscht.Height;
            }
            ref var knoten = ref _k[j];
            // Beim Messen ohne endlichen Platz behält das Kind auf der Achse seine gemessene Größe.
            var unveraendert = zielAuswaehlen && !endlichBreit;
            Achse(altLinks, neuLinks, mitteWaagerecht, Math.Min(placeWaagerecht, knoten.Breite), unveraendert, out knoten.X, out knoten.W);
            unveraendert = zielAuswaehlen && !endlichHoch;
            Achse(altOben, neuUnten, mitteSenkrecht, Math.Min(placeSenkrecht, knoten.Hoehe), unveraendert, out knoten.Y, out knoten.H);
        }
        if (zielAuswaehlen && _zuViele)
        {
            MessUeberzaehlige();
        }
    }

    /// <summary>
    /// Misst die Kinder hinter der Höchstzahl ohne Begrenzung; sie liegen danach links oben wie
    /// jedes Kind ohne Bezug.
    /// </summary>
    private void MessUeberzaehlige()
    {
        using var kinder = NimmKinderStand();
        var i = 0;
        for (var k = 0; k < kinder.Length; k++)
        {
            if (kinder[k] is not UIElement kind)
            {
                continue;
            }
            if (i++ >= MaxKinder)
            {
                kind.Measure(Size.Unendlich);
            }
        }
    }

    /// <summary>
    /// Die kleinste Größe, in der alle Kinder nach ihren Bezügen Platz finden.
    /// </summary>
    private void Wunsch(out double breite, out double hoehe)
    {
        breite = Noetig(0);
        hoehe = Noetig(1);
    }

    /// <summary>
    /// Die kleinste Länge einer Achse, in der alle Kinder nach ihren Bezügen Platz finden; trägt
    /// dabei die Kanten jedes Kindes als Anteil und Abstand in die Rahmen ein.
    /// </summary>
    private double Noetig(int achse)
    {
        double noetig = 0;
        var r = achse * 3;
        for (var i = 0; i < _n; i++)
        {
            var j = _folge[i];
            var groesse = achse == 0 ? _k[j].Breite : _k[j].Hoehe;
            if (groesse is not (> 0) or double.PositiveInfinity)
            {
                groesse = 0;
            }
            var zeiger0 = _bez[j * Kanten + r];
            var zeiger1 = _bez[j * Kanten + r + 1];
            var zeigerMitte = _bez[j * Kanten + r + 2];
            double anteil0 = 0, abstand0 = 0, anteil1 = 0, abstand1 = 0;
            var an0 = zeiger0 != KeinBezug;
            var an1 = zeiger1 != KeinBezug;
            if (an0)
            {
                Rand(zeiger0, 0, achse, out anteil0, out abstand0);
            }
            if (an1)
            {
                Rand(zeiger1, 1, achse, out anteil1, out abstand1);
            }
            if (an0 && !an1)
            {
                anteil1 = anteil0;
                abstand1 = abstand0 + groesse;
            }
            else if (an1 && !an0)
            {
                anteil0 = anteil1;
                abstand0 = abstand1 - groesse;
            }
            else if (!an0)
            {
                if (zeigerMitte != KeinBezug)
                {
                    Rand(zeigerMitte, 2, achse, out var anteilMitte, out var abstandMitte);
                    anteil0 = anteil1 = anteilMitte;
                    abstand0 = abstandMitte - groesse / 2;
                    abstand1 = abstandMitte + groesse / 2;
                }
                else
                {
                    anteil0 = anteil1 = 0;
                    abstand0 = 0;
                    abstand1 = groesse;
                }
            }
            var f = (j * 2 + achse) * 4;
            _rahmen[f] = anteil0;
            _rahmen[f + 1] = abstand0;
            _rahmen[f + 2] = anteil1;
            _rahmen[f + 3] = abstand1;
            if (anteil0 > 0)
            {
                noetig = Math.Max(noetig, -abstand0 / anteil0);
            }
            if (anteil1 < 1)
            {
                noetig = Math.Max(noetig, abstand1 / (1 - anteil1));
            }
            if (an0 & an1 && anteil1 > anteil0)
            {
                noetig = Math.Max(noetig, (groesse + abstand0 - abstand1) / (anteil1 - anteil0));
            }
        }
        return double.IsFinite(noetig) ? noetig : double.MaxValue;
    }

    /// <summary>Der Anteil am Panelmaß und der Abstand der Kante, auf die der Bezug zeigt.</summary>
    private void Rand(int bezug, int kante, int achse, out double anteil, out double abstand)
    {
        if (bezug == PanelKante)
        {
            (anteil, abstand) = kante switch { 1 => (1d, 0d), 2 => (0.5d, 0d), _ => (0d, 0d) };
            return;
        }
        var f = (bezug >> 1) * 8 + achse * 4;
        var kleiner = (bezug & 1) != 0;
        var alterAnteil = _rahmen[f];
        var alterAbstand = _rahmen[f + 1];
        var neuerAnteil = _rahmen[f + 2];
        var neuerAbstand = _rahmen[f + 3];
        if (kante == 2)
        {
            anteil = (alterAnteil + neuerAnteil) / 2;
            abstand = (alterAbstand + neuerAbstand) / 2;
            return;
        }
        var altKante = kante == 0;
        if (altKante == kleiner)
        {
            anteil = neuerAnteil;
            abstand = neuerAbstand;
            return;
        }
        anteil = alterAnteil;
        abstand = alterAbstand;
    }

    /// <summary>
    /// Wo die Kante liegt, nach ihrem Bezug auf den Panelrand oder ein schon gelöstes Kind;
    /// NaN, wo sie keinen Bezug hat.
    /// </summary>
    private double Anker(int v, int kante, double breite, double hoehe)
    {
        var zeiger = _bez[v * Kanten + kante];
        if (zeiger == KeinBezug)
        {
            return double.NaN;
        }
        if (zeiger == PanelKante)
        {
            return kante switch { 0 or 3 => 0, 1 => breite, 2 => breite / 2, 4 => hoehe, _ => hoehe / 2 };
        }
        ref var x = ref _k[zeiger >> 1];
        // Der Bezug geht über die Kante am selben Rand (0) oder über die am anderen (1).
        var anderer = (zeiger & 1) != 0;
        return kante switch
        {
            0 => anderer ? Summe(x.X, x.W) : x.X,
            1 => anderer ? x.X : Summe(x.X, x.W),
            2 => Summe(x.X, x.W / 2),
            3 => anderer ? Summe(x.Y, x.H) : x.Y,
            4 => anderer ? x.Y : Summe(x.Y, x.H),
            _ => Summe(x.Y, x.H / 2),
        };
    }

    /// <summary>Der Platz einer Achse nach den festen Kanten.</summary>
    private static double Rest(bool endlich, double gesamt, double von, double bis, double mitte)
    {
        if (!endlich)
        {
            return double.PositiveInfinity;
        }
        var festVon = !double.IsNaN(von);
        var festBis = !double.IsNaN(bis);
        if (festVon && festBis)
        {
            return Math.Max(0, bis - von);
        }
        if (festVon)
        {
            return Math.Max(0, gesamt - von);
        }
        if (festBis)
        {
            return Math.Max(0, bis);
        }
        if (!double.IsNaN(mitte))
        {
            return Math.Max(0, 2 * Math.Min(mitte, gesamt - mitte));
        }
        return gesamt;
    }

    /// <summary>Lage und Länge auf einer Achse nach den festen Kanten und einer gemessenen Größe.</summary>
    private static void Achse(double von, double bis, double mitte, double groesse, bool unveraendert, out double lage, out double laenge)
    {
        var festVon = !double.IsNaN(von);
        var festBis = !double.IsNaN(bis);
        laenge = groesse;
        if (festVon && festBis)
        {
            lage = von;
            if (!unveraendert)
            {
                laenge = Math.Max(0, Summe(bis, -von));
            }
            return;
        }
        if (festVon)
        {
            lage = von;
            return;
        }
        if (festBis)
        {
            lage = Summe(bis, -groesse);
            return;
        }
        if (!double.IsNaN(mitte))
        {
            lage = Summe(mitte, -groesse / 2);
            return;
        }
        lage = 0;
    }

    /// <summary>Eine begrenzte Summe, damit zwei Unendlichkeiten entgegengesetzten Zeichens nicht NaN ergeben.</summary>
    private static double Summe(double a, double b) => Math.Clamp(a + b, double.MinValue, double.MaxValue);

    /// <summary>Schafft die Felder für n Kinder: geometrisch wachsend, und höchstens die Höchstzahl.</summary>
    private void Platz(int n)
    {
        if (n <= _k.Length && (_k.Length <= MaxBaumTiefe || n >= _k.Length / 4))
        {
            return;
        }
        // Große Felder schrumpfen, wenn nur noch ein kleiner Teil davon gebraucht wird.
        var neu = n > _k.Length ? Math.Min(MaxKinder, Math.Max(Math.Max(16, n), _k.Length * 2)) : Math.Max(16, n * 2);
        Array.Resize(ref _k, neu);
        Array.Resize(ref _bez, neu * Kanten);
        Array.Resize(ref _folge, neu);
        Array.Resize(ref _rahmen, neu * 8);
        Array.Resize(ref _keller, neu);
        Array.Resize(ref _schritt, neu);
        Array.Resize(ref _elemente, neu);
    }

    /// <summary>Legt eine angehängte Bezugseigenschaft an, deren Änderung das Panel neu messen lässt.</summary>
    private static WellavikProperty<UIElement?> Bezug(string name)
    {
        return WellavikProperty.RegisterAttached<RelativePanel, UIElement?>(name, new PropertyMetadata<UIElement?>(null) { Geaendert = static (o, _, _) => ElternNeuMessen<RelativePanel>(o) });
    }

    /// <summary>Legt eine angehängte Kanteneigenschaft an, deren Änderung das Panel neu messen lässt.</summary>
    private static WellavikProperty<bool> Kante(string name)
    {
        return WellavikProperty.RegisterAttached<RelativePanel, bool>(name, new PropertyMetadata<bool>(false) { Geaendert = static (o, _, _) => ElternNeuMessen<RelativePanel>(o) });
    }

    private static T Lies<T>(UIElement element, WellavikProperty<T> eigenschaft)
    {
        ArgumentNullException.ThrowIfNull(element);
        return element.GetValue(eigenschaft);
    }

    private static void Setze<T>(UIElement element, WellavikProperty<T> eigenschaft, T wert)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(eigenschaft, wert);
    }

    /// <summary>Je Kind Lage, Größe und Zustand der Ordnung.</summary>
    private RelativePanel.Knoten[] _k = [];

    /// <summary>Was das Panel je Kind beim Lösen festhält.</summary>
    private struct Knoten
    {
        /// <summary>Die Lage und Größe, die das Kind bekommt.</summary>
        public double X;
        public double Y;
        public double W;
        public double H;

        /// <summary>Die gemessene Breite und Höhe des Kindes.</summary>
        public double Breite;
        public double Hoehe;

        /// <summary>0 offen, 1 im Stapel, 2 eingereiht.</summary>
        public byte Zustand;
    }
}
