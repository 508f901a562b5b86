namespace Wellavik.UI.Controls;

public static partial class Datumsleser
{
    /// <summary>Liest ein Datum in der Reihenfolge der Felder von <paramref name="muster"/>:
    /// Tag, Monat und Jahr als getrennte Zahlen, der Monat auch als Name, oder als eine
    /// Ziffernfolge zu 4, 6 oder 8 Stellen; ein Wochentag wird überlesen. Fehlt das Jahr,
    /// gilt das von <paramref name="heute"/>, ein zweistelliges Jahr wird nach
    /// <see cref="ZweistelligesJahr"/> aufgelöst. Ohne <paramref name="muster"/> gilt das kurze Datum des Formats.</summary>
    public static Leseergebnis LiesDatumNachMuster(ReadOnlySpan<char> text, Kalenderformat format, string? muster,
        DateTime heute, out DateTime wert)
    {
        ArgumentNullException.ThrowIfNull(format);
        muster ??= format.KurzesDatum;
        wert = default;
        if (text.Length > MaxEingabe)
        {
            return new Leseergebnis(Lesefehler.ZuLang, 0, false);
        }
        if (NurLeerraum(text))
        {
            return new Leseergebnis(Lesefehler.Leer, 0, false);
        }
        Span<Teil> teile = stackalloc Teil[MaxTeile];
        if (!Zerlege(text, zeit: false, teile, out int anzahl, out int fehlerStelle))
        {
            return Fehler(Lesefehler.Unlesbar, fehlerStelle);
        }
        Reihenfolge reihenfolge = ReihenfolgeVon(muster);

        // Zahlen sammeln, Monatsnamen erkennen, Wochentage überlesen.
        Span<int> zahlen = stackalloc int[3];
        int zahlenzahl = 0;
        Feld monat = default;
        for (int i = 0; i < anzahl; i++)
        {
            Teil t = teile[i];
            if (t.IstZahl)
            {
                if (zahlenzahl == zahlen.Length)
                {
                    return Fehler(Lesefehler.Unlesbar, t.Start);
                }
                zahlen[zahlenzahl++] = i;
                continue;
            }
            ReadOnlySpan<char> wort = text.Slice(t.Start, t.Laenge);
            int m = monat.Da ? 0 : MonatVon(wort, format);
            if (m != 0)
            {
                monat = new Feld { Wert = m, Stelle = t.Start, Stellen = t.Laenge, Da = true };
            }
            else if (!IstWochentag(wort, format))
            {
                return Fehler(Lesefehler.Unlesbar, t.Start);
            }
        }
        if (zahlenzahl == 0)
        {
            return Fehler(Lesefehler.Unlesbar, anzahl > 0 ? teile[0].Start : 0);
        }

        Feld tag = default, jahr = default;
        if (monat.Da)
        {
            // Neben dem Monatsnamen stehen Tag und Jahr, das Jahr vorn nur bei Jahr-Monat-Tag.
            if (zahlenzahl > 2)
            {
                return Fehler(Lesefehler.Unlesbar, teile[zahlen[2]].Start);
            }
            bool jahrVorn = reihenfolge == Reihenfolge.JahrMonatTag && zahlenzahl == 2;
            tag = Von(teile[zahlen[jahrVorn ? 1 : 0]]);
            if (zahlenzahl == 2)
            {
                jahr = Von(teile[zahlen[jahrVorn ? 0 : 1]]);
            }
        }
        else if (zahlenzahl == 1)
        {
            // Eine Ziffernfolge: TTMM, TTMMJJ oder TTMMJJJJ in der Reihenfolge des Musters.
            Teil folge = teile[zahlen[0]];
            int s = folge.Start;
            int laenge = folge.Laenge;
            if (laenge is not (4 or 6 or 8))
            {
                return Fehler(Lesefehler.Unlesbar, s);
            }
            int jahrStellen = laenge - 4;
            if (reihenfolge == Reihenfolge.JahrMonatTag)
            {
                if (jahrStellen > 0)
                {
                    jahr = Von(text, s, jahrStellen);
                }
                monat = Von(text, s + jahrStellen, 2);
                tag = Von(text, s + jahrStellen + 2, 2);
            }
            else
            {
                Feld erstes = Von(text, s, 2), zweites = Von(text, s + 2, 2);
                (tag, monat) = reihenfolge == Reihenfolge.MonatTagJahr ? (zweites, erstes) : (erstes, zweites);
                if (jahrStellen > 0)
                {
                    jahr = Von(text, s + 4, jahrStellen);
                }
            }
        }
        else
        {
            // Zwei oder drei Zahlen; bei zweien fehlt das Jahr.
            Feld a = Von(teile[zahlen[0]]), b = Von(teile[zahlen[1]]);
            Feld c = zahlenzahl == 3 ? Von(teile[zahlen[2]]) : default;
            switch (reihenfolge)
            {
                case Reihenfolge.JahrMonatTag:
                    if (zahlenzahl == 3)
                    {
                        (jahr, monat, tag) = (a, b, c);
                    }
                    else
                    {
                        (monat, tag) = (a, b);
                    }
                    break;
                case Reihenfolge.MonatTagJahr:
                    (monat, tag, jahr) = (a, b, c);
                    break;
                default:
                    (tag, monat, jahr) = (a, b, c);
                    break;
            }
        }

        if (monat.Wert is < 1 or > 12)
        {
            return Fehler(Lesefehler.MonatUngueltig, monat.Stelle);
        }
        int jahreszahl = heute.Year;
        if (jahr.Da)
        {
            jahreszahl = jahr.Stellen <= 2
                ? ZweistelligesJahr(jahr.Wert, Math.Max(tag.Wert, 1), monat.Wert, heute)
                : jahr.Wert;
            if (jahreszahl is < 1 or > 9999)
            {
                return Fehler(Lesefehler.JahrUngueltig, jahr.Stelle);
            }
        }
        if (tag.Wert < 1 || tag.Wert > DateTime.DaysInMonth(jahreszahl, monat.Wert))
        {
            return Fehler(Lesefehler.TagUngueltig, tag.Stelle);
        }

        wert = new DateTime(jahreszahl, monat.Wert, tag.Wert, 0, 0, 0, heute.Kind);
        return new Leseergebnis(Lesefehler.Keiner, text.Length, false);
    }
}
