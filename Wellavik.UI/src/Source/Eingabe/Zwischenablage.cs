/*
 * Clipboard contracts plus input enums. IZwischenablage handles plain text, and
 * IZwischenablageFormate extends it so text can be written together with extra (format, value)
 * pairs and each format read back by name. Key lists keys as byte values in declaration order,
 * KeyboardNavigationMode sets navigation behavior, ButtonsMask flags pointer buttons and CursorArt
 * names pointer shapes.
 */
namespace Wellavik.UI.Eingabe;

/// <summary>Vertragsstelle der Zwischenablage für Text.</summary>
public interface IZwischenablage
{
    /// <summary>Liest den Text der Zwischenablage.</summary>
    string? LeseText();

    /// <summary>Schreibt Text in die Zwischenablage, wahr bei Erfolg.</summary>
    bool SchreibeText(ReadOnlySpan<char> text);
}

/// <summary>Zwischenablage mit zusätzlichen Formaten neben dem Text.</summary>
public interface IZwischenablageFormate : IZwischenablage
{
    /// <summary>Liest den Wert eines Formats.</summary>
    string? LeseFormat(string format);

    /// <summary>Schreibt Text zusammen mit weiteren Formaten.</summary>
    bool SchreibeFormate(ReadOnlySpan<char> text, IReadOnlyList<(string format, string wert)> formate);
}

/// <summary>Tastenkennung.</summary>
public enum Key : byte
{
    /// <summary>
    /// None is 0, so a default Key means no key; digits, letters and function keys each run
    /// consecutively, e.g. D0 is 22, A is 32, Z is 57 and F1 is 74, so Key.A + 2 is Key.C.
    /// </summary>
    None,
    Back,
    Tab,
    Enter,
    Escape,
    Space,
    PageUp,
    PageDown,
    End,
    Home,
    Left,
    Up,
    Right,
    Down,
    Insert,
    Delete,
    PrintScreen,
    Pause,
    CapsLock,
    NumLock,
    Scroll,
    Apps,
    D0,
    D1,
    D2,
    D3,
    D4,
    D5,
    D6,
    D7,
    D8,
    D9,
    A,
    B,
    C,
    D,
    E,
    F,
    G,
    H,
    I,
    J,
    K,
    L,
    M,
    N,
    O,
    P,
    Q,
    R,
    S,
    T,
    U,
    V,
    W,
    X,
    Y,
    Z,
    NumPad0,
    NumPad1,
    NumPad2,
    NumPad3,
    NumPad4,
    NumPad5,
    NumPad6,
    NumPad7,
    NumPad8,
    NumPad9,
    Multiply,
    Add,
    Separator,
    Subtract,
    Decimal,
    Divide,
    F1,
    F2,
    F3,
    F4,
    F5,
    F6,
    F7,
    F8,
    F9,
    F10,
    F11,
    F12,
    F13,
    F14,
    F15,
    F16,
    F17,
    F18,
    F19,
    F20,
    F21,
    F22,
    F23,
    F24,
    LeftShift,
    RightShift,
    LeftCtrl,
    RightCtrl,
    LeftAlt,
    RightAlt,
    LWin,
    RWin,
    OemSemicolon,
    OemPlus,
    OemComma,
    OemMinus,
    OemPeriod,
    OemQuestion,
    OemTilde,
    OemOpenBrackets,
    OemPipe,
    OemCloseBrackets,
    OemQuotes,
    Oem8,
    OemBackslash,
}

/// <summary>Verhalten der Tastaturnavigation.</summary>
public enum KeyboardNavigationMode : byte
{
    Continue,
    Once,
    Cycle,
    None,
    Contained,
    Local,
}

/// <summary>
/// No member is zero, so a mask with no buttons, which default also yields, is an unnamed value.
/// </summary>
[Flags]
public enum ButtonsMask : byte
{
    Primary = 1,
    Secondary = 2,
}

/// <summary>Form des Mauszeigers.</summary>
public enum CursorArt : byte
{
    Arrow,
    IBeam,
    Hand,
    Wait,
    AppStarting,
    Cross,
    Help,
    No,
    SizeAll,
    SizeNS,
    SizeWE,
    SizeNESW,
    SizeNWSE,
    /// <summary>
    /// Declared last, so None is 13 rather than 0, and default(CursorArt) is Arrow.
    /// </summary>
    None,
}
