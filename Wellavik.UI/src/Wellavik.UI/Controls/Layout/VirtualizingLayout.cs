using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ordnet die Elemente eines <see cref="ItemsRepeater"/> an — gerollt und nur für den
/// sichtbaren Bereich (virtualisiert).
/// </summary>
/// <remarks>
/// Abgeleitete Anordnungen melden über <see cref="RolltWaagrecht"/> die Rollrichtung und
/// bemessen und platzieren in <see cref="Miss"/> die Elemente des sichtbaren Fensters.
/// </remarks>
public abstract class VirtualizingLayout
{
  #region Anordnung

  /// <summary>Gibt an, ob die Anordnung waagrecht rollt.</summary>
  internal abstract bool RolltWaagrecht { get; }

  /// <summary>Bemisst und platziert die Elemente im Fenster des Kontexts.</summary>
  internal abstract void Miss(LayoutKontext k);

  #endregion

  #region Änderungsmeldung

  /// <summary>
  /// Tritt ein, sobald sich ein Maßwert der Anordnung änderte — der <see cref="ItemsRepeater"/>
  /// berechnet dann die Anordnung erneut.
  /// </summary>
  public event EventHandler? Geaendert;

  /// <summary>Erzeugt den anordnungsspezifischen Messstand einer Ansicht.</summary>
  internal virtual object? NeuerZustand() => null;

  /// <summary>
  /// Meldet eine Änderung der Elemente ab dem Index <paramref name="ab"/>: Ein negativer
  /// Wert besagt, dass ein beliebiges Element hinzukam, entnommen wurde oder die ganzen
  /// Elemente wechselten.
  /// </summary>
  internal virtual void ElementeGeaendert(object?
    zustand,
    int ab)
  {
  }

  /// <summary>
  /// Meldet eine Änderung der Anordnungswerte — der <see cref="ItemsRepeater"/> rechnet
  /// dann erneut nach.
  /// </summary>
  protected void MeldeGeaendert() => Geaendert?.Invoke(this, EventArgs.Empty);

  /// <summary>
  /// Setzt einen Maßwert der Anordnung und meldet die Änderung.
  /// </summary>
  /// <param name="nichtNegativ">
  /// True verlangt eine endliche Zahl ab 0.
  /// </param>
  /// <param name="wert">Der neue Wert.</param>
  protected void Setze(ref double feld, double wert, bool nichtNegativ = true)
  {
    // This rejects NaN and both infinities as well as negative values. The field stays unchanged
    // when it throws.
    if (nichtNegativ && (!double.IsFinite(wert) || wert < 0))
      throw new ArgumentOutOfRangeException(
        nameof(wert), wert, "Erwartet eine endliche Zahl ab 0.");
    // An unchanged value raises no Geaendert, so setting the same value again triggers no new
    // layout pass.
    if (feld == wert)
      return;
    feld = wert;
    MeldeGeaendert();
  }

  /// <summary>
  /// Setzt einen beliebigen Wert der Anordnung und meldet die Änderung.
  /// </summary>
  protected void Setze<T>(ref T feld,
    T wert)
  {
    // EqualityComparer<double> treats NaN as equal to NaN, so writing NaN over NaN raises nothing
    // here.
    if (EqualityComparer<T>.Default.Equals(feld, wert))
      return;
    // The field is written before the event, so handlers read the new value.
    feld = wert;
    MeldeGeaendert();
  }

  #endregion
}
