using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls.Dokumente;

/// <summary>
/// Einen Absatz stellt die Klasse <see cref="Paragraph"/>
/// dar; die Zeichen ergeben sich den <see cref="Inline"/>-
/// Elementen in <see cref="Inlines"/>.
/// </summary>
[ContentProperty(nameof(Inlines))]
public class Paragraph : Block
{
    /// <summary>
    /// Einen Absatz erzeugt <see cref="Paragraph"/>.
    /// </summary>
    public Paragraph()
    {
        Inlines = new(this);
    }

    /// <summary>
    /// Einen Absatz mit dem Textstück <paramref name="inline"/>
    /// erzeugt <see cref="Paragraph"/>.
    /// </summary>
    /// <param name="inline"> Das Textstück.</param>
    public Paragraph(Inline inline)
    : this()
    {
        Inlines.Add(inline);
    }

    /// <summary>
    /// Die Textstücke gibt <see cref="Inlines"/> wieder.
    /// </summary>
    public InlineCollection Inlines { get; }

    /// <summary>
    /// Den festen Einzug der ersten Zeile gibt
    /// <see cref="TextIndent"/> wieder.
    /// </summary>
    public double TextIndent
    {
        get => GetValue(TextIndentProperty);
        set => SetValue(TextIndentProperty, value);
    }

    /// <summary>
    /// <see cref="TextIndentProperty"/> gibt an, wie viele DP (1/96 ")
    /// die erste Zeile eingerückt wird (endlich). Standard: 0.
    /// </summary>
    public static readonly WellavikProperty<double> TextIndentProperty =
        WellavikProperty.Register<Paragraph, double>(
            nameof(TextIndent), new PropertyMetadata<double>(0d)
            {
                Validierung = double.IsFinite,
                Geaendert = (o, _, _) => ((Paragraph)o).Melde()
            });

    /// <summary>
    /// Meldet die Änderung an <see cref="Inlines"/>.
    /// </summary>
    internal void InlinesGeaendert()
    {
        Melde();
    }

    /// <summary>
    /// Sammelt den Text dieses Absatzes.
    /// </summary>
    /// <param name="stuecke">
    /// Sammelt die Grenzen zwischen den Stücken.
    /// </param>
    /// <returns>
    /// Den gesammelten Text.
    /// </returns>
    internal string Sammle(
        List<(int Anfang, int Länge, Inline Stück)> stuecke)
    {
        StringBuilder text = new();
        int besucht = 0;
        foreach (Inline stueck in Inlines)
        {
            if (++besucht > 100000)
            {
                break;
            }
            stueck.Sammle(text, stuecke, ref besucht);
        }

        return text.ToString();
    }

    /// <summary>
    /// Sammelt den Text, siehe <see cref="Block"/>, von
    /// <see cref="Paragraph"/>.
    /// </summary>
    internal override void SammleText(
        StringBuilder text, ref int besucht, int tiefe)
    {
        _ = text.Append(Sammle([])).Append('\n');
    }
}
