/*
 * Flags the find bar passes with every search and replace call.
 */
namespace Wellavik.UI.Controls;

public readonly record struct CodeSuchOptionen(bool GrossKlein = false, bool GanzesWort = false, bool Regex = false);
