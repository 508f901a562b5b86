using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Stellt seine Elemente senkrecht <b>gestapelt</b> dar — und <b>virtualisiert</b>
    /// sie dabei: Es hält nur jene Container, die im sichtbaren Bereich liegen
    /// (samt <see cref="Puffer"/> Elementen auf jeder Seite).
    /// </summary>
    public sealed class VirtualizingStackPanel : VirtualizingPanel, IScrollInhalt
    {
        /// <summary>
        /// Wie viele Zeilen des sichtbaren Bereichs höchstens zugleich realisiert
        /// werden (ohne <see cref="Puffer"/>).
        /// </summary>
        public const int MaxSichtbareZeilen = 1000;
        /// <summary>
        /// Caps the measure passes with free heights, so heights that keep changing cannot loop
        /// forever.
        /// </summary>
        private const int MaxLaeufe = 3;

        public static readonly WellavikProperty<double> ZeilenhoeheProperty =
            WellavikProperty.Register<VirtualizingStackPanel, double>(
                "Zeilenhoehe",
                new PropertyMetadata<double>(double.NaN)
                {
                    Validierung = h => double.IsNaN(h) || double.IsFinite(h) && h > 0d,
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure(),
                });

        public static readonly WellavikProperty<int> PufferProperty =
            WellavikProperty.Register<VirtualizingStackPanel, int>(
                "Puffer",
                new PropertyMetadata<int>(2)
                {
                    Validierung = p => p >= 0 && p <= 1000,
                    Geaendert = (o, _, _) => ((UIElement)o).InvalidateMeasure(),
                });

        List<Eintrag> _aktiv = [];
        /// <summary>
        /// Swapped with _aktiv in Stapele, so neither list is reallocated per pass.
        /// </summary>
        List<Eintrag> _neu = [];

        readonly Zeilenhoehen _karte = new();

        // Bei 'double.NaN' eine Vorschau der ersten Zeile.
        double _hoehe = double.NaN;

        double _offset;
        double _viewport;
        int _ziel = -1;
        bool _elementeGeaendert;
        bool _imMessen;

        /// <summary>
        /// Die feste Höhe einer Zeile; <see cref="double.NaN"/> misst die Zeilen einzeln.
        /// </summary>
        /// <value>Höhe einer Zeile; <see cref="double.NaN"/> für automatisch.</value>
        public double Zeilenhoehe
        {
            get => GetValue(ZeilenhoeheProperty);
            set => SetValue(ZeilenhoeheProperty, value);
        }

        /// <summary>
        /// Zusätzlich realisierte Elemente vor und nach dem sichtbaren Bereich.
        /// </summary>
        /// <value>Elemente auf jeder Seite.</value>
        public int Puffer
        {
            get => GetValue(PufferProperty);
            set => SetValue(PufferProperty, value);
        }

        /// <summary>
        /// Die Höhe einer Zeile, mit der <em>wirklich</em> gerechnet wird.
        /// </summary>
        /// <value>
        /// <see cref="Zeilenhoehe"/>, sonst die an der ersten Zeile gemessene Höhe, sonst <c>0</c>.
        /// </value>
        public double WirksameZeilenhoehe => double.IsNaN(_hoehe) ? 0d : _hoehe;

        /// <summary>
        /// Wie viele Container gerade realisiert sind — nicht die Anzahl der Elemente.
        /// </summary>
        /// <value>Anzahl der realisierten Container.</value>
        public int SichtbareContainer => _aktiv.Count;

        /// <summary>
        /// Die Größe des gescrollten Bereichs — <b>nicht</b> die Ausdehnung der
        /// realisierten Container.
        /// </summary>
        /// <value>
        /// Die volle Höhe aller Zeilen der Liste.
        /// </value>
        public Size ExtentSize { get; private set; }

        /// <summary>
        /// Die Stelle des Bildlaufs.
        /// </summary>
        /// <value>
        /// In Pixeln. Die X-Richtung gibt es in einer senkrechten Liste nicht.
        /// </value>
        /// <remarks>
        /// Ändert sich der Wert, wird neu gemessen.
        /// </remarks>
        public Point Offset
        {
            get
            {
                return new(0, _offset);
            }
            set
            {
                PruefeZugriff();
                // A NaN Y keeps the current position, but _ziel is still cleared below. The upper
                // bound is 0 while no height is known.
                double ziel = double.IsNaN(value.Y)
                    ? _offset
                    : Math.Clamp(value.Y, 0d, Math.Max(Gesamthoehe() - _viewport, 0d));

                // Eine Änderung, die von Hand kommt, ersetzt ein gemerktes Ziel:
                // Eine spätere Messung soll an dem festhalten, was gerade
                // angezeigt wird.
                _ziel = -1;

                if (ziel == _offset)
                {
                    return;
                }

                _offset = ziel;
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Stellt sicher, dass der Container des Elements <paramref name="index"/> sichtbar wird.
        /// </summary>
        /// <param name="index">Index des Elements.</param>
        public override void BringIndexIntoView(int index)
        {
            PruefeZugriff();
            // Calls made during measuring are ignored, since they would change _offset and _ziel
            // in the middle of a pass.
            if (_imMessen || index < 0 || index >= ElementAnzahl)
            {
                return;
            }

            // Before the first measure _hoehe or _viewport is not yet usable.
            if (double.IsNaN(_hoehe) || _viewport <= 0d)
            {
                // Noch nicht gemessen: Die Lage lässt sich noch nicht
                // ausrechnen. Merken, beim ersten Messen erfüllen.
                _ziel = index;
                InvalidateMeasure();
                return;
            }

            Zeilenhoehen karte = Karte();
            double oben = karte.Oben(index);
            double unten = oben + karte.Hoehe(index);

            if (oben < _offset)
            {
                Offset = new(0d, oben);
            }
            else if (unten > _offset + _viewport)
            {
                // An die untere Kante, nicht oben hin.
                Offset = new(0d, unten - _viewport);
            }

            // Freie Höhen: Dann war 'Oben' nur geschätzt, und beim wirklichen
            // Messen darf das Ziel nicht verloren sein.
            if (double.IsNaN(Zeilenhoehe))
            {
                // The Offset setter above reset _ziel, so it is set again here for the next
                // measure.
                _ziel = index;
                InvalidateMeasure();
            }
        }


        /// <summary>
        /// Findet den realisierten Container, der für <paramref name="index"/> steht.
        /// </summary>
        /// <param name="index">Index des Elements.</param>
        /// <returns>
        /// Der Container, falls realisiert; sonst <see langword="null"/>.
        /// </returns>
        public override UIElement? ContainerFuerIndex(int index)
        {
            int lo = 0, hi = _aktiv.Count - 1;
            while (lo <= hi)
            {
                // Binary search needs _aktiv sorted by rising Index. Stapele appends indexes in
                // rising order, and ErneuereAktive and MissErsteZeile keep that order. The
                // unsigned shift keeps the midpoint correct even if lo + hi overflows int.
                int mitte = (lo + hi) >>> 1;
                int gefunden = _aktiv[mitte].Index;
                if (gefunden == index)
                {
                    return _aktiv[mitte].Container;
                }

                if (gefunden < index)
                {
                    lo = mitte + 1;
                }
                else
                {
                    hi = mitte - 1;
                }
            }

            return null;
        }

        /// <summary>
        /// Wie <see cref="ContainerFuerIndex"/>, rückwärts. Lineare Suche über die
        /// realisierten Container.
        /// </summary>
        public override int IndexVonContainer(UIElement container)
        {
            // Linear, because _aktiv is sorted by Index, not by container.
            for (int i = 0; i < _aktiv.Count; i++)
            {
                if (ReferenceEquals(_aktiv[i].Container, container))
                {
                    return _aktiv[i].Index;
                }
            }

            return -1;
        }

        /// <summary>Merkt die Änderung der Elemente vor und misst neu.</summary>
        /// <param name="e">Die Art der Änderung.</param>
        protected internal override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            _elementeGeaendert = true;

            // Nach einem Reset ohne feste Höhe wird die erste Zeile neu vermessen.
            if (e.Action == NotifyCollectionChangedAction.Reset && double.IsNaN(Zeilenhoehe))
            {
                // Only Reset with free heights clears it; a fixed Zeilenhoehe is copied into
                // _hoehe on every measure anyway.
                _hoehe = double.NaN;
            }

            // Every recorded height is discarded on any change, because a recorded height may now
            // belong to another element.
            _karte.Leere();
            InvalidateMeasure();
        }

        /// <inheritdoc />
        protected override Size MeasureOverride(Size verfuegbar)
        {
            _imMessen = true;
            try
            {
                return Miss(verfuegbar);
            }
            finally
            {
                _imMessen = false;
            }
        }

        Size Miss(Size verfuegbar)
        {
            if (ItemsOwner is null)
            {
                // Without an owner every container is given back and the panel reports zero size.
                for (int i = 0; i < _aktiv.Count; i++)
                {
                    Gib(_aktiv[i].Container);
                }

                _aktiv.Clear();
                LeereVorrat();
                ExtentSize = default;
                return default;
            }

            int anzahl = ElementAnzahl;

            if (_elementeGeaendert)
            {
                _elementeGeaendert = false;
                ErneuereAktive(anzahl);
            }

            bool freieHoehen = double.IsNaN(Zeilenhoehe);
            if (!freieHoehen)
            {
                // Jede Zeile bekommt dieselbe Höhe — wird nicht erst gemessen.
                _hoehe = Zeilenhoehe;
            }
            else if (double.IsNaN(_hoehe) && anzahl > 0)
            {
                // Noch keine einzige Zeile gemessen: die erste messen und
                // ihre Höhe als Grundlage nehmen.
                _hoehe = MissErsteZeile(verfuegbar.Width);
            }

            // 1 only while no height is known, e.g. an empty list with free heights.
            double grund = double.IsNaN(_hoehe) ? 1d : _hoehe;
            // With unbounded height the viewport is taken as MaxSichtbareZeilen rows; with 20 px
            // rows that is 20000 px.
            _viewport = double.IsFinite(verfuegbar.Height)
                ? verfuegbar.Height
                : grund * MaxSichtbareZeilen;

            Zeilenhoehen karte = Karte();

            // Ein gemerktes Ziel zuerst in den Ausschnitt bringen.
            if (_ziel >= 0 && !double.IsNaN(_hoehe))
            {
                // With no elements anzahl - 1 is -1, and Zeige then does nothing.
                Zeige(Math.Min(_ziel, anzahl - 1));
            }

            // Bei fester Höhe ist das Ziel damit erfüllt.
            if (!freieHoehen)
            {
                // With fixed heights the position set by Zeige is already exact.
                _ziel = -1;
            }

            double breit = 0d;

            // Bei freien Höhen ändern die gemessenen Zeilen die Karte; dann wird
            // der Bereich neu bestimmt, höchstens 'MaxLaeufe' Mal.
            for (int lauf = 0; lauf < MaxLaeufe; lauf++)
            {
                double heute = Math.Max(karte.Gesamt - _viewport, 0d);
                _offset = Math.Clamp(_offset, 0d, heute);

                // Am Ende der Liste: dort bleiben, wenn sich die Höhen ändern.
                bool amEnde = _offset > 0d && _offset >= heute - 0.5;

                // Was gerade oben steht, vor dem Messen merken: Die Stelle
                // dieser Zeile, nicht der Pixelwert, soll erhalten bleiben.
                int oben = anzahl == 0 ? 0 : karte.IndexBei(_offset);
                // rest is how far the offset reaches into the top row. Example: offset 130 with
                // the top row starting at 120 gives rest 10. If measuring moves that row to 150,
                // the new offset is 160, so the same content stays at the top.
                double rest = _offset - karte.Oben(oben);

                Bereich(anzahl, out int von, out int bis);
                breit = Stapele(von, bis,
                    new Size(verfuegbar.Width,
                        freieHoehen ? double.PositiveInfinity : grund),
                    freieHoehen);

                if (!freieHoehen)
                {
                    break;
                }

                heute = Math.Max(karte.Gesamt - _viewport, 0d);
                // At the end of the list the offset follows the new end; otherwise the remembered
                // top row keeps its place.
                _offset = amEnde
                    ? heute
                    : Math.Clamp(karte.Oben(oben) + rest, 0d, heute);

                // Die Ziel-Zeile hat jetzt ihre wahre Höhe: nochmals ausrichten.
                if (_ziel >= 0)
                {
                    Zeige(Math.Min(_ziel, anzahl - 1));
                }

                // Ist der Bereich gleich geblieben, ist nichts neu zu messen.
                Bereich(anzahl, out int vonNeu, out int bisNeu);
                // Otherwise another pass follows, at most MaxLaeufe in all.
                if (vonNeu == von && bisNeu == bis)
                {
                    break;
                }
            }

            _ziel = -1;
            // The Vorrat is trimmed to 2 * Puffer + 4, e.g. 8 for the default Puffer of 2.
            BeschneideVorrat(2 * Puffer + 4);

            // The desired height never exceeds the viewport; a shorter list reports its total
            // height.
            return new(breit, Math.Min(_viewport, Gesamthoehe()));
        }

        /// <summary>
        /// Die Karte auf den gegenwärtigen Stand — Grundhöhe und Anzahl der Elemente.
        /// </summary>
        /// <remarks>
        /// Solange keine Zeilenhöhe bekannt ist, ist die Grundhöhe <c>1</c>.
        /// </remarks>
        Zeilenhoehen Karte()
        {
            // Refreshed on every call, since the row height and the element count can change
            // between calls.
            _karte.Grundhoehe = double.IsNaN(_hoehe) ? 1d : _hoehe;
            _karte.Anzahl = ElementAnzahl;
            return _karte;
        }

        /// <summary>
        /// Schiebt die Stelle, damit die Zeile <paramref name="index"/> sichtbar ist.
        /// </summary>
        /// <param name="index">Die anzuzeigende Zeile; <c>&lt; 0</c> tut nichts.</param>
        void Zeige(int index)
        {
            if (index < 0)
            {
                return;
            }

            double oben = _karte.Oben(index);
            double unten = oben + _karte.Hoehe(index);

            // Bottom is checked before top. For a row taller than the viewport the top check wins,
            // so its top edge stays visible.
            if (unten > _offset + _viewport)
            {
                _offset = unten - _viewport;
            }

            if (oben < _offset)
            {
                _offset = oben;
            }

            _offset = Math.Clamp(_offset, 0d, Math.Max(_karte.Gesamt - _viewport, 0d));
        }

        /// <summary>
        /// Bestimmt, wofür Container benötigt werden — die Zeilen des Ausschnitts plus
        /// der <see cref="Puffer"/>.
        /// </summary>
        void Bereich(int anzahl, out int von, out int bis)
        {
            int oben = anzahl == 0 ? 0 : _karte.IndexBei(_offset);
            // long, so that oben + MaxSichtbareZeilen - 1 and unten + 1 + puffer cannot overflow
            // int. For an empty list unten is -1, which makes bis 0 and the range empty.
            long unten = anzahl == 0 ? -1 : _karte.IndexBei(_offset + _viewport);

            // Der Ausschnitt kann beliebig hoch sein; mehr als
            // 'MaxSichtbareZeilen' Zeilen werden nicht realisiert.
            unten = Math.Min(unten, (long)oben + MaxSichtbareZeilen - 1);

            int puffer = Puffer;
            von = (int)Math.Max((long)oben - puffer, 0L);
            // bis is exclusive. Example: rows 10 to 15 visible with Puffer 2 give von 8 and bis
            // 18, capped at anzahl.
            bis = (int)Math.Min(unten + 1 + puffer, anzahl);
        }

        /// <summary>
        /// Realisiert/recycelt die Kinder für den Bereich und misst sie.
        /// </summary>
        /// <param name="von">Erster Index des Bereichs.</param>
        /// <param name="bis">Index nach dem letzten des Bereichs.</param>
        /// <param name="platz">Der Platz, mit dem jede Zeile gemessen wird.</param>
        /// <param name="frei">Ob die gemessenen Höhen in die Karte eingetragen werden.</param>
        /// <returns>Die Breite der breitesten Zeile.</returns>
        double Stapele(int von, int bis, Size platz, bool frei)
        {
            double breit = 0d;
            _neu.Clear();

            // Was schon realisiert ist, wird übernommen; was fehlt, wird
            // geholt, und was nicht mehr im Bereich liegt, kommt weg.
            int j = 0;
            // The finally block runs even when Realisiere or Measure throws. It gives back the
            // unmatched entries and swaps the lists, so _aktiv then holds exactly what was added
            // to _neu.
            try
            {
                for (int i = von; i < bis; i++)
                {
                    // This walks both lists in index order. Realized entries below i are outside
                    // the range and are given back.
                    while (j < _aktiv.Count && _aktiv[j].Index < i)
                    {
                        Gib(_aktiv[j++].Container);
                    }

                    UIElement container = j < _aktiv.Count && _aktiv[j].Index == i
                        ? _aktiv[j++].Container
                        : Realisiere(i);

                    _neu.Add(new(i, container));

                    container.Measure(platz);

                    // Die breiteste Zeile entscheidet über die Breite.
                    breit = Math.Max(breit, container.DesiredSize.Width);

                    // Bei freien Höhen die gemessene Höhe eintragen.
                    if (frei)
                    {
                        _karte.Setze(i, container.DesiredSize.Height);
                    }
                }
            }
            finally
            {
                // Was nicht mehr gebraucht wird, zurückgeben.
                while (j < _aktiv.Count)
                {
                    Gib(_aktiv[j++].Container);
                }

                (_aktiv, _neu) = (_neu, _aktiv);
                // After the swap _neu holds the old list. Clearing it lets both lists be reused on
                // the next pass without allocating.
                _neu.Clear();
            }

            return breit;
        }

        /// <inheritdoc />
        protected override Size ArrangeOverride(Size endgroesse)
        {
            Zeilenhoehen karte = Karte();
            for (int i = 0; i < _aktiv.Count; i++)
            {
                // Rows are placed relative to the viewport: their top in the map minus _offset, so
                // rows above it get a negative Y. Each row takes the full final width.
                _aktiv[i].Container.Arrange(new(0d,
                    karte.Oben(_aktiv[i].Index) - _offset, endgroesse.Width,
                    karte.Hoehe(_aktiv[i].Index)));
            }

            // ExtentSize is only updated here, so between measure and arrange it still holds the
            // previous value.
            ExtentSize = new(endgroesse.Width, Gesamthoehe());
            return endgroesse;
        }

        /// <summary>
        /// Bringt die realisierten Container nach einer Änderung der Elemente aufs Laufende.
        /// </summary>
        /// <param name="anzahl">Die neue Anzahl der Elemente.</param>
        void ErneuereAktive(int anzahl)
        {
            ItemsControl eigner = ItemsOwner!;
            int schreib = 0;
            for (int i = 0; i < _aktiv.Count; i++)
            {
                Eintrag eintrag = _aktiv[i];
                // Entries past the new count are given back. The rest keep their index and are
                // compacted in place through schreib, which preserves their order.
                if (eintrag.Index >= anzahl)
                {
                    Gib(eintrag.Container);
                    continue;
                }

                object? element = eigner.LiesElement(eintrag.Index);
                if (ReferenceEquals(eintrag.Container, element))
                {
                    // Das Element ist selbst sein Container: unberührt lassen.
                    _aktiv[schreib++] = eintrag;
                }
                else if (eigner.IstEigenerContainer(element)
                    || eintrag.Container.GetValue(ItemsControl.ElementProperty) == eintrag.Container)
                {
                    // Das neue Element ist selbst ein Container, oder der alte
                    // Container war sein eigenes Element: zurückgeben.
                    Gib(eintrag.Container);
                }
                else
                {
                    // Den Container für das Element an dieser Stelle neu einrichten.
                    eigner.Bereite(eintrag.Container, element, eintrag.Index);
                    _aktiv[schreib++] = eintrag;
                }
            }

            // Drops the tail left over after compaction.
            _aktiv.RemoveRange(schreib, _aktiv.Count - schreib);
        }

        internal override void HostVerloren()
        {
            _aktiv.Clear();
            _neu.Clear();
            base.HostVerloren();
        }

        /// <summary>
        /// Misst den ersten Container und übernimmt dessen Höhe als Grundlage des Bildlaufs.
        /// </summary>
        /// <seealso cref="WirksameZeilenhoehe"/>
        /// <param name="breite">Die verfügbare Breite.</param>
        /// <returns>Die Höhe der Zeile; <c>1</c>, wenn sie nicht brauchbar ist.</returns>
        double MissErsteZeile(double breite)
        {
            UIElement? container = ContainerFuerIndex(0);
            if (container is null)
            {
                container = Realisiere(0);
                // No entry for index 0 exists and indexes are never negative, so inserting at the
                // front keeps _aktiv sorted.
                _aktiv.Insert(0, new(0, container));
            }

            container.Measure(new(breite, double.PositiveInfinity));

            double hoehe = container.DesiredSize.Height;
            // A zero, infinite or NaN height falls back to 1, so the base height of the map is
            // never zero.
            return double.IsFinite(hoehe) && hoehe > 0d ? hoehe : 1d;
        }

        /// <summary>
        /// Die Gesamthöhe aller Zeilen; <c>0</c>, solange keine Zeilenhöhe bekannt ist.
        /// </summary>
        double Gesamthoehe()
        {
            return double.IsNaN(_hoehe) ? 0d : Karte().Gesamt;
        }

        private readonly record struct Eintrag(int Index, UIElement Container);
    }
}
