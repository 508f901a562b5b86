using Wellavik.UI.Layout;

namespace Wellavik.UI.Layout;

/// <summary>
/// Beschreibt eine Zeile eines <see cref="Grid"/>: ihre Länge, ihre Grenzen und, nach dem
/// Anordnen, wohin sie kam. Ohne Zeilenbeschreibung gibt es genau eine Zeile mit Gewicht 1 – alle Kinder in der ganzen Höhe.
/// </summary>
public sealed class RowDefinition : DefinitionBase
{
  /// <summary>
  /// Die Länge: fest in Pixeln, automatisch oder ein Anteil am übrigen Platz (Standard: Anteil mit Gewicht
  /// 1).
  /// </summary>
  public GridLength Height
  {
    get => Laenge;
    // Setting an equal length returns early without a new measure. A change on a row already owned
    // by a grid invalidates that grid's measure.
    set => Laenge = value;
  }

  /// <summary>Die Höhe, die das Raster für diese Zeile beim letzten Anordnen vergeben hat.</summary>
  public double ActualHeight => Aktuell;

  /// <summary>Der Versatz der Zeile im Raster beim letzten Anordnen (obere Kante).</summary>
  public double Offset => Lage;

  /// <summary>Die Untergrenze der Zeilenhöhe; darunter lässt sie sich nicht klemmen.</summary>
  public double MinHeight
  {
    get => Min;
    // Values that are NaN, infinite or below zero throw ArgumentException.
    set => Min = value;
  }

  /// <summary>Die Obergrenze der Zeilenhöhe; darüber lässt sie sich nicht klemmen.</summary>
  public double MaxHeight
  {
    get => Max;
    // Positive infinity is allowed. A maximum below the minimum is raised to the minimum when the
    // grid measures.
    set => Max = value;
  }
}
