/*
 * Converts a menu control's items into a tree of NativerMenueeintrag records. Aus starts one
 * counter that Ebene passes by ref through every level, so ids are handed out depth-first in
 * pre-order: a parent's id is taken before its children's, and Finde depends on that. Zerlege
 * splits each header into display text, plain text and access key. Trenner is a separator with id
 * 0, an id Aus never issues because its counter starts at 1.
 */
using System.Text;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Die aus einem Menü abgeleitete native Einträgesliste (Datenteil).</summary>
public static class NativesMenue
{
    /// <summary>Deckel der Einträge insgesamt.</summary>
    public const int MaxEintraege = 4096;

    /// <summary>Längendeckel aller Texte je Eintrag.</summary>
    public const int MaxText = 256;

    /// <summary>Liest die Einträge des Menüs; eine Ebene tiefer für Untermenüs.</summary>
    public static IReadOnlyList<NativerMenueeintrag> Aus(ItemsControl? menue)
    {
        if (menue is null)
        {
            return Array.Empty<NativerMenueeintrag>();
        }
        int zaehler = 1;
        return Ebene(menue, 1, ref zaehler);
    }

    /// <summary>Der Eintrag einer Id in einer (unter)Liste, sonst null.</summary>
    public static NativerMenueeintrag? Finde(IReadOnlyList<NativerMenueeintrag> eintraege, int id)
    {
        ArgumentNullException.ThrowIfNull(eintraege);
        foreach (NativerMenueeintrag eintrag in eintraege)
        {
            if (eintrag.Id == id)
            {
                return eintrag;
            }
            // Search a submenu only when the id is larger than this entry's own id, since every id
            // beneath an entry is larger than the entry's.
            if (eintrag.Unter.Count > 0 && id > eintrag.Id)
            {
                NativerMenueeintrag? gefunden = Finde(eintrag.Unter, id);
                if (gefunden is not null)
                {
                    return gefunden;
                }
            }
        }
        return null;
    }

    /// <summary>Liest eine Ebene des Menüs (Einträge und Trenner).</summary>
    private static List<NativerMenueeintrag> Ebene(ItemsControl eltern, int tiefe, ref int naechste)
    {
        List<NativerMenueeintrag> liste = [];
        int anzahl = eltern.Items.Count;
        // The shared counter stops the walk across all levels once 4096 ids have been issued.
        for (int i = 0; i < anzahl && naechste <= MaxEintraege; i++)
        {
            // The generated container is preferred, so a container that is not Visible is skipped
            // before it takes an id.
            object? objekt = eltern.ItemContainerGenerator.ContainerFromIndex(i) ?? eltern.Items[i];
            if (objekt is UIElement element && element.Visibility != Visibility.Visible)
            {
                continue;
            }
            // The parent's id is taken before the recursion below, which keeps children's ids
            // above it.
            int id = naechste++;
            if (objekt is Separator)
            {
                liste.Add(new NativerMenueeintrag(id, null, "", "", null, "", true,
                    false, false, false, Array.Empty<NativerMenueeintrag>()));
            }
            else if (objekt is MenuItem eintrag)
            {
                string rohkopf = eintrag.Header as string ?? eintrag.Header?.ToString() ?? "";
                (string kopf, string text, char? zugriff) = Zerlege(
                    eintrag.Header is string ? rohkopf : rohkopf.Replace("_", "__", StringComparison.Ordinal));
                // Nesting is cut off below depth 32, and deeper items get an empty submenu.
                List<NativerMenueeintrag> unter = tiefe < 32 && eintrag.HasItems
                    ? Ebene(eintrag, tiefe + 1, ref naechste) : [];
                liste.Add(new NativerMenueeintrag(id, eintrag, kopf, text, zugriff,
                    Kurz(eintrag.InputGestureText), false, eintrag.IsEnabled,
                    eintrag.IsCheckable, eintrag.IsChecked, unter));
            }
            else
            {
                (string kopf, string text, _) = Zerlege(
                    (objekt?.ToString() ?? "").Replace("_", "__", StringComparison.Ordinal));
                liste.Add(new NativerMenueeintrag(id, null, kopf, text, null, "", false,
                    false, false, false, Array.Empty<NativerMenueeintrag>()));
            }
        }
        return liste;
    }

    /// <summary>Die für den Text anzugebende Abkürzung (bis zum Deckel).</summary>
    private static string Kurz(string text)
        => text.Length <= MaxText ? text : text[..MaxText];

    /// <summary>Zerlegt die Kopfzeile in die Anzeige (mit Zugriffstaste), den
    /// reinen Text und die Zugriffstaste.</summary>
    private static (string Kopf, string Text, char? Zugriff) Zerlege(string kopf)
    {
        StringBuilder anzeige = new(), text = new();
        char? zugriff = null;
        // Input stops being read once the plain text reaches MaxText characters.
        for (int i = 0; i < kopf.Length && text.Length < MaxText; i++)
        {
            char zeichen = kopf[i];
            // A '_' at the very end falls to the else branch and is kept as a doubled underscore
            // in the display text.
            if (zeichen == '_' && i + 1 < kopf.Length)
            {
                char nach = kopf[++i];
                // Only the first letter or digit after '_' becomes the key. For "_Datei _Neu" the
                // key is 'D', and the second underscore is dropped from both the display and the
                // plain text.
                if (nach != '_' && zugriff is null && char.IsLetterOrDigit(nach))
                {
                    zugriff = char.ToUpperInvariant(nach);
                    anzeige.Append('_').Append(nach);
                }
                else
                {
                    anzeige.Append(nach == '_' ? "__" : nach.ToString());
                }
                text.Append(nach);
            }
            else
            {
                anzeige.Append(zeichen == '_' ? "__" : zeichen.ToString());
                text.Append(zeichen);
            }
        }
        return (anzeige.ToString(), text.ToString(), zugriff);
    }

    /// <summary>Ein Trenner.</summary>
    public static NativerMenueeintrag Trenner { get; } = new(0, null, "", "", null, "", true,
        false, false, false, Array.Empty<NativerMenueeintrag>());
}
