using Wellavik.UI.Layout;

namespace Wellavik.UI.Layout;

/// <summary>
/// Die Grundlage der Zeilen‑ und Spaltenbeschreibung eines <see cref="Grid"/>: was hier steht,
/// bestimmt Länge und Grenzen der Spur; daneben hält das Raster für das letzte Anordnen den
/// tatsächlich vergebenen Platz und den Versatz der Spur bereit.
/// </summary>
public abstract class DefinitionBase
{
  private double _min;

  internal Grid? Besitzer { get; set; }

  internal double Aktuell { get; set; }   // die beim letzten Anordnen vergebene Größe

  internal double Lage { get; set; }      // der Versatz im Raster beim letzten Anordnen

  internal GridLength Laenge
  {
    get => _laenge;
    set => Setze(ref _laenge, value);
  }

  internal double Min
  {
    get => _min;
    set
    {
      if (!double.IsFinite(value) || value < 0)
        throw new ArgumentException($"Das Minimum {value} muss endlich und ≥ 0 sein.", nameof(value));
      Setze(ref _min, value);
    }
  }

  internal double Max
  {
    get => _max;
    set
    {
      // The negated comparison also rejects NaN, because every comparison with NaN is false.
      // Positive infinity passes and means no upper bound.
      if (!(value >= 0)) throw new ArgumentException($"Das Maximum {value} muss ≥ 0 sein (unendlich erlaubt).", nameof(value));
      Setze(ref _max, value);
    }
  }

  /// <summary>
  /// Clears the owner and the last arranged size and offset, so the definition can be added to
  /// another grid.
  /// </summary>
  internal void Loese()
  {
    Besitzer = null;
    Aktuell = 0;
    Lage = 0;
  }

  private void Setze<T>(ref T feld, T wert)
  {
    // The owner's check runs before the equality test, so it also applies to assignments that
    // change nothing.
    Besitzer?.PruefeZugriff();
    // Equal values return early, so reassigning the same value never invalidates the measure.
    if (EqualityComparer<T>.Default.Equals(feld, wert)) return;
    feld = wert;
    Besitzer?.InvalidateMeasure();
  }

  private GridLength _laenge = GridLength.Star();
  private double _max = double.PositiveInfinity;
}
