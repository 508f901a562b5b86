/*
 * Builds Fluent-style templates for buttons, check and radio boxes, a focus frame and a suggestion
 * surface inside a VorlagenKontext. Each builder creates visual parts, takes named ones through
 * k.Teil, and wires their properties with k.Binde to lambdas over the templated control. Those
 * lambdas read the control's state (Von) and theme colours and sizes (R, Mass). The trailing Binde
 * arguments name the properties the value depends on. Button and box templates stack content and
 * the shared Fokusrahmen in one Grid, so every template that calls Fokusrahmen gets the same focus
 * frame.
 */
using System;
using Wellavik.UI.Controls;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes
{
    internal static partial class FluentVorlagen
    {
        // ---- Schaltflaeche ------------------------------------------------------------------

        private static UIElement Schaltflaeche(VorlagenKontext k, bool akzent, bool pfeil = false)
        {
            // The named part comes from k.Teil, with a fresh Border passed as the fallback.
            Border flaeche = k.Teil<Border>("PART_Flaeche", new Border());
            k.Binde(flaeche, Border.CornerRadiusProperty, ContentControl.CornerRadiusProperty);
            k.Binde(flaeche, Border.BackgroundProperty, c => Fuellung(c, akzent), Schnell, Zustaende);

            FluentRand rand = k.Teil<FluentRand>("PART_Rand", new FluentRand());
            k.Binde(rand, FluentRand.CornerRadiusProperty, ContentControl.CornerRadiusProperty);
            // Only the top edge of BorderThickness is used, so a control with Thickness(1,1,1,2)
            // gets an edge thickness of 1.
            k.Binde(rand, FluentRand.DickeProperty, c => c.BorderThickness.Top, zustände: Control.BorderThicknessProperty);
            k.Binde(rand, FluentRand.RandProperty, c => R(c, Hervorgehoben(c, akzent) ? Fluent.Farben.AkzentRand : RandFuer(c)), zustände: Zustaende);
            // Pressed or disabled buttons get a bottom edge coloured like the other edges.
            // Otherwise a highlighted button uses AkzentRandUnten and a plain one uses UntenFuer.
            k.Binde(rand, FluentRand.UntenProperty, c => Von(c) is Zustand.Gedrueckt or Zustand.Aus
            ? R(c, Hervorgehoben(c, akzent) ? Fluent.Farben.AkzentRand : Fluent.Farben.Rand)
            : Hervorgehoben(c, akzent) ? R(c, Fluent.Farben.AkzentRandUnten) : UntenFuer(c), zustände: Zustaende);

            UIElement darsteller = ContentControl.Darsteller(k);
            // Drop-down variants wrap the content presenter together with an arrow before the
            // foreground is bound.
            if (pfeil) darsteller = DropDownButton.MitPfeil(darsteller);
            // In the pressed state the theme's TextGedrueckt is tried first, and TextSekundaer is
            // used when R yields null. In the default state the control's own Foreground wins over
            // TextPrimaer.
            k.Binde(darsteller, TextElement.ForegroundProperty, c => Hervorgehoben(c, akzent)
            ? R(c, Von(c) == Zustand.Aus ? Fluent.Farben.TextAufAkzentAus : Fluent.Farben.TextAufAkzent)
            : Von(c) switch
            {
                Zustand.Gedrueckt => R(c, ThemeFarben.TextGedrueckt) ?? R(c, Fluent.Farben.TextSekundaer),
                Zustand.Aus => R(c, Fluent.Farben.TextAus),
                _ => c.Foreground ?? R(c, Fluent.Farben.TextPrimaer),
            }, Schnell, Zustaende);

            // Children are added in this order: fill, edge, content, focus frame.
            return new Grid { Children = { flaeche, rand, darsteller, Fokusrahmen(k) } };
        }

        /// <summary>
        /// Accent buttons are always highlighted. A ToggleButton is highlighted only when IsChecked
        /// is exactly true, so an indeterminate (null) toggle looks plain.
        /// </summary>
        private static bool Hervorgehoben(Control c, bool akzent)
            => akzent || (c is ToggleButton b && b.IsChecked == true);

        private static Wellavik.UI.Media.Brush? Fuellung(Control c, bool akzent)
        {
            var z = Von(c);
            // In the normal state an accent button keeps its own Background, while a checked
            // toggle takes Fluent.Farben.Akzent. Unhighlighted controls fall back to Background.
            return Hervorgehoben(c, akzent)
            ? z switch
            {
                Zustand.Aus => R(c, Fluent.Farben.AkzentAus),
                Zustand.Gedrueckt => R(c, Fluent.Farben.AkzentGedrueckt),
                Zustand.Ueber => R(c, Fluent.Farben.AkzentUeber),
                _ => akzent ? c.Background : R(c, Fluent.Farben.Akzent),
            }
            : z switch
            {
                Zustand.Aus => R(c, Fluent.Farben.FlaecheAus),
                Zustand.Gedrueckt => R(c, Fluent.Farben.FlaecheGedrueckt),
                Zustand.Ueber => R(c, Fluent.Farben.FlaecheUeber),
                _ => c.Background,
            };
        }

        // ---- Auswahlkaestchen (Haken / Punkt) ------------------------------------------------

        private static UIElement Auswahl(VorlagenKontext k, bool rund)
        {
            Border box = k.Teil<Border>("PART_Kaestchen", new Border());
            // Size comes from ThemeMasse.Kaestchen, or 20 when that resource is absent.
            k.Binde(box, FrameworkElement.WidthProperty, c => Mass(c, ThemeMasse.Kaestchen, 20d));
            k.Binde(box, FrameworkElement.HeightProperty, c => Mass(c, ThemeMasse.Kaestchen, 20d));
            k.Binde(box, Border.CornerRadiusProperty, ContentControl.CornerRadiusProperty);
            k.Binde(box, Border.BorderThicknessProperty, ContentControl.BorderThicknessProperty);
            k.Binde(box, Border.BackgroundProperty, c => KaestchenFarbe(c, flaeche: true), Schnell, Zustaende);
            k.Binde(box, Border.BorderBrushProperty, c => KaestchenFarbe(c, flaeche: false), Schnell, Zustaende);

            UIElement zeichen;
            if (rund)
            {
                // The radio dot is centred inside the box and sized from Punkt on every state
                // change.
                var punkt = new Border
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                k.Binde(punkt, FrameworkElement.WidthProperty, c => Punkt(c), zustände: Zustaende);
                k.Binde(punkt, FrameworkElement.HeightProperty, c => Punkt(c), zustände: Zustaende);
                // Half the size gives a circle: a 12 dot has radius 6, and on hover 14 gives
                // radius 7.
                k.Binde(punkt, Border.CornerRadiusProperty, c => new CornerRadius(Punkt(c) / 2), zustände: Zustaende);
                k.Binde(punkt, Border.BackgroundProperty, c => R(c, Von(c) == Zustand.Aus ? Fluent.Farben.TextAufAkzentAus : Fluent.Farben.TextAufAkzent), zustände: Zustaende);
                // The dot shows only when IsChecked is true. Unchecked and indeterminate both
                // collapse it.
                k.Binde(punkt, Visual.VisibilityProperty, c => c is ToggleButton b && b.IsChecked == true ? Visibility.Visible : Visibility.Collapsed, zustände: Zustaende);
                zeichen = punkt;
            }
            else
            {
                var haken = new FluentGlyphe();
                // IsChecked maps three ways: true gives a check mark, false gives nothing, and
                // null gives a dash. A control that is not a ToggleButton also yields null and so
                // gets a dash.
                k.Binde(haken, FluentGlyphe.FormProperty, c => (c as ToggleButton)?.IsChecked switch
                {
                    true => GlyphenForm.Haken,
                    false => GlyphenForm.Keine,
                    null => GlyphenForm.Strich,
                }, zustände: Zustaende);
                k.Binde(haken, FluentGlyphe.FuellungProperty, c => R(c, Von(c) == Zustand.Aus ? Fluent.Farben.TextAufAkzentAus : Fluent.Farben.TextAufAkzent), zustände: Zustaende);
                zeichen = haken;
            }

            // The wrapper gets the same size as the box, so the centred dot or glyph lines up with
            // it.
            var kaestchen = new Grid { VerticalAlignment = VerticalAlignment.Center };
            k.Binde(kaestchen, FrameworkElement.WidthProperty, c => Mass(c, ThemeMasse.Kaestchen, 20d));
            k.Binde(kaestchen, FrameworkElement.HeightProperty, c => Mass(c, ThemeMasse.Kaestchen, 20d));
            kaestchen.Children.Add(box);
            kaestchen.Children.Add(zeichen);

            var darsteller = ContentControl.Darsteller(k);
            // Disabled text uses TextAus; otherwise the control's Foreground is used, or
            // TextPrimaer when none is set.
            k.Binde(darsteller, TextElement.ForegroundProperty, c => Von(c) == Zustand.Aus ? R(c, Fluent.Farben.TextAus) : c.Foreground ?? R(c, Fluent.Farben.TextPrimaer), Schnell, Zustaende);

            var reihe = new StackPanel { Orientation = Orientation.Horizontal };
            reihe.Children.Add(kaestchen);
            reihe.Children.Add(darsteller);

            return new Grid { Children = { reihe, Fokusrahmen(k) } };
        }

        /// <summary>Punktgröße, je nach Zustand — der Punkt wächst beim Überfahren und <i>schrumpft</i> bei Druck.</summary>
        private static double Punkt(Control c)
        {
            var d = Mass(c, ThemeMasse.Punkt, 12d);
            // With the default 12 the dot is 14 on hover and 10 when pressed. Math.Max keeps a
            // size of 2 or less from going negative when pressed.
            return Von(c) switch { Zustand.Ueber => d + 2, Zustand.Gedrueckt => Math.Max(0, d - 2), _ => d };
        }

        private static Wellavik.UI.Media.Brush? KaestchenFarbe(Control c, bool flaeche)
        {
            var z = Von(c);
            // IsChecked != false also matches null, so indeterminate boxes are filled with accent
            // like checked ones. Their edge brush is null.
            if (c is ToggleButton b && b.IsChecked != false)
            {
                if (!flaeche) return null;
                return R(c, z == Zustand.Aus ? Fluent.Farben.AkzentAus : z == Zustand.Gedrueckt ? Fluent.Farben.AkzentGedrueckt : z == Zustand.Ueber ? Fluent.Farben.AkzentUeber : Fluent.Farben.Akzent);
            }
            // Unchecked boxes use a strong edge colour. A disabled unchecked box gets a null fill.
            return !flaeche
            ? R(c, z == Zustand.Aus ? Fluent.Farben.RandStarkAus : Fluent.Farben.RandStark)
            : z switch { Zustand.Aus => null, Zustand.Gedrueckt => R(c, Fluent.Farben.AltGedrueckt), Zustand.Ueber => R(c, Fluent.Farben.AltUeber), _ => R(c, Fluent.Farben.AltFlaeche) };
        }

        // ---- der Fokusrahmen: außen und innen, um den Fokusabstand nach außen versetzt --------

        internal static UIElement Fokusrahmen(VorlagenKontext k)
        {
            var innen = new Border();
            k.Binde(innen, Border.BorderThicknessProperty, c => new Thickness(Mass(c, ThemeMasse.FokusInnenDicke, 1d)));
            k.Binde(innen, Border.BorderBrushProperty, c => R(c, Fluent.Farben.FokusInnen));
            // The inner radius is the control radius plus the gap minus the outer thickness. With
            // defaults 3 and 2 and a control radius of 4, the inner radius is 5 and the outer is
            // 7.
            k.Binde(innen, Border.CornerRadiusProperty, c => Plus(c.CornerRadius, Mass(c, ThemeMasse.FokusAbstand, 3d) - Mass(c, ThemeMasse.FokusDicke, 2d)), zustände: Control.CornerRadiusProperty);

            var aussen = k.Teil<Border>("PART_Fokus", new Border { Child = innen });
            k.Binde(aussen, Border.BorderThicknessProperty, c => new Thickness(Mass(c, ThemeMasse.FokusDicke, 2d)));
            // The negative margin pushes the frame outward by FokusAbstand, so it surrounds the
            // control rather than covering it.
            k.Binde(aussen, FrameworkElement.MarginProperty, c => new Thickness(-Mass(c, ThemeMasse.FokusAbstand, 3d)));
            k.Binde(aussen, Border.BorderBrushProperty, c => R(c, Fluent.Farben.FokusAussen));
            k.Binde(aussen, Border.CornerRadiusProperty, c => Plus(c.CornerRadius, Mass(c, ThemeMasse.FokusAbstand, 3d)), zustände: Control.CornerRadiusProperty);
            // The frame shows only while IsFocusVisible is true; otherwise it is Hidden rather
            // than Collapsed.
            k.Binde(aussen, Visual.VisibilityProperty, c => c.IsFocusVisible ? Visibility.Visible : Visibility.Hidden, zustände: Control.IsFocusVisibleProperty);
            return aussen;
        }

        /// <summary>
        /// Each corner is clamped at 0, so a negative offset on a small radius cannot produce a
        /// negative corner.
        /// </summary>
        private static CornerRadius Plus(CornerRadius r, double d)
            => new(Math.Max(0, r.TopLeft + d), Math.Max(0, r.TopRight + d), Math.Max(0, r.BottomRight + d), Math.Max(0, r.BottomLeft + d));

        // ---- die Vorschlagsfläche ------------------------------------------------------------

        private static Border Vorschlagsflaeche(VorlagenKontext k)
        {
            // The 2-unit vertical padding keeps suggestion items off the rounded top and bottom
            // edges.
            var rand = new Border { Padding = new Thickness(0, 2, 0, 2) };
            k.Binde(rand, Border.CornerRadiusProperty, c => c.FindResource(ThemeMasse.VorschlagEckenRadius, new CornerRadius(8)));
            // When VorschlagSchatten is set (the default is true), the bottom edge is 2 thick
            // instead of 1.
            k.Binde(rand, Border.BorderThicknessProperty, c => c.FindResource(ThemeMasse.VorschlagSchatten, true) ? new Thickness(1, 1, 1, 2) : new Thickness(1));
            // Missing colour resources yield null brushes instead of a fallback colour.
            k.Binde(rand, Border.BackgroundProperty, c => c.FindResource<Wellavik.UI.Media.Brush?>(ThemeFarben.VorschlagFlaeche, null));
            k.Binde(rand, Border.BorderBrushProperty, c => c.FindResource<Wellavik.UI.Media.Brush?>(ThemeFarben.VorschlagRand, null));
            return rand;
        }

        /// <summary>
        /// Reads the TimePicker.SegmentFokusProperty value stored on the control.
        /// </summary>
        private static bool SegmentFokus(Control c) => c.GetValue(TimePicker.SegmentFokusProperty);
    }
}
