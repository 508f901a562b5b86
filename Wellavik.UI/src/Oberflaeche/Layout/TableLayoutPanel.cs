using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using static System.Math;

namespace Wellavik.UI.Layout;

/// <summary>
/// Teilt den Platz in Spalten und Zeilen ein; jedes Kind liegt in einer Zelle.
/// <para>Spalten und Zeilen kennen drei Maße: <see cref="SizeType.Absolute"/> mit fester Breite
/// (bzw. Höhe), <see cref="SizeType.AutoSize"/> nach dem größten Kind und
/// <see cref="SizeType.Percent"/> nach dem Anteil am Platz. Kinder liegen in der Spalte und Zeile
/// ihrer <see cref="ColumnProperty"/> und <see cref="RowProperty"/> (von oben links
/// mit 0 gezählt, −1 heißt: nach der Flusslogik) und decken
/// <see cref="ColumnSpanProperty"/> Spalten und <see cref="RowSpanProperty"/> Zeilen.</para>
/// <para>Reichen die Zellen nicht, wächst das Raster gemäß <see cref="GrowStyleProperty"/>.</para>
/// </summary>
public class TableLayoutPanel : Panel
{
    #region Abhängige Eigenschaften

    /// <summary>Spalte, in die ein Kind gelegt wird, von oben links mit 0 gezählt; −1: nach der Flusslogik.</summary>
    public static readonly WellavikProperty<int> ColumnProperty =
        Stelle("Column");

    /// <summary>Zeile, in die ein Kind gelegt wird, von oben links mit 0 gezählt; −1: nach der Flusslogik.</summary>
    public static readonly WellavikProperty<int> RowProperty =
        Stelle("Row");

    /// <summary>Anzahl der Spalten, die ein Kind deckt.</summary>
    public static readonly WellavikProperty<int> ColumnSpanProperty =
        Spanne("ColumnSpan");

    /// <summary>Anzahl der Zeilen, die ein Kind deckt.</summary>
    public static readonly WellavikProperty<int> RowSpanProperty =
        Spanne("RowSpan");

    /// <summary>Anzahl der Spalten; 0: nach <see cref="RowCount"/> und der Flusslogik.</summary>
    public static readonly WellavikProperty<int> ColumnCountProperty =
        Anzahl(nameof(ColumnCount));

    /// <summary>Anzahl der Zeilen; 0: nach <see cref="ColumnCount"/> und der Flusslogik.</summary>
    public static readonly WellavikProperty<int> RowCountProperty =
        Anzahl(nameof(RowCount));

    /// <summary>Wohin das Raster wächst, wenn die Zellen nicht reichen; Voreinstellung <see cref="TableLayoutPanelGrowStyle.AddRows"/>.</summary>
    public static readonly WellavikProperty<TableLayoutPanelGrowStyle> GrowStyleProperty =
        WellavikProperty.Register<TableLayoutPanel, TableLayoutPanelGrowStyle>(
            nameof(GrowStyle),
            new PropertyMetadata<TableLayoutPanelGrowStyle>(TableLayoutPanelGrowStyle.AddRows)
            {
                Validierung = g => g is TableLayoutPanelGrowStyle.AddRows
                    or TableLayoutPanelGrowStyle.AddColumns
                    or TableLayoutPanelGrowStyle.FixedSize,
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
            });

    /// <summary>Ob die Zellen von Linien begrenzt werden; Voreinstellung <see cref="TableLayoutPanelCellBorderStyle.None"/>.</summary>
    public static readonly WellavikProperty<TableLayoutPanelCellBorderStyle> CellBorderStyleProperty =
        WellavikProperty.Register<TableLayoutPanel, TableLayoutPanelCellBorderStyle>(
            nameof(CellBorderStyle),
            new PropertyMetadata<TableLayoutPanelCellBorderStyle>(TableLayoutPanelCellBorderStyle.None)
            {
                Validierung = r => r is TableLayoutPanelCellBorderStyle.None or TableLayoutPanelCellBorderStyle.Single,
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
            });

    /// <summary>Pinsel der Zellbegrenzungslinien; null: der Theme-Pinsel Rand.</summary>
    public static readonly WellavikProperty<Brush?> CellBorderBrushProperty =
        WellavikProperty.Register<TableLayoutPanel, Brush?>(
            nameof(CellBorderBrush),
            new PropertyMetadata<Brush?>(null)
            {
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateVisual()
            });

    #endregion

    private int _spalten;
    private int _zeilen;
    private TableLayoutPanelCellPosition[] _zellen = [];
    private double[] _breiten = [];
    private double[] _hoehen = [];

    /// <summary>Legt ein TableLayoutPanel an, in dem Spalten und Zeilen noch nicht beschrieben sind.</summary>
    public TableLayoutPanel()
    {
        ColumnStyles = new TableLayoutStyleCollection<ColumnStyle>(this);
        RowStyles = new TableLayoutStyleCollection<RowStyle>(this);
    }

    /// <summary>Breite der Spalten: <see cref="ColumnStyle.SizeType"/> Absolute misst die Spalte in <see cref="ColumnStyle.Width"/> geräteunabhängigen Pixeln, AutoSize nach dem Kind mit der größten Breite und Percent teilt den übrigen Platz im Verhältnis <see cref="ColumnStyle.Width"/> zueinander.</summary>
    public TableLayoutStyleCollection<ColumnStyle> ColumnStyles { get; }

    /// <summary>Höhe der Zeilen: <see cref="RowStyle.SizeType"/> Absolute misst die Zeile in <see cref="RowStyle.Height"/> geräteunabhängigen Pixeln, AutoSize nach dem Kind mit der größten Höhe und Percent teilt den übrigen Platz im Verhältnis <see cref="RowStyle.Height"/> zueinander.</summary>
    public TableLayoutStyleCollection<RowStyle> RowStyles { get; }

    /// <summary>Anzahl der Spalten (0 bis 10000); 0 ergänzt sie nach der Zeilenzahl und den einzupassenden Kindern.</summary>
    public int ColumnCount
    {
        get => GetValue(ColumnCountProperty); set => SetValue(ColumnCountProperty, value);
    }

    /// <summary>Anzahl der Zeilen (0 bis 10000); 0 ergänzt sie nach der Spaltenzahl.</summary>
    public int RowCount
    {
        get => GetValue(RowCountProperty); set => SetValue(RowCountProperty, value);
    }

    /// <summary>Wohin das Raster wächst, bleiben Kinder übrig, die mangels Zeilen oder Spalten nicht in den Plan passen; Voreinstellung <see cref="TableLayoutPanelGrowStyle.AddRows"/>.</summary>
    public TableLayoutPanelGrowStyle GrowStyle
    {
        get => GetValue(GrowStyleProperty); set => SetValue(GrowStyleProperty, value);
    }

    /// <summary>Linien zwischen den Zellen; Voreinstellung <see cref="TableLayoutPanelCellBorderStyle.None"/>.</summary>
    public TableLayoutPanelCellBorderStyle CellBorderStyle
    {
        get => GetValue(CellBorderStyleProperty); set => SetValue(CellBorderStyleProperty, value);
    }

    /// <summary>Pinsel der Zellbegrenzungslinien; null: der Theme-Pinsel <see cref="ThemeFarben.Rand"/>.</summary>
    public Brush? CellBorderBrush
    {
        get => GetValue(CellBorderBrushProperty); set => SetValue(CellBorderBrushProperty, value);
    }

    /// <summary>Die Spalte eines Elements.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static int GetColumn(UIElement e) => Lies(e, ColumnProperty);

    /// <summary>Setzt die Spalte eines Elements.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static void SetColumn(UIElement e, int wert) => Setze(e, ColumnProperty, wert);

    /// <summary>Die Zeile eines Elements.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static int GetRow(UIElement e) => Lies(e, RowProperty);

    /// <summary>Setzt die Zeile eines Elements.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static void SetRow(UIElement e, int wert) => Setze(e, RowProperty, wert);

    /// <summary>Die Zahl der gedeckten Spalten.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static int GetColumnSpan(UIElement e) => Lies(e, ColumnSpanProperty);

    /// <summary>Setzt die Zahl der gedeckten Spalten.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static void SetColumnSpan(UIElement e, int wert) => Setze(e, ColumnSpanProperty, wert);

    /// <summary>Die Zahl der gedeckten Zeilen.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static int GetRowSpan(UIElement e) => Lies(e, RowSpanProperty);

    /// <summary>Setzt die Zahl der gedeckten Zeilen.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static void SetRowSpan(UIElement e, int wert) => Setze(e, RowSpanProperty, wert);

    /// <summary>Legt Spalte und Zeile eines Elements in einem Zug fest.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="e"/> null.</exception>
    public static void SetCellPosition(UIElement e, TableLayoutPanelCellPosition zelle)
    {
        SetColumn(e, zelle.Column);
        SetRow(e, zelle.Row);
    }

    /// <summary>Nimmt ein Element in der angegebenen Spalte und Zeile in das Raster auf; −1 heißt: nach der Flusslogik.</summary>
    /// <exception cref="ArgumentNullException">Bei <paramref name="kind"/> null.</exception>
    /// <exception cref="ArgumentException">Bei einem vollen Raster (GrowStyle FixedSize).</exception>
    public void Add(UIElement kind, int column, int row)
    {
        ArgumentNullException.ThrowIfNull(kind);
        SetCellPosition(kind, new TableLayoutPanelCellPosition(column, row));
        Children.Add(kind);
    }

    /// <summary>Die Zelle eines Kindes; gehört <paramref name="kind"/> nicht zum TableLayoutPanel oder wurde es noch nicht eingepasst, trägt der Rückgabewert negative Spalte und Zeile.</summary>
    public TableLayoutPanelCellPosition GetPositionFromControl(UIElement kind)
    {
        int i = Children.IndexOf(kind);
        if (i < 0 || i >= _zellen.Length)
        {
            return new TableLayoutPanelCellPosition(-1, -1);
        }
        return _zellen[i];
    }

    /// <summary>Das erste Kind, das in der Zelle beginnt; liegt dort keines, gibt die Methode <b>null</b> zurück.</summary>
    public UIElement? GetControlFromPosition(int column, int row)
    {
        for (int i = 0; i < _zellen.Length && i < Children.Count; i++)
        {
            if (_zellen[i] == new TableLayoutPanelCellPosition(column, row))
            {
                return Children[i];
            }
        }
        return null;
    }

    /// <summary>Die Pixelbreite jeder Spalte in der Anordnung des letzten Einpassens; leer, solange noch nicht eingepasst wurde.</summary>
    public double[] GetColumnWidths() => _breiten.ToArray();

    /// <summary>Die Pixelhöhe jeder Zeile in der Anordnung des letzten Einpassens; leer, solange noch nicht eingepasst wurde.</summary>
    public double[] GetRowHeights() => _hoehen.ToArray();

    private protected override void PruefeNeuesKind(UIElement kind)
    {
        if (GrowStyle != TableLayoutPanelGrowStyle.FixedSize || ColumnCount <= 0 || RowCount <= 0)
        {
            return;
        }
        long platz = (long)GetColumnSpan(kind) * GetRowSpan(kind);
        foreach (UIElement schon in Children)
        {
            platz += (long)GetColumnSpan(schon) * GetRowSpan(schon);
        }
        if (platz > (long)ColumnCount * RowCount)
        {
            throw new ArgumentException(
                $"Das TableLayoutPanel ist voll ({ColumnCount} × {RowCount} Zellen, GrowStyle FixedSize).",
                nameof(kind));
        }
    }

    private double Linie => CellBorderStyle == TableLayoutPanelCellBorderStyle.Single ? 1 : 0;

    /// <summary>Plant das Raster, misst jedes Kind mit unendlichem Platz und verteilt den <paramref name="verfuegbar"/>en Platz auf die Spalten und Zeilen.</summary>
    protected override Size MeasureOverride(Size verfuegbar)
    {
        using KinderStand kinder = NimmKinderStand();
        Platziere(kinder);
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is UIElement ct)
            {
                ct.Measure(Size.Unendlich);
            }
        }
        double linie = Linie;
        double[] breiten = Verteile(
            kinder, waagrecht: true, verfuegbar.Width - linie * (_spalten + 1));
        double[] hoehen = Verteile(
            kinder, waagrecht: false, verfuegbar.Height - linie * (_zeilen + 1));
        return new Size(breiten.Sum() + linie * (_spalten + 1), hoehen.Sum() + linie * (_zeilen + 1));
    }

    /// <summary>Legt jedes Kind in den Bereich seiner Zelle, ausgerichtet nach <see cref="AnchorPanel.DockProperty"/> und <see cref="AnchorPanel.AnchorProperty"/>.</summary>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        using KinderStand kinder = NimmKinderStand();
        double linie = Linie;
        _breiten = Verteile(kinder, waagrecht: true, endgroesse.Width - linie * (_spalten + 1));
        _hoehen = Verteile(kinder, waagrecht: false, endgroesse.Height - linie * (_zeilen + 1));
        for (int i = 0; i < kinder.Length && i < _zellen.Length; i++)
        {
            if (kinder[i] is not UIElement ct)
            {
                continue;
            }
            TableLayoutPanelCellPosition zelle = _zellen[i];
            if (zelle.Column < 0)
            {
                ct.Arrange(new Rect());
                continue;
            }
            int spalten = Min(GetColumnSpan(ct), _spalten - zelle.Column);
            int zeilen = Min(GetRowSpan(ct), _zeilen - zelle.Row);
            double x = linie, y = linie;
            for (int s = 0; s < zelle.Column; s++) x += _breiten[s] + linie;
            for (int z = 0; z < zelle.Row; z++) y += _hoehen[z] + linie;
            double breite = linie * (spalten - 1);
            double hoehe = linie * (zeilen - 1);
            for (int s = zelle.Column; s < zelle.Column + spalten; s++) breite += _breiten[s];
            for (int z = zelle.Row; z < zelle.Row + zeilen; z++) hoehe += _hoehen[z];
            ct.Arrange(InDerZelle(ct, new Rect(x, y, Max(0, breite), Max(0, hoehe))));
        }
        return endgroesse;
    }

    /// <summary>Zeichnet — bei <see cref="TableLayoutPanelCellBorderStyle.Single"/> — die Linien um und zwischen den Spalten und Zeilen, je 1 geräteunabhängigen Pixel breit, im Pinsel <see cref="CellBorderBrushProperty"/> (voreingestellt <see cref="ThemeFarben.Rand"/>).</summary>
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (CellBorderStyle != TableLayoutPanelCellBorderStyle.Single ||
            (_breiten.Length == 0 && _hoehen.Length == 0))
        {
            return;
        }
        Brush pinsel = CellBorderBrush ?? FindResource<Brush>(ThemeFarben.Rand) ??
            new SolidColorBrush(Color.FromRgb(128, 128, 128));
        double breite = _breiten.Sum() + _spalten + 1;   // je 1 Pixel je Spalte und eine Anfangslinie
        double hoehe = _hoehen.Sum() + _zeilen + 1;
        double x = 0;
        for (int s = 0; s <= _spalten; s++)
        {
            dc.DrawRectangle(pinsel, null, new Rect(x, 0, 1, hoehe));
            if (s < _spalten)
            {
                x += _breiten[s] + 1;
            }
        }
        double y = 0;
        for (int z = 0; z <= _zeilen; z++)
        {
            dc.DrawRectangle(pinsel, null, new Rect(0, y, breite, 1));
            if (z < _zeilen)
            {
                y += _hoehen[z] + 1;
            }
        }
    }

    #region Planung

    /// <summary>Teilt jedem Kind seine Zelle zu: erst den im Kind verankerten Plätzen, dann dem Rest nach der Flusslogik, und lässt das Raster, wo es ausgeht, gemäß <see cref="GrowStyleProperty"/> wachsen.</summary>
    private void Platziere(KinderStand kinder)
    {
        int spalten = Math.Max(ColumnCount, 0);
        int zeilen = Math.Max(RowCount, 0);
        if (spalten == 0 && zeilen == 0)
        {
            spalten = 1;   // leeres Raster: eine Spalte, die die Flusslogik füllt
        }
        bool prioritaetSpalten = spalten > 0;
        bool feste = GrowStyle == TableLayoutPanelGrowStyle.FixedSize && spalten > 0 && zeilen > 0;
        HashSet<(int Spalte, int Zeile)> belegt = [];
        TableLayoutPanelCellPosition[] zellen = new TableLayoutPanelCellPosition[kinder.Length];
        int maxS = spalten, maxZ = zeilen;

        void Belege(int sp, int zn, int bs, int bz)
        {
            for (int s = sp; s < sp + bs; s++)
            {
                for (int z = zn; z < zn + bz; z++)
                {
                    belegt.Add((s, z));
                }
            }
            maxS = Math.Max(maxS, sp + bs);
            maxZ = Math.Max(maxZ, zn + bz);
        }

        // 1. verankerte Plätze
        for (int i = 0; i < kinder.Length; i++)
        {
            zellen[i] = new TableLayoutPanelCellPosition(-1, -1);
            if (kinder[i] is UIElement ct && GetColumn(ct) >= 0 && GetRow(ct) >= 0)
            {
                zellen[i] = new TableLayoutPanelCellPosition(GetColumn(ct), GetRow(ct));
                Belege(GetColumn(ct), GetRow(ct), GetColumnSpan(ct), GetRowSpan(ct));
            }
        }

        // 2. der Rest nach der Flusslogik; ein Kind mit nur Spalte oder Zeile sucht zuerst dort
        int suchStart = 0;               // erste Stelle, an der die Flusslogik weitersucht
        for (int i = 0; i < kinder.Length; i++)
        {
            if (kinder[i] is not UIElement ct || zellen[i].Column >= 0)
            {
                continue;
            }
            int bs = GetColumnSpan(ct), bz = GetRowSpan(ct);
            int wspalte = GetColumn(ct), wzeile = GetRow(ct);
            for (int stelle = suchStart; ; stelle++)
            {
                int s, z;
                if (prioritaetSpalten)
                {
                    s = stelle % spalten;
                    z = stelle / spalten;
                }
                else
                {
                    z = stelle % zeilen;
                    s = stelle / zeilen;
                }
                if (feste && (prioritaetSpalten ? z >= zeilen : s >= spalten))
                {
                    break;   // volles Raster (das Kind bleibt ohne Zelle)
                }
                if ((prioritaetSpalten && wzeile >= 0 && z > wzeile) ||
                    (!prioritaetSpalten && wspalte >= 0 && s > wspalte) ||
                    (prioritaetSpalten && wspalte >= 0 &&
                        (wspalte >= spalten || (wspalte > 0 && wspalte + bs > spalten))) ||
                    (!prioritaetSpalten && wzeile >= 0 &&
                        (wzeile >= zeilen || (wzeile > 0 && wzeile + bz > zeilen))))
                {
                    // hinter oder außerhalb der verlangten Spalte oder Zeile: ohne Wunsch von vorn suchen
                    stelle = suchStart - 1;
                    wzeile = wspalte = -1;
                    continue;
                }
                if (wspalte >= 0 && s != wspalte)
                {
                    // andere Spalte
                    continue;
                }
                if (wzeile >= 0 && z != wzeile)
                {
                    // andere Zeile
                    continue;
                }
                if (prioritaetSpalten && spalten > 0 && s + bs > spalten && s > 0)
                {
                    // das Kind passt nicht mehr in die übrigen Spalten
                    continue;
                }
                if (!prioritaetSpalten && zeilen > 0 && z + bz > zeilen && z > 0)
                {
                    // das Kind passt nicht mehr in die übrigen Zeilen
                    continue;
                }
                bool frei = true;
                for (int xs = s; xs < s + bs && frei; xs++)
                {
                    for (int xz = z; xz < z + bz && frei; xz++)
                    {
                        frei = !belegt.Contains((xs, xz));
                    }
                }
                if (!frei)
                {
                    continue;
                }
                zellen[i] = new TableLayoutPanelCellPosition(s, z);
                Belege(s, z, bs, bz);
                if (GetColumn(ct) >= 0 || GetRow(ct) >= 0)
                {
                    break;   // ein verankertes Kind hat seine Stelle gefunden
                }
                suchStart = stelle + 1;
                break;
            }
        }

        _zellen = zellen;
        _spalten = maxS;
        _zeilen = maxZ;
    }

    #endregion

    #region Verteilung der Kinder auf die Zellen

    /// <summary>Bemisst die Spalten (<paramref name="waagrecht"/>) oder Zeilen nach ihren Stilen, ihren Kindern und dem <paramref name="platz"/>, der nach dem Abzug der Linien bleibt.</summary>
    private double[] Verteile(KinderStand kinder, bool waagrecht, double platz)
    {
        int anzahl = waagrecht ? _spalten : _zeilen;
        double[] maß = new double[anzahl];
        SizeType[] art = new SizeType[anzahl];
        double[] wert = new double[anzahl];   // Breite bzw. Höhe je Spalte und Zeile; 0, wo nicht angegeben
        for (int i = 0; i < anzahl; i++)
        {
            TableLayoutStyle? stil = waagrecht
                ? (i < ColumnStyles.Count ? ColumnStyles[i] : null)
                : (i < RowStyles.Count ? RowStyles[i] : null);
            art[i] = stil?.SizeType ?? SizeType.AutoSize;
            wert[i] = stil switch { ColumnStyle s => s.Width, RowStyle z => z.Height, _ => 0 };
            if (art[i] == SizeType.Absolute)
            {
                maß[i] = wert[i];   // fest: wächst mit keinem Kind
            }
        }
        bool unbegrenzt = !double.IsFinite(platz);
        for (int lauf = 0; lauf < 2; lauf++)
        {
            for (int i = 0; i < kinder.Length && i < _zellen.Length; i++)
            {
                if (kinder[i] is not UIElement ct || Anfang(i, waagrecht) < 0)
                {
                    continue;   // ohne Zelle
                }
                int anfang = Anfang(i, waagrecht);
                int spanne = Spanne(ct, waagrecht, anfang);
                // 1. Lauf: Kinder, die nur eine Spalte bzw. Zeile decken, bestimmen deren Maß
                if (lauf == 0 && spanne == 1 && (art[anfang] == SizeType.AutoSize ||
                    (unbegrenzt && art[anfang] == SizeType.Percent)))
                {
                    maß[anfang] = Math.Max(maß[anfang], Wunsch(ct, waagrecht));
                }
                // 2. Lauf: reicht einem deckenden Kind der Platz nicht, wächst die letzte AutoSize-Spalte bzw. -Zeile
                if (lauf == 1 && spanne > 1)
                {
                    double gedeckt = 0;
                    int letzte = -1;
                    for (int d = anfang; d < anfang + spanne; d++)
                    {
                        gedeckt += maß[d];
                        if (art[d] == SizeType.AutoSize)
                        {
                            letzte = d;
                        }
                    }
                    if (letzte >= 0 && Wunsch(ct, waagrecht) > gedeckt)
                    {
                        maß[letzte] += Wunsch(ct, waagrecht) - gedeckt;
                    }
                }
            }
        }
        double anteile = 0;
        for (int i = 0; i < anzahl; i++)
        {
            if (art[i] == SizeType.Percent) anteile += wert[i];
        }
        if (anteile <= 0)
        {
            return maß;
        }
        if (unbegrenzt)
        {
            // unbegrenzter Platz: jeder prozentualen Spalte bzw. Zeile so viel je Anteil einräumen,
            // wie die anspruchsvollste verlangt
            double je = 0;
            for (int i = 0; i < anzahl; i++)
            {
                if (art[i] == SizeType.Percent && wert[i] > 0)
                {
                    je = Math.Max(je, maß[i] / wert[i]);
                }
            }
            for (int i = 0; i < anzahl; i++)
            {
                if (art[i] == SizeType.Percent)
                {
                    maß[i] = je * wert[i];
                }
            }
            return maß;
        }
        // endlicher Platz: den übrigen nach Anteilen verteilen
        double rest = platz;
        for (int i = 0; i < anzahl; i++)
        {
            if (art[i] != SizeType.Percent)
            {
                rest -= maß[i];
            }
        }
        rest = Math.Max(0, rest);
        for (int i = 0; i < anzahl; i++)
        {
            if (art[i] == SizeType.Percent)
            {
                maß[i] = rest * wert[i] / anteile;
            }
        }
        return maß;
    }

    /// <summary>Der Platz, den ein Kind in seiner Zelle haben will: seine gemessene Breite (<paramref name="waagrecht"/>) bzw. Höhe.</summary>
    private static double Wunsch(UIElement kind, bool waagrecht) =>
        waagrecht ? kind.DesiredSize.Width : kind.DesiredSize.Height;

    /// <summary>Die Spalte bzw. Zeile, in der ein Kind seine Zelle beginnt (0-basiert; &lt; 0 ohne Zelle).</summary>
    private int Anfang(int kind, bool waagrecht) => waagrecht ? _zellen[kind].Column : _zellen[kind].Row;

    /// <summary>Die Anzahl der Spalten bzw. Zeilen, die ein Kind <paramref name="ct"/> von <paramref name="anfang"/> aus deckt; höchstens bis zum Rand des Rasters.</summary>
    private int Spanne(UIElement ct, bool waagrecht, int anfang)
    {
        int spannen = waagrecht ? GetColumnSpan(ct) : GetRowSpan(ct);
        return Math.Min(spannen, (waagrecht ? _spalten : _zeilen) - anfang);
    }

    /// <summary>Der Bereich des Kindes <paramref name="kind"/> in seiner Zelle, nach seiner Andockung bzw. Verankerung.</summary>
    private static Rect InDerZelle(UIElement kind, Rect zelle)
    {
        DockStyle andockung = AnchorPanel.GetDock(kind);
        AnchorStyles verankern = AnchorPanel.GetAnchor(kind);
        bool links = andockung is DockStyle.Top or DockStyle.Bottom or DockStyle.Left
            or DockStyle.Fill || (andockung == DockStyle.None && (verankern & AnchorStyles.Left) != 0);
        bool rechts = andockung is DockStyle.Top or DockStyle.Bottom or DockStyle.Right
            or DockStyle.Fill || (andockung == DockStyle.None && (verankern & AnchorStyles.Right) != 0);
        bool oben = andockung is DockStyle.Top or DockStyle.Left or DockStyle.Right
            or DockStyle.Fill || (andockung == DockStyle.None && (verankern & AnchorStyles.Top) != 0);
        bool unten = andockung is DockStyle.Bottom or DockStyle.Left or DockStyle.Right
            or DockStyle.Fill || (andockung == DockStyle.None && (verankern & AnchorStyles.Bottom) != 0);
        (double x, double breite) = Achse(zelle.X, zelle.Width, kind.DesiredSize.Width, links, rechts);
        (double y, double hoehe) = Achse(zelle.Y, zelle.Height, kind.DesiredSize.Height, oben, unten);
        return new Rect(x, y, breite, hoehe);
    }

    /// <summary>Lage und Länge eines Kindes auf einer Achse der Zelle mit <paramref name="anfang"/> und <paramref name="platz"/> bei Platzbedarf <paramref name="wunsch"/>: an beiden Rändern gestreckt, am nahen oder fernen Rand anliegend oder mittig.</summary>
    private static (double Anfang, double Breite) Achse(double anfang, double platz, double wunsch,
        bool nah, bool fern)
    {
        double breite = Math.Min(wunsch, platz);
        if (nah && fern)
        {
            return (anfang, platz);
        }
        if (nah)
        {
            return (anfang, breite);
        }
        if (fern)
        {
            return (anfang + platz - breite, breite);
        }
        return (anfang + (platz - breite) / 2, breite);
    }

    #endregion

    #region Eigenschaftengehöre

    /// <summary>Legt eine anhängende Eigenschaft für die Zelle eines Kindes an, Spalte oder Zeile (−1 bis 10000), und liefert sie; das Raster plant sich nach einer Änderung neu.
    /// <para>-1 heißt: nach der Flusslogik, ein nicht-negativer Wert aber hält den Platz im Gitter.</para></summary>
    private static WellavikProperty<int> Stelle(string name) =>
        WellavikProperty.RegisterAttached<TableLayoutPanel, int>(
            name,
            new PropertyMetadata<int>(-1)
            {
                Validierung = w => w is >= -1 and <= 10000,
                Geaendert = (o, _, _) => ElternNeuMessen<TableLayoutPanel>(o)
            });

    /// <summary>Legt eine anhängende Eigenschaft für die Zahl der Zellen eines Kindes an (1 bis 10000).</summary>
    private static WellavikProperty<int> Spanne(string name) =>
        WellavikProperty.RegisterAttached<TableLayoutPanel, int>(
            name,
            new PropertyMetadata<int>(1)
            {
                Validierung = w => w is >= 1 and <= 10000,
                Geaendert = (o, _, _) => ElternNeuMessen<TableLayoutPanel>(o)
            });

    /// <summary>Legt die Spalten- oder Zeilenzahl (0 bis 10000) an.</summary>
    private static WellavikProperty<int> Anzahl(string name) =>
        WellavikProperty.Register<TableLayoutPanel, int>(
            name,
            new PropertyMetadata<int>(0)
            {
                Validierung = w => w is >= 0 and <= 10000,
                Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure()
            });

    private static int Lies(UIElement e, WellavikProperty<int> p) =>
        (e ?? throw new ArgumentNullException(nameof(e))).GetValue(p);

    private static void Setze(UIElement e, WellavikProperty<int> p, int wert) =>
        (e ?? throw new ArgumentNullException(nameof(e))).SetValue(p, wert);

    #endregion
}
