using System.Text;

using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Ein Ereignis eines Fensters, in Gerätetasten und Geräteeinheiten.
/// </summary>
public readonly record struct EingabeEreignis
{
    /// <summary>
    /// Der größte Betrag von <see cref="RadX"/> und <see cref="RadY"/>.
    /// </summary>
    public const double MaxRad = 100;

    /// <summary>Die größte Länge von <see cref="KompositionsText"/>. Längeres wird abgeschnitten, ein
    /// Ersatzzeichenpaar aber nie zerschnitten.</summary>
    public const int MaxKomposition = 4096;

    /// <summary>Art des Ereignisses.</summary>
    public EingabeArt Art { get; private init; }

    /// <summary>Die Zeit des Ereignisses. 0, wenn das Ereignis ohne sie gemacht wurde, ein Test etwa.</summary>
    public long Zeit { get; private init; }

    /// <summary>Die Kennung des Zeigers, der diesen <see cref="EingabeEreignis"/> erzeugt hat.</summary>
    public uint ZeigerId { get; private init; }

    /// <summary>Die Art des Zeigers.</summary>
    public ZeigerArt ZeigerArt { get; private init; }

    /// <summary>
    /// Der Punkt des Ereignisses im Fenster, von der obersten Ecke des Fensters in Geräteeinheiten.
    /// </summary>
    public Point Position { get; private init; }

    /// <summary>Welche Zeigertasten gerade gedrückt sind, <i>nachdem</i> das Ereignis eingetroffen ist.</summary>
    public ZeigerTasten Tasten { get; private init; }

    /// <summary>Die Zeigertaste, um die es in <i>diesem</i> Ereignis geht.</summary>
    /// <remarks>Steht hier nichts, ist das Aufkommen keines, dem eine Taste zugrunde liegt, etwa das Umherfahren des
    /// Zeigers.</remarks>
    public ZeigerTasten GeaenderteTaste { get; private init; }

    /// <summary>Der Druck der Berührung, 0.0 bis 1.0.</summary>
    public float Druck { get; private init; }

    /// <summary>
    /// Die waagerechte Drehung des Rades, begrenzt auf ±<see cref="MaxRad"/>.
    /// </summary>
    public double RadX { get; private init; }

    /// <summary>
    /// Die senkrechte Drehung des Rades, begrenzt auf ±<see cref="MaxRad"/>.
    /// </summary>
    public double RadY { get; private init; }

    /// <summary>Die Taste bei <see cref="EingabeArt.TasteGedrueckt"/> und <see cref="EingabeArt.TasteLosgelassen"/>.</summary>
    public Key Key { get; private init; }

    /// <inheritdoc cref="PointerEventArgs.Modifikatoren"/>
    public ModifierKeys Modifikatoren { get; private init; }

    /// <summary>Ob der Tastendruck eine Wiederholung des noch gehaltenen Tastendrucks ist.</summary>
    public bool Wiederholung { get; private init; }

    /// <summary>Das eingegebene Zeichen.</summary>
    public Rune Zeichen { get; private init; }

    /// <summary>Der Text einer Komposition, <see cref="EingabeArt.KompositionBeginn"/> und
    /// <see cref="EingabeArt.KompositionAenderung"/>. Nie <see langword="null"/>.</summary>
    public string KompositionsText
    {
        get => kompositionsText ?? "";
        private init => kompositionsText = value;
    }
    private readonly string? kompositionsText;

    /// <summary>Wo in <see cref="KompositionsText"/> die Einfügemarke steht.</summary>
    public int KompositionsCursor { get; private init; }

    /// <summary>Die Daten einer Ablage.</summary>
    public DataObject? Daten { get; private init; }

    /// <summary>Die erlaubten Wirkungen einer Ablage.</summary>
    public DragDropEffects Erlaubt { get; private init; }

    /// <summary><see langword="true"/>, wenn das Ereignis von einem Zeiger stammt.</summary>
    public bool IstZeiger => Art <= EingabeArt.ZeigerAbgebrochen;

    /// <summary>
    /// Erzeugt ein Ereignis für einen Zeiger.
    /// </summary>
    /// <remarks>Die <see cref="EingabeArt.ZeigerRad"/> wird darüber nicht gemacht, die kommt über <see cref="Rad(uint, Point, double, double, ModifierKeys, long)"/>.</remarks>
    /// <returns>Das erzeugte Ereignis.</returns>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="art"/> keine Art eines Zeigers ist.</exception>
    public static EingabeEreignis Zeiger(EingabeArt art,
        uint zeigerId,
        ZeigerArt zeigerArt,
        Point position,
        ZeigerTasten tasten,
        ZeigerTasten taste = ZeigerTasten.Keine,
        ModifierKeys modifikatoren = ModifierKeys.None,
        long zeit = 0,
        float druck = 0.5f)
    {
        if (!(art is EingabeArt.ZeigerBewegt or EingabeArt.ZeigerGedrueckt or EingabeArt.ZeigerLosgelassen or EingabeArt.ZeigerVerlassen or EingabeArt.ZeigerAbgebrochen))
            throw new ArgumentOutOfRangeException(nameof(art), art, "Keine Zeigerart (für das Rad gilt EingabeEreignis.Rad).");
        return new EingabeEreignis()
        {
            Art = art,
            ZeigerId = zeigerId,
            ZeigerArt = zeigerArt,
            Position = position,
            Tasten = tasten,
            GeaenderteTaste = taste,
            Modifikatoren = modifikatoren,
            Zeit = zeit,
            Druck = float.IsNaN(druck) ? 0 : Math.Clamp(druck, 0, 1),
        };
    }

    /// <summary>
    /// Erzeugt ein Ereignis einer Ablage.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">falls <paramref name="art"/> keine Art einer Ablage ist.</exception>
    public static EingabeEreignis Ablage(EingabeArt art,
        Point position,
        DataObject daten,
        DragDropEffects erlaubt,
        ModifierKeys modifikatoren = ModifierKeys.None,
        long zeit = 0)
    {
        if (art is not (EingabeArt.AblageDarueber or EingabeArt.AblageVerlassen or EingabeArt.AblageAbgelegt))
            throw new ArgumentOutOfRangeException(nameof(art), art, "Keine Art einer Ablage.");
        return new EingabeEreignis()
        {
            Art = art,
            Position = position,
            Daten = daten,
            Erlaubt = erlaubt & DragDropEffects.All,
            Modifikatoren = modifikatoren,
            Zeit = zeit,
        };
    }

    /// <summary>Erzeugt ein Ereignis vom Mausrad. <paramref name="zeigerId"/> ist die Kennung der Maus, deren Rad
    /// gedreht wurde.</summary>
    public static EingabeEreignis Rad(uint zeigerId,
        Point position,
        double radX,
        double radY,
        ModifierKeys modifikatoren = ModifierKeys.None,
        long zeit = 0)
    {
        return new EingabeEreignis()
        {
            Art = EingabeArt.ZeigerRad,
            ZeigerId = zeigerId,
            ZeigerArt = ZeigerArt.Maus,
            Position = position,
            RadX = Begrenze(radX),
            RadY = Begrenze(radY),
            Modifikatoren = modifikatoren,
            Zeit = zeit,
        };
    }

    /// <summary>
    /// Erzeugt ein Ereignis von einer Taste.
    /// </summary>
    public static EingabeEreignis Taste(bool gedrueckt,
        Key key,
        ModifierKeys modifikatoren = ModifierKeys.None,
        bool wiederholung = false,
        long zeit = 0)
    {
        return new EingabeEreignis()
        {
            Art = gedrueckt ? EingabeArt.TasteGedrueckt : EingabeArt.TasteLosgelassen,
            Key = key,
            Modifikatoren = modifikatoren,
            Wiederholung = gedrueckt && wiederholung,
            Zeit = zeit,
        };
    }

    /// <summary>
    /// Erzeugt ein Ereignis für ein eingegebenes <see cref="EingabeEreignis.Zeichen"/>.
    /// </summary>
    public static EingabeEreignis Text(Rune zeichen,
        ModifierKeys modifikatoren = ModifierKeys.None,
        long zeit = 0)
    {
        return new EingabeEreignis()
        {
            Art = EingabeArt.Text,
            Zeichen = zeichen,
            Modifikatoren = modifikatoren,
            Zeit = zeit,
        };
    }

    /// <summary>
    /// Erzeugt ein Ereignis einer Komposition.
    /// </summary>
    /// <remarks><paramref name="text"/> wird auf <see cref="MaxKomposition"/> Zeichen gekürzt, ohne ein Ersatzzeichenpaar
    /// zu zerschneiden. <paramref name="cursor"/> wird auf den Text begrenzt, ein negativer Wert steht für das Ende, und nie
    /// in die Mitte eines Ersatzzeichenpaares gesetzt.</remarks>
    public static EingabeEreignis Komposition(EingabeArt art, string text, int cursor = -1, long zeit = 0)
    {
        if (art is not (EingabeArt.KompositionBeginn or EingabeArt.KompositionAenderung or EingabeArt.KompositionEnde))
            throw new ArgumentOutOfRangeException(nameof(art), art, "Keine Kompositionsart.");
        text ??= "";
        if (text.Length > MaxKomposition)
            text = text[..(char.IsHighSurrogate(text[MaxKomposition - 1]) ? MaxKomposition - 1 : MaxKomposition)];
        cursor = cursor < 0 ? text.Length : Math.Min(cursor, text.Length);
        if (cursor > 0 && cursor < text.Length && char.IsHighSurrogate(text[cursor - 1]) && char.IsLowSurrogate(text[cursor])) cursor--;
        return new EingabeEreignis()
        {
            Art = art,
            KompositionsText = text,
            KompositionsCursor = cursor,
            Zeit = zeit,
        };
    }

    /// <summary>
    /// Erzeugt ein Ereignis der Art <see cref="EingabeArt.Zurueck"/>.
    /// </summary>
    public static EingabeEreignis Zurueck(long zeit = 0)
    {
        return new() { Art = EingabeArt.Zurueck, Zeit = zeit };
    }

    /// <summary>
    /// Begrenzt <paramref name="rad"/> auf ±<see cref="MaxRad"/>, nicht endliche Werte werden 0.
    /// </summary>
    private static double Begrenze(double rad)
    {
        return double.IsFinite(rad) ? Math.Clamp(rad, -MaxRad, MaxRad) : 0;
    }
}
