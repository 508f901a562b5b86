using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>
/// Der Zustand der Texteingabe, wie ihn eine Bildschirmtastatur oder ein Eingabesystem braucht.
/// </summary>
public readonly record struct TexteingabeZustand(
    bool Aktiv,
    bool ImeErlaubt,
    Wellavik.UI.Media.Rect Caret,
    Tastaturart Tastatur = Tastaturart.Text,
    Eingabeaktion Aktion = Eingabeaktion.Standard,
    bool Mehrzeilig = false,
    bool Kennwort = false);
