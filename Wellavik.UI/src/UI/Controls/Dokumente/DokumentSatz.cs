/*
 * Lays out a flow document at a given width into positioned paragraph layouts, fill and border
 * rectangles, list markers, embedded elements and table cell rectangles, then draws only what
 * meets a view rectangle. Setze creates an instance and walks the blocks recursively through
 * SetzeBloecke and SetzeBlock, which hand paragraphs, sections, lists, tables and containers to
 * their own methods. These methods share one vertical cursor passed by ref and append to the
 * instance's lists. Right-to-left is applied once afterwards by mirroring every stored position.
 * Zeichne reads those lists, so it only shows something after Setze has filled them.
 */
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>Der Satz eines Dokuments bei einer gegebenen Breite.</summary>
/// <remarks>
/// Der Satz ist ein Vorbereitungsschritt: Er wandelt die Flussinhalte des
/// Dokumentbaums in Textabschnitte und baut daraus fertige Zeilen. Gezeichnet
/// wird nur noch, was im sichtbaren Bereich liegt.
/// </remarks>
internal sealed class DokumentSatz
{
    /// <summary>
    /// Paragraph cap: SetzeBloecke and SetzeListe stop taking further blocks or items once this
    /// many paragraphs are set, so the rest of a larger document is not laid out.
    /// </summary>
    public const int MaxAbsaetze = 200_000;
    /// <summary>
    /// Size factor for superscript and subscript runs; ZeichneAbsatz divides by it to get back the
    /// unscaled size for the baseline shift, e.g. a 20 size run is set at 13 and a superscript
    /// rises 13 / .65 * .33 = 6.6.
    /// </summary>
    public const double Verkleinerung = .65;
    private readonly FrameworkElement _wirt;
    private readonly FlowDocument _dokument;
    private readonly TextFormatierer _formatierer;
    private readonly Brush _vordergrund;
    public double Breite { get; private set; }
    public double Hoehe { get; private set; }

    /// <summary>Die gesetzten Absätze in Dokumentreihenfolge.</summary>
    public List<SatzAbsatz> Absaetze { get; } = [];

    /// <summary>Flächen hinter Blöcken; im Koordinatenraum des Dokuments.</summary>
    public List<(Rect Flaeche, Brush? Hintergrund, Brush? Rand, Thickness Staerke)> Flaechen { get; } = [];

    /// <summary>Gesetzte Listenmarken.</summary>
    public List<(ListItem Eintrag, TextLayout Layout, Point Ursprung, Brush Pinsel)> Marken { get; } = [];

    /// <summary>Eingebettete Elemente mit ihrem Bereich.</summary>
    public List<(UIElement Element, Rect Bereich)> Elemente { get; } = [];

    /// <summary>
    /// Vertical positions of blocks with BreakPageBefore, taken at the cursor before that block's
    /// top margin is added.
    /// </summary>
    public List<double> Seitenumbrueche { get; } = [];

    /// <summary>Die Flächen der Tabellenzellen.</summary>
    public Dictionary<TableCell, Rect> Zellen { get; } = new(ReferenceEqualityComparer.Instance);

    /// <summary>
    /// Only Setze and Wunschbreite create instances; the formatter takes its paragraph direction
    /// from the host's flow direction.
    /// </summary>
    private DokumentSatz(FrameworkElement wirt, FlowDocument dokument)
    {
        _wirt = wirt;
        _dokument = dokument;
        _formatierer = new TextFormatierer(TextElement.WirksameBibliothek(wirt))
        { AbsatzRechtsNachLinks = wirt.FlowDirection == FlowDirection.RightToLeft };
        // Default text brush: a non-null local foreground on the document, otherwise the host's
        // effective foreground; runs and markers without their own foreground use it.
        _vordergrund = dokument.TryReadLocalValue(TextElement.ForegroundProperty, out Brush? v) && v is not null ? v : TextElement.WirksamerVordergrund(wirt);
    }

    /// <summary>Setzt das Dokument auf die angegebene Breite.</summary>
    public static DokumentSatz Setze(FrameworkElement wirt, FlowDocument dokument, double breite, bool senkrechterRand = true)
    {
        var satz = new DokumentSatz(wirt, dokument);
        var rand = dokument.PagePadding;
        // Content width never goes below zero, e.g. width 300 with padding 20 left and 30 right
        // leaves 250.
        var inhaltsbreite = Math.Max(0, breite - rand.Left - rand.Right);
        // With senkrechterRand false, the top and bottom padding are both left out of the height.
        var hoehe = senkrechterRand ? rand.Top : 0;
        satz.SetzeBloecke(dokument.Blocks, rand.Left, ref hoehe, inhaltsbreite, 0);
        satz.Breite = breite;
        satz.Hoehe = hoehe + (senkrechterRand ? rand.Bottom : 0);
        // Von rechts nach links wird am gesetzten Satz gespiegelt, damit
        // Breite, Umbrüche und Positionen ein einziges Ergebnis bilden.
        if (wirt.FlowDirection == FlowDirection.RightToLeft)
            satz.Spiegle();
        return satz;
    }

    /// <summary>Spiegelt den gesetzten Satz an der Mittellinie.</summary>
    private void Spiegle()
    {
        var breite = Breite;
        // Mirrors a rectangle about the vertical centre line: with width 500, a rectangle at x 20
        // and 100 wide moves to x 380.
        Rect R(Rect s) => new(breite - s.Right, s.Y, s.Width, s.Height);
        for (var i = 0; i < Absaetze.Count; i++)
        {
            var a = Absaetze[i];
            // The origin is mirrored with the paragraph's set width rather than its layout width,
            // so the whole line box keeps its place on the other side.
            Absaetze[i] = new SatzAbsatz(a.Absatz, a.Layout, new Point(breite - a.Ursprung.X - a.Satzbreite, a.Ursprung.Y), a.Laeufe, a.Text, R(a.Rahmen), a.Satzbreite);
        }
        for (var i = 0; i < Flaechen.Count; i++)
        {
            var (f, h, r, s) = Flaechen[i];
            // Left and right border thicknesses swap so each side's thickness stays with its
            // mirrored edge.
            Flaechen[i] = (R(f), h, r, new Thickness(s.Right, s.Top, s.Left, s.Bottom));
        }
        for (var i = 0; i < Marken.Count; i++)
        {
            var (e, l, u, p) = Marken[i];
            // Markers are mirrored with their own layout width, since they have no separate box
            // width.
            Marken[i] = (e, l, new Point(breite - u.X - l.Breite, u.Y), p);
        }
        for (var i = 0; i < Elemente.Count; i++)
            Elemente[i] = (Elemente[i].Element, R(Elemente[i].Bereich));
        // Loops over a copy of the keys so the values can be reassigned inside the loop.
        foreach (var zelle in Zellen.Keys.ToList())
            Zellen[zelle] = R(Zellen[zelle]);
    }

    private void SetzeBloecke(BlockCollection bloecke, double x, ref double y, double breite, int tiefe)
    {
        // Blocks nested 64 levels deep or more are skipped.
        if (tiefe >= 64) return;
        double unten = 0;
        var ersterBlock = true;
        foreach (var block in bloecke)
        {
            if (Absaetze.Count >= MaxAbsaetze) return;
            var rand = block.Margin;
            if (block.BreakPageBefore) Seitenumbrueche.Add(y);
            // Adjacent vertical margins collapse: only the first block gets its full top margin,
            // later ones add just the part of their top margin above the previous bottom margin,
            // e.g. bottom 12 then top 20 adds 8, a gap of 20.
            y += ersterBlock ? rand.Top : Math.Max(0, rand.Top - unten);
            SetzeBlock(block, x + rand.Left, ref y, Math.Max(0, breite - rand.Left - rand.Right), tiefe);
            y += rand.Bottom;
            unten = rand.Bottom;
            ersterBlock = false;
        }
    }

    private void SetzeBlock(Block block, double x, ref double y, double breite, int tiefe)
    {
        var rand = block.BorderThickness;
        var polster = block.Padding;
        var oben = y;
        var flaecheIndex = -1;
        // The fill slot is reserved before the content so an outer block's fill is stored, and
        // therefore drawn, before fills of nested blocks; its rectangle is written once the
        // content height is known.
        if (block.Background is not null || block.BorderBrush is not null && !rand.Equals(default))
        {
            flaecheIndex = Flaechen.Count;
            Flaechen.Add((default, block.Background, block.BorderBrush, rand));
        }
        var inhaltsx = x + rand.Left + polster.Left;
        var inhaltsbreite = Math.Max(0, breite - rand.Left - rand.Right - polster.Left - polster.Right);
        y += rand.Top + polster.Top;
        switch (block)
        {
        case Paragraph absatz:
            // The frame starts at the block's top with height 0; SetzeAbsatz stretches it to the
            // cursor after the text, so it covers the top border and padding but not the bottom
            // ones.
            SetzeAbsatz(absatz, inhaltsx, ref y, inhaltsbreite, new Rect(x, oben, breite, 0));
            break;
        case Section abschnitt:
            SetzeBloecke(abschnitt.Blocks, inhaltsx, ref y, inhaltsbreite, tiefe + 1);
            break;
        case List liste:
            // Depth is not raised here; SetzeListe raises it for the item blocks.
            SetzeListe(liste, inhaltsx, ref y, inhaltsbreite, tiefe);
            break;
        case Table tabelle:
            SetzeTabelle(tabelle, inhaltsx, ref y, inhaltsbreite, tiefe);
            break;
        // The child is measured at the content width with unlimited height, and its desired height
        // moves the cursor; a container without a child adds only its border and padding.
        case BlockUIContainer container when container.Child is { } kind:
            {
                kind.Measure(new Size(inhaltsbreite, double.PositiveInfinity));
                var kindHoehe = kind.DesiredSize.Height;
                Elemente.Add((kind, new Rect(inhaltsx, y, inhaltsbreite, kindHoehe)));
                y += kindHoehe;
                break;
            }
        }
        y += polster.Bottom + rand.Bottom;
        if (flaecheIndex >= 0)
            Flaechen[flaecheIndex] = (new Rect(x, oben, breite, y - oben), Flaechen[flaecheIndex].Hintergrund, Flaechen[flaecheIndex].Rand, Flaechen[flaecheIndex].Staerke);
    }

    /// <summary>
    /// Sammle returns the paragraph text and fills the run ranges; each run becomes one text
    /// section and one LaufInfo at the same index, and that index is the identifier ZeichneAbsatz
    /// later reads from each glyph run to find the run's brush, background, decorations and size.
    /// </summary>
    private void SetzeAbsatz(Paragraph absatz, double x, ref double y, double breite, Rect rahmen)
    {
        var laeufe = new List<(int Start, int Laenge, Inline Lauf)>();
        var text = absatz.Sammle(laeufe);
        // At least one slot, so an empty paragraph still gets a zero-length section and hence a
        // line height.
        var abschnitte = new TextAbschnitt[Math.Max(1, laeufe.Count)];
        var informationen = new LaufInfo[abschnitte.Length];
        for (var i = 0; i < laeufe.Count; i++)
        {
            var quelle = laeufe[i].Lauf;
            var lage = quelle.WirksameLage;
            var groesse = TextElement.WirksameGroesse(_wirt, Wert(quelle, absatz, TextElement.FontSizeProperty));
            // LaufInfo stores the reduced size, which the drawing code relies on when computing
            // offsets and line positions.
            if (lage != BaselineAlignment.Baseline) groesse *= Verkleinerung;
            var schrift = Schrift(quelle, absatz);
            // If a font cannot be resolved, the whole paragraph is dropped and the cursor does not
            // move.
            if (schrift is null) return;
            abschnitte[i] = new TextAbschnitt(laeufe[i].Laenge, schrift, groesse, i);
            informationen[i] = new LaufInfo(quelle, Wert(quelle, absatz, TextElement.ForegroundProperty) ?? _vordergrund, Hintergrund(quelle), quelle.WirksameDekorationen, lage, groesse);
        }
        if (laeufe.Count == 0)
        {
            var schrift = Schrift(null, absatz);
            if (schrift is null) return;
            var groesse = TextElement.WirksameGroesse(_wirt, Wert(null, absatz, TextElement.FontSizeProperty));
            abschnitte[0] = new TextAbschnitt(0, schrift, groesse, 0);
            informationen[0] = new LaufInfo(null, _vordergrund, null, TextDecorations.None, BaselineAlignment.Baseline, groesse);
        }
        var layout = _formatierer.Formatiere(text, abschnitte, breite, Ausrichtung(absatz));
        var ursprung = new Point(x, y);
        y += layout.Hoehe;
        // The content width is stored as the set width; Spiegle uses it to mirror the origin.
        Absaetze.Add(new SatzAbsatz(absatz, layout, ursprung, informationen, text, rahmen with { Height = y - rahmen.Y }, breite));
    }

    private void SetzeListe(List liste, double x, ref double y, double breite, int tiefe)
    {
        // The number starts at StartIndex and rises for every item, including items whose marker
        // ends up empty or has no font.
        var nummer = liste.StartIndex;
        // Item content is indented by the marker offset, clamped to the available width.
        var markenbreite = Math.Min(liste.MarkerOffset, breite);
        foreach (var eintrag in liste.ListItems)
        {
            if (Absaetze.Count >= MaxAbsaetze) return;
            var erste = Absaetze.Count;
            var oben = y;
            SetzeBloecke(eintrag.Blocks, x + markenbreite, ref y, breite - markenbreite, tiefe + 1);
            var marke = List.Marke(liste.MarkerStyle, nummer++);
            if (marke.Length == 0) continue;
            // The reference is the first paragraph set for this item, which may sit inside a
            // nested block.
            var bezug = erste < Absaetze.Count ? Absaetze[erste] : null;
            // Marker font and size come from that paragraph, or from the list when the item
            // produced no paragraph.
            var schrift = Schrift(null, (Block?)bezug?.Absatz ?? liste);
            if (schrift is null) continue;
            var groesse = TextElement.WirksameGroesse(_wirt, Wert(null, (Block?)bezug?.Absatz ?? liste, TextElement.FontSizeProperty));
            var layout = _formatierer.Formatiere(marke, schrift, groesse, double.PositiveInfinity, TextAusrichtung.Right);
            // The marker shares the baseline of the reference paragraph's first line; without one,
            // markey works out to the item's top.
            var grundlinie = bezug is not null && bezug.Layout.Zeilen.Count > 0
                ? bezug.Ursprung.Y + bezug.Layout.Zeilen[0].Grundlinie
                : oben + layout.Zeilen[0].Grundlinie;
            var markey = grundlinie - (layout.Zeilen.Count > 0 ? layout.Zeilen[0].Grundlinie : 0);
            // Markers are right-aligned with a 6 unit gap before the content, e.g. offset 24 and
            // marker width 10 puts it at x + 8; a wider marker is pinned at x.
            var markex = x + Math.Max(0, markenbreite - layout.Breite - 6);
            Marken.Add((eintrag, layout, new Point(markex, markey), Wert(null, liste, TextElement.ForegroundProperty) ?? _vordergrund));
        }
    }

    /// <summary>
    /// Rows from all groups form one sequence; each cell is placed in the first free column of its
    /// row, a dictionary of taken slots keeps row spans from above reserved, and row spans are cut
    /// at the last row. The column count grows past the declared columns when cells need it.
    /// </summary>
    private void SetzeTabelle(Table tabelle, double x, ref double y, double breite, int tiefe)
    {
        var abstand = tabelle.CellSpacing;
        var zeilen = new List<TableRow>();
        foreach (var gruppe in tabelle.RowGroups)
            foreach (var zeile in gruppe.Rows)
                zeilen.Add(zeile);
        var belegt = new Dictionary<(int, int), bool>();
        var lagen = new List<(TableCell Zelle, int Zeile, int Spalte)>();
        var spalten = tabelle.Columns.Count;
        for (var zi = 0; zi < zeilen.Count; zi++)
        {
            var spalte = 0;
            foreach (var zelle in zeilen[zi].Cells)
            {
                while (belegt.ContainsKey((zi, spalte))) spalte++;
                lagen.Add((zelle, zi, spalte));
                for (var z = 0; z < Math.Min(zelle.RowSpan, zeilen.Count - zi); z++)
                    for (var s = 0; s < zelle.ColumnSpan; s++)
                        belegt[(zi + z, spalte + s)] = true;
                spalte += zelle.ColumnSpan;
                spalten = Math.Max(spalten, spalte);
            }
        }
        // A table with no columns and no cells sets nothing and leaves the cursor unchanged.
        if (spalten == 0) return;
        // Spacing surrounds every column, so columns + 1 gaps are taken off first, e.g. 3 columns
        // with spacing 2 lose 8.
        var spaltenbreiten = Spaltenbreiten(tabelle, lagen, spalten, Math.Max(0, breite - abstand * (spalten + 1)), tiefe);
        // Spaltenränder.
        var ränder = new double[spalten + 1];
        ränder[0] = x + abstand;
        // ränder[s] is the left edge of column s; a cell spanning k columns is ränder[s + k] -
        // ränder[s] - abstand wide, which includes the inner gaps.
        for (var s = 0; s < spalten; s++) ränder[s + 1] = ränder[s] + spaltenbreiten[s] + abstand;
        var zeilenoben = new double[zeilen.Count + 1];
        var zeiley = y + abstand;
        var hoehen = new Dictionary<TableCell, double>(ReferenceEqualityComparer.Instance);
        var zellindizes = new Dictionary<TableCell, int>(ReferenceEqualityComparer.Instance);
        // Zellflächen zuerst, damit die Ränder und Hintergründe unter dem Inhalt liegen.
        for (var zi = 0; zi < zeilen.Count; zi++)
        {
            zeilenoben[zi] = zeiley;
            var zeilenHoehe = 0.0;
            foreach (var (zelle, quellzeile, spalte) in lagen)
            {
                if (quellzeile != zi) continue;
                var breitezelle = ränder[Math.Min(spalte + zelle.ColumnSpan, spalten)] - ränder[spalte] - abstand;
                var rand = zelle.BorderThickness;
                var polster = zelle.Padding;
                var index = Flaechen.Count;
                zellindizes[zelle] = index;
                // The cell's fill slot comes before its content so the background lies under
                // nested fills; without a cell background the row background is used.
                Flaechen.Add(((new Rect()), zelle.Background ?? zeilen[zi].Background, zelle.BorderBrush, rand));
                var hoehe = zeiley + rand.Top + polster.Top;
                SetzeBloecke(zelle.Blocks, ränder[spalte] + rand.Left + polster.Left, ref hoehe, Math.Max(0, breitezelle - rand.Left - rand.Right - polster.Left - polster.Right), tiefe + 1);
                // Cell height is measured from the row top and includes its bottom padding and
                // border.
                var zellHoehe = hoehe - zeiley + polster.Bottom + rand.Bottom;
                hoehen[zelle] = zellHoehe;
                Flaechen[index] = (new Rect(ränder[spalte], zeiley, breitezelle, zellHoehe), Flaechen[index].Hintergrund, Flaechen[index].Rand, Flaechen[index].Staerke);
                // Only cells within one row set the row height directly.
                if (zelle.RowSpan == 1) zeilenHoehe = Math.Max(zeilenHoehe, zellHoehe);
            }
            // Zeilen mit gestreckten Zellen gehen in einem zweiten Durchlauf.
            foreach (var (zelle, quellzeile, spalte) in lagen)
                if (zelle.RowSpan != 1 && quellzeile + zelle.RowSpan - 1 == zi)
                    zeilenHoehe = Math.Max(zeilenHoehe, hoehen[zelle] - (zeiley - zeilenoben[quellzeile]));
            zeiley += zeilenHoehe + abstand;
        }
        // The top of a virtual row after the last one, so spans ending at the last row can find
        // their bottom.
        zeilenoben[zeilen.Count] = zeiley;
        // Höhen der Zellflächen aus den fertigen Zeilen.
        for (var zi = 0; zi < zeilen.Count; zi++)
            foreach (var (zelle, quellzeile, spalte) in lagen)
            {
                if (quellzeile != zi) continue;
                var index2 = zellindizes[zelle];
                if (index2 >= Flaechen.Count) break;
                var unten = Math.Min(zi + zelle.RowSpan, zeilen.Count);
                var flaeche = Flaechen[index2].Flaeche;
                // Every cell fill is stretched to the full height of its rows: top of the row
                // after the span minus its own row top minus one spacing.
                flaeche.Height = zeilenoben[unten] - zeilenoben[zi] - abstand;
                Flaechen[index2] = (flaeche, Flaechen[index2].Hintergrund, Flaechen[index2].Rand, Flaechen[index2].Staerke);
                Zellen[zelle] = flaeche;
            }
        // The cursor ends after the spacing below the last row.
        y = zeiley;
    }

    /// <summary>Die Spaltenbreiten aus den Spaltenspezifikationen und dem Inhalt.</summary>
    private double[] Spaltenbreiten(Table tabelle, List<(TableCell Zelle, int Zeile, int Spalte)> lagen, int spalten, double verfuegbar, int tiefe)
    {
        // Absolute columns take their value, auto columns the widest desired width of
        // single-column cells in them, and star columns share what is left by weight; columns
        // without a spec count as star 1. With 300 available, one absolute 100 and stars 1 and 2,
        // the stars get 66.7 and 133.3; fixed widths above the available width leave star columns
        // at 0.
        var breiten = new double[spalten];
        var größen = new GridLength[spalten];
        for (var s = 0; s < spalten; s++)
            größen[s] = s < tabelle.Columns.Count ? tabelle.Columns[s].Width : GridLength.Star(1);
        double fest = 0, sternsumme = 0;
        for (var s = 0; s < spalten; s++)
        {
            if (größen[s].IsAbsolute) breiten[s] = größen[s].Value;
            else if (größen[s].IsAuto)
            {
                foreach (var (zelle, _, spalte) in lagen)
                    if (spalte == s && zelle.ColumnSpan == 1)
                        breiten[s] = Math.Max(breiten[s], Wunschbreite(zelle, tiefe));
            }
            else { sternsumme += größen[s].Value; continue; }
            fest += breiten[s];
        }
        // Sternspalten teilen den Rest nach ihrem Gewicht.
        var rest = Math.Max(0, verfuegbar - fest);
        if (sternsumme > 0)
            for (var s = 0; s < spalten; s++)
                if (größen[s].IsStar) breiten[s] = rest * größen[s].Value / sternsumme;
        return breiten;
    }

    /// <summary>Die Wunschbreite einer Zelle ohne Umbruch.</summary>
    private double Wunschbreite(TableCell zelle, int tiefe)
    {
        // A separate instance keeps the trial layout out of this instance's lists.
        var unbegrenzt = new DokumentSatz(_wirt, _dokument) { };
        var oben = 0.0;
        // The cell is set at width 100000 so that, in practice, nothing wraps, and the rightmost
        // paragraph or element edge is its natural width.
        unbegrenzt.SetzeBloecke(zelle.Blocks, 0, ref oben, 100_000, tiefe + 1);
        double breit = 0;
        foreach (var absatz in unbegrenzt.Absaetze)
            breit = Math.Max(breit, absatz.Ursprung.X + absatz.Layout.Breite);
        foreach (var (element, bereich) in unbegrenzt.Elemente)
            breit = Math.Max(breit, bereich.X + element.DesiredSize.Width);
        var rand = zelle.BorderThickness;
        var polster = zelle.Padding;
        return breit + rand.Left + rand.Right + polster.Left + polster.Right;
    }

    /// <summary>
    /// Font family, weight, style, stretch and variations each resolve through Wert; a null result
    /// makes callers skip the paragraph or marker.
    /// </summary>
    private Schrift? Schrift(Inline? quelle, Block block) => TextElement.LoeseSchrift(
        _wirt,
        Wert(quelle, block, TextElement.FontFamilyProperty),
        Wert(quelle, block, TextElement.FontWeightProperty),
        Wert(quelle, block, TextElement.FontStyleProperty),
        Wert(quelle, block, TextElement.FontStretchProperty),
        Wert(quelle, block, TextElement.FontVariationsProperty));

    /// <summary>Der Hintergrund mit der nächstgelegenen Quelle.</summary>
    private static Brush? Hintergrund(Inline quelle)
    {
        int schritte = 0;
        // Walks up at most 65 inline levels and returns the nearest set background; block
        // backgrounds are drawn as fills instead.
        for (WellavikObject? knoten = quelle; knoten is Inline i && schritte <= 64; knoten = i.Eltern, schritte++)
            if (i.Background is { } pinsel)
                return pinsel;
        return null;
    }

    private T? Wert<T>(Inline? quelle, Block block, WellavikProperty<T> eigenschaft)
    {
        int schritte = 0;
        // Local values on the run and its inline ancestors win first.
        for (WellavikObject? knoten = quelle; knoten is Inline i && schritte <= 64; knoten = i.Eltern, schritte++)
            if (i.TryReadLocalValue(eigenschaft, out T? wert))
                return wert;
        schritte = 0;
        // Then the block and its ancestors up to and including the first FlowDocument, then the
        // document being set, and last the host's value.
        for (WellavikObject? knoten = block; knoten is not null && schritte <= 256; knoten = Dokumente.Eltern(knoten), schritte++)
        {
            if (knoten.TryReadLocalValue(eigenschaft, out T? wert))
                return wert;
            if (knoten is FlowDocument)
                break;
        }
        if (_dokument.TryReadLocalValue(eigenschaft, out T? wertVomDokument))
            return wertVomDokument;
        return _wirt.GetValue(eigenschaft);
    }

    private TextAusrichtung Ausrichtung(Block block)
    {
        int schritte = 0;
        // The nearest block with a set alignment decides; otherwise the document's alignment
        // applies.
        for (WellavikObject? knoten = block; knoten is not null && schritte <= 256; knoten = Dokumente.Eltern(knoten), schritte++)
            if (knoten is Block b && b.TextAlignment is { } a)
                return a;
        return _dokument.TextAlignment;
    }

    /// <summary>Zeichnet den gesetzten Satz, soweit die Zeilen in der Sicht liegen.</summary>
    public void Zeichne(DrawingContext dc, Rect sicht)
    {
        // Fills go first in list order, so outer blocks lie under inner ones, then markers, then
        // text. Borders are drawn as four strips inside each rectangle, overlapping at the
        // corners.
        foreach (var (flaeche, hintergrund, rand, staerke) in Flaechen)
        {
            if (!Beruehrt(flaeche, sicht)) continue;
            if (hintergrund is not null) dc.DrawRectangle(hintergrund, null, flaeche);
            if (rand is not null)
            {
                if (staerke.Top > 0) dc.DrawRectangle(rand, null, new Rect(flaeche.X, flaeche.Y, flaeche.Width, staerke.Top));
                if (staerke.Bottom > 0) dc.DrawRectangle(rand, null, new Rect(flaeche.X, flaeche.Bottom - staerke.Bottom, flaeche.Width, staerke.Bottom));
                if (staerke.Left > 0) dc.DrawRectangle(rand, null, new Rect(flaeche.X, flaeche.Y, staerke.Left, flaeche.Height));
                if (staerke.Right > 0) dc.DrawRectangle(rand, null, new Rect(flaeche.Right - staerke.Right, flaeche.Y, staerke.Right, flaeche.Height));
            }
        }
        foreach (var (_, layout, ursprung, pinsel) in Marken)
            if (Beruehrt(new Rect(ursprung.X, ursprung.Y, layout.Breite, layout.Hoehe), sicht))
                TextZeichner.DrawTextLayout(dc, pinsel, layout, ursprung);
        foreach (var absatz in Absaetze)
        {
            if (!Beruehrt(new Rect(absatz.Ursprung.X, absatz.Ursprung.Y, Math.Max(absatz.Layout.Breite, 1), absatz.Layout.Hoehe), sicht)) continue;
            ZeichneAbsatz(dc, absatz);
        }
    }

    private static void ZeichneAbsatz(DrawingContext dc, SatzAbsatz absatz)
    {
        var zeilen = absatz.Layout.Zeilen;
        for (var zi = 0; zi < zeilen.Count; zi++)
        {
            var zeile = zeilen[zi];
            for (var li = 0; li < zeile.Laeufe.Count; li++)
            {
                var lauf = zeile.Laeufe[li];
                // The run identifier is clamped into the LaufInfo range before lookup.
                var info = absatz.Laeufe[Math.Clamp(lauf.Kennung, 0, absatz.Laeufe.Length - 1)];
                var x = absatz.Ursprung.X + zeile.X + lauf.X;
                if (info.Hintergrund is { } hintergrund)
                    dc.DrawRectangle(hintergrund, null, new Rect(x, absatz.Ursprung.Y + zeile.Oben, lauf.Breite, zeile.Hoehe));
                // Superscript rises by .33 and subscript drops by .15 of the unscaled size.
                var versatz = info.Lage == BaselineAlignment.Superscript ? -info.Groesse / Verkleinerung * .33 : info.Lage == BaselineAlignment.Subscript ? info.Groesse / Verkleinerung * .15 : 0;
                var grundlinie = absatz.Ursprung.Y + zeile.Grundlinie + versatz;
                TextZeichner.DrawGlyphenLauf(dc, info.Pinsel, lauf, new Point(x, grundlinie));
                if (info.Linien != TextDecorations.None)
                {
                    // Lines are size / 14 thick but at least 1, using the reduced size for shifted
                    // runs, e.g. size 28 gives 2 with the underline 2.8 below the baseline.
                    var starke = Math.Max(1, info.Groesse / 14);
                    if (info.Linien.HasFlag(TextDecorations.Underline)) dc.DrawRectangle(info.Pinsel, null, new Rect(x, grundlinie + info.Groesse * .1, lauf.Breite, starke));
                    if (info.Linien.HasFlag(TextDecorations.Strikethrough)) dc.DrawRectangle(info.Pinsel, null, new Rect(x, grundlinie - info.Groesse * .3, lauf.Breite, starke));
                    if (info.Linien.HasFlag(TextDecorations.Overline)) dc.DrawRectangle(info.Pinsel, null, new Rect(x, grundlinie - info.Groesse * .95, lauf.Breite, starke));
                }
            }
        }
    }

    /// <summary>
    /// Edges count as touching, so a rectangle that only meets the view's border is still drawn.
    /// </summary>
    private static bool Beruehrt(Rect r, Rect sicht) => r.Right >= sicht.Left && r.Left <= sicht.Right && r.Bottom >= sicht.Top && r.Top <= sicht.Bottom;
}
