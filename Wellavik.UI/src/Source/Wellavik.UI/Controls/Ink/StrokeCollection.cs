/*
 * Holds strokes in drawing order, bottom first, and keeps each stroke in at most one collection
 * through its owner reference, which the overridden insert, replace, remove and clear steps set
 * and reset. Each such change raises StrokesChanged with only the strokes added or removed, while
 * a stroke's Invalidate reaches StrichGeaendert through Geaendert. Save and Load share a
 * little-endian binary layout whose field order must match exactly, and ToSvg and GetBounds build
 * on each stroke's cached geometry and bounds.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls.Ink;

/// <summary>
/// Sammlung der <see cref="Stroke"/>n - geordnet, unten zuerst; Radieren prüft
/// die Striche in dieser Reihenfolge von oben.
/// </summary>
public sealed class StrokeCollection : Collection<Stroke>
{
    private static ReadOnlySpan<byte> Kennung => "KINK"u8;
    private const byte Fassung = 1;

    /// <summary>Höchstens so viele Striche je Sammlung (Datei und Speicher in Grenzen).</summary>
    public const int MaxStriche = 100_000;

    /// <summary>
    /// Schreibt die Tinte in einen Datenstrom. Der Strom bleibt offen.
    /// </summary>
    public void Save(Stream ziel)
    {
        ArgumentNullException.ThrowIfNull(ziel, nameof(ziel));

        using BinaryWriter w = new(ziel, Encoding.UTF8, leaveOpen: true);
        // Layout: identifier, version byte, Int32 stroke count, then per stroke the colour bytes
        // A, R, G, B, width and height as float, one flag byte, an Int32 point count and the
        // points; Load reads in exactly this order.
        w.Write(Kennung);
        w.Write(Fassung);
        w.Write(Count);

        foreach (Stroke strich in this)
        {
            DrawingAttributes a = strich.DrawingAttributes;
            w.Write(a.Color.A);
            w.Write(a.Color.R);
            w.Write(a.Color.G);
            w.Write(a.Color.B);
            w.Write((float)a.Width);
            w.Write((float)a.Height);
            // Flag bits: 1 rectangle tip, 2 highlighter, 4 ignore pressure, 8 fit to curve; a
            // highlighter with a rectangle tip gives 3.
            w.Write((byte)((a.StylusTip == StylusTip.Rectangle ? 1 : 0)
                | (a.IsHighlighter ? 2 : 0) | (a.IgnorePressure ? 4 : 0)
                | (a.FitToCurve ? 8 : 0)));
            w.Write(strich.StylusPoints.Count);
            foreach (StylusPoint p in strich.StylusPoints)
            {
                w.Write((float)p.X);
                w.Write((float)p.Y);
                // Pressure 0.5 gives 127.5, which Math.Round takes to the even 128 and Load reads
                // back as about 0.502. Clamping to 0–1 loses nothing the outline uses, since Halb
                // caps the factor at pressure 1 and gives every pressure up to 0.075 the same
                // minimum.
                w.Write((byte)Math.Round(Math.Clamp(p.PressureFactor, 0f, 1f) * 255f));
            }
        }
    }

    /// <summary>
    /// Liest die Tinte aus <see cref="Save"/> ein.
    /// </summary>
    public static StrokeCollection Load(Stream quelle)
    {
        ArgumentNullException.ThrowIfNull(quelle, nameof(quelle));

        // Only a truncated stream is rewrapped as InvalidDataException; format errors thrown
        // inside pass through unchanged.
        try
        {
            using BinaryReader r = new(quelle, Encoding.UTF8, leaveOpen: true);
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so input
            // shorter than four bytes fails here.
            if (!r.ReadBytes(4).AsSpan().SequenceEqual(Kennung))
                throw new InvalidDataException("Keine Wellavik-Tinte (Kennung fehlt).");
            if (r.ReadByte() != Fassung)
                throw new InvalidDataException("Unbekannte Fassung der Tinte.");

            int anzahl = r.ReadInt32();
            // Checked before the loop so a corrupt count cannot drive huge reads; the limit
            // matches the one InsertItem enforces.
            if (anzahl is < 0 or > MaxStriche)
                throw new InvalidDataException("Ungültige Zahl der Striche.");

            StrokeCollection sammlung = new();
            for (int s = 0; s < anzahl; s++)
            {
                // Arguments are evaluated left to right, so the reads take A, R, G, B in the order
                // Save wrote them.
                Color farbe = Color.FromArgb(r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte());
                float breite = r.ReadSingle(), hoehe = r.ReadSingle();
                byte flags = r.ReadByte();
                int punkte = r.ReadInt32();
                // At least one point, because the Stroke constructor throws on an empty list.
                if (punkte is < 1 or > MaxStriche)
                    throw new InvalidDataException("Ungültige Zahl der Punkte.");

                StylusPointCollection liste = new();
                for (int i = 0; i < punkte; i++)
                {
                    float x = r.ReadSingle(), y = r.ReadSingle();
                    byte druck = r.ReadByte();
                    if (!float.IsFinite(x) || !float.IsFinite(y)) throw new InvalidDataException("Ungültiger Punkt.");
                    liste.Add(new StylusPoint(x, y, druck / 255f));
                }

                // Width and height need no check here: their setters turn non-finite values into 2
                // and clamp the rest to 0.1–1000. The new stroke has no owner, so Add accepts it.
                sammlung.Add(new Stroke(liste, new DrawingAttributes
                {
                    Color = farbe, Width = breite, Height = hoehe,
                    StylusTip = (flags & 1) != 0 ? StylusTip.Rectangle : StylusTip.Ellipse,
                    IsHighlighter = (flags & 2) != 0, IgnorePressure = (flags & 4) != 0,
                    FitToCurve = (flags & 8) != 0,
                }));
            }

            return sammlung;
        }
        catch (EndOfStreamException ex)
        {
            throw new InvalidDataException("Die Tinte ist abgeschnitten.", ex);
        }
    }

    /// <summary>
    /// Die Tinte als SVG-Text: jeder Strich als gefüllter Pfad seiner Kontur.
    /// </summary>
    public string ToSvg()
    {
        // The canvas spans from the origin to the ink's right and bottom edges, not its width and
        // height; an empty collection gives 0 by 0.
        Rect rahmen = GetBounds();
        double breite = rahmen.IsEmpty ? 0 : rahmen.Right, hoehe = rahmen.IsEmpty ? 0 : rahmen.Bottom;

        StringBuilder sb = new();
        // Sizes round up, so a right edge at 120.3 gives width 121; invariant culture keeps the
        // decimal point fixed.
        sb.Append(CultureInfo.InvariantCulture, $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{Math.Ceiling(Math.Max(0, breite))}\" height=\"{Math.Ceiling(Math.Max(0, hoehe))}\">");
        foreach (Stroke strich in this)
        {
            Color farbe = strich.DrawingAttributes.Color;
            // Alpha moves into fill-opacity and the highlighter halves it, as the stroke's brush
            // does: opaque highlighter gives 0.5.
            double deckung = farbe.A / 255.0 * (strich.DrawingAttributes.IsHighlighter ? 0.5 : 1.0);
            sb.Append("<path d=\"");
            PathGeometry geo = strich.GetGeometry();
            ReadOnlySpan<PathVerb> befehle = geo.Verbs;
            ReadOnlySpan<Point> ecken = geo.Points;
            // e walks the point array in step with the verbs: MoveTo and LineTo use one point,
            // QuadraticTo two, CubicTo three, Close none.
            int e = 0;
            foreach (PathVerb b in befehle)
            {
                switch (b)
                {
                    case PathVerb.MoveTo: Zug(sb, 'M', ecken[e++]); break;
                    case PathVerb.LineTo: Zug(sb, 'L', ecken[e++]); break;
                    case PathVerb.QuadraticTo: Zug(sb, 'Q', ecken[e++]); Zug(sb, ' ', ecken[e++]); break;
                    case PathVerb.CubicTo: Zug(sb, 'C', ecken[e++]); Zug(sb, ' ', ecken[e++]); Zug(sb, ' ', ecken[e++]); break;
                    case PathVerb.Close: sb.Append('Z'); break;
                }
            }
            // The nonzero rule matches Kontur, which winds every piece positively; another rule
            // would leave holes where pieces overlap.
            sb.Append(CultureInfo.InvariantCulture, $"\" fill=\"#{farbe.R:X2}{farbe.G:X2}{farbe.B:X2}\" fill-rule=\"nonzero\"");
            if (deckung < 1) sb.Append(CultureInfo.InvariantCulture, $" fill-opacity=\"{deckung:0.###}\"");
            sb.Append("/>");
        }

        sb.Append("</svg>");
        return sb.ToString();

        // Writes the command letter, or a space before extra control points, then x,y with at most
        // two decimals.
        static void Zug(StringBuilder sb, char befehl, Point e)
        {
            if (befehl != ' ') sb.Append(befehl); else sb.Append(' ');
            sb.Append(e.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(',')
              .Append(e.Y.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Die Sammlung hat sich geändert.</summary>
    public event EventHandler<StrokeCollectionChangedEventArgs>? StrokesChanged;

    /// <summary>Ein Strich dieser Sammlung hat seine Form geändert.</summary>
    internal event Action<Stroke>? StrichGeaendert;

    /// <summary>Eine leere Sammlung.</summary>
    public StrokeCollection()
    {
    }

    /// <summary>Eine Sammlung aus Strichen.</summary>
    public StrokeCollection(System.Collections.Generic.IEnumerable<Stroke> striche)
    {
        // Goes through InsertItem, so a stroke already owned or the stroke limit makes the
        // constructor throw.
        foreach (Stroke strich in striche)
            Add(strich);
    }

    /// <summary>
    /// Die Striche nahe dem Punkt - oben zuerst (das Radieren).
    /// </summary>
    public System.Collections.Generic.List<Stroke> HitTest(Point punkt, double radius = 0.5)
    {
        System.Collections.Generic.List<Stroke> ergebnis = [];
        // Runs from the last index down, so the topmost stroke comes first in the result.
        for (int i = Count - 1; i >= 0; i--)
            if (this[i].HitTest(punkt, radius)) ergebnis.Add(this[i]);
        return ergebnis;
    }

    /// <summary>
    /// Der Rahmen ALLER Striche zusammen - gemeinsam, nicht einzeln nachgeschlagen.
    /// </summary>
    public Rect GetBounds()
    {
        // Each stroke caches its own bounds, so this only unions them; no strokes yield
        // Rect.Empty.
        Rect? u = null;
        foreach (Stroke a in this)
            u = u is { } r ? Vereinigt(r, a.GetBounds()) : a.GetBounds();
        return u ?? Rect.Empty;
    }

    /// <summary>
    /// Smallest rectangle holding both: (0,0,10,10) and (5,5,10,10) give (0,0,15,15).
    /// </summary>
    internal static Rect Vereinigt(Rect a, Rect b)
    {
        double links = Math.Min(a.Left, b.Left), oben = Math.Min(a.Top, b.Top);
        return new Rect(links, oben,
            Math.Max(a.Right, b.Right) - links, Math.Max(a.Bottom, b.Bottom) - oben);
    }

    internal void Geaendert(Stroke s) => StrichGeaendert?.Invoke(s);

    protected override void InsertItem(int index, Stroke item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Adding the same stroke twice, even to this collection, throws here.
        if (item.Besitzer != null)
            throw new InvalidOperationException("Der Strich gehört schon zu einer Sammlung.");
        if (Count >= MaxStriche)
            throw new InvalidOperationException($"Höchstens {MaxStriche} Striche.");
        // The owner is set only after the base insert succeeds, so a bad index leaves the stroke
        // unowned.
        base.InsertItem(index, item);
        item.Besitzer = this;
        // NUR der eingefügte Strich - KEINE Geschwister.
        StrokesChanged?.Invoke(this, new StrokeCollectionChangedEventArgs([item], []));
    }

    protected override void SetItem(int index, Stroke item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Stroke alt = this[index];
        // Replacing a stroke with itself raises no event; the owner check below would otherwise
        // reject it.
        if (ReferenceEquals(alt, item)) return;
        if (item.Besitzer != null)
            throw new InvalidOperationException("Der Strich gehört schon zu einer Sammlung.");
        // Released first so it can join another collection and its Invalidate stops reaching this
        // one.
        alt.Besitzer = null;
        base.SetItem(index, item);
        item.Besitzer = this;
        StrokesChanged?.Invoke(this, new StrokeCollectionChangedEventArgs([item], [alt]));
    }

    protected override void RemoveItem(int index)
    {
        Stroke alt = this[index];
        alt.Besitzer = null;
        base.RemoveItem(index);
        // NUR der entfernte Strich.
        StrokesChanged?.Invoke(this, new StrokeCollectionChangedEventArgs([], [alt]));
    }

    protected override void ClearItems()
    {
        // Copied first because base.ClearItems empties the list; an empty collection raises no
        // event.
        var alte = this.ToList();
        foreach (Stroke s in alte) s.Besitzer = null;
        base.ClearItems();
        // NUR die entfernten Striche.
        if (alte.Count > 0)
            StrokesChanged?.Invoke(this, new StrokeCollectionChangedEventArgs([], alte));
    }
}
