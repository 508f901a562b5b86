using System.Text;
using Wellavik.UI.Controls;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Eine Tastenkombination: eine Haupttaste und die mitgedrückten Wandlungstasten.
/// </summary>
/// <param name="Taste">Die Haupttaste.</param>
/// <param name="Modifikatoren">Die mitgedrückten Wandlungstasten.</param>
public readonly record struct KeyGesture(Key Taste, ModifierKeys Modifikatoren) : IEquatable<KeyGesture>
{
    /// <summary>Höchstlänge eines Textes, den <see cref="TryParse"/> noch liest.</summary>
    public const int MaxLaenge = 64;

    /// <summary>
    /// Passt die Taste samt Wandlungstasten genau zu dieser Kombination? Ohne Haupttaste passt nichts.
    /// </summary>
    /// <param name="taste">Die gedrückte Haupttaste.</param>
    /// <param name="modifikatoren">Die mit ihr gedrückten Wandlungstasten.</param>
    public bool Passt(Key taste, ModifierKeys modifikatoren)
        => Taste != Key.None && taste == Taste && modifikatoren == Modifikatoren;

    /// <summary>Wie <see cref="TryParse"/>, wirft aber bei ungültigem Text.</summary>
    public static KeyGesture Parse(string text)
    {
        if (!TryParse(text, out var geste))
        {
            throw new System.FormatException($"„{text}“ ist keine Tastenkombination (etwa „Ctrl+S“).");
        }
        return geste;
    }

    /// <summary>
    /// Liest eine Tastenkombination wie „Ctrl+S“; Texte über <see cref="MaxLaenge"/> Zeichen gelten als ungültig.
    /// </summary>
    /// <param name="geste">Die gelesene Kombination.</param>
    public static bool TryParse([System.Diagnostics.CodeAnalysis.NotNullWhen(true)] string? text, out KeyGesture geste)
    {
        geste = default;
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLaenge)
        {
            return false;
        }
        var teile = text.Split('+');
        var mod = ModifierKeys.None;
        for (int i = 0; i < teile.Length - 1; i++)                          // alles vor dem letzten Teil sind Wandlungstasten, jede höchstens einmal.
        {
            var m = Modifikator(teile[i].Trim());
            if (m is null || (mod & m) != 0)
            {
                return false;
            }
            mod |= m.Value;
        }
        var hauptspalte = LiesTaste(teile[^1].Trim());
        if (hauptspalte is not { } haupt)
        {
            return false;
        }
        geste = new KeyGesture(haupt, mod);
        return true;
    }

    /// <summary>
    /// Die Kombination zur Anzeige: mit Mac-Symbolen oder mit den Tastennamen der Oberflächensprache.
    /// </summary>
    /// <param name="mac">Mac-Symbole (⌃ ⌥ ⇧ ⌘) verwenden.</param>
    public string Anzeige(bool mac)
    {
        var sb = new StringBuilder();
        if (mac)   // eine feste Folge: ⌃ ⌥ ⇧ ⌘, dann die Taste
        {
            if ((Modifikatoren & ModifierKeys.Windows) != 0) sb.Append('⌃');
            if ((Modifikatoren & ModifierKeys.Alt) != 0) sb.Append('⌥');
            if ((Modifikatoren & ModifierKeys.Shift) != 0) sb.Append('⇧');
            if ((Modifikatoren & ModifierKeys.Control) != 0) sb.Append('⌘');
            return sb.Append(Name(Taste)).ToString();
        }
        var (strg, umschalt) = Standardtexte.Sprache switch
        {
            "en" => ("Ctrl", "Shift"),
            "fr" => ("Ctrl", "Maj"),
            "it" => ("Ctrl", "Maiusc"),
            _ => ("Strg", "Umschalt"),
        };
        if ((Modifikatoren & ModifierKeys.Control) != 0) sb.Append(strg).Append('+');
        if ((Modifikatoren & ModifierKeys.Windows) != 0) sb.Append("Win+");   // das Windows-Kennzeichen wird nicht übersetzt
        if ((Modifikatoren & ModifierKeys.Alt) != 0) sb.Append("Alt+");
        if ((Modifikatoren & ModifierKeys.Shift) != 0) sb.Append(umschalt).Append('+');
        return sb.Append(Name(Taste)).ToString();
    }

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        if ((Modifikatoren & ModifierKeys.Control) != 0) sb.Append("Ctrl+");
        if ((Modifikatoren & ModifierKeys.Windows) != 0) sb.Append("Win+");
        if ((Modifikatoren & ModifierKeys.Alt) != 0) sb.Append("Alt+");
        if ((Modifikatoren & ModifierKeys.Shift) != 0) sb.Append("Shift+");
        return sb.Append(Name(Taste)).ToString();
    }

    private static string Name(Key taste)
        => taste >= Key.D0 && taste <= Key.D9
            ? ((char)('0' + (taste - Key.D0))).ToString()
            : taste.ToString();

    /// <summary>Liest eine Wandlungstaste; kennt englische, deutsche, französische und italienische Namen sowie Mac-Symbole.</summary>
    private static ModifierKeys? Modifikator(string t) => t.ToLowerInvariant() switch
    {
        "ctrl" or "strg" or "control" or "command" or "primary" or "cmd" or "⌘" => ModifierKeys.Control,
        "maj" or "shift" or "umschalt" or "maiusc" or "⇧" => ModifierKeys.Shift,
        "alt" or "option" or "⌥" => ModifierKeys.Alt,
        "meta" or "windows" or "win" or "super" or "⌃" => ModifierKeys.Windows,
        _ => null,
    };

    /// <summary>Liest eine Haupttaste: Ziffer, Kurzname oder Enum-Name.</summary>
    private static Key? LiesTaste(string t)
    {
        if (t.Length == 0) return null;
        // die Ziffernreihe: 0–9 stehen für D0–D9.
        if (t.Length == 1 && t[0] is >= '0' and <= '9')
        {
            return Key.D0 + (byte)(t[0] - '0');
        }

        // Kurznamen und deutsche Benennungen — alles andere sind Enum-Namen.
        var klein = t.ToLowerInvariant();
        Key? sonder = klein switch
        {
            "del" or "entf" => Key.Delete,
            "esc" => Key.Escape,
            "ins" or "einfg" => Key.Insert,
            "return" or "eingabe" => Key.Enter,
            "pgup" or "bildauf" => Key.PageUp,
            "pgdn" or "bildab" => Key.PageDown,
            "rück" or "backspace" => Key.Back,
            "plus" => Key.Add,
            "minus" => Key.Subtract,
            "leertaste" => Key.Space,
            _ => null
        };
        if (sonder is { } s) return s;
        if (Enum.TryParse<Key>(t, ignoreCase: true, out var k)
            && k != Key.None && Enum.IsDefined(k)
            && k is not (>= Key.NumPad0 and <= Key.NumPad9)
            && !char.IsDigit(t[0]))
        {
            return k;
        }
        return null;
    }
}
