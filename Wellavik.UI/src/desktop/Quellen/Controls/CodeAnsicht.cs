using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Text;
using Wellavik.UI.Themes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Wellavik.UI.Controls;

internal sealed class CodeAnsicht : FrameworkElement, IScrollInhalt
{
    internal const double Innenabstand = 4;
    internal const double NummernAbstand = 12;
    internal const double SchmalerRand = 8;
    internal const double Faltbreite = 14;                            // Faltrand links
    private const int MaxGespeichert = 2048;
    private const double MinWelle = 6;
    private static readonly SolidColorBrush StandardTreffer = new(Color.FromArgb(85, 242, 166, 60));
    private static readonly SolidColorBrush StandardKlammer = new(Color.FromArgb(64, 128, 128, 128));
    private static readonly SolidColorBrush StandardAuswahl = new(Color.FromArgb(102, 0, 120, 212));
    private readonly CodeEditor _editor;
    private readonly Dictionary<string, TextLayout> _gespeichert = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CodeZeilenSatz> _saetze = new(StringComparer.Ordinal);
    private Schrift? _schrift;
    private double _groesse;
    private Point _offset;
    private Size _viewport;
    private int _ersteReihe;
    private int _letzteReihe;
    private readonly List<CodeAbschnitt> _abschnitte = [];
    private readonly List<TextAbschnitt> _textAbschnitte = [];
    private readonly Brush[] _pinsel = new Brush[10];
    private int _laengste = -1;
    private readonly CaretStrich _caret = new();
    private readonly List<(int Spalte, int Laenge)> _treffer = [];
    private double _leerzeichen;    // Breite eines Leerzeichens in der Codeschrift

    public CodeAnsicht(CodeEditor editor)
    {
        _editor = editor;
        AddVisualChild(_caret);
    }

    /// <summary>Der Caret gehoert der Ansicht, nicht dem CodeEditor - es gibt genau eine Stelle, wo er zeichnet.</summary>
    public bool CaretSichtbar => _caret.Sichtbar;
    public void SetzeCaretSichtbar(bool sichtbar) => _caret.Sichtbar = sichtbar;

    public void CaretGeaendert()
    {
        InvalidateArrange();
        InvalidateVisual();
    }

    public double ZeilenHoehe { get; private set; }
    public double Zeichenbreite { get; private set; }
    public double Tabbreite { get; private set; }
    public double Randbreite { get; private set; }
    public int ErsteSichtbare { get; private set; }
    public int LetzteSichtbare { get; private set; }
    public int Gesetzt { get; private set; }

    public Size ExtentSize { get; private set; }

    public Point Offset
    {
        get => _offset;
        set
        {
            PruefeZugriff();
            Point geklemmt = new(
                double.IsNaN(value.X) ? _offset.X : Math.Clamp(value.X, 0, Math.Max(0, ExtentSize.Width - _viewport.Width)),
                double.IsNaN(value.Y) ? _offset.Y : Math.Clamp(value.Y, 0, Math.Max(0, ExtentSize.Height - _viewport.Height)));
            if (geklemmt == _offset)
            {
                return;
            }
            _offset = geklemmt;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    private CodeDokument Dokument => _editor.Document;

    private CodeVerborgen Verborgen => _editor.Verborgen;

    private int Reihen => Verborgen.Reihen(Dokument.ZeilenAnzahl);

    /// <summary>Die y-Stelle einer Zeile nach ihrer dargestellten Reihe - verborgene Zeilen davor zaehlen nicht.</summary>
    public double ZeilenY(int zeile) => Verborgen.ReiheVon(zeile) * ZeilenHoehe;

    /// <summary>Eine Faltung aendert nur, welche Zeilen da sind.</summary>
    public void FaltungGeaendert()
    {
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Dokument und Zeilenumbrueche haben sich geaendert - neu messen, neu zeichnen.</summary>
    public void Geaendert(CodeAenderung aenderung)
    {
        _laengste = -1;
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Eine neue Sprache zieht mit einem neuen Satz Farben ein - die alten Zeilenlayouts tragen sie nicht.</summary>
    public void AllesNeu()
    {
        _gespeichert.Clear();
        _saetze.Clear();
        _schrift = null;     // Masse() haengt die Schrift neu ein, neu ist alles ohnehin
        _laengste = -1;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        Masse();
        // Ein Editor nimmt, was ihm gegeben wird; unbeschraenkt gemessen bleibt er bei Null.
        // Der Dokumentumfang treibt den Scrollbereich, nicht die eigene Layoutgroesse.
        double b = double.IsFinite(verfuegbar.Width) ? verfuegbar.Width : 0, h = double.IsFinite(verfuegbar.Height) ? verfuegbar.Height : 0;
        return new Size(b, h);
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        _viewport = endgroesse;
        Masse();
        // Die laengste Zeile wird nur neu gesucht, wenn eine Aenderung sie verworfen hat.
        if (_laengste < 0)
        {
            _laengste = LaengsteZeile();
        }
        int reihen = Reihen;
        ExtentSize = new Size(Randbreite + Innenabstand + (_laengste + 2) * Zeichenbreite, reihen * ZeilenHoehe);

        _offset = new Point(
            Math.Clamp(_offset.X, 0, Math.Max(0, ExtentSize.Width - endgroesse.Width)),
            Math.Clamp(_offset.Y, 0, Math.Max(0, ExtentSize.Height - endgroesse.Height)));

        if (ZeilenHoehe > 0)
        {
            _ersteReihe = Math.Clamp((int)(_offset.Y / ZeilenHoehe), 0, reihen - 1);
            _letzteReihe = Math.Clamp((int)Math.Ceiling((_offset.Y + endgroesse.Height) / ZeilenHoehe) - 1, _ersteReihe, reihen - 1);
            ErsteSichtbare = Verborgen.ZeileVon(_ersteReihe);
            LetzteSichtbare = Verborgen.ZeileVon(_letzteReihe);
        }
        _caret.Arrange(CaretRechteck());
        return endgroesse;
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (_schrift is null || ZeilenHoehe <= 0)
        {
            return;
        }
        Gesetzt = 0;

        Brush vordergrund = TextElement.WirksamerVordergrund(_editor);
        Brush sekundaer = _editor.FindResource(ThemeFarben.TextSekundaer) ?? vordergrund;
        FuellePinsel(vordergrund);

        double modellX = Randbreite + Innenabstand - _offset.X;
        // Links ist Platz fuer Zeilennummern und Faltpfeile - den schneidet der Textclip.
        dc.PushClip(new Rect(Randbreite, 0, Math.Max(0, _viewport.Width - Randbreite), _viewport.Height));
        ZeichneTreffer(dc, modellX);
        ZeichneAuswahl(dc, modellX);
        ZeichneKlammern(dc, modellX);
        ZeichneDiagnosen(dc, modellX);
        for (int r = _ersteReihe; r <= _letzteReihe; r++)
        {
            // Die Darstellungsreihenfolge kommt von der Faltung; die Nummer, die der Satz braucht, geht durch sie hindurch.
            int zeile = Verborgen.ZeileVon(r);
            double y = r * ZeilenHoehe - _offset.Y;
            CodeZeilenSatz satz = Satz(zeile);
            foreach (CodeZeilenSatz.Stueck stueck in satz.Stuecke)
            {
                if (stueck.Layout is TextLayout layout)
                {
                    TextZeichner.DrawTextLayout(dc, _pinsel, layout, new Point(modellX + stueck.X, y));
                }
            }
            // Eine zugeklappte Zeile traegt eine Auslassung hinter ihrem Text - hier gezeichnet, nicht im Satz.
            if (_editor.IsFolded(zeile))
            {
                ZeichneAuslassung(dc, modellX + satz.CaretX(Dokument.ZeilenLaenge(zeile)) + _leerzeichen, y, sekundaer);
            }
        }
        dc.Pop();

        // Der Zeilennummern- und Faltrand liegt links des Textclips - sonst beschriebe der Text, der seitlich scrollt, ihn.
        if (_editor.ShowLineNumbers)
        {
            Brush? rand = _editor.Background ?? _editor.FindResource(ThemeFarben.Flaeche);
            if (rand is not null)
            {
                dc.DrawRectangle(rand, null, new Rect(0, 0, Randbreite, _viewport.Height));
            }
            for (int r = _ersteReihe; r <= _letzteReihe; r++)
            {
                int zeile = Verborgen.ZeileVon(r);
                TextLayout zahl = Layout((zeile + 1).ToString(CultureInfo.InvariantCulture));
                double zahlX = Randbreite - NummernAbstand - zahl.Breite - Faltrand;
                TextZeichner.DrawTextLayout(dc, sekundaer, zahl, new Point(zahlX, r * ZeilenHoehe - _offset.Y));
            }
        }
        else if (Faltrand > 0)
        {
            // Ohne Nummern ist der Rand doch Flaeche, kein Durchfluss des Textes.
            Brush? rand = _editor.Background ?? _editor.FindResource(ThemeFarben.Flaeche);
            if (rand is not null)
            {
                dc.DrawRectangle(rand, null, new Rect(0, 0, Randbreite, _viewport.Height));
            }
        }

        ZeichneFaltmarken(dc, sekundaer);
    }

    private double Faltrand => _editor.Language is ICodeFaltung ? Faltbreite : 0;

    /// <summary>Ein [-] bei jeder Zeile, die einen Bereich beginnt; ein [+], wo er zugeklappt ist. Nur Striche, keine Schrift.</summary>
    private void ZeichneFaltmarken(DrawingContext dc, Brush pinsel)
    {
        if (Faltrand <= 0)
        {
            return;
        }
        double groesse = Math.Min(9, Math.Floor(ZeilenHoehe) - 2);
        double x = Math.Round(Randbreite - Faltbreite + (Faltbreite - groesse) / 2) + 0.5;
        Pen stift = new(pinsel);
        for (int r = _ersteReihe; r <= _letzteReihe; r++)
        {
            int zeile = Verborgen.ZeileVon(r);
            if (!_editor.BeginntBereich(zeile))
            {
                continue;
            }
            double y = Math.Round(r * ZeilenHoehe - _offset.Y + (ZeilenHoehe - groesse) / 2) + 0.5;
            double mitte = groesse / 2;
            dc.DrawRectangle(null, stift, new Rect(x, y, groesse, groesse));
            dc.DrawLine(stift, new Point(x + 2, y + mitte), new Point(x + groesse - 2, y + mitte));    // das Minus
            if (_editor.IsFolded(zeile))
            {
                dc.DrawLine(stift, new Point(x + mitte, y + 2), new Point(x + mitte, y + groesse - 2)); // das Plus
            }
        }
    }

    /// <summary>Die drei Punkte hinter dem Text der zugeklappten Zeile, in einem Kasten.</summary>
    private void ZeichneAuslassung(DrawingContext dc, double x, double y, Brush pinsel)
    {
        TextLayout punkte = Layout("...");
        dc.DrawRectangle(null, new Pen(pinsel), new Rect(Math.Round(x) + 0.5, y + 1.5, Math.Ceiling(punkte.Breite) + 4, ZeilenHoehe - 3));
        TextZeichner.DrawTextLayout(dc, pinsel, punkte, new Point(Math.Round(x) + 2.5, y));
    }

    /// <summary>Die Zeile, deren [-]-Strich unter der Lage liegt.</summary>
    public int FaltmarkeBei(Point lage)
    {
        Masse();
        if (Faltrand <= 0 || ZeilenHoehe <= 0 || lage.X < Randbreite - Faltbreite || lage.X >= Randbreite)
        {
            return -1;
        }
        int r = (int)Math.Floor((lage.Y + _offset.Y) / ZeilenHoehe);
        if (r < 0 || r >= Reihen)
        {
            return -1;
        }
        int zeile = Verborgen.ZeileVon(r);
        return _editor.BeginntBereich(zeile) ? zeile : -1;
    }

    /// <summary>Die Auswahl als je ein Rechteck pro sichtbarer Zeile; ein Blockrahmen hat Vorrang.</summary>
    private void ZeichneAuswahl(DrawingContext dc, double textX)
    {
        TextPuffer puffer = Dokument.Puffer;
        Brush pinsel = _editor.FindResource(CodeEditor.AuswahlFarbe) ?? StandardAuswahl;
        // Der Blockrahmen steht einzeln vor der normalen Auswahl: die Zeiger des Puffers halten
        // seine letzte Stelle, nicht den Rahmen, also traefe die Bereichsrechnung sonst eine
        // Auswahl, die es so nie gab.
        if (_editor.Block is (int blockAnfang, int blockEnde, int anfangSpalte, int endeSpalte, _, _))
        {
            Brush cursor = TextElement.WirksamerVordergrund(_editor);
            for (int r = Math.Max(ErsteSichtbare, blockAnfang); r <= Math.Min(LetzteSichtbare, blockEnde); r++)
            {
                if (Verborgen.IstVerborgen(r))
                {
                    continue;
                }
                // Hinter dem Zeilenende reicht der Rahmen in Leerzeichenbreiten weiter.
                double von = XBeiSicht(r, anfangSpalte), bis = XBeiSicht(r, endeSpalte);
                double zeilenY = ZeilenY(r) - _offset.Y;
                if (bis > von)
                {
                    dc.DrawRectangle(pinsel, null, new Rect(textX + von, zeilenY, bis - von, ZeilenHoehe));
                }
                else
                {
                    // Ein Rahmen ohne Breite wird als Strich gezeichnet, sonst bliebe er unsichtbar.
                    dc.DrawRectangle(cursor, null, new Rect(textX + von - 0.5, zeilenY, 1, ZeilenHoehe));
                }
            }
            return;
        }
        if (!puffer.HatAuswahl)
        {
            return;
        }
        int anfang = puffer.AuswahlAnfang, ende = puffer.AuswahlEnde;
        int erste = Math.Max(ErsteSichtbare, Dokument.ZeileVon(anfang));
        int letzte = Math.Min(LetzteSichtbare, Dokument.ZeileVon(ende));
        for (int z = erste; z <= letzte; z++)
        {
            // Eine verborgene Zeile ist keine darstellbare Zeile, auch wenn die Auswahl sie ueberdeckt.
            if (Verborgen.IstVerborgen(z))
            {
                continue;
            }
            int anfangZeile = Dokument.ZeilenAnfang(z), endeZeile = Dokument.ZeilenEnde(z);
            int von = Math.Max(anfang, anfangZeile) - anfangZeile;
            int bis = Math.Min(ende, endeZeile) - anfangZeile;
            CodeZeilenSatz satz = Satz(z);
            double x0 = satz.CaretX(von);
            double x1 = satz.CaretX(Math.Max(von, bis));
            // Die Zeilengrenze wird mitgezeichnet, sobald die Auswahl ueber das Zeilenende reicht.
            if (ende > endeZeile && z + 1 < Dokument.ZeilenAnzahl)
            {
                x1 += _leerzeichen;           // die Umbruchbreite gibt es im Zeilenlayout nicht
            }
            if (x1 > x0)
            {
                dc.DrawRectangle(pinsel, null, new Rect(textX + x0, ZeilenY(z) - _offset.Y, x1 - x0, ZeilenHoehe));
            }
        }
    }

    /// <summary>Die zum Caret gehoerende Klammer bekommt ihren eigenen Rahmen - der Rest der Analyse steht im CodeEditor.
    /// Zwei sind es: die ueberstrichene und ihr Gegenstueck. Ohne Fokus bleibt der Rahmen weg.</summary>
    private void ZeichneKlammern(DrawingContext dc, double textX)
    {
        if (!_editor.IsFocused || _editor.MatchingBrackets is not (int klammer, int gegenstueck))
        {
            return;
        }
        Brush rahmen = _editor.FindResource(CodeEditor.KlammerFarbe) ?? StandardKlammer;
        // Eine Klammer ausserhalb des Ausschnitts oder in einer verborgenen Zeile bekommt keinen Rahmen.
        foreach (int index in (int[])[klammer, gegenstueck])
        {
            var (zeile, spalte) = Dokument.Position(index);
            if (zeile < ErsteSichtbare || zeile > LetzteSichtbare || Verborgen.IstVerborgen(zeile))
            {
                continue;
            }
            CodeZeilenSatz satz = Satz(zeile);
            double von = satz.CaretX(spalte), bis = satz.CaretX(spalte + 1);
            dc.DrawRectangle(rahmen, null, new Rect(textX + von, ZeilenY(zeile) - _offset.Y, Math.Max(1, bis - von), ZeilenHoehe));
        }
    }

    /// <summary>Die Suchtreffer als Flaeche unter ihrem Text - Farbe aus dem Theme, sonst ein eigener Ton.</summary>
    private void ZeichneTreffer(DrawingContext dc, double textX)
    {
        if (!_editor.IsFindBarOpen)
        {
            return;
        }
        Brush pinsel = _editor.FindResource(CodeEditor.TrefferFarbe) ?? StandardTreffer;
        // Nur die Zeilen, die der Ausschnitt zeigt; eine Zeile kann mehrere Treffer haben.
        for (int r = _ersteReihe; r <= _letzteReihe; r++)
        {
            int zeile = Verborgen.ZeileVon(r);
            _editor.TrefferInZeile(zeile, _treffer);
            if (_treffer.Count == 0)
            {
                continue;
            }
            CodeZeilenSatz satz = Satz(zeile);
            foreach (var (spalte, laenge) in _treffer)
            {
                double von = satz.CaretX(spalte), bis = satz.CaretX(spalte + laenge);
                if (bis > von)
                {
                    dc.DrawRectangle(pinsel, null, new Rect(textX + von, r * ZeilenHoehe - _offset.Y, bis - von, ZeilenHoehe));
                }
            }
        }
    }

    /// <summary>Die Diagnosen als Unterstreichung der betroffenen Bereiche - Wellenlinie, unaufdringlich, kein Kasten.
    /// Sortiert nach Anfang, wie der Editor sie liefert.</summary>
    private void ZeichneDiagnosen(DrawingContext dc, double textX)
    {
        IReadOnlyList<CodeDiagnose> diagnosen = _editor.Diagnostics;
        if (diagnosen.Count == 0)
        {
            return;
        }
        int sichtbarer = Dokument.ZeilenEnde(LetzteSichtbare);
        foreach (CodeDiagnose diagnose in diagnosen)
        {
            if (diagnose.Anfang > sichtbarer)
            {
                break;
            }
            int ende = diagnose.Anfang + diagnose.Laenge;
            Brush pinsel = DiagnosePinsel(diagnose.Schwere);
            int erste = Math.Max(ErsteSichtbare, Dokument.ZeileVon(diagnose.Anfang));
            int letzte = Math.Min(LetzteSichtbare, Dokument.ZeileVon(ende));
            for (int z = erste; z <= letzte; z++)
            {
                // Eine verborgene Zeile ist keine gezeichnete Zeile: die Unterstreichung saesse sonst im fremden Text.
                if (Verborgen.IstVerborgen(z))
                {
                    continue;
                }
                int zeilenAnfang = Dokument.ZeilenAnfang(z), zeilenEnde = Dokument.ZeilenEnde(z);
                CodeZeilenSatz satz = Satz(z);
                double von = satz.CaretX(Math.Max(diagnose.Anfang, zeilenAnfang) - zeilenAnfang);
                double bis = satz.CaretX(Math.Min(ende, zeilenEnde) - zeilenAnfang);
                if (bis - von < MinWelle)
                {
                    bis = von + MinWelle;      // eine sehr kurze Stelle sieht man sonst nicht
                }
                Welle(dc, pinsel, textX + von, textX + bis, ZeilenY(z) - _offset.Y + ZeilenHoehe - 1, diagnose.Schwere == CodeSchwere.Hinweis);
            }
        }
    }

    /// <summary>Eine kurze Zickzacklinie - oder fuer einen Hinweis nur gepunktet, der will weniger sagen.</summary>
    private static void Welle(DrawingContext dc, Brush pinsel, double x0, double x1, double unten, bool gepunktet)
    {
        if (gepunktet)
        {
            for (double x = x0; x < x1; x += 3)
            {
                dc.DrawRectangle(pinsel, null, new Rect(x, unten - 1, 1, 1));
            }
            return;
        }
        Pen stift = new(pinsel);
        bool hoch = true;
        for (double x = x0; x < x1; x += 2)
        {
            dc.DrawLine(stift, new Point(x, hoch ? unten : unten - 2), new Point(Math.Min(x + 2, x1), hoch ? unten - 2 : unten));
            hoch = !hoch;
        }
    }

    private Brush DiagnosePinsel(CodeSchwere schwere) => schwere switch
    {
        CodeSchwere.Warnung => _editor.FindResource(ThemeFarben.Warnung) ?? CodeEditor.Farbe(0xFF9D5D00u),
        CodeSchwere.Fehler => _editor.FindResource(ThemeFarben.Kritisch) ?? CodeEditor.Farbe(0xFFE51400u),
        _ => _editor.FindResource(ThemeFarben.TextSekundaer) ?? CodeEditor.Farbe(0xFF808080u)
    };

    /// <summary>Das Rechteck des Carets in Ansichtskoordinaten.</summary>
    public Rect CaretBereich() => CaretRechteck();

    private new Rect CaretRechteck()
    {
        if (_schrift is null || ZeilenHoehe <= 0)
        {
            return default;
        }
        var (zeile, spalte) = Dokument.Position(Dokument.Puffer.Caret);
        double textX = Randbreite + Innenabstand - _offset.X;
        // Im Blockrahmen steht der Strich an dessen Cursorstelle, sonst am Zeiger.
        double x = _editor.Block is (_, _, _, _, int cursorZeile, int cursorSpalte) ? XBeiSicht(cursorZeile, cursorSpalte) : Satz(zeile).CaretX(spalte);
        // Links des Textrands oder in einer verborgenen Zeile gibt es keinen Strich.
        if ((x = textX + x) < Randbreite || Verborgen.IstVerborgen(zeile))
        {
            return default;
        }
        return new Rect(x - 1, ZeilenY(zeile) - _offset.Y, 2, ZeilenHoehe);
    }

    /// <summary>Der Index unter einer Lage; NahRand sagt, ob die Lage links im Rand liegt.</summary>
    public (int Index, bool NahRand) IndexBei(Point lage)
    {
        Masse();
        if (ZeilenHoehe <= 0)
        {
            return (0, false);
        }
        int r = (int)Math.Floor((lage.Y + _offset.Y) / ZeilenHoehe);
        if (r < 0)
        {
            return (0, false);
        }
        if (r >= Reihen)
        {
            return (Dokument.Laenge, false);
        }

        // Die angeklickte Reihe zaehlt in der Darstellungsfolge, die der Scroll kennt - die Zeile
        // darunter zaehlt in der Dokumentfolge, in der der Editor adressiert.
        int zeile = Verborgen.ZeileVon(r);
        double x = lage.X - (Randbreite + Innenabstand) + _offset.X;
        return (Dokument.Index(zeile, Satz(zeile).SpalteBei(x)), lage.X < Randbreite);
    }

    /// <summary>Die Stelle einer Sichtspalte in einer Zeile; hinter dem Zeilenende geht es in Leerzeichenbreiten weiter.</summary>
    public double XBeiSicht(int zeile, int sicht)
    {
        int laenge = Dokument.ZeilenLaenge(zeile);
        int ende = Dokument.SichtSpalte(zeile, laenge, _editor.TabSize);
        CodeZeilenSatz satz = Satz(zeile);
        return sicht <= ende
            ? satz.CaretX(Dokument.ZeichenBeiSichtSpalte(zeile, sicht, _editor.TabSize))
            : satz.CaretX(laenge) + (sicht - ende) * _leerzeichen;
    }

    /// <summary>Dokumentzeile und Sichtspalte an einer Lage, auch hinter dem Zeilenende.</summary>
    public (int Zeile, int Spalte) SpalteBei(Point lage)
    {
        Masse();
        if (ZeilenHoehe <= 0)
        {
            return (0, 0);
        }
        // Die angeklickte Reihe - die Zeile darunter, wenn eine Faltung dazwischen liegt.
        int r = Math.Clamp((int)Math.Floor((lage.Y + _offset.Y) / ZeilenHoehe), 0, Reihen - 1);
        int zeile = Verborgen.ZeileVon(r);
        int laenge = Dokument.ZeilenLaenge(zeile);
        double x = Math.Max(0, lage.X - (Randbreite + Innenabstand) + _offset.X);
        CodeZeilenSatz satz = Satz(zeile);
        double zeileBreit = satz.CaretX(laenge);
        // Rechts des letzten Zeichens zaehlen die Spalten in Leerzeichenbreiten weiter.
        if (x > zeileBreit && _leerzeichen > 0)
        {
            return (zeile, Dokument.SichtSpalte(zeile, laenge, _editor.TabSize) + (int)Math.Round((x - zeileBreit) / _leerzeichen));
        }
        return (zeile, Dokument.SichtSpalte(zeile, satz.SpalteBei(x), _editor.TabSize));
    }

    /// <summary>Scrollt so, dass die Stelle einer Zeile im sichtbaren Ausschnitt liegt.</summary>
    public void BringeInsBild(int zeile, int spalte)
    {
        Masse();
        if (ZeilenHoehe <= 0 || _viewport.Height <= 0)
        {
            return;
        }
        // Vertikal zaehlt die dargestellte Reihe der Zeile.
        double y = ZeilenY(zeile);
        double z = y + ZeilenHoehe;
        double ziel = _offset.Y;
        if (y < ziel)
        {
            ziel = y;
        }
        else if (z > ziel + _viewport.Height)
        {
            ziel = z - _viewport.Height;
        }

        // Horizontal mit etwas Geleit vor dem Rand, hoechstens eine Viertelseite.
        double textbreite = Math.Max(0, _viewport.Width - Randbreite - Innenabstand);
        double geleit = Math.Min(textbreite / 4, 8 * Zeichenbreite);
        double x = Satz(zeile).CaretX(spalte);
        double links = _offset.X;
        if (x < links)
        {
            links = Math.Max(0, x - geleit);
        }
        else if (x > links + textbreite - Zeichenbreite)
        {
            links = x - textbreite + geleit;
        }
        if (_laengste < 0)
        {
            _laengste = LaengsteZeile();
        }
        // Der Umfang wird vorlaeufig erweitert, damit der neue Offset nicht vor dem naechsten Arrange geklemmt wird.
        ExtentSize = new Size(
            Math.Max(ExtentSize.Width, Randbreite + Innenabstand + Math.Max((_laengste + 2) * Zeichenbreite, x + geleit)),
            Reihen * ZeilenHoehe);
        Offset = new Point(links, ziel);
    }

    /// <summary>Die x-Stelle einer Spalte in Ansichtskoordinaten.</summary>
    public double ZeichenX(int zeile, int spalte)
    {
        Masse();
        if (_schrift is null)
        {
            return 0;
        }
        return Randbreite + Innenabstand - _offset.X + Satz(zeile).CaretX(spalte);
    }

    private void Masse()
    {
        Schrift? schrift = _editor.CodeSchrift();
        double groesse = TextElement.WirksameGroesse(_editor);
        if (schrift is null)
        {
            return;
        }
        if (!ReferenceEquals(schrift, _schrift) || groesse != _groesse)
        {
            _gespeichert.Clear();
            _saetze.Clear();
            _schrift = schrift;
            _groesse = groesse;
            TextFormatierer formatierer = new(TextElement.WirksameBibliothek(_editor));
            TextLayout punkt = formatierer.Formatiere("M", schrift, groesse, double.PositiveInfinity);
            ZeilenHoehe = Math.Ceiling(punkt.Hoehe);
            Zeichenbreite = punkt.Breite;
            // Die Breite eines Leerzeichens aus der Differenz von "M M" und "MM".
            double schritt = formatierer.Formatiere("M M", schrift, groesse, double.PositiveInfinity).Breite - formatierer.Formatiere("MM", schrift, groesse, double.PositiveInfinity).Breite;
            _leerzeichen = schritt > 0 ? schritt : Zeichenbreite;
        }
        Tabbreite = _editor.TabSize * _leerzeichen;

        int ziffern = Math.Max(2, Dokument.ZeilenAnzahl.ToString(CultureInfo.InvariantCulture).Length);
        // Der Faltrand steht rechts im Rand, die Nummern links davon - damit wird kein Strich ueber einer Zahl gezeichnet.
        Randbreite = (_editor.ShowLineNumbers ? NummernAbstand + ziffern * Zeichenbreite + NummernAbstand : SchmalerRand) + Faltrand;
    }

    /// <summary>Der Satz einer Zeile, zwischengespeichert nach Text und Zustand am Zeilenanfang.</summary>
    public CodeZeilenSatz Satz(int zeile)
    {
        Masse();
        string text = new(Dokument.Zeile(zeile));
        CodeHervorhebung sprache = _editor.Hervorhebung;
        string schluessel;
        if (sprache.Sprache is null)
        {
            schluessel = text;
        }
        else
        {
            int umfang = sprache.ZustandVor(Dokument, zeile);
            schluessel = umfang.ToString(CultureInfo.InvariantCulture) + "\x01" + text;
        }
        if (_saetze.TryGetValue(schluessel, out CodeZeilenSatz? fertig))
        {
            return fertig;
        }
        // An der Grenze wird der ganze Speicher verworfen.
        if (_saetze.Count >= MaxGespeichert)
        {
            _saetze.Clear();
        }

        sprache.Abschnitte(Dokument, zeile, _abschnitte);
        TextFormatierer formatierer = new(TextElement.WirksameBibliothek(_editor));
        fertig = CodeZeilenSatz.Setze(text.AsSpan(), Tabbreite, (von, laenge) => formatierer.Formatiere(text.Substring(von, laenge), Abschnitte(von, laenge), double.PositiveInfinity));
        _saetze[schluessel] = fertig;
        Gesetzt++;
        return fertig;
    }

    /// <summary>Die Textabschnitte fuer ein Stueck der Zeile, aus den Farbabschnitten der Hervorhebung; Luecken bekommen die Grundart.</summary>
    private ReadOnlySpan<TextAbschnitt> Abschnitte(int von, int laenge)
    {
        _textAbschnitte.Clear();
        int ende = von + laenge, wo = von;
        foreach (CodeAbschnitt abschnitt in _abschnitte)
        {
            int anfang = Math.Max(abschnitt.Anfang, von), bis = Math.Min(abschnitt.Anfang + abschnitt.Laenge, ende);
            if (bis <= anfang)
            {
                continue;               // dieser Abschnitt liegt ausserhalb des Stuecks
            }
            if (anfang > wo)            // was vor dem naechsten Abschnitt liegt, schreibt nichts Besonderes
            {
                _textAbschnitte.Add(new TextAbschnitt(anfang - wo, _schrift, _groesse));
            }
            _textAbschnitte.Add(new TextAbschnitt(bis - anfang, _schrift, _groesse, (byte)abschnitt.Art));
            wo = bis;
        }
        if (wo < ende || _textAbschnitte.Count == 0)    // der Rest oder ein leeres Stueck: die Grundart
        {
            _textAbschnitte.Add(new TextAbschnitt(ende - wo, _schrift, _groesse));
        }
        return CollectionsMarshal.AsSpan(_textAbschnitte);
    }

    private void FuellePinsel(Brush vordergrund)
    {
        // Eine Theme-Farbe gilt immer; sonst waehlt ein heller Vordergrund (dunkler Grund) die dunklen Vorgaben.
        bool dunkel = vordergrund is SolidColorBrush s && 0.2126 * s.Color.R + 0.7152 * s.Color.G + 0.0722 * s.Color.B > 128;
        Brush Wahl(RessourcenSchluessel<Brush> schluessel, uint hell, uint dunkelFarbe) =>
            _editor.FindResource(schluessel) ?? CodeEditor.Farbe(dunkel ? dunkelFarbe : hell);
        _pinsel[(int)CodeArt.Normal] = vordergrund;
        _pinsel[(int)CodeArt.Schluesselwort] = Wahl(ThemeFarben.CodeSchluesselwort, 0xFF0000FFu, 0xFF569CD6u);
        // Wie bei Normal der Vordergrund, wenn das Theme keine Farbe hat.
        _pinsel[(int)CodeArt.Bezeichner] = _editor.FindResource(ThemeFarben.CodeBezeichner) ?? vordergrund;
        _pinsel[(int)CodeArt.Zeichenkette] = Wahl(ThemeFarben.CodeZeichenkette, 0xFFFF0000u, 0xFFCE9178u);
        _pinsel[(int)CodeArt.Zahl] = Wahl(ThemeFarben.CodeZahl, 0xFF098658u, 0xFFB5CEA8u);
        _pinsel[(int)CodeArt.Kommentar] = Wahl(ThemeFarben.CodeKommentar, 0xFF008000u, 0xFF57A64Au);
        _pinsel[(int)CodeArt.Operator] = Wahl(ThemeFarben.CodeOperator, 0xFF808080u, 0xFFB4B4B4u);
        _pinsel[(int)CodeArt.Typ] = Wahl(ThemeFarben.CodeTyp, 0xFF2B91AFu, 0xFF4EC9B0u);
        _pinsel[(int)CodeArt.Funktion] = Wahl(ThemeFarben.CodeFunktion, 0xFFFF00FFu, 0xFFDCDCAAu);
        _pinsel[(int)CodeArt.Variable] = Wahl(ThemeFarben.CodeVariable, 0xFF1F377Fu, 0xFF9CDCFEu);
    }

    private TextLayout Layout(string text)
    {
        if (_gespeichert.TryGetValue(text, out TextLayout? fertig))
        {
            return fertig;
        }
        // Bei einer Grenze wird alles verworfen: die Zeilennummern und die Auslassung sitzen dann eine Runde spaeter wieder.
        if (_gespeichert.Count >= MaxGespeichert)
        {
            _gespeichert.Clear();
        }
        fertig = new TextFormatierer(TextElement.WirksameBibliothek(_editor)).Formatiere(text, _schrift!, _groesse, double.PositiveInfinity);
        _gespeichert[text] = fertig;
        return fertig;
    }

    /// <summary>Die Randbreite, frisch gemessen.</summary>
    public double AktuelleRandbreite()
    {
        Masse();
        return Randbreite;
    }

    /// <summary>Die laengste Zeile nach Spalten, Tabs mit ihrer vollen Breite gerechnet, damit der Ausschnitt am rechten Rand reicht.</summary>
    private int LaengsteZeile()
    {
        int laengste = 0, tab = _editor.TabSize;
        CodeDokument dokument = Dokument;
        for (int zeile = 0; zeile < dokument.ZeilenAnzahl; zeile++)
        {
            int laenge = dokument.ZeilenLaenge(zeile);
            if (laenge + laenge * (tab - 1) > laengste)
            {
                laengste = Math.Max(laengste, dokument.SichtSpalte(zeile, laenge, tab));
            }
        }
        return laengste;
    }

    private sealed class CaretStrich : FrameworkElement
    {
        private bool _sichtbar;

        public bool Sichtbar
        {
            get => _sichtbar;
            set
            {
                if (value == _sichtbar)
                {
                    return;
                }
                _sichtbar = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_sichtbar && VisualParent is CodeAnsicht ansicht)
            {
                dc.DrawRectangle(TextElement.WirksamerVordergrund(ansicht._editor), null, new Rect(0, 0, Bounds.Width, Bounds.Height));
            }
        }

        protected override bool HitTestCore(Point lokal) => false;
    }
}
