/*
 * Terminal cell attribute flags and mouse report modes; each attribute owns one bit of a ushort,
 * so several combine in one value and Keine (zero) means none are set.
 */
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Schriftmerkmale einer Terminalzelle.</summary>
[Flags]
public enum TerminalMerkmal : ushort
{
    Keine = 0,
    Fett = 1 << 0,
    Schwach = 1 << 1,
    Kursiv = 1 << 2,
    Unterstrichen = 1 << 3,
    Blinkend = 1 << 4,
    Umgekehrt = 1 << 5,
    Verborgen = 1 << 6,
    Durchgestrichen = 1 << 7,
    DoppeltUnterstrichen = 1 << 8,
    Ueberstrichen = 1 << 9,
    /// <summary>
    /// Bit 10 is the highest in use, so eleven bits are taken and five of the ushort stay free.
    /// </summary>
    Geschuetzt = 1 << 10,
}

/// <summary>Mausberichtsmodus des Terminals.</summary>
public enum TerminalMausModus : byte
{
    Aus = 0,
    X10 = 1,
    Druecken = 2,
    Ziehen = 3,
    Alle = 4,
}
