using System;
using System.Collections.Generic;

namespace Wellavik.UI.Controls;

/// <summary>Problem oder Hinweis an einer Zeichenposition.</summary>
/// <param name="Anfang">Zeichenposition des Problems im Dokument.</param>
/// <param name="Laenge">Zeichenanzahl des betroffenen Bereichs.</param>
/// <param name="Schwere">Wie gravierend der Eintrag ist.</param>
/// <param name="Meldung">Erklärungstext zum Eintrag.</param>
public readonly record struct CodeDiagnose(int Anfang, int Laenge, CodeSchwere Schwere, string Meldung);

/// <summary>Beschreibt eine einzelne Ersetzung eines Dokuments.</summary>
/// <param name="Von">Anfang des geänderten Bereichs vor der Änderung.</param>
/// <param name="AltLaenge">Länge des ersetzten Bereichs.</param>
/// <param name="NeuLaenge">Länge des Einfügungstextes.</param>
/// <param name="ErsteZeile">Zeile, in der <paramref name="Von"/> vor der Änderung liegt.</param>
/// <param name="ZeilenDelta">Änderung der Zeilenanzahl durch die Ersetzung.</param>
public readonly record struct CodeAenderung(int Von, int AltLaenge, int NeuLaenge, int ErsteZeile, int ZeilenDelta);

/// <summary>
/// Textmodell für den Editor. Der Zeilenindex ist eine Liste von Zeilenanfängen, die nach jeder Ersetzung
/// nur im betroffenen Bereich neu ermittelt wird. Änderungen laufen durch den linearen <see cref="TextPuffer"/>.
/// </summary>
public sealed class CodeDokument
{
        /// <summary>
        /// Holds the start of each line in ascending order. Only the first _zeilen entries are
        /// valid, and entry 0 is 0 and is never replaced.
        /// </summary>
        private int[] _anfaenge = new int[16];
        /// <summary>
        /// An empty text still has one line, so this never drops below 1.
        /// </summary>
        private int _zeilen = 1;

        /// <summary>Zeilenendung für neue Zeilenumbrüche; <see cref="Text"/> setzt sie auf die häufigste Zeilenendung des Textes.</summary>
        public string Zeilenende { get; set; } = Environment.NewLine;


        /// <summary>Erzeugt ein Dokument aus Text.</summary>
        public CodeDokument(string? text = null)
        {
                Puffer = new TextPuffer();
                Puffer.Getauscht = Getauscht;
                Text = text ?? "";
        }

        internal TextPuffer Puffer
        {
                get;
        }

        /// <summary>Gesamter Text.</summary>
        public string Text
        {
                get => Puffer.ToString();
                set
                {
                        Puffer.SetzeText((value ?? "").AsSpan());
                        Zeilenende = HaeufigstesZeilenende(Puffer.Text);
                }
        }

        /// <summary>UTF-16-Länge.</summary>
        public int Laenge => Puffer.Laenge;
        /// <summary>Enthaltene Zeilenanzahl; eine leere Datei besteht aus einer leeren Zeile.</summary>
        public int ZeilenAnzahl => _zeilen;
        /// <summary>Änderungszähler zur Einhängung optionaler Caches.</summary>
        public long Version => Puffer.Version;
        /// <summary>Wahr, wenn Rückgängig ausgeführt werden kann.</summary>
        public bool KannRueckgaengig => Puffer.KannRueckgaengig;
        /// <summary>Wahr, wenn Wiederholen ausgeführt werden kann.</summary>
        public bool KannWiederholen => Puffer.KannWiederholen;


        /// <summary>Wird nach einer Ersetzung im linearen Text und im Zeilenindex ausgelöst.</summary>
        public event EventHandler<CodeAenderung>? Geaendert;


        /// <summary>Ergibt den Zeichenbeginn von <paramref name="zeile"/>.</summary>
        public int ZeilenAnfang (int zeile) => _anfaenge[Math.Clamp(zeile, 0, _zeilen - 1)];

        /// <summary>Ergibt die sichtbare Zeilenlänge ohne Zeilenendung.</summary>
        public int ZeilenLaenge (int zeile) => ZeilenEnde(zeile) - ZeilenAnfang(zeile);

        /// <summary>Ergibt das exklusive Ende der sichtbaren Zeile ohne Zeilenendung.</summary>
        public int ZeilenEnde (int zeile)
        {
                zeile = Math.Clamp(zeile, 0, _zeilen - 1);
                if(zeile == _zeilen - 1)
                        return Puffer.Laenge;

                int ende = _anfaenge[zeile + 1] - 1;
                ReadOnlySpan<char> text = Puffer.Text;
                // ende is the line break character. If it is the '\n' of a CRLF, the '\r' is also
                // excluded.
                if(text[ende] == '\n' && ende > _anfaenge[zeile] && text[ende - 1] == '\r')
                        ende--;

                return ende;
        }

        /// <summary>Ergibt eine Zeile ohne Zeilenendung.</summary>
        public ReadOnlySpan<char> Zeile (int zeile)
        {
                ReadOnlySpan<char> text = Puffer.Text;
                int anfang = ZeilenAnfang(zeile);
                return text.Slice(anfang, ZeilenEnde(zeile) - anfang);
        }

        /// <summary>Ermittelt die Zeile zu einer Zeichenposition.</summary>
        public int ZeileVon (int index)
        {
                index = Math.Clamp(index, 0, Puffer.Laenge);
                int suche = Array.BinarySearch(_anfaenge, 0, _zeilen, index);
                // On a miss, ~suche is the first start greater than index, so the line before it
                // contains index.
                return suche < 0 ? ~suche - 1 : suche;
        }

        /// <summary>Ermittelt Zeile und Spalte zu einer Zeichenposition.</summary>
        public (int Zeile, int Spalte) Position (int index)
        {
                int zeile = ZeileVon(index);
                // The column is capped at the visible length, so an index inside a CRLF maps to
                // the end of the line.
                return (zeile, Math.Min(Math.Clamp(index, 0, Puffer.Laenge) - ZeilenAnfang(zeile), ZeilenLaenge(zeile)));
        }

        /// <summary>Ermittelt eine Zeichenposition zu Zeile und Spalte.</summary>
        public int Index (int zeile, int spalte)
        {
                // Rows past the last line map to the end of the document, not to a column of the
                // last line.
                if(zeile >= _zeilen)
                        return Puffer.Laenge;

                zeile = Math.Max(0, zeile);
                return ZeilenAnfang(zeile) + Math.Clamp(spalte, 0, ZeilenLaenge(zeile));
        }

        /// <summary>
        /// Rechnet eine Zeichenspalte unter Berücksichtigung von Tabulatoren in eine Sichtspalte um.
        /// </summary>
        public int SichtSpalte (int zeile, int zeichen, int tabBreite)
        {
                ReadOnlySpan<char> span = Zeile(zeile);
                zeichen = Math.Clamp(zeichen, 0, span.Length);
                tabBreite = Math.Max(1, tabBreite);
                int besetzt = 0;
                for(int i = 0; i < zeichen; i++)
                        besetzt = span[i] == '\t' ? ((besetzt / tabBreite) + 1) * tabBreite : besetzt + 1;

                return besetzt;
        }

        /// <summary>Wandelt eine Sichtspalte zurück in die nächstgelegene Zeichenposition.</summary>
        public int ZeichenBeiSichtSpalte (int zeile, int sichtSpalte, int tabBreite)
        {
                ReadOnlySpan<char> span = Zeile(zeile);
                tabBreite = Math.Max(1, tabBreite);
                int besetzt = 0;
                for(int i = 0; i < span.Length; i++)
                {
                        int ende = span[i] == '\t' ? ((besetzt / tabBreite) + 1) * tabBreite : besetzt + 1;
                        if(sichtSpalte < ende)
                                return (sichtSpalte - besetzt) * 2 >= ende - besetzt ? i + 1 : i;

                        besetzt = ende;
                }

                return span.Length;
        }

        /// <summary>
        /// Ersetzt einen Bereich und hält den Zeilenindex konsistent. Der innere Puffer übernimmt das Rückgängigmachen.
        /// </summary>
        public void Ersetze (int von, int bis, string neu, AenderungsArt art = AenderungsArt.Einfuegen)
        {
                ArgumentNullException.ThrowIfNull(neu);
                von = Math.Clamp(von, 0, Puffer.Laenge);
                // A bis before von becomes an empty range, which is a plain insert at von.
                bis = Math.Clamp(bis, von, Puffer.Laenge);
                // The range is selected first because the buffer replaces its current selection.
                Puffer.Waehle(von, bis);
                Puffer.Ersetze(neu.AsSpan(), art);
        }

        /// <summary>Macht die letzte Ersetzung rückgängig.</summary>
        public bool Rueckgaengig () => Puffer.Rueckgaengig();

        /// <summary>Wendet die letzte rückgängig gemachte Ersetzung wieder an.</summary>
        public bool Wiederholen () => Puffer.Wiederholen();


        private void Getauscht (int von, int alt, int neu)
        {
                ReadOnlySpan<char> text = Puffer.Text;
                int delta = neu - alt;
                // Rescanning starts one character before the edit so that a '\r' just before it is
                // judged against its new neighbour. It may now pair with an inserted '\n' or lose
                // its '\n'.
                int kante = Math.Max(0, von - 1);
                int atAlt = von + alt;
                int atNeu = von + neu;
                int ersteZeile = ZeileVon(von);
                // The first line that begins after kante. Every start up to kante is kept
                // unchanged.
                int neueVon = ZeileVon(kante) + 1;
                while(neueVon < _zeilen && _anfaenge[neueVon] <= kante)
                        neueVon++;

                int geloescht = neueVon;
                // Old starts up to and including the old end of the replaced range are dropped.
                // They are found again by the rescan below.
                while(geloescht < _zeilen && _anfaenge[geloescht] <= atAlt)
                        geloescht++;

                List<int> neu_ = [];
                for(int i = kante; i < atNeu; i++)
                {
                        char c = text[i];
                        // && binds tighter than ||. A '\n' always ends a line, and a '\r' ends one
                        // only when no '\n' follows, so CRLF yields a single start.
                        if(c == '\n' || c == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n'))
                                neu_.Add(i + 1);
                }

                int hinten = _zeilen - geloescht;
                int count = neueVon + neu_.Count + hinten;
                int alter = _zeilen;
                // Grows to at least double the size, so repeated inserts cost amortised constant
                // copying.
                var zeilen = count > _anfaenge.Length ? new int[Math.Max(count, _anfaenge.Length * 2)] : _anfaenge;
                if(zeilen != _anfaenge)
                        Array.Copy(_anfaenge, zeilen, neueVon);

                // Array.Copy handles overlapping ranges in the same array, so the tail can move in
                // place in either direction.
                Array.Copy(_anfaenge, geloescht, zeilen, neueVon + neu_.Count, hinten);
                for(int i = 0; i < neu_.Count; i++)
                        zeilen[neueVon + i] = neu_[i];

                // Starts after the edit shift by neu - alt. For example, replacing 3 characters
                // with 5 moves each later start by +2.
                for(int i = neueVon + neu_.Count; i < count; i++)
                        zeilen[i] += delta;

                _anfaenge = zeilen;
                _zeilen = count;
                // ZeilenDelta is the change in line count, not the number of lines rescanned.
                Geaendert?.Invoke(this, new CodeAenderung(von, alt, neu, ersteZeile, _zeilen - alter));
        }

        private static string HaeufigstesZeilenende (ReadOnlySpan<char> t)
        {
                int lf = 0;
                int crlf = 0;
                int cr = 0;
                for(int i = 0; i < t.Length; i++)
                {
                        if(t[i] == '\n')
                                lf++;
                        else if(t[i] == '\r')
                        {
                                if(i + 1 < t.Length && t[i + 1] == '\n')
                                {
                                        crlf++;
                                        // Skips the '\n' of a CRLF so it is not also counted as
                                        // LF.
                                        i++;
                                }
                                else
                                        cr++;
                        }
                }

                if(lf == 0 && crlf == 0 && cr == 0)
                        return Environment.NewLine;

                // Ties prefer CRLF, then LF.
                return crlf >= lf && crlf >= cr ? "\r\n" : lf >= cr ? "\n" : "\r";
        }
}
