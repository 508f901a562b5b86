using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Der Kontext einer Anordnung — die Sichtdaten und der Zugriff auf die Elemente.
/// </summary>
internal sealed class LayoutKontext
{
  public const int MaxElemente = 2000;

  private readonly ItemsRepeater _repeater;

  internal LayoutKontext(ItemsRepeater repeater) => _repeater = repeater;

  public int Anzahl { get; internal set; }
  public double Quer { get; internal set; }
  public double Versatz { get; set; }
  public double Sicht { get; internal set; }
  public double Vorlauf { get; internal set; }
  public bool Waagrecht { get; internal set; }
  public object? Zustand { get; internal set; }

  /// <summary>Das Element, das in die Sicht gerollt werden soll — der Rollwunsch.</summary>
  public int Ziel { get; internal set; } = -1;
  public double GesamtLaengs { get; set; }
  public double GesamtQuer { get; set; }

  public double FensterVon => Versatz - Vorlauf;
  public double FensterBis => Versatz + Sicht + Vorlauf;

  public (double Bezug, double Gegenlage) Miss(
    int index,
    double querPlatz,
    double laengsPlatz)
    => _repeater.MissElement(index, querPlatz, laengsPlatz, behalten: true);

  public (double Bezug, double Gegenlage) Groesse(
    int index,
    double querPlatz,
    double laengsPlatz)
    => _repeater.MissElement(index, querPlatz, laengsPlatz, behalten: false);

  public void Platziere(
    int index,
    double quer,
    double laengs,
    double querGroesse,
    double laengsGroesse)
    => _repeater.PlatziereElement(index, quer, laengs, querGroesse, laengsGroesse);

  /// <summary>Hält den Versatz im Rahmen der Gesamtlänge und der Sicht.</summary>
  public void BegrenzeVersatz()
  {
    Versatz = double.IsFinite(Sicht)
      ? Math.Clamp(Versatz, 0, Math.Max(GesamtLaengs - Sicht, 0))
      : 0;
  }

  /// <summary>Schiebt den Versatz, bis der längsseitige Bereich von oben/links bis unten/rechts ganz sichtbar ist.</summary>
  public void Zeige(
    double oben,
    double unten)
  {
    if (!double.IsFinite(Sicht))
      return;
    if (unten > Versatz + Sicht)
      Versatz = unten - Sicht;
    if (oben < Versatz)
      Versatz = oben;
  }
}
