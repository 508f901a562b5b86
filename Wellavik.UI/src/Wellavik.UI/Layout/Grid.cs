namespace Wellavik.UI.Layout;

/// <summary>
/// Ordnet Elemente in einem Raster aus Zeilen und Spalten an. Jedes Kind bekommt seine Zelle über
/// <see cref="GetRow"/> und <see cref="GetColumn"/> und kann sich über <see cref="GetRowSpan"/> und
/// <see cref="GetColumnSpan"/> über mehrere Zeilen und Spalten erstrecken. Die Zeilen und
/// Spalten selbst beschreiben <see cref="RowDefinitions"/> und <see cref="ColumnDefinitions"/>;
/// ohne sie gibt es eine einzige Zeile und eine einzige Spalte, in die alle Kinder passen. Die
/// Länge "*" bekommt denselben Wert wie "Auto", wenn das umgebende Messen den verfügbaren
/// Platz nicht eingrenzt.
/// </summary>
public class Grid : Panel
{
  /// <summary>Welche Zeile ein Kind zugewiesen bekommt, als 0-basierte Indexzahl; Standard 0.</summary>
  public static readonly WellavikProperty<int> RowProperty = Zelle(name: "Row", standard: 0, untergrenze: 0);

  /// <summary>Welche Spalte ein Kind zugewiesen bekommt, als 0-basierte Indexzahl; Standard 0.</summary>
  public static readonly WellavikProperty<int> ColumnProperty = Zelle(name: "Column", standard: 0, untergrenze: 0);

  /// <summary>Über wie viele Zeilen ein Kind sich erstreckt; Standard 1.</summary>
  public static readonly WellavikProperty<int> RowSpanProperty = Zelle(name: "RowSpan", standard: 1, untergrenze: 1);

  /// <summary>Über wie viele Spalten ein Kind sich erstreckt; Standard 1.</summary>
  public static readonly WellavikProperty<int> ColumnSpanProperty = Zelle(name: "ColumnSpan", standard: 1, untergrenze: 1);

  private readonly Achse _spalten = new Achse();
  private readonly Achse _zeilen = new Achse();

  /// <summary>Die besessene Zeilenliste, in der Reihenfolge der Definitionen gezählt.</summary>
  public DefinitionCollection<RowDefinition> RowDefinitions { get; }

  /// <summary>Die besessene Spaltenliste, in der Reihenfolge der Definitionen gezählt.</summary>
  public DefinitionCollection<ColumnDefinition> ColumnDefinitions { get; }

  /// <summary>Erstellt ein leeres Raster mit einer einzigen Zeile und einer einzigen Spalte.</summary>
  public Grid()
  {
    RowDefinitions = new DefinitionCollection<RowDefinition>(this);
    ColumnDefinitions = new DefinitionCollection<ColumnDefinition>(this);
  }

  /// <summary>Liest die Zeile eines Elements; Standard 0.</summary>
  public static int GetRow(UIElement element)
  {
    return Lies(element, RowProperty);
  }

  /// <summary>Legt die Zeile eines Elements fest (0-basierter Index, 0 oder größer).</summary>
  public static void SetRow(UIElement element, int wert)
  {
    Setze(element, RowProperty, wert);
  }

  /// <summary>Liest die Spalte eines Elements; Standard 0.</summary>
  public static int GetColumn(UIElement element)
  {
    return Lies(element, ColumnProperty);
  }

  /// <summary>Legt die Spalte eines Elements fest (0-basierter Index, 0 oder größer).</summary>
  public static void SetColumn(UIElement element, int wert)
  {
    Setze(element, ColumnProperty, wert);
  }

  /// <summary>Liest die Zeilenspanne eines Elements; Standard 1.</summary>
  public static int GetRowSpan(UIElement element)
  {
    return Lies(element, RowSpanProperty);
  }

  /// <summary>Legt die Zeilenspanne eines Elements fest (1 oder größer).</summary>
  public static void SetRowSpan(UIElement element, int wert)
  {
    Setze(element, RowSpanProperty, wert);
  }

  /// <summary>Liest die Spaltenspanne eines Elements; Standard 1.</summary>
  public static int GetColumnSpan(UIElement element)
  {
    return Lies(element, ColumnSpanProperty);
  }

  /// <summary>Legt die Spaltenspanne eines Elements fest (1 oder größer).</summary>
  public static void SetColumnSpan(UIElement element, int wert)
  {
    Setze(element, ColumnSpanProperty, wert);
  }

  protected override Wellavik.UI.Media.Size MeasureOverride(Wellavik.UI.Media.Size verfuegbar)
  {
    // An unbounded width makes star columns measure like Auto for this whole pass, and likewise
    // for rows.
    _spalten.Bereite(ColumnDefinitions, double.IsPositiveInfinity(verfuegbar.Width));
    _zeilen.Bereite(RowDefinitions, double.IsPositiveInfinity(verfuegbar.Height));
    using var kinder = NimmKinderStand();
    // Holds the largest column or row span seen in the first pass. The span passes below run from
    // 2 up to it.
    var zeilenAnzahl = 1;
    // Erste Runde: die Kinder ohne Sternspur messen; Spannen über 1 erweitern ihre Spuren erst
    // in den folgenden Schritten, nach Spannweite aufsteigend.
    for (var j = 0; j < kinder.Length; j++)
    {
      // Children that are not UIElement are skipped in every pass.
      if ((kinder[j] as UIElement) is not UIElement kind) continue;
      var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
      // Children touching a star column or star row wait, because star sizes are known only after
      // VerteileSterne.
      if (_spalten.HatStern(spalte, spanne) || _zeilen.HatStern(zeile, spanneZeile)) continue;
      // Platz is infinite if any track in the span grows like Auto, so the child reports its
      // natural size there.
      kind.Measure(new Wellavik.UI.Media.Size(_spalten.Platz(spalte, spanne), _zeilen.Platz(zeile, spanneZeile)));
      // Span-1 children grow their track directly. Wider spans come later in ascending order, so
      // narrow children settle the tracks first.
      if (spanne == 1) _spalten.Erweitere(spalte, 1, kind.DesiredSize.Width);
      if (spanneZeile == 1) _zeilen.Erweitere(zeile, 1, kind.DesiredSize.Height);
      zeilenAnzahl = Math.Max(zeilenAnzahl, Math.Max(spanne, spanneZeile));
    }
    for (var schritt = 2; schritt <= zeilenAnzahl; schritt++)
    {
      for (var j = 0; j < kinder.Length; j++)
      {
        if ((kinder[j] as UIElement) is not UIElement kind) continue;
        var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
        if (_spalten.HatStern(spalte, spanne) || _zeilen.HatStern(zeile, spanneZeile)) continue;
        // Reuses the DesiredSize from the first pass; these children are not measured again.
        if (spanne == schritt) _spalten.Erweitere(spalte, spanne, kind.DesiredSize.Width);
        if (spanneZeile == schritt) _zeilen.Erweitere(zeile, spanneZeile, kind.DesiredSize.Height);
      }
    }
    // Sternspalten bekommen den von den anderen Spalten übriggelassenen Platz nach ihrem Faktor,
    // innerhalb ihrer Grenzen.
    _spalten.VerteileSterne(verfuegbar.Width);
    // Second group: children in a star column but no star row, measured with the column widths
    // just distributed.
    var sternZeilenAnzahl = 1;
    for (var j = 0; j < kinder.Length; j++)
    {
      if ((kinder[j] as UIElement) is not UIElement kind) continue;
      var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
      if (!_spalten.HatStern(spalte, spanne) || _zeilen.HatStern(zeile, spanneZeile)) continue;
      kind.Measure(new Wellavik.UI.Media.Size(_spalten.Platz(spalte, spanne), _zeilen.Platz(zeile, spanneZeile)));
      // In a star column this only records Inhalt. The distributed width stays.
      if (spanne == 1) _spalten.Erweitere(spalte, spanne, kind.DesiredSize.Width);
      if (spanneZeile == 1) _zeilen.Erweitere(zeile, 1, kind.DesiredSize.Height);
      // Only row spans are collected, because only rows are widened by the span passes below.
      sternZeilenAnzahl = Math.Max(sternZeilenAnzahl, spanneZeile);
    }
    for (var schritt = 2; schritt <= sternZeilenAnzahl; schritt++)
    {
      for (var j = 0; j < kinder.Length; j++)
      {
        if ((kinder[j] as UIElement) is not UIElement kind) continue;
        var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
        if (spanneZeile != schritt || !_spalten.HatStern(spalte, spanne) || _zeilen.HatStern(zeile, spanneZeile)) continue;
        _zeilen.Erweitere(zeile, spanneZeile, kind.DesiredSize.Height);
      }
    }
    // Rows are distributed only after every child without a star row has grown its rows.
    _zeilen.VerteileSterne(verfuegbar.Height);
    // Letzte Runde: die Kinder messen, deren Zeilenspanne eine Sternzeile enthält, nachdem die
    // Zeilen verteilt sind.
    for (var i = 0; i < kinder.Length; i++)
    {
      if ((kinder[i] as UIElement) is not UIElement kind) continue;
      var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
      var hatSpalteStern = _spalten.HatStern(spalte, spanne);
      var hatZeileStern = _zeilen.HatStern(zeile, spanneZeile);
      // Only children with a star row are measured here; all others were measured above.
      if (!hatZeileStern) continue;
      kind.Measure(new Wellavik.UI.Media.Size(_spalten.Platz(spalte, spanne), _zeilen.Platz(zeile, spanneZeile)));
      if (spanne == 1 || !hatSpalteStern) _spalten.Erweitere(spalte, spanne, kind.DesiredSize.Width);
      // hatZeileStern is always true at this point, so only span-1 rows are widened.
      if (spanneZeile == 1 || !hatZeileStern) _zeilen.Erweitere(zeile, spanneZeile, kind.DesiredSize.Height);
    }
    // The desired size counts star tracks by their measured content, not by their distributed
    // share.
    return new Wellavik.UI.Media.Size(_spalten.SchliesseMessenAb(), _zeilen.SchliesseMessenAb());
  }

  protected override Wellavik.UI.Media.Size ArrangeOverride(Wellavik.UI.Media.Size endgroesse)
  {
    // Star tracks are distributed again against the final size, which can differ from the measured
    // one.
    _spalten.Ordne(endgroesse.Width);
    _zeilen.Ordne(endgroesse.Height);
    // Only as many entries are written as both lists have. The implicit track of an empty
    // collection has no definition.
    _spalten.Schreibe(ColumnDefinitions);
    _zeilen.Schreibe(RowDefinitions);
    using var kinder = NimmKinderStand();
    for (var j = 0; j < kinder.Length; j++)
    {
      if ((kinder[j] as UIElement) is not UIElement kind) continue;
      var (spalte, spanne, zeile, spanneZeile) = Zelle(kind);
      kind.Arrange(new Wellavik.UI.Media.Rect(
          _spalten.Lage(spalte), _zeilen.Lage(zeile), _spalten.Summe(spalte, spanne), _zeilen.Summe(zeile, spanneZeile)));
    }
    // Returns the final size as given, even when the track sizes add up to more or less.
    return endgroesse;
  }

  // Die Zelle eines Kindes: Versatz plus Spanne, alle in die Rastergrenze geklemmt.
  private (int spalte, int spanne, int zeile, int spanneZeile) Zelle(UIElement kind)
  {
    // Indices past the last track go to the last one, and spans are cut at the edge. Example: with
    // 3 columns, Column 5 and ColumnSpan 2 give column 2, span 1.
    var spalte = Math.Min(GetColumn(kind), _spalten.Anzahl - 1);
    var zeile = Math.Min(GetRow(kind), _zeilen.Anzahl - 1);
    return (spalte, Math.Min(GetColumnSpan(kind), _spalten.Anzahl - spalte), zeile, Math.Min(GetRowSpan(kind), _zeilen.Anzahl - zeile));
  }

  private static WellavikProperty<int> Zelle(string name, int standard, int untergrenze)
  {
    // Values under the lower bound fail validation. Any change calls ElternNeuMessen for the
    // element.
    return WellavikProperty.RegisterAttached<Grid, int>(
        name: name,
        metadata: new PropertyMetadata<int>(standard)
        {
          Validierung = wert => wert >= untergrenze,
          Geaendert = (o, _, _) => Panel.ElternNeuMessen<Grid>(o)
        });
  }

  private static int Lies(UIElement element, WellavikProperty<int> eigenschaft)
  {
    ArgumentNullException.ThrowIfNull(element);
    return element.GetValue(eigenschaft);
  }

  private static void Setze(UIElement element, WellavikProperty<int> eigenschaft, int wert)
  {
    ArgumentNullException.ThrowIfNull(element);
    element.SetValue(eigenschaft, wert);
  }

  /// <summary>
  /// Track state of one axis. It is reused for every measure and arrange of this grid.
  /// </summary>
  private sealed class Achse
  {
    private Spur[] _spuren = new Spur[1];
    private bool _sternWieAuto;

    public int Anzahl { get; private set; }

    // Übernimmt die Definitionen als Spuren neu (ohne Definitionen liegt genau eine Stern-Spur
    // mit Gewicht 1 bereit). Im unendlichen Achsenlängenfall messen Sternspuren wie eine Länge
    // "Auto".
    public void Bereite<T>(DefinitionCollection<T> definitionen, bool unendlich) where T : DefinitionBase
    {
      Anzahl = Math.Max(definitionen.Count, 1);
      // The array only grows, so entries past Anzahl may hold stale values and must not be read.
      if (_spuren.Length < Anzahl) _spuren = new Spur[Anzahl];
      _sternWieAuto = unendlich;
      for (var i = 0; i < Anzahl; i++)
      {
        ref var spur = ref _spuren[i];
        var laenge = definitionen.Count == 0 ? Wellavik.UI.Layout.GridLength.Star() : definitionen[i].Laenge;
        spur.Art = laenge.GridUnitType;
        spur.Faktor = laenge.Value;
        spur.Min = definitionen.Count == 0 ? 0d : definitionen[i].Min;
        // Raising Max to at least Min keeps Math.Clamp from throwing on min greater than max.
        spur.Max = Math.Max(definitionen.Count == 0 ? double.PositiveInfinity : definitionen[i].Max, spur.Min);
        spur.Inhalt = 0;   // Ermittlungsspeicher des Messens
        spur.Unten = spur.Min;
        // Pixel tracks start at their clamped length, and all others at Min. Example: Pixel 50
        // with Max 40 starts at 40.
        spur.Groesse = spur.Art == Wellavik.UI.Layout.GridUnitType.Pixel ? Math.Clamp(spur.Faktor, spur.Min, spur.Max) : spur.Min;
      }
    }

    // Liegt unter den Spuren start..start+spanne-1 eine Sternspur? Nie, solange Sterne wie
    // "Auto" messen.
    public bool HatStern(int start, int spanne)
    {
      if (_sternWieAuto) return false;
      for (var i = start; i < start + spanne; i++) if (_spuren[i].Art == Wellavik.UI.Layout.GridUnitType.Star) return true;
      return false;
    }

    // Wie viel Platz eine Spannweite für das Messen bekommt: unendlich, wenn eine ihrer Spuren
    // wie "Auto" wächst, sonst die Summe ihrer Größen.
    public double Platz(int start, int spanne)
    {
      for (var i = start; i < start + spanne; i++) if (WieAuto(i)) return double.PositiveInfinity;
      return Summe(start, spanne);
    }

    // Die Summe der Spurgrößen in der Spannweite (ein Überlauf wird zur größten endlichen Zahl).
    public double Summe(int start, int spanne)
    {
      var gesamt = 0d;
      for (var i = start; i < start + spanne; i++) gesamt = Plus(gesamt, _spuren[i].Groesse);
      return gesamt;
    }

    // Der Versatz einer Spur (nach Ordne).
    public double Lage(int index) => _spuren[index].Lage;

    // Hebt die Spuren auf den gemessenen Wunsch: bei Spanne 1 merkt sich eine Sternspur ihren
    // größten Inhalt, und eine wie "Auto" wachsende Spur wächst innerhalb von Min und Max; bei
    // größeren Spannen wird der fehlende Rest gleichmäßig auf die wie "Auto" wachsenden Spuren
    // verteilt, die ihr Max noch nicht erreicht haben.
    public void Erweitere(int start, int spanne, double wunsch)
    {
      if (spanne == 1)
      {
        ref var spur = ref _spuren[start];
        if (spur.Art == Wellavik.UI.Layout.GridUnitType.Star) spur.Inhalt = Math.Max(spur.Inhalt, wunsch);
        if (WieAuto(start)) spur.Groesse = Math.Clamp(Math.Max(spur.Groesse, wunsch), spur.Min, spur.Max);
        return;
      }
      // Example: a wish of 100 over Auto tracks of 30 and 40 leaves 30 missing, so each grows by
      // 15, to 45 and 55. Tracks stopped by Max drop out, and the rest is shared again, at most
      // spanne rounds.
      var fehlt = wunsch - Summe(start, spanne);
      for (var runde = 0; runde < spanne && fehlt > 0; runde++)
      {
        var anzahl = 0;
        for (var i = start; i < start + spanne; i++) if (WieAuto(i) && _spuren[i].Groesse < _spuren[i].Max) anzahl++;
        // Without a growable track the missing rest is dropped.
        if (anzahl == 0) return;
        var anteil = fehlt / anzahl;
        for (var i = start; i < start + spanne; i++)
        {
          ref var spur = ref _spuren[i];
          if (!WieAuto(i) || spur.Groesse >= spur.Max) continue;
          var neu = Math.Min(Plus(spur.Groesse, anteil), spur.Max);
          fehlt -= neu - spur.Groesse;
          spur.Groesse = neu;
        }
      }
    }

    // Teilt den Sternspuren den von den übrigen Spuren übriggelassenen Platz zu. Messen Sterne
    // wie "Auto", bleibt alles unverändert.
    public void VerteileSterne(double gesamt)
    {
      if (!_sternWieAuto) Verteile(gesamt);
    }

    // Schreibt Größe und Versatz jeder Spur in ihre Definition (für die tatsächliche Größe und
    // Offset).
    public void Schreibe<T>(DefinitionCollection<T> definitionen) where T : DefinitionBase
    {
      for (var i = 0; i < definitionen.Count && i < Anzahl; i++)
      {
        definitionen[i].Aktuell = _spuren[i].Groesse;
        definitionen[i].Lage = _spuren[i].Lage;
      }
    }

    // Legt die Endgrößen fest: Sternspuren, die wie "Auto" gemessen wurden, behalten mindestens
    // ihren Inhalt; danach wird verteilt und der Versatz jeder Spur fortlaufend gesetzt.
    public void Ordne(double gesamt)
    {
      for (var i = 0; i < Anzahl; i++)
      {
        ref var spur = ref _spuren[i];
        // After an unbounded measure, a star track is arranged at least at its measured content.
        spur.Unten = spur.Art == Wellavik.UI.Layout.GridUnitType.Star && _sternWieAuto
            ? Math.Max(spur.Min, spur.Inhalt)
            : spur.Min;
      }
      Verteile(gesamt);
      var versatz = 0d;
      for (var i = 0; i < Anzahl; i++)
      {
        _spuren[i].Lage = versatz;
        versatz = Plus(versatz, _spuren[i].Groesse);
      }
    }

    private void Verteile(double gesamt)
    {
      // Non-star tracks are fixed from the start; only star tracks share the rest.
      for (var i = 0; i < Anzahl; i++) _spuren[i].Fest = _spuren[i].Art != Wellavik.UI.Layout.GridUnitType.Star;
      // Each round fixes the star tracks pushed off their share by a bound and shares again among
      // the others. There are at most Anzahl + 1 rounds.
      for (var runde = 0; runde <= Anzahl; runde++)
      {
        var rest = gesamt;
        var faktoren = 0d;
        for (var i = 0; i < Anzahl; i++)
        {
          if (_spuren[i].Fest) rest -= _spuren[i].Groesse;
          else faktoren = Plus(faktoren, _spuren[i].Faktor);
        }
        // A negative rest counts as none, so star tracks drop to their lower bound.
        rest = Math.Max(rest, 0);
        var zuWenig = 0d;
        var zuViel = 0d;
        for (var i = 0; i < Anzahl; i++)
        {
          ref var sternspur = ref _spuren[i];
          if (sternspur.Fest) continue;
          // Example: rest 300 with weights 1 and 2 gives 100 and 200. If the first has Max 50, it
          // is fixed next round and the second gets 250. With all weights 0, every star track
          // takes its lower bound.
          var erwuenscht = faktoren > 0 ? rest * (sternspur.Faktor / faktoren) : 0;
          sternspur.Groesse = Math.Clamp(erwuenscht, sternspur.Unten, sternspur.Max);
          if (sternspur.Groesse > erwuenscht) zuWenig = Plus(zuWenig, sternspur.Groesse - erwuenscht);
          else zuViel = Plus(zuViel, erwuenscht - sternspur.Groesse);
        }
        // If positive, lower bounds pushed tracks above their share, so those are fixed. If
        // negative, Max cut tracks below it, so those are fixed.
        var versatz = zuWenig - zuViel;
        if (versatz == 0) return;                       // die Summe geht auf
        var geaendert = false;
        for (var i = 0; i < Anzahl; i++)
        {
          ref var sternspur = ref _spuren[i];
          if (sternspur.Fest) continue;
          var erwuenscht = faktoren > 0 ? rest * (sternspur.Faktor / faktoren) : 0;
          if (versatz > 0 ? sternspur.Groesse > erwuenscht : sternspur.Groesse < erwuenscht)
          {
            sternspur.Fest = true;
            geaendert = true;
          }
        }
        if (!geaendert) return;                         // keine Spur mehr festzulegen
      }
    }

    // Die gemessene Länge der Achse: Sternspuren zählen mit ihrem Inhalt innerhalb ihrer
    // Grenzen, alle anderen mit ihrer Größe; messen Sterne wie "Auto", übernehmen sie ihre
    // Größe als Inhalt. Ein Überlauf wird zur größten endlichen Zahl.
    public double SchliesseMessenAb()
    {
      var gesamt = 0d;
      for (var i = 0; i < Anzahl; i++)
      {
        ref var spur = ref _spuren[i];
        if (spur.Art == Wellavik.UI.Layout.GridUnitType.Star && !_sternWieAuto)
        {
          // Uses the measured content rather than the distributed share, so the reported length is
          // what star content needs.
          gesamt = Plus(gesamt, Math.Clamp(spur.Inhalt, spur.Min, spur.Max));
        }
        else
        {
          gesamt = Plus(gesamt, spur.Groesse);
        }
        // Keeping the Auto-like size as Inhalt lets Ordne arrange the star track at least that
        // large.
        if (spur.Art == Wellavik.UI.Layout.GridUnitType.Star && _sternWieAuto) spur.Inhalt = spur.Groesse;
      }
      return gesamt;
    }

    // Wächst die Spur beim Messen wie "Auto"? Länge "Auto", oder ein Stern, solange Sterne wie
    // "Auto" messen.
    private bool WieAuto(int index) =>
        _spuren[index].Art == Wellavik.UI.Layout.GridUnitType.Auto
        || (_spuren[index].Art == Wellavik.UI.Layout.GridUnitType.Star && _sternWieAuto);

    // Addiert; ein Überlauf wird zur größten endlich darstellbaren Zahl.
    private static double Plus(double a, double b) => double.IsFinite(a + b) ? a + b : double.MaxValue;
  }

  private struct Spur
  {
    public Wellavik.UI.Layout.GridUnitType Art;
    public double Faktor;   // Pixel: die Länge, Stern: das Gewicht
    public double Min;
    public double Max;
    public double Groesse;  // die aktuelle Größe
    public double Inhalt;   // der größte gemessene Sterninhalt
    public double Lage;     // der Versatz der Spur
    public double Unten;    // die Untergrenze beim Verteilen
    public bool Fest;       // beim Verteilen ausgeschieden
  }
}
