/*
 * Declares the typed resource keys that theme styles and controls use to look up brushes and one
 * flag, grouped under comments by the control they serve. Most keys are created here from a text
 * of the form Theme. followed by the field name, which makes each a separate resource name that
 * can carry its own value. The rest take their value from a field of Farben, so the ThemeFarben
 * field and the Farben field name the same resource. All fields are static readonly and get their
 * values once, in declaration order, when the class is first used.
 */
using static Wellavik.UI.Themes.Fluent;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes;

/// <summary>
/// Holds nothing but keys: no code here reads, stores or chooses a brush; it only names where one
/// is found. Each key's type argument fixes the value type expected under that name, which is Brush
/// for every field except AssistentKreise, a bool. Renaming a field leaves its quoted text
/// unchanged, and that text is what names the resource.
/// </summary>
public static class ThemeFarben
{
    // Andockbereich: Titel, Reiter, Leiste
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AndockTitelAktiv = new("Theme.AndockTitelAktiv");
    /// <summary>
    /// A distinct name from AndockTitelAktiv, so the text on an active title and the active title
    /// fill are looked up separately rather than sharing one brush.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AndockTitelAktivText = new("Theme.AndockTitelAktivText");
    /// <summary>
    /// AndockTitel has no separate text key of its own; only the active title has one.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AndockTitel = new("Theme.AndockTitel");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AndockReiterGewaehlt = new("Theme.AndockReiterGewaehlt");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AndockLeiste = new("Theme.AndockLeiste");

    // Assistent
    public static readonly RessourcenSchluessel<bool> AssistentKreise = new("Theme.AssistentKreise");

    /// <summary>
    /// The six Chip keys form plain and Gewaehlt pairs for fill, border and text. Each half of a
    /// pair is its own name, so the chosen and unchosen looks are set independently, and a new
    /// state would need a new pair of keys.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipFlaeche = new("Theme.ChipFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipFlaecheGewaehlt = new("Theme.ChipFlaecheGewaehlt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipRand = new("Theme.ChipRand");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipRandGewaehlt = new("Theme.ChipRandGewaehlt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipText = new("Theme.ChipText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ChipTextGewaehlt = new("Theme.ChipTextGewaehlt");

    /// <summary>
    /// The Segment keys only partly mirror the Chip pattern: fill and text have Gewaehlt partners,
    /// but SegmentRand and SegmentTrenner exist once each, so border and divider have no
    /// state-specific name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentFlaeche = new("Theme.SegmentFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentFlaecheGewaehlt = new("Theme.SegmentFlaecheGewaehlt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentRand = new("Theme.SegmentRand");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentText = new("Theme.SegmentText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentTextGewaehlt = new("Theme.SegmentTextGewaehlt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentTrenner = new("Theme.SegmentTrenner");

    // Bereichsregler
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BereichsreglerSpur = new("Theme.BereichsreglerSpur");
    /// <summary>
    /// Aus marks the variant for the disabled case; it is a separate key, not derived from
    /// BereichsreglerSpur.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BereichsreglerSpurAus = new("Theme.BereichsreglerSpurAus");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BereichsreglerBahn = new("Theme.BereichsreglerBahn");

    // Bewertung
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BewertungStern = new("Theme.BewertungStern");
    /// <summary>
    /// BewertungLeer, BewertungVorschau and BewertungAus are three further names next to
    /// BewertungStern, so filled, empty, preview and disabled each have their own brush.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BewertungLeer = new("Theme.BewertungLeer");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BewertungVorschau = new("Theme.BewertungVorschau");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> BewertungAus = new("Theme.BewertungAus");
    /// <summary>
    /// Icon and IconAus carry no Bewertung prefix although they sit in this group; their names are
    /// Theme.Icon and Theme.IconAus.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Icon = new("Theme.Icon");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> IconAus = new("Theme.IconAus");

    // Code-Lexik (farbige Hervorhebung)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeSchluesselwort = new("Theme.CodeSchluesselwort");
    /// <summary>
    /// Together with CodeSchluesselwort above there are nine Code keys, one per kind of token to be
    /// coloured; each is an independent name, so two kinds share a colour only if both resources
    /// are given the same brush.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeBezeichner = new("Theme.CodeBezeichner");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeZeichenkette = new("Theme.CodeZeichenkette");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeZahl = new("Theme.CodeZahl");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeKommentar = new("Theme.CodeKommentar");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeOperator = new("Theme.CodeOperator");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeTyp = new("Theme.CodeTyp");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeFunktion = new("Theme.CodeFunktion");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> CodeVariable = new("Theme.CodeVariable");

    // Datumsklappe
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DatumsklappeFlaeche = new("Theme.DatumsklappeFlaeche");
    /// <summary>
    /// Only fill and border keys exist for the Datumsklappe; it has no text key in this group.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DatumsklappeRand = new("Theme.DatumsklappeRand");

    // Segmentauswahl
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentAuswahlFlaeche = new("Theme.SegmentAuswahlFlaeche");
    /// <summary>
    /// SegmentPlatzhalterText is a different name from PlatzhalterText further down, so placeholder
    /// text in the segment selection can differ from placeholder text elsewhere.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentAuswahlText = new("Theme.SegmentAuswahlText");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SegmentPlatzhalterText = new("Theme.SegmentPlatzhalterText");

    // Diagramm
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DiagrammKante = new("Theme.DiagrammKante");
    /// <summary>
    /// DiagrammKante, DiagrammAuswahl and DiagrammHintergrund are three separate names for edges,
    /// selection and background.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DiagrammAuswahl = new("Theme.DiagrammAuswahl");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DiagrammHintergrund = new("Theme.DiagrammHintergrund");

    // Dialog, Nachrichtenfenster
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogFlaeche = new("Theme.DialogFlaeche");

    /// <summary>
    /// DialogRand and DialogFlaeche are separate names, so a dialog's border is not taken from its
    /// fill.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogRand = new("Theme.DialogRand");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogFussFlaeche = new("Theme.DialogFussFlaeche");

    /// <summary>
    /// DialogAbdunklung is its own name as well, independent of the dialog fill and border keys.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogAbdunklung = new("Theme.DialogAbdunklung");

    /// <summary>
    /// The four Symbol keys give info, warning, error and question symbols each their own brush
    /// name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SymbolInfo = new("Theme.SymbolInfo");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SymbolWarnung = new("Theme.SymbolWarnung");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SymbolFehler = new("Theme.SymbolFehler");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SymbolFrage = new("Theme.SymbolFrage");
    /// <summary>
    /// Five Kopfband colour keys follow, while DialogKopfbandText exists once, so the same text
    /// brush name is used with every band colour.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandBlau = new("Theme.DialogKopfbandBlau");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandGrau = new("Theme.DialogKopfbandGrau");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandGelb = new("Theme.DialogKopfbandGelb");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandRot = new("Theme.DialogKopfbandRot");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandGruen = new("Theme.DialogKopfbandGruen");
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DialogKopfbandText = new("Theme.DialogKopfbandText");

    // Drehknopf
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DrehknopfFlaecheUeber = new("Theme.DrehknopfFlaecheUeber");

    /// <summary>
    /// DrehknopfTrenner is created here, while the neighbouring EingabeAktiv, Kritisch and
    /// KnopfFlaeche take their values from Farben.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> DrehknopfTrenner = new("Theme.DrehknopfTrenner");

    /// <summary>
    /// Takes the key from Farben instead of creating one, so ThemeFarben.EingabeAktiv and
    /// Farben.EingabeAktiv name the same resource. Reading Farben here makes the runtime initialise
    /// Farben's static fields before this value is used.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> EingabeAktiv = Farben.EingabeAktiv;

    /// <summary>
    /// Kritisch has the same name here and in Farben and is tied to it the same way.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Kritisch = Farben.Kritisch;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KnopfFlaeche = Farben.KnopfFlaeche;

    /// <summary>
    /// Created here rather than taken from Farben, so the focused field border is a resource of its
    /// own.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FeldRandFokus = new("Theme.FeldRandFokus");

    // Griffe
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GriffRand = new("Theme.GriffRand");

    /// <summary>
    /// PlatzhalterText is created here, separate from SegmentPlatzhalterText above.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> PlatzhalterText = new("Theme.PlatzhalterText");

    /// <summary>
    /// FarbflaecheRand precedes the Farbfüllung comment but belongs to no Schachbrett key; it is a
    /// separate border name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FarbflaecheRand = new("Theme.FarbflaecheRand");

    // Farbfüllungsfläche und Farbschachbrett
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Schachbrett1 = new("Theme.Schachbrett1");

    /// <summary>
    /// Schachbrett1 and Schachbrett2 are two separate brushes, one per square colour of the
    /// checkerboard.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Schachbrett2 = new("Theme.Schachbrett2");

    // Gitter (dataGrid), Tabelle (table)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterFlaeche = new("Theme.GitterFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterLinie = new("Theme.GitterLinie");

    /// <summary>
    /// GitterKopf has a text key and hover and pressed variants below, each a separate name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterKopf = new("Theme.GitterKopf");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterKopfText = new("Theme.GitterKopfText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterKopfUeber = new("Theme.GitterKopfUeber");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterKopfGedrueckt = new("Theme.GitterKopfGedrueckt");

    /// <summary>
    /// GitterZeileAbwechselnd is a single key next to GitterFlaeche, so alternate rows get their
    /// own brush.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> GitterZeileAbwechselnd = new("Theme.GitterZeileAbwechselnd");

    /// <summary>
    /// The Kalender keys sit under the Gitter comment but all carry the Kalender prefix; fill,
    /// border and text are split per day state.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderFlaeche = new("Theme.KalenderFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderRand = new("Theme.KalenderRand");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderTitelText = new("Theme.KalenderTitelText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderWochentagText = new("Theme.KalenderWochentagText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderTagText = new("Theme.KalenderTagText");

    /// <summary>
    /// Days of another month, hovered, pressed, selected, today, range, blocked days and week
    /// numbers each have their own name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderAndererMonatText = new("Theme.KalenderAndererMonatText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderTagUeber = new("Theme.KalenderTagUeber");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderTagGedrueckt = new("Theme.KalenderTagGedrueckt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderAuswahlFlaeche = new("Theme.KalenderAuswahlFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderAuswahlText = new("Theme.KalenderAuswahlText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderAuswahlRand = new("Theme.KalenderAuswahlRand");

    /// <summary>
    /// Heute has its own fill, text and border keys, independent of the Auswahl keys.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderHeuteFlaeche = new("Theme.KalenderHeuteFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderHeuteText = new("Theme.KalenderHeuteText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderHeuteRand = new("Theme.KalenderHeuteRand");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderBereichFlaeche = new("Theme.KalenderBereichFlaeche");

    /// <summary>
    /// KalenderGesperrtText has no fill partner; only the text of a blocked day has its own name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderGesperrtText = new("Theme.KalenderGesperrtText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KalenderWocheText = new("Theme.KalenderWocheText");

    // Klappknopf
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KlappknopfTrenner = new("Theme.KlappknopfTrenner");

    /// <summary>
    /// KlappknopfKlappeFlaeche and KlappknopfKlappeRand are a fill and border pair, separate from
    /// KlappknopfTrenner.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KlappknopfKlappeFlaeche = new("Theme.KlappknopfKlappeFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KlappknopfKlappeRand = new("Theme.KlappknopfKlappeRand");

    // Umschaltknopf
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> UmschaltknopfAn = new("Theme.UmschaltknopfAn");

    // Liste, Auszug (tree)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileUeber = new("Theme.ZeileUeber");

    /// <summary>
    /// The Zeile keys are shared by list and tree according to the group comment; selected,
    /// selected with hover, and focus have their own fill and text names.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileGewaehlt = new("Theme.ZeileGewaehlt");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileGewaehltUeber = new("Theme.ZeileGewaehltUeber");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileGewaehltText = new("Theme.ZeileGewaehltText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileFokus = new("Theme.ZeileFokus");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileFokusText = new("Theme.ZeileFokusText");

    /// <summary>
    /// ZeileMarke is a separate name from the selection and focus keys.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> ZeileMarke = new("Theme.ZeileMarke");

    // Klapp, Gruppe (expander, groupBox)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KlappFlaeche = new("Theme.KlappFlaeche");

    /// <summary>
    /// KlappRand and KlappFlaeche serve both expander and group box according to the group comment.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> KlappRand = new("Theme.KlappRand");

    // Trennlinie (separator)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Trennlinie = new("Theme.Trennlinie");

    // Teiler (splitter)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TeilerFlaeche = new("Theme.TeilerFlaeche");

    /// <summary>
    /// The splitter has separate names for fill, grip, hover, pressed and preview.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TeilerGriff = new("Theme.TeilerGriff");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TeilerUeber = new("Theme.TeilerUeber");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TeilerGedrueckt = new("Theme.TeilerGedrueckt");

    /// <summary>
    /// TeilerVorschau is independent of the other Teiler states.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TeilerVorschau = new("Theme.TeilerVorschau");

    // Textauswahl
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextauswahlFlaeche = new("Theme.TextauswahlFlaeche");

    /// <summary>
    /// TextauswahlText is a separate name from TextauswahlFlaeche, so selected text and its
    /// highlight are set separately.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextauswahlText = new("Theme.TextauswahlText");

    /// <summary>
    /// A separate fill name for a selection without focus, next to TextauswahlFlaeche.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextauswahlFlaecheOhneFokus = new("Theme.TextauswahlFlaecheOhneFokus");

    // Verweis (link)
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Verweis = new("Theme.Verweis");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VerweisUeber = new("Theme.VerweisUeber");

    /// <summary>
    /// The Verweis keys cover normal, hover, pressed and visited as four separate names.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VerweisGedrueckt = new("Theme.VerweisGedrueckt");

    /// <summary>
    /// VerweisBesucht is one of these four names and has no hover or pressed variant of its own.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VerweisBesucht = new("Theme.VerweisBesucht");

    // Vorschlagsband, Suchband
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VorschlagFlaeche = new("Theme.VorschlagFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VorschlagRand = new("Theme.VorschlagRand");

    /// <summary>
    /// VorschlagTrefferText has no fill partner; only the matching text has its own name.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> VorschlagTrefferText = new("Theme.VorschlagTrefferText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SuchfeldFlaeche = new("Theme.SuchfeldFlaeche");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SuchfeldRand = new("Theme.SuchfeldRand");

    /// <summary>
    /// SuchsymbolFarbe and LoeschknopfFarbe are separate names from SuchfeldFlaeche and
    /// SuchfeldRand.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SuchsymbolFarbe = new("Theme.SuchsymbolFarbe");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> LoeschknopfFarbe = new("Theme.LoeschknopfFarbe");

    // Walze
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> WalzeAuswahlFlaeche = new("Theme.WalzeAuswahlFlaeche");

    /// <summary>
    /// The Walze keys give the selected item a fill and text pair, and other items a text and
    /// disabled text pair.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> WalzeAuswahlText = new("Theme.WalzeAuswahlText");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> WalzeText = new("Theme.WalzeText");

    /// <summary>
    /// WalzeTextAus is the last name created here before the section that mostly takes keys from
    /// Farben.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> WalzeTextAus = new("Theme.WalzeTextAus");

    /// <summary>
    /// The field name differs from its source: Text takes Farben.TextPrimaer, so a lookup through
    /// either name finds the same resource.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Text = Farben.TextPrimaer;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextSekundaer = Farben.TextSekundaer;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextAus = Farben.TextAus;

    /// <summary>
    /// Fenster takes Farben.FensterHintergrund; as with Text, only the field name differs, not the
    /// resource.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Fenster = Farben.FensterHintergrund;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Flaeche = Farben.Flaeche;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FlaecheUeber = Farben.FlaecheUeber;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FlaecheGedrueckt = Farben.FlaecheGedrueckt;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FlaecheAus = Farben.FlaecheAus;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Rand = Farben.Rand;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> RandUnten = Farben.RandUnten;
    /// <summary>
    /// Created here although its neighbours take Farben keys, so RandUeber is a resource of its own
    /// and changes with no Farben entry.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> RandUeber = new("Theme.RandUeber");

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> RandStark = Farben.RandStark;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> RandStarkAus = Farben.RandStarkAus;

    /// <summary>
    /// The Alt keys take Farben's AltFlaeche, AltUeber and AltGedrueckt one to one.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AltFlaeche = Farben.AltFlaeche;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AltUeber = Farben.AltUeber;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AltGedrueckt = Farben.AltGedrueckt;

    /// <summary>
    /// Akzent and its state variants take Farben's keys of the same names, so accent colours here
    /// and in Farben cannot drift apart.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Akzent = Farben.Akzent;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AkzentUeber = Farben.AkzentUeber;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AkzentGedrueckt = Farben.AkzentGedrueckt;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AkzentAus = Farben.AkzentAus;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AkzentRand = Farben.AkzentRand;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> AkzentRandUnten = Farben.AkzentRandUnten;

    /// <summary>
    /// TextAufAkzent and TextAufAkzentAus are tied to Farben in the same way.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextAufAkzent = Farben.TextAufAkzent;
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextAufAkzentAus = Farben.TextAufAkzentAus;

    /// <summary>
    /// Erfolg and Warnung take Farben's keys of the same names.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Erfolg = Farben.Erfolg;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> Warnung = Farben.Warnung;
    /// <summary>
    /// SchaltflaecheText is created here and is not tied to Text or any Farben entry.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> SchaltflaecheText = new("Theme.SchaltflaecheText");

    /// <summary>
    /// FokusAussen and FokusInnen take Farben's two focus keys, one each.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FokusAussen = Farben.FokusAussen;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> FokusInnen = Farben.FokusInnen;
    /// <summary>
    /// TextGedrueckt is created here, independent of Farben.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> TextGedrueckt = new("Theme.TextGedrueckt");

    /// <summary>
    /// QuickInfoFlaeche and QuickInfoRand take Farben.ToolTipFlaeche and Farben.ToolTipRand; only
    /// the field names differ.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> QuickInfoFlaeche = Farben.ToolTipFlaeche;

    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> QuickInfoRand = Farben.ToolTipRand;

    /// <summary>
    /// Unlike fill and border, QuickInfoText is created here, so tooltip text does not follow a
    /// Farben entry.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> QuickInfoText = new("Theme.QuickInfoText");

    /// <summary>
    /// LeisteFlaeche takes Farben.LeisteFlaeche.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> LeisteFlaeche = Farben.LeisteFlaeche;

    /// <summary>
    /// LeisteGriff is created here, so the grip and the bar fill are looked up under different
    /// names.
    /// </summary>
    public static readonly RessourcenSchluessel<Wellavik.UI.Media.Brush> LeisteGriff = new("Theme.LeisteGriff");
}
