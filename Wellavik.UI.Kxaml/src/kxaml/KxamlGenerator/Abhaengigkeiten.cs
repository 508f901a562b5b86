using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;

namespace Wellavik.UI.Kxaml;

/// <summary>Die Wörterbücher, die eine KXAML-Datei über ihre <c>ResourceDictionary</c>-Verweise mittelbar einbezieht.</summary>
internal static class Abhaengigkeiten
{
    /// <summary>Höchstzahl einbeziehbarer Wörterbücher, als Schutz gegen Verweis-Schleifen.</summary>
    public const int MaxDateien = 64;

    /// <summary>Stellt die Abhängigkeiten einer Datei zusammen.</summary>
    /// <param name="d">Die Datei.</param>
    /// <param name="alle">Alle Wörterbücher des Projekts.</param>
    public static Eingabe Waehle(Dokument d, ImmutableArray<Woerterbuch> alle)
    {
        if (d.Wurzel is null)
        {
            return new Eingabe(d, EquatableArray<Woerterbuch>.Leer, false);
        }

        var verweise = new List<string>();
        Sammle(d.Wurzel, d.Pfad, verweise, 0);
        if (verweise.Count == 0)
        {
            return new Eingabe(d, EquatableArray<Woerterbuch>.Leer, false);
        }

        var nachPfad = new Dictionary<string, Woerterbuch>(StringComparer.Ordinal);
        foreach (var w in alle)
        {
            nachPfad[Normalisiere(w.Pfad)] = w;
        }

        var gefunden = new SortedDictionary<string, Woerterbuch>(StringComparer.Ordinal);
        var warteschlange = new Queue<string>(verweise);
        while (warteschlange.Count > 0 && gefunden.Count < MaxDateien)
        {
            var pfad = warteschlange.Dequeue();
            if (gefunden.ContainsKey(pfad) || !nachPfad.TryGetValue(pfad, out var w))
            {
                continue;
            }

            gefunden[pfad] = w;
            foreach (var inner in w.Quellen)
            {
                warteschlange.Enqueue(inner);
            }
        }

        var unvollstaendig = false;
        foreach (var rest in warteschlange)
        {
            if (!gefunden.ContainsKey(rest) && nachPfad.ContainsKey(rest))
            {
                unvollstaendig = true;
            }
        }

        var liste = new Woerterbuch[gefunden.Count];
        gefunden.Values.CopyTo(liste, 0);
        return new Eingabe(d, new EquatableArray<Woerterbuch>(liste), unvollstaendig);
    }

    private static void Sammle(KxKnoten k, string datei, List<string> quellen, int tiefe)
    {
        if (k.IstText || tiefe > MaxDateien)
        {
            return;
        }

        if (k.Ns == "https://ui.wellavik.org/kxaml" && k.Name == "ResourceDictionary")
        {
            foreach (var a in k.Attribute)
            {
                if (a.Ns.Length == 0 && a.Name == "Source")
                {
                    var ziel = Aufloesen(datei, a.Wert);
                    if (ziel is not null)
                    {
                        quellen.Add(ziel);
                    }
                }
            }
        }

        foreach (var kind in k.Kinder)
        {
            Sammle(kind, datei, quellen, tiefe + 1);
        }
    }

    /// <summary>Löst einen <c>Source</c>-Wert gegen den Ort der gebenden Datei auf; absolute Pfade und URIs entfallen.</summary>
    /// <param name="datei">Der Dateipfad der gebenden Datei.</param>
    /// <param name="quelle">Der Wert von <c>Source</c>, ohne Markup-Erweiterung.</param>
    public static string? Aufloesen(string datei, string quelle)
    {
        var q = quelle.Trim();
        if (q.Length == 0 || q.IndexOf(':') >= 0 || q[0] == '/' || q[0] == '\\')
        {
            return null;
        }

        var basis = Normalisiere(datei);
        var ende = basis.LastIndexOf('/');
        var ordner = ende < 0 ? "" : basis.Substring(0, ende + 1);
        return Normalisiere(ordner + q);
    }

    /// <summary>Normalisiert einen relativen Dateipfad: gleiche Schreibweise für Vergleich und Sortierung.</summary>
    public static string Normalisiere(string pfad)
    {
        var teile = new List<string>();
        var stamm = "";
        var norm = pfad.Replace('\\', '/');
        if (norm.StartsWith("//", StringComparison.Ordinal))
        {
            stamm = "//";
        }
        else if (norm.StartsWith("/", StringComparison.Ordinal))
        {
            stamm = "/";
        }

        foreach (var teil in norm.Split('/'))
        {
            if (teil.Length == 0 || teil == ".")
            {
                continue;
            }

            if (teil == ".." && teile.Count > 0 && teile[teile.Count - 1] != "..")
            {
                teile.RemoveAt(teile.Count - 1);
            }
            else
            {
                teile.Add(teil);
            }
        }

        var s = new StringBuilder(stamm);
        for (var i = 0; i < teile.Count; i++)
        {
            s.Append(i > 0 ? "/" : "").Append(teile[i]);
        }

        return s.ToString();
    }
}
