using System.Text;
using System.Globalization;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Eine Liste stellt die Klasse <see cref="List"/>
/// dar. Die Listeneinträge sind <see cref="ListItem"/>-Objekte
/// aus <see cref="ListItems"/>.
/// </summary>
[ContentProperty(nameof(ListItems))]
public class List : Block
{
    /// <summary>
    /// Eine Liste erzeugt <see cref="List"/>.
    /// </summary>
    public List()
    {
        // ListItems is created first, with the list as owner, so it is never null.
        ListItems = new(this);
        // The margin is set per instance, so every new list starts with a space of 12 below it.
        SetValue(MarginProperty, new Thickness(0, 0, 0, 12));
    }

    /// <summary>
    /// <see cref="ListItems"/> gibt die Listeneinträge an.
    /// </summary>
    public ListItemCollection ListItems { get; }

    /// <summary>
    /// <see cref="MarkerStyle"/> gibt den Marker an.
    /// </summary>
    public TextMarkerStyle MarkerStyle
    {
        get => GetValue(MarkerStyleProperty);
        set => SetValue(MarkerStyleProperty, value);
    }

    /// <summary>
    /// <see cref="StartIndex"/> gibt den Startindex an (>= 0).
    /// </summary>
    public int StartIndex
    {
        get => GetValue(StartIndexProperty);
        set => SetValue(StartIndexProperty, value);
    }

    /// <summary>
    /// <see cref="MarkerOffset"/> gibt die Länge des einziehenden
    /// Markers an.
    /// </summary>
    public double MarkerOffset
    {
        get => GetValue(MarkerOffsetProperty);
        set => SetValue(MarkerOffsetProperty, value);
    }

    /// <summary>
    /// <see cref="MarkerStyleProperty"/> gibt den Marker an.
    /// </summary>
    public static readonly WellavikProperty<TextMarkerStyle>
        MarkerStyleProperty = WellavikProperty
            .Register<List, TextMarkerStyle>(nameof(MarkerStyle),
                new PropertyMetadata<TextMarkerStyle>(TextMarkerStyle.Disc)
                {
                    Validierung = m => (byte)m <= 9,
                    Geaendert = (o, _, _) => ((Block)o).Melde()
                });

    /// <summary>
    /// <see cref="StartIndexProperty"/> gibt den Startindex an (>= 0).
    /// </summary>
    public static readonly WellavikProperty<int> StartIndexProperty =
        WellavikProperty.Register<List, int>(nameof(StartIndex),
            new PropertyMetadata<int>(1)
            {
                Validierung = i => i >= 0,
                Geaendert = (o, _, _) => ((Block)o).Melde()
            });

    /// <summary>
    /// <see cref="MarkerOffsetProperty"/> gibt die Länge des einziehenden
    /// Markers an. Der Standard ist 24DP.
    /// </summary>
    public static readonly WellavikProperty<double> MarkerOffsetProperty =
        WellavikProperty.Register<List, double>(nameof(MarkerOffset),
            new PropertyMetadata<double>(24)
            {
                Validierung = w => double.IsFinite(w) && w >= 0,
                Geaendert = (o, _, _) => ((Block)o).Melde()
            });

    /// <summary>
    /// Die Marke der Liste <paramref name="stil"/> zum
    /// Stichpunkt <paramref name="nummer"/> gibt
    /// <see cref="Marke(TextMarkerStyle, int)"/> wieder.
    /// </summary>
    /// <param name="stil">Der Stil.</param>
    /// <param name="nummer">Die Nummer.</param>
    /// <returns>
    /// Das Zeichen.
    /// </returns>
    public static string Marke(TextMarkerStyle stil, int nummer)
    {
        // Latin styles need nummer > 0 and Roman styles need 1 to 3999. Outside these ranges, and
        // for any other style, the decimal form is used. LowerLatin 28 gives "ab)", UpperRoman 14
        // gives "XIV." and UpperRoman 4000 gives "4000.".
        return stil switch
        {
            TextMarkerStyle.None => "",
            TextMarkerStyle.Disc => "•",
            TextMarkerStyle.Circle => "◦",
            TextMarkerStyle.Square => "▪",
            TextMarkerStyle.Box => "□",
            TextMarkerStyle.LowerLatin
            when nummer > 0 => Buchstaben(nummer).ToLowerInvariant() + ")",
            TextMarkerStyle.UpperLatin when nummer > 0 => Buchstaben(nummer) + ")",
            TextMarkerStyle.LowerRoman when nummer > 0 && nummer < 4000
            => Roemisch(nummer).ToLowerInvariant() + ".",
            TextMarkerStyle.UpperRoman when nummer > 0 && nummer < 4000
            => Roemisch(nummer) + ".",
            _ => nummer.ToString(CultureInfo.InvariantCulture) + "."
        };
    }

    /// <summary>
    /// Die Bezeichnung <paramref name="nummer"/> im Alphabet gibt
    /// <see cref="Buchstaben(int)"/> wieder; A bis Z, AA, AB und so weiter.
    /// </summary>
    /// <param name="nummer">Die Nummer (> 0).</param>
    /// <returns>
    /// Die Bezeichnung.
    /// </returns>
    private static string Buchstaben(int nummer)
    {
        StringBuilder zeichen = new();
        while (nummer > 0)
        {
            // This is base 26 without a zero digit. Subtracting 1 first makes 26 give "Z", 27 give
            // "AA" and 28 give "AB".
            _ = zeichen.Insert(0, (char)('A' + (nummer - 1) % 26));
            nummer = (nummer - 1) / 26;
        }

        return zeichen.ToString();
    }

    /// <summary>
    /// Die <paramref name="nummer"/> im Römischen Zahlensystem
    /// gibt <see cref="Roemisch(int)"/> wieder; bis 3999.
    /// </summary>
    /// <param name="nummer">Die Nummer (> 0).</param>
    /// <returns>
    /// Die Bezeichnung.
    /// </returns>
    private static string Roemisch(int nummer)
    {
        // Greedy pass, largest value first, including the subtractive pairs: 1994 gives M, CM, XC,
        // IV = "MCMXCIV". Both arrays must stay aligned and descending.
        int[] werte = [1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1];
        string[] zeichen =
            ["M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I"];
        StringBuilder roemisch = new();
        for (int i = 0; i < werte.Length; i++)
        {
            while (nummer >= werte[i])
            {
                _ = roemisch.Append(zeichen[i]);
                nummer -= werte[i];
            }
        }

        return roemisch.ToString();
    }

    /// <summary>
    /// Sammelt den Text, siehe <see cref="Block"/>, von
    /// <see cref="List"/>.
    /// </summary>
    internal override void SammleText(
        StringBuilder text, ref int besucht, int tiefe)
    {
        // Recursion stops at depth 64, and deeper blocks add no text.
        if (tiefe >= 64)
        {
            return;
        }
        // Only the blocks of the items are collected, each one level deeper, and markers are not
        // written. besucht is passed by reference, so counts from one item carry on to the next.
        foreach (ListItem eintrag in ListItems)
        {
            foreach (Block block in eintrag.Blocks)
            {
                block.SammleText(text, ref besucht, tiefe + 1);
            }
        }
    }
}
