/*
 * Builds and hands out the Fluent light and dark base themes plus cached variants with their own
 * accent colour or font family. Hell and Dunkel read their field without locking and fall back to
 * Standardtheme, which builds the base theme once under Sperre and stores it. Erzeuge serves
 * variants from the Erzeugt dictionary under the same lock. Every build goes through Baue, which
 * fills brushes and sizes via Befuelle, adds templates and input settings, then freezes the theme.
 * A per-thread flag makes a call into Erzeuge or into a not-yet-built base theme during a build
 * throw instead of recursing.
 */
using System;
using System.Collections.Generic;
using Wellavik.UI.Controls;
using Wellavik.UI.Media;

namespace Wellavik.UI.Themes
{
    /// <summary>
    /// Die Fluent-Gestaltung: die Grundthemen <see cref="Hell"/> und <see cref="Dunkel"/> sowie über
    /// <see cref="Erzeuge"/> zwischengespeicherte Varianten mit eigenem Akzent oder eigener Schrift.
    /// </summary>
    public static class Fluent
    {
        /// <summary>Die Standardschrift der Fluent-Gestaltung.</summary>
        private const string StandardSchrift = "Segoe UI Variable";

        /// <summary>Höchstzahl zwischengespeicherter Varianten.</summary>
        internal const int MaxZwischenspeicher = 16;

        /// <summary>
        /// These stay null until first requested and are written only inside Standardtheme, under
        /// the lock, with a volatile write after Baue has frozen the theme.
        /// </summary>
        private static Theme? _hell;
        private static Theme? _dunkel;

        /// <summary>Anzahl der zwischengespeicherten Varianten.</summary>
        internal static int ZwischengespeicherteThemes => Erzeugt.Count;

        /// <summary>Das helle Grundthema.</summary>
        public static Theme Hell => System.Threading.Volatile.Read(in _hell) ?? Standardtheme(false);

        /// <summary>Das dunkle Grundthema.</summary>
        public static Theme Dunkel => System.Threading.Volatile.Read(in _dunkel) ?? Standardtheme(true);

        /// <summary>
        /// Liefert ein Fluent-Thema mit optionalem <c>akzent</c> und optionaler <c>schrift</c>; ohne beides das
        /// Grundthema. Varianten werden zwischengespeichert, höchstens <see cref="MaxZwischenspeicher"/>; die
        /// älteste fällt zuerst heraus.
        /// </summary>
        public static Theme Erzeuge(bool dunkel, Color? akzent = null, string? schrift = null)
        {
            // The check runs before the base-theme shortcut, so re-entry during a build fails even
            // when the requested base theme already exists.
            PruefeWiedereintritt();

            // Null, empty or whitespace-only font names fall back to the standard family, so all
            // such requests end up with the same family value.
            var familie = string.IsNullOrWhiteSpace(schrift) ? StandardSchrift : schrift;
            // No accent plus the standard family, whether given explicitly or by fallback, yields
            // the base theme, which never goes into the variant cache.
            if (akzent is null && familie == StandardSchrift)
            {
                return dunkel ? Dunkel : Hell;
            }

            // The key combines mode, accent and family, so (true, null, "Arial") and (false, null,
            // "Arial") are separate entries. Family strings compare with the default string
            // equality, so names differing only in case become separate variants.
            var schluessel = (dunkel, akzent, familie);
            using var _ = Sperre.EnterScope();
            // This runs on every lock entry, cache hits included, and nothing in this class reads
            // the counter back.
            SperrZugriffe++;
            if (Erzeugt.TryGetValue(schluessel, out var vorhanden))
            {
                return vorhanden;
            }

            // The build runs while the lock is held. A concurrent request for the same key waits
            // and then finds the finished theme instead of building it a second time.
            var theme = Baue(dunkel, akzent, familie);
            // Eviction follows insertion order, and a cache hit does not move its key. With 16
            // entries, the 17th new variant removes whichever variant was added first, even if it
            // was just used. Erzeugt and Reihenfolge change only together here, so the head of the
            // queue is always a key still in the dictionary.
            if (Erzeugt.Count >= MaxZwischenspeicher)
            {
                Erzeugt.Remove(Reihenfolge.Dequeue());
            }
            Erzeugt[schluessel] = theme;
            Reihenfolge.Enqueue(schluessel);
            return theme;
        }

        /// <summary>
        /// Baut das Grundthema beim ersten Zugriff unter der Sperre und legt es ab.
        /// </summary>
        private static Theme Standardtheme(bool dunkel)
        {
            PruefeWiedereintritt();
            using var _ = Sperre.EnterScope();
            SperrZugriffe++;
            // The field is read again under the lock because another thread may have built the
            // theme between the unlocked read in Hell or Dunkel and this point.
            var theme = dunkel ? _dunkel : _hell;
            if (theme is null)
            {
                theme = Baue(dunkel, null, StandardSchrift);
                if (dunkel)
                {
                    // The theme is published only after Baue has frozen it, so the lock-free
                    // readers never receive a half-filled theme.
                    System.Threading.Volatile.Write(ref _dunkel, theme);
                }
                else
                {
                    System.Threading.Volatile.Write(ref _hell, theme);
                }
            }
            return theme;
        }

        /// <summary>
        /// This is called before the lock is taken. _baut is set only inside Baue, so the check
        /// catches a call that comes back from a build on the same thread.
        /// </summary>
        private static void PruefeWiedereintritt()
        {
            if (_baut)
            {
                throw new InvalidOperationException("Fluent.Erzeuge wurde während des Aufbaus eines Fluent-Themes erneut aufgerufen.");
            }
        }

        /// <summary>
        /// Baut ein Fluent-Thema, füllt seine Ressourcen und Vorlagen und friert es ein.
        /// </summary>
        private static Theme Baue(bool dunkel, Color? akzent, string familie)
        {
            // While the flag is set, AufbauProbe and the fill steps below cannot call back into
            // Erzeuge or an unbuilt base theme without an InvalidOperationException. The finally
            // clears the flag even when a step throws, so a failed build does not block later
            // ones.
            _baut = true;
            try
            {
                // This internal hook runs at the start of every build, inside the guarded region.
                AufbauProbe?.Invoke();
                var theme = new Theme("Fluent " + (dunkel ? "dunkel" : "hell"))
                {
                    Sprache = Designsprache.Fluent,
                    IstDunkel = dunkel
                };
                // Resources go in first, then templates, families and input settings are added,
                // and Einfrieren runs last once everything is in place.
                Befuelle(theme.Ressourcen, dunkel, akzent, familie);
                FluentVorlagen.Trage(theme);
                Gestalt.TrageFamilien(theme, null);
                FluentEingabe.Trage(theme);
                theme.Einfrieren();
                return theme;
            }
            finally
            {
                _baut = false;
            }
        }

        /// <summary>Die Schaltflächenvorlage in Akzentfarbe.</summary>
        public static Style AkzentButton => FluentVorlagen.AkzentButton;

        /// <summary>
        /// Die Farbschlüssel der Fluent-Gestaltung, je Thema hell oder dunkel belegt.
        /// </summary>
        public static class Farben
        {
            // --- Text & Flächen & Rand ---

            public static readonly RessourcenSchluessel<Brush> TextPrimaer = new("Fluent.TextPrimaer");
            public static readonly RessourcenSchluessel<Brush> TextSekundaer = new("Fluent.TextSekundaer");
            public static readonly RessourcenSchluessel<Brush> TextAus = new("Fluent.TextAus");
            public static readonly RessourcenSchluessel<Brush> FensterHintergrund = new("Fluent.FensterHintergrund");

            public static readonly RessourcenSchluessel<Brush> Flaeche = new("Fluent.Flaeche");
            public static readonly RessourcenSchluessel<Brush> FlaecheUeber = new("Fluent.FlaecheUeber");
            public static readonly RessourcenSchluessel<Brush> FlaecheGedrueckt = new("Fluent.FlaecheGedrueckt");
            public static readonly RessourcenSchluessel<Brush> FlaecheAus = new("Fluent.FlaecheAus");

            public static readonly RessourcenSchluessel<Brush> Rand = new("Fluent.Rand");
            public static readonly RessourcenSchluessel<Brush> RandUnten = new("Fluent.RandUnten");
            public static readonly RessourcenSchluessel<Brush> RandStark = new("Fluent.RandStark");
            public static readonly RessourcenSchluessel<Brush> RandStarkAus = new("Fluent.RandStarkAus");

            public static readonly RessourcenSchluessel<Brush> AltFlaeche = new("Fluent.AltFlaeche");
            public static readonly RessourcenSchluessel<Brush> AltUeber = new("Fluent.AltUeber");
            public static readonly RessourcenSchluessel<Brush> AltGedrueckt = new("Fluent.AltGedrueckt");

            // --- Akzent & Text darauf & Fokus ---

            public static readonly RessourcenSchluessel<Brush> Akzent = new("Fluent.Akzent");
            /// <summary>
            /// Akzent, AkzentUeber and AkzentGedrueckt are the only keys in this class not filled
            /// from a fixed light/dark pair; Befuelle derives them from the chosen accent. Every
            /// other key gets a pair.
            /// </summary>
            public static readonly RessourcenSchluessel<Brush> AkzentUeber = new("Fluent.AkzentUeber");
            public static readonly RessourcenSchluessel<Brush> AkzentGedrueckt = new("Fluent.AkzentGedrueckt");
            public static readonly RessourcenSchluessel<Brush> AkzentAus = new("Fluent.AkzentAus");
            public static readonly RessourcenSchluessel<Brush> AkzentRand = new("Fluent.AkzentRand");
            public static readonly RessourcenSchluessel<Brush> AkzentRandUnten = new("Fluent.AkzentRandUnten");
            public static readonly RessourcenSchluessel<Brush> TextAufAkzent = new("Fluent.TextAufAkzent");
            public static readonly RessourcenSchluessel<Brush> TextAufAkzentAus = new("Fluent.TextAufAkzentAus");
            public static readonly RessourcenSchluessel<Brush> FokusAussen = new("Fluent.FokusAussen");
            public static readonly RessourcenSchluessel<Brush> FokusInnen = new("Fluent.FokusInnen");

            // --- Steuerelemente ---

            public static readonly RessourcenSchluessel<Brush> ToolTipFlaeche = new("Fluent.ToolTipFlaeche");
            public static readonly RessourcenSchluessel<Brush> ToolTipRand = new("Fluent.ToolTipRand");
            public static readonly RessourcenSchluessel<Brush> LeisteFlaeche = new("Fluent.LeisteFlaeche");
            public static readonly RessourcenSchluessel<Brush> EingabeAktiv = new("Fluent.EingabeAktiv");

            // --- Bedeutung & Knopf ---

            public static readonly RessourcenSchluessel<Brush> Kritisch = new("Fluent.Kritisch");
            public static readonly RessourcenSchluessel<Brush> Erfolg = new("Fluent.Erfolg");
            public static readonly RessourcenSchluessel<Brush> Warnung = new("Fluent.Warnung");
            public static readonly RessourcenSchluessel<Brush> KnopfFlaeche = new("Fluent.KnopfFlaeche");
        }

        /// <summary>
        /// Füllt die Ressourcen eines Themas: Farben je nach hell oder dunkel, Akzent, Text und Schrift, Maße.
        /// </summary>
        private static void Befuelle(ResourceDictionary r, bool dunkel, Color? systemAkzent, string familie)
        {
            // Each pair lists the light value first and the dark value second, as packed ARGB
            // numbers that Pinsel splits into channels.
            SetzePaar(Farben.TextPrimaer, 3825205248u, 0xFFFFFFFFu);  // 89 % Schwarz / Weiß
            SetzePaar(Farben.TextSekundaer, 2650800128u, 3321888767u);   // 62 % Schwarz / 77 % Weiß
            SetzePaar(Farben.TextAus, 1543503872u, 1577058303u);   // 36%                 /  37%
            SetzePaar(Farben.FensterHintergrund, 0xFFF3F3F3u, 0xFF202020u);
            SetzePaar(Farben.Flaeche, 3019898879u, 268435455u);   // 70% Weiß  /   6% Weiß
            SetzePaar(Farben.FlaecheUeber, 2163866105u, 369098751u);   // 50%                 /   8%
            SetzePaar(Farben.FlaecheGedrueckt, 1308228089u, 150994943u);   // 30%                 /   3%
            SetzePaar(Farben.FlaecheAus, 1308228089u, 201326591u);   // 30%                 /   4%
            SetzePaar(Farben.Rand, 251658240u, 318767103u);  // 6% Schwarz /   7% Weiß
            SetzePaar(Farben.RandUnten, 687865856u, 419430399u);  // 16%                 /   9%
            SetzePaar(Farben.RandStark, 1912602624u, 2348810239u);  // 45%                 /   55%
            SetzePaar(Farben.RandStarkAus, 922746880u, 687865855u);   // 22%                 /   16%
            SetzePaar(Farben.AltFlaeche, 100663296u, 419430400u); // 2% /  10%
            SetzePaar(Farben.AltUeber, 251658240u, 201326591u);  // 6%  /   4%
            SetzePaar(Farben.AltGedrueckt, 402653184u, 318767103u);   // 9%                 /   7%
            SetzePaar(Farben.AkzentAus, 922746880u, 687865855u);   // 22% /  16%
            SetzePaar(Farben.AkzentRand, 352321535u, 352321535u);  // 8 % Weiß
            SetzePaar(Farben.AkzentRandUnten, 1711276032u, 603979776u);  // 40 % Schwarz / 14 % Schwarz
            SetzePaar(Farben.TextAufAkzent, 0xFFFFFFFFu, 0xFF000000u);
            SetzePaar(Farben.TextAufAkzentAus, 0xFFFFFFFFu, 2281701375u);   // Weiß / 53 % Weiß
            SetzePaar(Farben.FokusAussen, 3825205248u, 0xFFFFFFFFu);   // 89 % Schwarz / Weiß
            SetzePaar(Farben.FokusInnen, 3019898879u, 3003121664u);   // 70% Weiß  /  70% Schwarz
            SetzePaar(Farben.ToolTipFlaeche, 0xFFF9F9F9u, 0xFF2C2C2Cu);
            SetzePaar(Farben.ToolTipRand, 251658240u, 855638016u);  // 6% Schwarz / 20 % Schwarz
            SetzePaar(Farben.LeisteFlaeche, 3875142137u, 3861654572u);  // F9F9F9 / 2C2C2C, je 90 % deckend
            SetzePaar(Farben.EingabeAktiv, 0xFFFFFFFFu, 0xFF1E1E1Eu);
            SetzePaar(Farben.Kritisch, 0xFFC42B1Cu, 0xFFFF99A4u);
            SetzePaar(Farben.Erfolg, 0xFF0F7B0Fu, 0xFF6CCB5Fu);
            SetzePaar(Farben.Warnung, 0xFF9D5D00u, 0xFFFCE100u);
            SetzePaar(Farben.KnopfFlaeche, 0xFFFFFFFFu, 0xFF454545u);

            // Akzent: die Systemfarbe, für das Thema abgeleitet; sonst der Fluent-Standardakzent.
            var akzent = systemAkzent is { } s ? Abgeleitet(s, dunkel) : (dunkel ? AkzentDunkel : AkzentHell);
            // Without a system accent, the fixed AkzentHell or AkzentDunkel is used unchanged. A
            // given accent goes through Abgeleitet, which rebuilds the colour from RGB and so
            // drops its alpha.
            r.Setze(Farben.Akzent, new SolidColorBrush(akzent));
            // Hover and pressed reuse the accent's RGB with fixed alphas 0xE6 and 0xCC, so both
            // follow whichever accent was chosen.
            r.Setze(Farben.AkzentUeber, new SolidColorBrush(Color.FromArgb(0xE6, akzent.R, akzent.G, akzent.B)));
            r.Setze(Farben.AkzentGedrueckt, new SolidColorBrush(Color.FromArgb(0xCC, akzent.R, akzent.G, akzent.B)));

            // Allgemeine Schlüssel: Text, Auswahl, Einfügemarke, Schrift.
            r.Setze(Theme.Textfarbe, r.TryGet<Brush>(Farben.TextPrimaer, out var t) ? t : null);
            r.Setze(TextBoxBase.AuswahlFarbe, r.TryGet<Brush>(Farben.Akzent, out var a) ? a : null);
            r.Setze(TextBoxBase.AuswahlTextFarbe, r.TryGet<Brush>(Farben.TextAufAkzent, out var ta) ? ta : null);
            // t comes from the TextPrimaer lookup above, so the caret takes the same brush as
            // Theme.Textfarbe.
            r.Setze(TextBoxBase.CaretFarbe, t); // wie die Textfarbe
            r.Setze(Theme.Schriftfamilie, familie);
            r.Setze(Theme.Schriftgroesse, 14d);

            // Allgemeine Themenfarben.
            SetzePaar(ThemeFarben.RandUeber, 0x0F000000, 0x12FFFFFF); // 6 % Schwarz / 7 % Weiß
            SetzePaar(ThemeFarben.SchaltflaecheText, 0xE4000000, 0xFFFFFFFF); // 89 % Schwarz / Weiß
            SetzePaar(ThemeFarben.QuickInfoText, 0xE4000000, 0xFFFFFFFF); // 89 % Schwarz / Weiß
            SetzePaar(ThemeFarben.LeisteGriff, 0x72000000, 0x8BFFFFFF); // 45 % Schwarz / 55 % Weiß

            // Fluent-Maße.
            Gestalt.TrageMasse(r, Designsprache.Fluent);

            // The local function captures r and dunkel and stores only the value for the current
            // mode; the other value of the pair is discarded.
            void SetzePaar(RessourcenSchluessel<Brush> k, uint hell, uint dunkelWert) => r.Setze(k, Pinsel(dunkel ? dunkelWert : hell));
        }

        /// <summary>Leitet aus der Systemfarbe einen zum Thema passenden Akzent ab: im Dunkeln aufgehellt, im Hellen abgedunkelt.</summary>
        private static Color Abgeleitet(Color c, bool dunkel)
        {
            // This blends linearly from a toward b by fraction t and rounds to a byte. Dark moves
            // each channel 60 % toward 255; light moves it 20 % toward 0. Example: channel 100
            // becomes round(100 + 155 × 0.6) = 193 when dark and round(100 − 20) = 80 when light.
            static byte Mische(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
            return dunkel
                ? Color.FromRgb(Mische(c.R, 255, 0.6), Mische(c.G, 255, 0.6), Mische(c.B, 255, 0.6))
                : Color.FromRgb(Mische(c.R, 0, 0.2), Mische(c.G, 0, 0.2), Mische(c.B, 0, 0.2));
        }

        /// <summary>
        /// This splits a packed 0xAARRGGBB value; for example, 0x80102030 gives alpha 0x80, red
        /// 0x10, green 0x20 and blue 0x30.
        /// </summary>
        private static SolidColorBrush Pinsel(uint argb) => new(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));

        // Die Fluent-Standardakzente.
        public static readonly Color AkzentHell = Color.FromRgb(0x00, 0x5F, 0xB8);
        public static readonly Color AkzentDunkel = Color.FromRgb(0x60, 0xCD, 0xFF);

        /// <summary>
        /// This lock guards Erzeugt, Reihenfolge and the base-theme build, and both Erzeuge and
        /// Standardtheme take it.
        /// </summary>
        private static readonly System.Threading.Lock Sperre = new();
        /// <summary>
        /// This is the variant cache keyed by mode, accent and family; Erzeuge keeps it at no more
        /// than MaxZwischenspeicher entries.
        /// </summary>
        private static readonly Dictionary<(bool Dunkel, Color? Akzent, string Familie), Theme> Erzeugt = [];
        /// <summary>
        /// _baut is thread-static, so a build on one thread does not make calls on other threads
        /// throw; those threads wait on the lock instead.
        /// </summary>
        [ThreadStatic]
        private static bool _baut; // Baut dieser Thread gerade ein Thema?
        /// <summary>
        /// This is incremented inside the lock by Erzeuge, after the base-theme shortcut, and by
        /// every Standardtheme call.
        /// </summary>
        internal static int SperrZugriffe;
        /// <summary>
        /// The queue holds keys in insertion order, and Erzeuge uses it to pick which variant to
        /// evict.
        /// </summary>
        private static readonly Queue<(bool, Color?, string)> Reihenfolge = [];
        /// <summary>
        /// This optional internal callback is invoked by Baue before each theme object is created.
        /// </summary>
        internal static Action? AufbauProbe;
    }
}
