/*
 * A piece holding plain text that it copies into collected text.
 */
using System.Collections.Generic;
using System.Text;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Textabschnitt mit einem schlichten <see cref="Text"/>.
/// </summary>
[ContentProperty(nameof(Text))]
public class Run : Inline
{
    /// <summary>
    /// Begrenzung maps null to an empty string, so Sammle can read Text.Length without a null
    /// check.
    /// </summary>
    public static readonly WellavikProperty<string> TextProperty = WellavikProperty.Register<Run, string>(nameof(Text), new PropertyMetadata<string>("")
    {
        Begrenzung = (o, wert) => wert ?? "",
        Geaendert = (o, _, _) => ((Run)o).Geaendert()
    });

    public Run()
    {
    }

    public Run(string text)
    {
        Text = text;
    }

    public string Text
    {
        get => GetValue<string>(TextProperty);
        set => SetValue<string>(TextProperty, value);
    }

    /// <inheritdoc />
    internal override void Sammle(StringBuilder text, List<(int Start, int Laenge, Inline Quelle)> stuecke, ref int besucht)
    {
        // The start is taken before Append, and an empty Text still records a zero-length piece.
        stuecke.Add((text.Length, Text.Length, this));
        text.Append(Text);
    }
}
