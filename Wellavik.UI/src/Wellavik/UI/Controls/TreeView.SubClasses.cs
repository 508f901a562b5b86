using System.Collections;

namespace Wellavik.UI.Controls;

public partial class TreeView
{
    /// <summary>
    /// Eine Ablagestelle beim Ziehen: die Liste und die Stelle darin, der Knoten, in den abgelegt wird (oder <c>null</c>),
    /// und die Lage der Markierung.
    /// </summary>
    private readonly record struct Ablage(IList Liste, int Stelle, object? Hinein, double Oben, double Hoehe, double Einzug);
}
