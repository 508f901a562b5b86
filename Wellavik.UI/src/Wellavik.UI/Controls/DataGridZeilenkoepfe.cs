using System.Globalization;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Zeilenköpfe links der Zeilen eines <see cref="DataGrid"/>: je sichtbarer Zeile ihre Nummer, gewählte
/// Zeilen hervorgehoben. Ein Druck auf einen Kopf erreicht den <see cref="DataGridZeilenbereich"/> als Druck links
/// der Zellen und wählt die Zeile.
/// </summary>
internal sealed class DataGridZeilenkoepfe : FrameworkElement
{
    /// <summary>Der Grund, wo das Thema keinen liefert.</summary>
    internal static readonly SolidColorBrush Grund = new(Color.FromRgb(240, 240, 240));
    /// <summary>Die Trennlinie, wo das Thema keine liefert.</summary>
    internal static readonly SolidColorBrush Linie = new(Color.FromRgb(200, 200, 200));
    private static readonly SolidColorBrush Gewaehlt = new(Color.FromRgb(0xCC, 0xE4, 0xF7));

    private const double Rand = 6d;
    private const double MinBreite = 20d;

    private readonly DataGrid _grid;
    private readonly DataGridZeilenbereich _bereich;
    private readonly List<Zelltext> _nummern = [];
    private readonly List<(int Zeile, Rect Lage)> _lagen = [];
    private readonly Zelltext _mass = new() { TextAlignment = TextAusrichtung.Mitte };
    private int _stellen = -1;
    private double _breite = MinBreite;

    public DataGridZeilenkoepfe(DataGrid grid, DataGridZeilenbereich bereich)
    {
        _grid = grid;
        _bereich = bereich;
        ClipToBounds = true;
    }

    /// <summary>Die Breite der Köpfe: Platz für die längste Zeilennummer und den Rand.</summary>
    public double Breite()
    {
        var stellen = Math.Max(_grid.ZeilenAnzahl, 1).ToString(CultureInfo.InvariantCulture).Length;
        if (stellen != _stellen)
        {
            _stellen = stellen;
            _mass.SetzeText(new string('8', stellen).AsSpan());
            _mass.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            _breite = Math.Max(MinBreite, Math.Ceiling(_mass.DesiredSize.Width) + 2 * Rand);
        }
        return _breite;
    }

    /// <summary>Legt die Nummern der gebildeten, sichtbaren Zeilen an ihre Lage.</summary>
    public void ZeigeNummern(Size groesse)
    {
        _lagen.Clear();
        var n = 0;
        foreach (var zeile in _bereich.Zeilen)
        {
            if (zeile.Index < 0 || zeile.Visibility != Visibility.Visible) continue;
            var (versatz, hoehe) = _bereich.ZeileLage(zeile.Index);
            var oben = versatz + zeile.KopfHoehe;
            var h = zeile.ZellenHoehe > 0d ? zeile.ZellenHoehe : hoehe - zeile.KopfHoehe;
            if (h <= 0d || oben + h <= 0d || oben >= groesse.Height) continue;
            if (n == _nummern.Count)
            {
                var neu = new Zelltext { TextAlignment = TextAusrichtung.Mitte, IsHitTestVisible = false };
                _nummern.Add(neu);
                AddVisualChild(neu);
            }
            var text = _nummern[n++];
            text.Visibility = Visibility.Visible;
            text.SetzeText((zeile.Index + 1).ToString(CultureInfo.CurrentCulture).AsSpan());
            text.Measure(new Size(groesse.Width, h));
            _lagen.Add((zeile.Index, new Rect(0, oben, groesse.Width, h)));
        }
        for (var i = n; i < _nummern.Count; i++)
            _nummern[i].Visibility = Visibility.Collapsed;
        InvalidateArrange();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size verfuegbar) => new(Breite(), double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 0d);

    protected override Size ArrangeOverride(Size endgroesse)
    {
        for (var i = 0; i < _lagen.Count && i < _nummern.Count; i++)
        {
            var lage = _lagen[i].Lage;
            var text = _nummern[i];
            var h = Math.Min(text.DesiredSize.Height, lage.Height);
            text.Arrange(new Rect(Rand, lage.Y + (lage.Height - h) / 2d, Math.Max(lage.Width - 2 * Rand, 0d), h));
        }
        return endgroesse;
    }

    protected override bool HitTestCore(Point lokal)
        => lokal.X >= 0 && lokal.Y >= 0 && lokal.X < Bounds.Width && lokal.Y < Bounds.Height;

    protected override void OnRender(DrawingContext dc)
    {
        var breite = Bounds.Width;
        var hoehe = Bounds.Height;
        if (!(breite > 0d) || !(hoehe > 0d)) return;
        dc.DrawRectangle(FindResource<Brush>(ThemeFarben.GitterKopf) ?? Grund, null, new Rect(0, 0, breite, hoehe));
        var linie = FindResource<Brush>(ThemeFarben.GitterLinie) ?? Linie;
        var gewaehlt = FindResource<Brush>(ThemeFarben.ZeileGewaehlt) ?? Gewaehlt;
        foreach (var (zeile, lage) in _lagen)
        {
            if (!_grid.Zellmodus && _grid.Auswahl.IstAusgewaehlt(zeile))
                dc.DrawRectangle(gewaehlt, null, lage);
            dc.DrawRectangle(linie, null, new Rect(0, lage.Bottom - 1d, breite, 1d));
        }
        dc.DrawRectangle(linie, null, new Rect(breite - 1d, 0, 1d, hoehe));
    }
}
