/*
 * Resolves dock title strings and brushes from resources. Name formats a localized standard text
 * with the title as its argument, in the current culture. Each brush lookup falls back to a
 * general theme key when the dock-specific key finds nothing.
 */
using System.Globalization;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

internal static class DockFarben
{
    public static string Name(Standardtext text, string titel)
        => string.Format(CultureInfo.CurrentCulture, Standardtexte.Text(text), titel);

    public static Brush? Titel(FrameworkElement e, bool aktiv)
    {
        if (aktiv)
            return e.FindResource<Brush>(ThemeFarben.AndockTitelAktiv, null) ?? e.FindResource<Brush>(ThemeFarben.Akzent, null);
        return e.FindResource<Brush>(ThemeFarben.AndockTitel, null) ?? e.FindResource<Brush>(ThemeFarben.FlaecheUeber, null);
    }

    public static Brush? TitelText(FrameworkElement e, bool aktiv)
    {
        // Inactive title text has no fallback and may be null.
        if (!aktiv)
            return e.FindResource<Brush>(ThemeFarben.Text, null);
        return e.FindResource<Brush>(ThemeFarben.AndockTitelAktivText, null) ?? e.FindResource<Brush>(ThemeFarben.TextAufAkzent, null);
    }
}
