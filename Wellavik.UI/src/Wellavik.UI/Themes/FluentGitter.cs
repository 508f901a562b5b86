/*
 * Registers the DataGrid, column-header and row styles with a theme, and builds the column-header
 * template that the header style installs. The header template stacks a background border, a
 * padded content presenter, a sort arrow and a right-edge separator in one Grid. The background
 * and foreground bindings re-evaluate when any property in KopfZustaende changes and animate brush
 * changes through Schnell. The header's sort direction drives three things: the content padding,
 * the arrow glyph and the arrow's visibility.
 */
namespace Wellavik.UI.Themes;

using System;
using Wellavik.UI.Animation;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

internal static class FluentGitter
{
    /// <summary>
    /// Shared 83 ms brush transition for the header's background and foreground bindings.
    /// </summary>
    private static readonly Uebergang<Brush> Schnell = new Uebergang<Brush>(TimeSpan.FromMilliseconds(83), Interpolationen.Pinsel, null);

    // Die Zustandsliste der Hintergrundermittlung, einmalig statt pro Darstellung neu angelegt.
    private static readonly WellavikProperty[] KopfZustaende =
    [
        UIElement.IsEnabledProperty,
        UIElement.IsPointerOverProperty,
        ButtonBase.IsPressedProperty,
        TextElement.ForegroundProperty
    ];

    // Der Platz, den der Text rechts für das Sortierzeichen freilässt.
    private const double PfeilPlatz = 20;

    /// <summary>
    /// Static initializers run in textual order, and KopfStil reads KopfVorlage, so this field must
    /// stay above KopfStil.
    /// </summary>
    private static readonly ControlTemplate KopfVorlage = ControlTemplate.Fuer<DataGridColumnHeader>(
        static (_, k) => Kopf(k));

    /// <summary>
    /// Rows override the foreground only while selected; otherwise they inherit the grid's
    /// TextPrimaer.
    /// </summary>
    private static readonly Style ZeilenStil = new Style(typeof(DataGridRow))
        .Mit(Trigger.Wenn(DataGridRow.IsSelectedProperty, true).Setze(TextElement.ForegroundProperty, ThemeFarben.ZeileGewaehltText));

    private static readonly Style GridStil = new Style(typeof(DataGrid))
        .Setze(Control.BackgroundProperty, ThemeFarben.GitterFlaeche)
        .Setze(Control.BorderBrushProperty, ThemeFarben.Trennlinie)
        .Setze(Control.BorderThicknessProperty, new Thickness(1))
        .Setze(Control.CornerRadiusProperty, ThemeMasse.ZeileRadius)
        .Setze(TextElement.ForegroundProperty, Fluent.Farben.TextPrimaer);

    private static readonly Style KopfStil = new Style(typeof(DataGridColumnHeader))
        .Setze(Control.TemplateProperty, KopfVorlage)
        .Setze(TextElement.ForegroundProperty, ThemeFarben.GitterKopfText)
        .Setze(TextElement.FontWeightProperty, 600)
        .Setze(FrameworkElement.MinHeightProperty, ThemeMasse.GitterKopfHoehe)
        .Setze(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
        .Setze(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch)
        .Setze(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left)
        .Setze(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center);

    public static void Trage(Theme theme)
    {
        theme.SetzeStil(typeof(DataGrid), GridStil);
        theme.SetzeStil(typeof(DataGridColumnHeader), KopfStil);
        theme.SetzeStil(typeof(DataGridRow), ZeilenStil);
    }

    private static Brush? R(Control c, RessourcenSchluessel<Brush> k) => c.FindResource(k);

    /// <summary>
    /// True only for an enabled header that is either hovered or a pressed ButtonBase; a disabled
    /// header that is hovered gives false.
    /// </summary>
    private static bool Aktiv(Control c) => c.IsEnabled && (c.IsPointerOver || c is ButtonBase { IsPressed: true });

    // Die Trennlinie am rechten Rand teilt die Zelle fein ab, ohne einen vollen Gitterrahmen zu ziehen.
    private static UIElement Kopf(VorlagenKontext k)
    {
        var flaeche = k.Teil("PART_Flaeche", new Border());
        // Disabled is checked first, then pressed before hover. A header that is both pressed and
        // hovered therefore gets the pressed brush, and an idle header is transparent.
        k.Binde(flaeche, Border.BackgroundProperty,
            c => !c.IsEnabled ? ListBoxItem.Durchsichtig : c is ButtonBase { IsPressed: true } ? R(c, ThemeFarben.GitterKopfGedrueckt)! : c.IsPointerOver ? R(c, ThemeFarben.GitterKopfUeber)! : ListBoxItem.Durchsichtig,
            Schnell, KopfZustaende);

        var inhalt = ContentControl.Darsteller(k);
        // ForegroundProperty is in KopfZustaende, so an idle header re-reads its own Foreground
        // when that value changes.
        k.Binde(inhalt, TextElement.ForegroundProperty,
            c => Aktiv(c) ? R(c, ThemeFarben.ZeileFokusText)! : c.Foreground,
            Schnell, KopfZustaende);

        Border trennlinie;
        var darsteller = new Border { Child = inhalt };
        // The 20-unit right padding exists only while sorted, which keeps the text clear of the
        // 12-wide arrow.
        k.Binde(darsteller, Border.PaddingProperty,
            static c => ((DataGridColumnHeader)c).SortDirection != null ? new Thickness(0, 0, PfeilPlatz, 0) : default,
            null, [DataGridColumnHeader.SortDirectionProperty]);

        // Ohne Sortierrichtung bleibt der Pfeil ausgeblendet.
        var pfeil = new PathIcon
        {
            Width = 12,
            Height = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        // The arrow's right inset follows the header's Padding.Right, capped at 8: a padding of 12
        // gives 8, and a padding of 4 gives 4.
        k.Binde(pfeil, FrameworkElement.MarginProperty, static c => new Thickness(0, 0, Math.Min(c.Padding.Right, 8), 0), null, [Control.PaddingProperty]);
        // Any direction other than Ascending or Descending, including none, yields no glyph data.
        k.Binde(pfeil, PathIcon.DataProperty, static c => ((DataGridColumnHeader)c).SortDirection switch
        {
            System.ComponentModel.ListSortDirection.Ascending => Symbole.ChevronOben,
            System.ComponentModel.ListSortDirection.Descending => Symbole.ChevronUnten,
            _ => null
        }, null, [DataGridColumnHeader.SortDirectionProperty]);
        k.Binde(pfeil, Visual.VisibilityProperty,
            static c => ((DataGridColumnHeader)c).SortDirection != null ? Visibility.Visible : Visibility.Collapsed, null, [DataGridColumnHeader.SortDirectionProperty]);

        // A 1-unit separator, inset 6 at top and bottom, that ignores hit testing so clicks reach
        // the header. No trigger properties are given, so it tracks only the resource lookup.
        k.Binde(trennlinie = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 6), IsHitTestVisible = false }, Border.BackgroundProperty, c => R(c, ThemeFarben.GitterLinie)!);

        // Child order sets the drawing order: the background is at the bottom, and the arrow and
        // separator are drawn over the content.
        return new Grid { Children = { flaeche, darsteller, pfeil, trennlinie } };
    }
}
