/*
 * Splits a laid-out DokumentSatz into page bands and exposes them as a print job. Seiten gathers
 * every line's vertical extent in document coordinates and moves each page's bottom up to a hard
 * break or to the top of the first line that would cross it. DruckQuelle caches the layout and
 * pages per page setup and document Stand. Druckauftrag hands its Seitenzahl and Seite methods to
 * the print job as callbacks, and Drucke passes that job to the host's print service.
 */
using Wellavik.UI.Dienste;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Media;
using Wellavik.UI.Text;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>Senkrechter Ausschnitt einer Druckseite, Ordinaten im Dokumentsatz.</summary>
public readonly record struct DokumentSeite(int Nummer, double Oben, double Unten)
{
    public double Hoehe => Unten - Oben;
}

/// <summary>
/// Seitenumbruch eines <see cref="FlowDocument"/>; Zeilen werden nicht zerschnitten,
/// harte Seitenumbrüche beginnen eine neue Seite.
/// </summary>
public static class FlowDocumentPaginator
{
    /// <summary>Obergrenze der Seitenzahl.</summary>
    public const int MaxSeiten = 100_000;

    /// <summary>Zerlegt den Satz in Seiten der Höhe <paramref name="hoehe"/>.</summary>
    /// <param name="satz">Gesetztes Dokument.</param>
    /// <param name="hoehe">Nutzbare Seitenhöhe.</param>
    internal static List<DokumentSeite> Seiten(DokumentSatz satz, double hoehe)
    {
        var seiten = new List<DokumentSeite>();
        // NaN, infinite, zero or negative heights give no pages.
        if (!(hoehe > 0) || !double.IsFinite(hoehe))
        {
            return seiten;
        }

        var zeilen = new List<(double Oben, double Unten)>();
        foreach (var absatz in satz.Absaetze)
        {
            foreach (var zeile in absatz.Layout.Zeilen)
            {
                // Line bands are moved into document coordinates by the paragraph origin.
                zeilen.Add((absatz.Ursprung.Y + zeile.Oben, absatz.Ursprung.Y + zeile.Oben + zeile.Hoehe));
            }
        }

        // Sorting by top, then bottom, lets the line scan stop at the first line starting at or
        // below the page bottom.
        zeilen.Sort();
        var brueche = new List<double>(satz.Seitenumbrueche);
        brueche.Sort();
        for (double oben = 0, gesamt = satz.Hoehe; oben < gesamt - 0.5 && seiten.Count < MaxSeiten;)
        {
            var unten = oben + hoehe;
            foreach (var bruch in brueche)
            {
                // The first hard break more than 0.5 below the page top and above the bottom ends
                // the page; the tolerance keeps a break at the page top from producing an empty
                // page.
                if (bruch > oben + 0.5 && bruch < unten)
                {
                    unten = bruch;
                    break;
                }
            }
            foreach (var (zeileOben, zeileUnten) in zeilen)
            {
                if (zeileOben >= unten)
                {
                    break;
                }

                if (zeileUnten > unten && zeileOben > oben + 0.5)
                {
                    unten = zeileOben;
                    break;
                }
            }

            unten = Math.Min(unten, gesamt);
            seiten.Add(new DokumentSeite(seiten.Count + 1, oben, unten));
            oben = unten;
        }

        // A document with no height still yields one empty page, so callers always get a page.
        if (seiten.Count == 0)
        {
            seiten.Add(new DokumentSeite(1, 0, 0));
        }

        return seiten;
    }

    /// <summary>Erstellt einen Druckauftrag für das Dokument.</summary>
    public static Druckauftrag Druckauftrag(FlowDocument dokument, FrameworkElement? wirt = null, string? titel = null)
    {
        ArgumentNullException.ThrowIfNull(dokument);
        // Without a host, a new DokumentAnsicht serves for layout.
        var stand = new DruckQuelle(dokument, wirt ?? new DokumentAnsicht());
        return titel == null
            ? new Druckauftrag(stand.Seitenzahl, stand.Seite)
            : new Druckauftrag(stand.Seitenzahl, stand.Seite) { Titel = titel };
    }

    /// <summary>Druckt über den Druckdienst des Wirtes; <see langword="false"/>, wenn keiner drucken kann.</summary>
    internal static Task<bool> Drucke(FrameworkElement wirt, FlowDocument dokument)
    {
        // Returns false when there is no document or the host has no Druckdienst with KannDrucken
        // set.
        if (dokument == null || EingabeVerwaltung.Von(wirt)?.Druckdienst is not { KannDrucken: true } d)
        {
            return Task.FromResult(false);
        }

        return d.DruckeAsync(Druckauftrag(dokument, wirt), default);
    }

    /// <summary>Hält den Satz, solange Seiteneinrichtung und Dokumentstand gleich bleiben.</summary>
    private sealed class DruckQuelle
    {
        private FlowDocument _dokument;
        private FrameworkElement _wirt;
        /// <summary>
        /// Stand -1 and a null Satz force a layout on first use.
        /// </summary>
        private (Seiteneinrichtung Blatt, int Stand, DokumentSatz Satz, List<DokumentSeite> Seiten) _stand =
            (null!, -1, null!, new List<DokumentSeite>());

        public DruckQuelle(FlowDocument dokument, FrameworkElement wirt)
        {
            this._dokument = dokument;
            this._wirt = wirt;
        }

        private (DokumentSatz Satz, List<DokumentSeite> Seiten) Gesetzt(Seiteneinrichtung e)
        {
            // Lays out again only when there is no layout yet, the page setup differs or the
            // document's Stand changed; width and page height come from the setup's content area.
            if (this._stand.Satz == null || this._stand.Blatt != e || this._stand.Stand != this._dokument.Stand)
            {
                var inhalt = e.Inhalt;
                var s = DokumentSatz.Setze(this._wirt, this._dokument, inhalt.Width);
                this._stand = (e, this._dokument.Stand, s, Seiten(s, inhalt.Height));
            }

            return (this._stand.Satz, this._stand.Seiten);
        }

        public int Seitenzahl(Seiteneinrichtung e) => this.Gesetzt(e).Seiten.Count;

        public UIElement Seite(int index, Seiteneinrichtung e)
        {
            var (satz, seiten) = this.Gesetzt(e);
            // An index past the end maps to the last page; each call makes a new DruckSeite sized
            // to the content area.
            return new DruckSeite(satz, seiten[Math.Min(index, seiten.Count - 1)], new Size(
                e.Inhalt.Width,
                e.Inhalt.Height));
        }
    }
}
