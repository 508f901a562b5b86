using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Schichtenbasiertes (layered) Layout eines Diagramms: gerichtete Kanten
    /// bestimmen die Fließrichtung. Source-Knoten (Eingang) sammeln sich in
    /// der ersten Schicht, anhängende Knoten versammeln sich in der zweiten
    /// und so fort. Schichten wachsen links nach rechts (<see cref="DiagramLayoutDirection.LeftToRight"/>),
    /// rechts nach links (<see cref="DiagramLayoutDirection.RightToLeft"/>)
    /// oder oben nach unten (<see cref="DiagramLayoutDirection.TopToBottom"/>).
    /// Zusammenhangskomponenten werden nebeneinander abgelegt.
    /// Der Algorithmus ist klassisch (Sugiyama-artig): topologische Schichtenzuweisung
    /// (Längster-Pfad), Querrangordnung mit Mittelwert-Sweeps gegen Kreuzungen, eine
    /// Koordinatenzuweisung mit Durchschnittsglättung. Er ist deterministisch,
    /// garantiert kreuzungsfrei ist er nicht — für kleine Templates genügt er.
    /// </summary>
    public static class DiagramLayout
    {
        private const int Durchgaenge = 4;

        /// <summary>
        /// Ordnet die Symbole des Diagramms schichtenweise an.
        /// </summary>
        public static void Layered(
            DiagramSurface surface,
            DiagramLayoutDirection direction = DiagramLayoutDirection.LeftToRight,
            double layerSpacing = 60,
            double nodeSpacing = 20)
        {
            ArgumentNullException.ThrowIfNull(surface);
            if (!double.IsFinite(layerSpacing) || layerSpacing < 0) throw new ArgumentOutOfRangeException(nameof(layerSpacing));
            if (!double.IsFinite(nodeSpacing) || nodeSpacing < 0) throw new ArgumentOutOfRangeException(nameof(nodeSpacing));
            surface.PruefeZugriff();

            int n = surface.Nodes.Count;
            if (n == 0) return;

            var index = new Dictionary<DiagramNode, int>(n);
            for (int i = 0; i < n; i++) index[surface.Nodes[i]] = i;

            var groesse = new Size[n];
            for (int i = 0; i < n; i++)
            {
                var k = surface.Nodes[i];
                k.Measure(Size.Unendlich);
                groesse[i] = k.DesiredSize;
            }

            // gerichtete Nachbarschaft (raus), ungerichtete (verbunden)
            var raus = new List<int>[n];
            var verbunden = new List<int>[n];
            for (int i = 0; i < n; i++) { raus[i] = new(); verbunden[i] = new(); }
            foreach (var e in surface.Edges)
            {
                if (!surface.Zeichenbar(e) || ReferenceEquals(e.Source, e.Target)) continue;
                int s = index[e.Source], t = index[e.Target];
                raus[s].Add(t);
                verbunden[s].Add(t);
                verbunden[t].Add(s);
            }

            bool waagrecht = direction is not DiagramLayoutDirection.TopToBottom;
            double Haupt(int i) => waagrecht ? groesse[i].Width : groesse[i].Height;
            double Quer(int i) => waagrecht ? groesse[i].Height : groesse[i].Width;

            // je Komponente eigene Schichten, nebeneinander abgelegt
            var komponenten = Komponenten(verbunden);
            double hauptStart = 0;
            foreach (var knoten in komponenten)
            {
                var schichten = Schichten(knoten, raus);
                Ordne(schichten, raus, n);
                double[] querLage = QuerLagen(schichten, raus, n, Quer, nodeSpacing);

                double mitteOben = 0;
                double queroben = double.MaxValue, querunten = double.MinValue;
                foreach (var schicht in schichten)
                    foreach (int v in schicht)
                    {
                        queroben = Math.Min(queroben, querLage[v]);
                        querunten = Math.Max(querunten, querLage[v] + Quer(v));
                    }

                foreach (var schicht in schichten)
                {
                    double breite = 0;
                    foreach (int v in schicht)
                    {
                        var k = surface.Nodes[v];
                        double quer = querLage[v] - queroben + hauptStart;
                        switch (direction)
                        {
                            case DiagramLayoutDirection.LeftToRight: k.X = mitteOben; k.Y = quer; break;
                            case DiagramLayoutDirection.RightToLeft: k.X = -mitteOben - Haupt(v); k.Y = quer; break;
                            default: k.X = quer; k.Y = mitteOben; break;
                        }
                        breite = Math.Max(breite, Haupt(v));
                    }
                    mitteOben += breite + layerSpacing;
                }

                // RightToLeft: achsenweise aufs Ursprungsnull schieben
                if (direction == DiagramLayoutDirection.RightToLeft)
                {
                    double min = knoten.Min(i => surface.Nodes[i].X);
                    foreach (int i in knoten) surface.Nodes[i].X -= min;
                }
                hauptStart += (querunten - queroben) + nodeSpacing;
            }
        }

        // ------------------------------------------------------------ Komponenten

        /// <summary>Zusammenhangskomponenten des ungerichteten Graphen, je Komponente aufsteigend sortiert.</summary>
        private static List<List<int>> Komponenten(List<int>[] nachbarn)
        {
            int n = nachbarn.Length;
            var ort = new int[n];
            Array.Fill(ort, -1);
            var liste = new List<List<int>>();
            var keller = new Stack<int>();
            for (int anfang = 0; anfang < n; anfang++)
            {
                if (ort[anfang] >= 0) continue;
                var knoten = new List<int>();
                ort[anfang] = liste.Count;
                keller.Push(anfang);
                while (keller.Count > 0)
                {
                    int v = keller.Pop();
                    knoten.Add(v);
                    foreach (int w in nachbarn[v])
                        if (ort[w] < 0) { ort[w] = liste.Count; keller.Push(w); }
                }
                knoten.Sort();
                liste.Add(knoten);
            }
            return liste;
        }

        // ------------------------------------------------------------ topologisch

        /// <summary>
        /// Topologische Schichtenzuweisung (Längster-Pfad): jeder Knoten erhält die
        /// kleinste Schichtzahl, die alle berücksichtigten eingehenden Kanten verlangen.
        /// Kanten, die bei der Tiefensuche einen Kreis schließen, werden dabei übergangen.
        /// </summary>
        private static List<List<int>> Schichten(List<int> teil, List<int>[] raus)
        {
            // Kreise brechen: Tiefensuche mit den Knoten in aufsteigender Reihenfolge
            // als Wurzeln, Rückkanten entfallen — deterministisch
            var rausOhneRueckkanten = new Dictionary<int, List<int>>();
            foreach (int v in teil) rausOhneRueckkanten[v] = new List<int>();
            var zustand = new Dictionary<int, int>(); // 1 offen, 2 fertig
            foreach (int anfang in teil)
            {
                if (zustand.ContainsKey(anfang)) continue;
                var keller = new Stack<(int V, int I)>();
                keller.Push((anfang, 0));
                zustand[anfang] = 1;
                while (keller.Count > 0)
                {
                    var (v, i) = keller.Pop();
                    if (i < raus[v].Count)
                    {
                        keller.Push((v, i + 1));
                        int w = raus[v][i];
                        if (!zustand.TryGetValue(w, out int wz))
                        {
                            rausOhneRueckkanten[v].Add(w);
                            zustand[w] = 1;
                            keller.Push((w, 0));
                        }
                        else if (wz == 2) rausOhneRueckkanten[v].Add(w);
                    }
                    else zustand[v] = 2;
                }
            }

            var eingang = teil.ToDictionary(v => v, _ => 0);
            foreach (var (v, ziele) in rausOhneRueckkanten)
                foreach (int w in ziele) eingang[w]++;
            var schicht = teil.ToDictionary(v => v, _ => 0);
            var offen = new SortedSet<int>(teil.Where(v => eingang[v] == 0));
            while (offen.Count > 0)
            {
                int v = offen.Min;
                offen.Remove(v);
                foreach (int w in rausOhneRueckkanten[v])
                {
                    schicht[w] = Math.Max(schicht[w], schicht[v] + 1);
                    if (--eingang[w] == 0) offen.Add(w);
                }
            }
            int anzahl = schicht.Values.Max() + 1;
            var schichten = new List<List<int>>(anzahl);
            for (int i = 0; i < anzahl; i++) schichten.Add(new List<int>());
            // Plättchen in der Reihenfolge ihrer Knoten — Reihenfolge innerhalb festlegen
            foreach (int v in teil) schichten[schicht[v]].Add(v);
            return schichten;
        }

        // --------------------------------------------------------- Querrangordnung

        /// <summary>
        /// Sortiert jede Schicht nach dem Mittelwert der Stellen ihrer Vorgänger oder —
        /// dem Durchgang entsprechend — ihrer Nachfolger. Die
        /// Querrangordnung verändert nur die Reihenfolge.
        /// </summary>
        private static void Ordne(List<List<int>> schichten, List<int>[] raus, int n)
        {
            var (hinein, heraus) = Nachbarn(schichten, raus, n);
            var stelle = new double[n];
            void Merken(List<int> schicht)
            {
                for (int i = 0; i < schicht.Count; i++) stelle[schicht[i]] = i;
            }
            foreach (var schicht in schichten) Merken(schicht);

            for (int durchgang = 0; durchgang < Durchgaenge; durchgang++)
            {
                bool abwaerts = durchgang % 2 == 0;
                var nachbarn = abwaerts ? hinein : heraus;
                for (int i = 0; i < schichten.Count; i++)
                {
                    int zeile = abwaerts ? i : schichten.Count - 1 - i;
                    var folge = schichten[zeile].OrderBy(v => nachbarn[v].Count == 0 ? stelle[v] : nachbarn[v].Average(w => stelle[w])).ToList();
                    schichten[zeile] = folge;
                    Merken(folge);
                }
            }
        }

        /// <summary>Eingehende und ausgehende Nachbarn je Knoten, umgerichtet zu Vor- und Nachfolgern der jeweiligen Schicht.</summary>
        private static (List<int>[] Hinein, List<int>[] Heraus) Nachbarn(List<List<int>> schichten, List<int>[] raus, int n)
        {
            var schicht = new int[n];
            Array.Fill(schicht, -1);
            for (int i = 0; i < schichten.Count; i++)
                foreach (int v in schichten[i]) schicht[v] = i;
            var hinein = new List<int>[n];
            var heraus = new List<int>[n];
            for (int i = 0; i < n; i++) { hinein[i] = new(); heraus[i] = new(); }
            foreach (var schicht2 in schichten)
                foreach (int v in schicht2)
                    foreach (int w in raus[v])
                    {
                        // Kanten in eine frühere oder dieselbe Schicht werden umgedreht
                        var (oben, unten) = schicht[v] < schicht[w] ? (v, w) : (w, v);
                        heraus[oben].Add(unten);
                        hinein[unten].Add(oben);
                    }
            return (hinein, heraus);
        }

        // ------------------------------------------------------------ Koordinaten

        /// <summary>
        /// Querlagen: Verschiebung jedes Plättchens auf die Mitte seiner Nachbarn
        /// plus Sicherung auf die in der Rangordnung bestimmten Abstände; mehrere
        /// Durchläufe glätten die Lagen.
        /// </summary>
        private static double[] QuerLagen(List<List<int>> schichten, List<int>[] raus, int n, Func<int, double> breite, double abstand)
        {
            var (hinein, heraus) = Nachbarn(schichten, raus, n);
            var lage = new double[n];
            void Ausrichten(List<int> schicht, List<int>[] bezug)
            {
                var wunsch = schicht.Select(v => bezug[v].Count == 0 ? lage[v]
                    : bezug[v].Average(w => lage[w] + breite(w) / 2) - breite(v) / 2).ToArray();
                Verteile(schicht, wunsch, breite, abstand, lage);
            }
            for (int durchgang = 0; durchgang < 2; durchgang++)
            {
                for (int i = 0; i < schichten.Count; i++)
                    Ausrichten(schichten[i], hinein);
                for (int i = schichten.Count - 1; i >= 0; i--)
                    Ausrichten(schichten[i], heraus);
            }
            return lage;
        }

        /// <summary>Legt eine Schicht auf die gewünschten Lagen und sichert dabei den Abstand.</summary>
        private static void Verteile(List<int> schicht, double[] wunsch, Func<int, double> breite, double abstand, double[] lage)
        {
            var stelle = double.MinValue;
            for (int i = 0; i < schicht.Count; i++)
            {
                lage[schicht[i]] = Math.Max(wunsch[i], stelle);
                stelle = lage[schicht[i]] + breite(schicht[i]) + abstand;
            }
        }
    }
}
