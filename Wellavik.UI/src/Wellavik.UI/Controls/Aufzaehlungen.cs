/*
 * Collects the enumerations the controls use for modes, placements, states, dialog results and
 * text keys, most of them stored in a single byte. A member's value comes from its position unless
 * it is set explicitly, so inserting a member shifts every later value. An alias written with =
 * reuses an existing value instead of adding one. Some enums line up with one another by value and
 * others only partly, and that decides whether a cast between them maps each name to its
 * counterpart.
 */
namespace Wellavik.UI.Controls;

public enum AenderungsArt : byte
{
    Tippen,
    Loeschen,
    Einfuegen,
    Komposition
}

public enum AppBarGroesse : byte
{
    Klein,
    Mittel,
    Gross
}

public enum AppBarVerhalten : byte
{
    Fest,
    Einfaerben,
    Zusammenklappen,
    Verbergen
}

public enum Aspect : byte
{
    AspectFit,
    AspectFill,
    Fill,
    Center
}

public enum BaselineAlignment : byte
{
    Baseline,
    Superscript,
    Subscript
}

public enum BorderStyle : byte
{
    None,
    FixedSingle,
    Fixed3D
}

public enum CalendarMode : byte
{
    Month,
    Year,
    Decade
}

/// <summary>
/// None is last (3) here, so the default value is SingleDate. In ItemsSelectionMode, by contrast,
/// None is 0 and is the default.
/// </summary>
public enum CalendarSelectionMode : byte
{
    SingleDate,
    SingleRange,
    MultipleRange,
    None
}

/// <summary>
/// Orders its states like ToggleState (Off 0, On 1, Indeterminate 2), so a cast between the two
/// maps each name to its counterpart.
/// </summary>
public enum CheckState : byte
{
    Unchecked,
    Checked,
    Indeterminate
}

public enum ClickMode : byte
{
    Release,
    Press
}

/// <summary>
/// Values run from Text at 0 to Variable at 9, and the three aliases share values with earlier
/// members. Because of this a switch cannot list both Text and Normal as separate cases, and
/// Enum.GetName may return either name for a shared value.
/// </summary>
public enum CodeArt : byte
{
    Text,
    Schluesselwort,
    Bezeichner,
    Zeichenkette,
    Zahl,
    Kommentar,
    Operator,
    Typ,
    Funktion,
    Variable,
    /// <summary>Gewöhnlicher Text; dasselbe wie <see cref="Text"/>.</summary>
    Normal = Text,
    /// <summary>Ein Zeichenliteral; gefärbt wie eine <see cref="Zeichenkette"/>.</summary>
    Zeichen = Zeichenkette,
    /// <summary>Ein Abfrageparameter; gefärbt wie eine <see cref="Variable"/>.</summary>
    Parameter = Variable
}

public enum CodeSchwere : byte
{
    Hinweis,
    Warnung,
    Fehler
}

/// <summary>
/// Starts like CodeArt with Text 0 and Schluesselwort 1, then diverges: Funktion is 2 here but 8 in
/// CodeArt, so a value cannot be cast from one enum to the other.
/// </summary>
public enum CodeVorschlagArt : byte
{
    Text,
    Schluesselwort,
    Funktion,
    Typ,
    Tabelle,
    Spalte,
    Variable,
    Ausschnitt
}

public enum ColorComponent : byte
{
    Hue,
    Saturation,
    Value,
    Alpha,
    Red,
    Green,
    Blue
}

public enum ColorModel : byte
{
    Hsva,
    Rgba
}

public enum ColorSpectrumComponents : byte
{
    SaturationValue,
    HueSaturation,
    HueValue
}

public enum ColorSpectrumShape : byte
{
    Box,
    Ring
}

public enum ColorViewLayout : byte
{
    Tabs,
    Stacked
}

public enum ContentDialogButton : byte
{
    None,
    Primary,
    Secondary,
    Close
}

public enum ContentDialogResult : byte
{
    None,
    Primary,
    Secondary
}

public enum DataGridClipboardCopyMode : byte
{
    None,
    ExcludeHeader,
    IncludeHeader
}

public enum DataGridEditAction : byte
{
    Cancel,
    Commit
}

public enum DataGridExportFormat : byte
{
    Tsv,
    Csv,
    Json
}

public enum DataGridGridLinesVisibility : byte
{
    None,
    Horizontal,
    Vertical,
    All
}

/// <summary>
/// All is 3, the union of Column and Row, so All.HasFlag(Row) is true. None is 0, and HasFlag(None)
/// is true for every value.
/// </summary>
[System.Flags]
public enum DataGridHeadersVisibility : byte
{
    None = 0,
    Column = 1,
    Row = 2,
    All = 3
}

public enum DataGridRowDetailsVisibilityMode : byte
{
    Collapsed,
    Visible,
    VisibleWhenSelected
}

public enum DataGridSelectionMode : byte
{
    Single,
    Extended
}

public enum DataGridSelectionUnit : byte
{
    FullRow,
    Cell,
    CellOrRowHeader
}

public enum DatePickerFormat : byte
{
    Long,
    Short,
    Custom
}

/// <summary>
/// The members are powers of two, but the type has no Flags attribute and no zero member. So
/// default(DateTimePickerFormat) is 0, which matches no named value, and ToString on a combination
/// such as 3 prints the number rather than names.
/// </summary>
public enum DateTimePickerFormat : byte
{
    Long = 1,
    Short = 2,
    Time = 4,
    Custom = 8
}

/// <summary>
/// Like EdgeArrowHead, EdgeRouting and PropertyGridSorting, this enum has no base type and so is
/// int-sized, unlike the byte-based enums around it.
/// </summary>
public enum DiagramLayoutDirection
{
    LeftToRight,
    RightToLeft,
    TopToBottom
}

public enum DockFloatingWindowMode : byte
{
    Inline,
    Native
}

public enum EdgeArrowHead
{
    None,
    End
}

public enum EdgeRouting
{
    Straight,
    Orthogonal
}

public enum ErrorBlinkStyle : byte
{
    BlinkIfDifferentError,
    AlwaysBlink,
    NeverBlink
}

public enum ErrorIconAlignment : byte
{
    TopLeft,
    TopRight,
    MiddleLeft,
    MiddleRight,
    BottomLeft,
    BottomRight
}

public enum ExpandDirection : byte
{
    Down,
    Up,
    Left,
    Right
}

public enum FabGroesse : byte
{
    Klein,
    Normal,
    Gross
}

public enum FilterVergleich : byte
{
    Enthaelt,
    Gleich,
    Ungleich,
    Kleiner,
    KleinerGleich,
    Groesser,
    GroesserGleich
}

public enum FixedPanel : byte
{
    None,
    Panel1,
    Panel2
}

public enum FlyoutBehavior : byte
{
    Disabled,
    Flyout,
    Locked
}

public enum FlyoutLayoutBehavior : byte
{
    Default,
    Split,
    Popover
}

public enum FlyoutPlacementMode : byte
{
    Auto,
    Top,
    Bottom,
    Left,
    Right,
    Full,
    Middle
}

public enum FontStyle : byte
{
    Normal,
    Italic
}

public enum GridResizeBehavior : byte
{
    BasedOnAlignment,
    CurrentAndNext,
    PreviousAndCurrent,
    PreviousAndNext
}

public enum GridResizeDirection : byte
{
    Auto,
    Columns,
    Rows
}

public enum HakenErgebnis : byte
{
    Geaendert,
    KeineAenderung,
    Gesperrt,
    Abgebrochen,
    Verstoss
}

public enum IndicatorShape : byte
{
    Circle,
    Square
}

public enum InfoBadgeSeverity : byte
{
    Attention,
    Informational,
    Success,
    Caution,
    Critical
}

public enum InfoBarCloseReason : byte
{
    CloseButton,
    Programmatic
}

public enum InfoBarSeverity : byte
{
    Informational,
    Success,
    Warning,
    Error
}

public enum InsertKeyMode : byte
{
    Default,
    Insert,
    Overwrite
}

public enum ItemsSelectionMode : byte
{
    None,
    Single,
    Multiple
}

/// <summary>
/// Offset by one from CheckState: Keins takes 0, so Leer is 1, Angekreuzt 2 and Unbestimmt 3. A
/// plain cast therefore turns CheckState.Checked (1) into Leer.
/// </summary>
internal enum KaestchenZustand : byte
{
    Keins,
    Leer,
    Angekreuzt,
    Unbestimmt
}

internal enum Knopfart : byte
{
    Zurueck,
    Vor,
    Titel,
    Heute
}

public enum LeftRightAlignment : byte
{
    Left,
    Right
}

/// <summary>
/// Keiner is 0, so a zero-initialised Lesefehler field holds Keiner.
/// </summary>
public enum Lesefehler : byte
{
    Keiner,
    Leer,
    ZuLang,
    Unlesbar,
    TagUngueltig,
    MonatUngueltig,
    JahrUngueltig,
    ZeitUngueltig
}

public enum LinkBehavior : byte
{
    SystemDefault,
    AlwaysUnderline,
    HoverUnderline,
    NeverUnderline
}

public enum Location : byte
{
    Left,
    Right
}

public enum MaskFormat : byte
{
    ExcludePromptAndLiterals,
    IncludePrompt,
    IncludeLiterals,
    IncludePromptAndLiterals
}

public enum MdiDarstellung : byte
{
    Reiter,
    Fenster
}

public enum MdiLayout : byte
{
    Cascade,
    TileHorizontal,
    TileVertical,
    ArrangeIcons
}

public enum MediaElementState : byte
{
    Closed,
    Opening,
    Playing,
    Paused,
    Stopped,
    Failed
}

public enum MenuItemRole : byte
{
    TopLevelItem,
    TopLevelHeader,
    SubmenuItem,
    SubmenuHeader
}

internal enum MusterArt : byte
{
    Literal,
    Feld
}

public enum NavigationCacheMode : byte
{
    Disabled,
    Enabled,
    Required
}

public enum NavigationMode : byte
{
    New,
    Back,
    Forward,
    Refresh
}

public enum NavigationViewPaneDisplayMode : byte
{
    Auto,
    Left,
    LeftCompact,
    LeftMinimal,
    Top,
    Bottom
}

public enum NotificationPosition : byte
{
    TopRight,
    TopLeft,
    BottomRight,
    BottomLeft,
    TopCenter,
    BottomCenter
}

/// <summary>
/// Lines up with InfoBarSeverity by value (Information/Informational 0, Success 1, Warning 2, Error
/// 3). InfoBadgeSeverity starts with Attention instead, so its Success is 2.
/// </summary>
public enum NotificationType : byte
{
    Information,
    Success,
    Warning,
    Error
}

public enum NumberBoxSpinButtonPlacementMode : byte
{
    Hidden,
    Compact,
    Inline
}

public enum NumberBoxValidationMode : byte
{
    InvalidInputOverwritten,
    Disabled
}

public enum OpenSwipeItem : byte
{
    LeftItems,
    TopItems,
    RightItems,
    BottomItems
}

public enum OverflowMode : byte
{
    AsNeeded,
    Always,
    Never
}

public enum PictureBoxSizeMode : byte
{
    Normal,
    StretchImage,
    AutoSize,
    CenterImage,
    Zoom
}

public enum PlacementMode : byte
{
    Bottom,
    Top,
    Right,
    Left,
    Center,
    Absolute
}

public enum PropertyGridSorting
{
    Categorized,
    Alphabetical
}

public enum RefreshPullDirection : byte
{
    TopToBottom,
    BottomToTop,
    LeftToRight,
    RightToLeft
}

public enum RefreshVisualizerState : byte
{
    Idle,
    Interacting,
    Pending,
    Refreshing
}

public enum RibbonDarstellung : byte
{
    Klassisch,
    Vereinfacht
}

/// <summary>
/// The first three values match RibbonItemSize: Gross and Large are 0, Mittel and Medium 1, Klein
/// and Small 2. Zugeklappt (3) has no counterpart there.
/// </summary>
public enum RibbonGroupStufe : byte
{
    Gross,
    Mittel,
    Klein,
    Zugeklappt
}

public enum RibbonItemSize : byte
{
    Large,
    Medium,
    Small
}

public enum SegmentLage : byte
{
    Einzeln,
    Erstes,
    Mitte,
    Letztes
}

/// <summary>
/// Literal is 0 and the other members each name one kind of segment. Segmentteil carries one of
/// these in its Art field.
/// </summary>
internal enum Segmentart : byte
{
    Literal,
    Tag,
    Monat,
    MonatName,
    Jahr2,
    Jahr4,
    Stunde24,
    Stunde12,
    Minute,
    Sekunde,
    Tageszeit,
    Wochentag
}

public enum SelectionMode : byte
{
    Single,
    Multiple,
    Extended
}

public enum SheetKante : byte
{
    Unten,
    Rechts,
    Links
}

public enum SheetZustand : byte
{
    Verborgen,
    Eingeklappt,
    Halb,
    Ganz
}

internal enum SpaltenAenderung : byte
{
    Breite,
    Inhalt,
    Kopf
}

public enum SpinDirection : byte
{
    Increase,
    Decrease
}

public enum SplitViewDisplayMode : byte
{
    Overlay,
    Inline,
    CompactOverlay,
    CompactInline
}

public enum SplitViewPanePlacement : byte
{
    Left,
    Right
}

public enum SqlDialekt : byte
{
    TSql,
    PostgreSql,
    MySql,
    Sqlite
}

/// <summary>
/// Values follow declaration order from Ok at 0 and must fit in a byte. The aliases sit last
/// because a member declared after an alias without its own value would take the alias's value plus
/// one, duplicating an existing member.
/// </summary>
public enum Standardtext : byte
{
    Ok,
    Abbrechen,
    Ja,
    Nein,
    Wiederholen,
    Ignorieren,
    Beenden,
    Erneut,
    Weiter,
    Schliessen,
    Hilfe,
    DetailsEin,
    DetailsAus,
    Teiler,
    Information,
    Warnung,
    Fehler,
    Frage,
    Schild,
    Kalender,
    Heute,
    VorherigerMonat,
    NaechsterMonat,
    VorherigesJahr,
    NaechstesJahr,
    VorherigesJahrzehnt,
    NaechstesJahrzehnt,
    AnsichtWechseln,
    NichtVerfuegbar,
    Kalenderwoche,
    KalenderOeffnen,
    DatumWaehlen,
    ZeitWaehlen,
    Tag,
    Monat,
    Jahr,
    Stunde,
    Minute,
    Sekunde,
    Tageszeit,
    Uebernehmen,
    DatumUnlesbar,
    DatumAusserhalb,
    DatumGesperrt,
    ZeitUnlesbar,
    EingabeZuLang,
    Suchen,
    SucheLeeren,
    KeineTreffer,
    Vorschlaege,
    WeitereOptionen,
    Entfernen,
    Kopieren,
    AllesAuswaehlen,
    Erhoehen,
    Verringern,
    Untergrenze,
    Obergrenze,
    Bewertung,
    SterneVon,
    KeineBewertung,
    Farbe,
    FarbeWaehlen,
    Farbflaeche,
    Farbton,
    Saettigung,
    Helligkeit,
    Deckkraft,
    Rot,
    Gruen,
    Blau,
    Hexwert,
    Farbpalette,
    Vorschau,
    EingabeUnvollstaendig,
    ZeichenNichtErlaubt,
    FarbeUnlesbar,
    Farbkanaele,
    Suchfeld,
    Drucken,
    SeiteVon,
    VorherigeSeite,
    NaechsteSeite,
    Vergroessern,
    Verkleinern,
    Querformat,
    Papierformat,
    Druckvorschau,
    Pipette,
    Hinweis,
    Erfolg,
    InhaltSchliessen,
    InhaltAndocken,
    InhaltAusblenden,
    AlleReiter,
    Ersetzen,
    AlleErsetzen,
    GrossKleinBeachten,
    GanzesWort,
    RegulaererAusdruck,
    TrefferVon,
    GeheZuZeile,
    ZeileBis,
    NaechsterTreffer,
    VorigerTreffer,
    Diagramm,
    KanteNach,
    KanteVon,
    Zurueck,
    FertigStellen,
    SchrittVon,
    Schritte,
    Verschiedenes,
    NachKategorien,
    Alphabetisch,
    Eigenschaften,
    UngueltigerWert,
    Navigation,
    Aktualisieren,
    Ziehgriff,
    ReiheN,
    Minimieren,
    Maximieren,
    Wiederherstellen,
    Schriftart,
    Schriftschnitt,
    Schriftgrad,
    Normal,
    Kursiv,
    Fett,
    FettKursiv,
    Unterstrichen,
    Durchgestrichen,

    // Die Namen, unter denen Aufrufer dieselben Texte nennen.
    SymbolInfo = Information, SymbolWarnung = Warnung, SymbolFehler = Fehler, SymbolSchild = Schild, DatumAusserhalbBereich = DatumAusserhalb,
}

public enum StretchDirection : byte
{
    UpOnly,
    DownOnly,
    Both
}

public enum SwipeBehaviorOnInvoked : byte
{
    Auto,
    Close,
    RemainOpen
}

/// <summary>
/// Each member is a single bit and there is no zero member, so Right | Left is 3, and
/// default(SwipeDirection) is 0, which has no name.
/// </summary>
[System.Flags]
public enum SwipeDirection : byte
{
    Right = 1,
    Left = 2,
    Up = 4,
    Down = 8
}

public enum SwipeMode : byte
{
    Reveal,
    Execute
}

public enum TabStripModus : byte
{
    Fest,
    Rollbar
}

public enum TabStripPlacement : byte
{
    Top,
    Bottom,
    Left,
    Right
}

public enum TabbedPageBarPlacement : byte
{
    Auto,
    Top,
    Bottom
}

public enum TableIntent : byte
{
    Data,
    Form,
    Menu,
    Settings
}

public enum TaskDialogExpanderPosition : byte
{
    AfterText,
    AfterFootnote
}

public enum TaskDialogIcon : byte
{
    None,
    Information,
    Warning,
    Error,
    Shield,
    ShieldBlueBar,
    ShieldGrayBar,
    ShieldWarningYellowBar,
    ShieldErrorRedBar,
    ShieldSuccessGreenBar
}

public enum TaskDialogProgressBarState : byte
{
    Normal,
    Paused,
    Error,
    Marquee,
    None
}

public enum TeachingTipCloseReason : byte
{
    CloseButton,
    LightDismiss,
    Programmatic
}

public enum TeachingTipPlacementMode : byte
{
    Auto,
    Top,
    Bottom,
    Left,
    Right,
    Center
}

public enum TerminalAuswahlArt : byte
{
    Zeichen,
    Wort,
    Zeile,
    Rechteck
}

public enum TerminalBedienung : byte
{
    Modern,
    PuTTY,
    Xterm
}

public enum TerminalCursorForm : byte
{
    Block,
    Unterstrich,
    Balken
}

/// <summary>Ergebnis eines Meldungsfensters: der Knopf, mit dem es geschlossen wurde.</summary>
public enum MessageBoxResult : byte
{
    None,
    OK,
    Cancel,
    Abort,
    Retry,
    Ignore,
    Yes,
    No,
    /// <summary>
    /// Values match TaskDialogResult up to No (7). After that TryAgain is 8 here but 10 there,
    /// because TaskDialogResult places Close and Help first, so a cast maps names one-to-one only
    /// up to No.
    /// </summary>
    TryAgain,
    Continue
}

/// <summary>Die Knopfreihe eines Meldungsfensters.</summary>
public enum MessageBoxButton : byte
{
    OK,
    OKCancel,
    AbortRetryIgnore,
    YesNoCancel,
    YesNo,
    RetryCancel,
    CancelTryContinue
}

/// <summary>Das Sinnbild eines Meldungsfensters.</summary>
public enum MessageBoxImage : byte
{
    None,
    Hand,
    Question,
    Exclamation,
    Asterisk
}

/// <summary>Ergebnis eines Aufgabendialogs: der Knopf, mit dem er geschlossen wurde.</summary>
public enum TaskDialogResult : byte
{
    None,
    OK,
    Cancel,
    Abort,
    Retry,
    Ignore,
    Yes,
    No,
    Close,
    Help,
    TryAgain,
    Continue
}

/// <summary>Der mitgelieferte Filter einer <see cref="AutoCompleteBox"/>; <see cref="Custom"/> nimmt den eigenen.</summary>
public enum AutoCompleteFilterMode : byte
{
    None,
    /// <summary>
    /// After None (0) the values come in three blocks of four: StartsWith 1–4, Contains 5–8 and
    /// Equals 9–12. Each block is ordered plain, CaseSensitive, Ordinal, OrdinalCaseSensitive, and
    /// Custom is 13.
    /// </summary>
    StartsWith,
    StartsWithCaseSensitive,
    StartsWithOrdinal,
    StartsWithOrdinalCaseSensitive,
    Contains,
    ContainsCaseSensitive,
    ContainsOrdinal,
    ContainsOrdinalCaseSensitive,
    Equals,
    EqualsCaseSensitive,
    EqualsOrdinal,
    EqualsOrdinalCaseSensitive,
    Custom
}
