using Wellavik.UI.Automation;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;
using System;
using System.Collections.Generic;
using System.Text;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Das Innere des <see cref="Aufgabenfenster"/> für eine <see cref="TaskDialogPage"/>: Überschrift,
    /// Haupttext mit Links, Fußnote mit Ikone, Knöpfe, Optionen, Bestätigung, Details und Fortschritt.
    /// Die Bauteile der Seite werden mit ihren Elementen verbunden und ihr Stand in diese übertragen.
    /// </summary>
    internal sealed class Aufgabenkarte : Dialogkarte
    {
        static Aufgabenkarte()
        {
            // Die Karte selbst nimmt keinen Fokus; Fokus und Tastaturwege bleiben bei den Aufgaben.
            UIElement.FocusableProperty.OverrideMetadata(typeof(Aufgabenkarte), false);
            UIElement.IsTabStopProperty.OverrideMetadata(typeof(Aufgabenkarte), false);
        }

        private readonly Aufgabenfenster _fenster;

        /// <summary>Läuft gerade eine vom Programm getragene Übertragung? Dann übernimmt der Benutzer nichts.</summary>
        private int _synchron;

        /// <summary>Die Arbeitsfläche der Zerlegung.</summary>
        private readonly List<TaskDialogAuszeichnung.Stueck> _stuecke = [];

        public Aufgabenkarte(TaskDialogPage seite, Aufgabenfenster fenster)
        {
            Seite = seite;
            _fenster = fenster;
        }

        /// <summary>Die Seite, die dieses Innere anzeigt.</summary>
        public TaskDialogPage Seite { get; }

        protected override ControlTemplate StandardVorlage => FluentVorlagen.AufgabenkarteVorlage;

        protected override bool FesteBreite => !Seite.SizeToContent;

        // Die von der Vorlage gebundenen Teile — gesetzt, wenn das Innere seinen Vorlagebaum schafft.

        /// <summary>Die Überschrift.</summary>
        public TextBlock? Ueberschrift { get; set; }

        /// <summary>Der Haupttext.</summary>
        public TextBlock? Beschreibung { get; set; }

        /// <summary>Der Fußtext.</summary>
        public TextBlock? FussText { get; set; }

        /// <summary>Die Ikone am Anfang des Fußbereichs.</summary>
        public PathIcon? FussSymbol { get; set; }

        /// <summary>Die Zeile des Fußbereichs — nur gezeigt, wenn dort etwas ist.</summary>
        public UIElement? FussZeile { get; set; }

        /// <summary>Der Knopf, der mit Enter ausgeführt wird.</summary>
        public Button? StandardKnopf { get; set; }

        // Die vom Fenster führbaren Vorgänge.

        /// <summary>Ein Knopf wurde gedrückt; das Fenster führt ihn aus.</summary>
        public void Klick(TaskDialogButton knopf) => _fenster.Klick(knopf);

        /// <summary>Lässt das Fenster neu vermessen.</summary>
        public void Neuvermessen() => _fenster.Neuvermessen();

        /// <summary>Verbindet ein Bauteil der Seite mit seinem Element (<see cref="TaskDialogControl.Element"/>)
        /// und überträgt dessen Stand.</summary>
        public void Registriere(TaskDialogControl teil, UIElement element)
        {
            teil.Element = element;
            Fuehre(teil);
        }

        /// <summary>
        /// Überträgt den Stand eines Bauteils in sein Element und lässt neu vermessen – außer bei einem
        /// Fortschrittsbalken, dessen Sichtbarkeit gleich geblieben ist.
        /// </summary>
        public void Uebertrage(TaskDialogControl teil)
        {
            if (teil.Element is null) return;
            Visibility? zuvor = (teil.Element as ProgressBar)?.Visibility;
            Fuehre(teil);
            if (teil.Element is ProgressBar balken && balken.Visibility == zuvor) return;
            Neuvermessen();
        }

        private void Fuehre(TaskDialogControl teil)
        {
            _synchron++;
            try
            {
                switch (teil)
                {
                    case TaskDialogButton b when b.Element is Button knopf:
                        knopf.IsEnabled = b.Enabled;
                        knopf.Visibility = b.Visible ? Visibility.Visible : Visibility.Collapsed;
                        Beschrifte(knopf, b);
                        break;
                    case TaskDialogRadioButton o when o.Element is RadioButton bt:
                        bt.Content = Meldungsfenster.Kuerze(o.Text);
                        bt.IsEnabled = o.Enabled;
                        bt.IsChecked = o.Checked;
                        break;
                    case TaskDialogVerificationCheckBox p when p.Element is CheckBox feld:
                        feld.Content = Meldungsfenster.Kuerze(p.Text);
                        feld.IsChecked = p.Checked;
                        break;
                    case TaskDialogExpander d when d.Element is DetailsAnsicht details:
                        details.Kopf.Header = Meldungsfenster.Kuerze(d.Kopf);
                        details.Kopf.IsExpanded = d.Expanded;
                        details.Inhalt.Text = Meldungsfenster.Kuerze(d.Text);
                        details.Inhalt.Visibility = d.Expanded ? Visibility.Visible : Visibility.Collapsed;
                        break;
                    case TaskDialogProgressBar f when f.Element is ProgressBar balken:
                        FuehreFortschritt(balken, f);
                        break;
                    case TaskDialogFootnote fn:
                        FuehreFussnote(fn);
                        break;
                }
            }
            finally
            {
                _synchron--;
            }
        }

        private void FuehreFortschritt(ProgressBar p, TaskDialogProgressBar f)
        {
            p.Minimum = f.Minimum;
            p.Maximum = f.Maximum;
            p.Value = f.Value;
            p.IsIndeterminate = f.State == TaskDialogProgressBarState.Marquee;
            p.Visibility = f.State == TaskDialogProgressBarState.None ? Visibility.Collapsed : Visibility.Visible;
            // Bei Pause und Fehler trägt der Balken die Zustandsfarbe; sonst gilt die des Stils.
            Brush? ton = f.State switch
            {
                TaskDialogProgressBarState.Paused => FindResource<Brush>(ThemeFarben.SymbolWarnung),
                TaskDialogProgressBarState.Error => FindResource<Brush>(ThemeFarben.SymbolFehler),
                _ => null,
            };
            if (ton is null) p.ClearValue(TextElement.ForegroundProperty);
            else p.Foreground = ton;
        }

        private void FuehreFussnote(TaskDialogFootnote f)
        {
            if (FussZeile is null) return;
            TaskDialogIcon ikone = f.Icon;
            if (FussSymbol is { } symbol)
            {
                (PathGeometry? geometrie, RessourcenSchluessel<Brush> bild, Standardtext text) = Symbol(ikone);
                symbol.Visibility = geometrie is null ? Visibility.Collapsed : Visibility.Visible;
                if (geometrie is not null)
                {
                    symbol.Data = geometrie;
                    symbol.Foreground = FindResource<Brush>(bild);
                    symbol.Automation.Rolle = AutomationRolle.Bild;
                    symbol.Automation.Name = Standardtexte.Text(text);
                }
            }
            FussZeile.Visibility = (f.Text is { Length: > 0 }) || ikone != TaskDialogIcon.None
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>Das Bildzeichen einer Symbolkennung mit Farbe und Name für die Eingabehilfe.</summary>
        public static (PathGeometry? Geometrie, RessourcenSchluessel<Brush> Bild, Standardtext Automation) Symbol(
            TaskDialogIcon symbol) => symbol switch
        {
            TaskDialogIcon.Information => (Symbole.Info, ThemeFarben.SymbolInfo, Standardtext.SymbolInfo),
            TaskDialogIcon.Warning => (Symbole.Warnung, ThemeFarben.SymbolWarnung, Standardtext.SymbolWarnung),
            TaskDialogIcon.Error => (Symbole.Fehler, ThemeFarben.SymbolFehler, Standardtext.SymbolFehler),
            TaskDialogIcon.Shield => (Symbole.Schild, ThemeFarben.SymbolInfo, Standardtext.SymbolSchild),
            TaskDialogIcon.None => (null, ThemeFarben.SymbolInfo, Standardtext.SymbolInfo),
            // Die Bandbildzeichen zeigen den Schild in der Textfarbe des Kopfbands.
            _ => (Symbole.Schild, ThemeFarben.DialogKopfbandText, Standardtext.SymbolSchild),
        };

        /// <summary>Ob die Kennung ein Bandbildzeichen ist – die Kennungen ab 5.</summary>
        public static bool IstBand(TaskDialogIcon symbol) => (byte)symbol >= 5;

        /// <summary>
        /// Beschriftet den Knopf einer Aufgabe: ein Befehlslink mit Kennung und erläuternder Zeile,
        /// sonst der Text mit oder ohne Schild; dazu Name und Hilfetext der Eingabehilfe.
        /// </summary>
        private static void Beschrifte(Button knopf, TaskDialogButton b)
        {
            string text = Meldungsfenster.Kuerze(b.Text);
            if (b is TaskDialogCommandLinkButton befehl)
            {
                string beschreibung = Meldungsfenster.Kuerze(befehl.DescriptionText);
                knopf.Content = BefehlsInhalt(text, beschreibung, befehl.ShowShieldIcon);
                knopf.Automation.Hilfetext = beschreibung;
            }
            else if (b.ShowShieldIcon)
            {
                knopf.Content = SchildInhalt(text);
            }
            else
            {
                knopf.Content = text;
            }
            knopf.Automation.Name = text;
        }

        private static UIElement SchildInhalt(string text) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children =
            {
                new PathIcon { Data = Symbole.Schild, Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
            },
        };

        private static UIElement BefehlsInhalt(string text, string beschreibung, bool schild)
        {
            var zeile = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto },
                                      new ColumnDefinition { Width = GridLength.Star(1) } },
            };
            var kennung = new PathIcon
            {
                Data = schild ? Symbole.Schild : Symbole.PfeilRechts,
                Width = 20,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Wellavik.UI.Thickness(0, 1, 12, 0),
            };
            // Die Kennung ist verzierend – der Name steckt im Befehl.
            kennung.Automation.Rolle = AutomationRolle.Keine;
            zeile.Children.Add(kennung);

            var zeilen = new StackPanel { Spacing = 2 };
            zeilen.Children.Add(new TextBlock { Text = text, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(beschreibung))
                zeilen.Children.Add(new TextBlock { Text = beschreibung, FontSize = 12, TextWrapping = TextWrapping.Wrap });
            Grid.SetColumn(zeilen, 1);
            zeile.Children.Add(zeilen);

            return zeile;
        }

        /// <summary>Der Nutzer wählt eine Option. Übertragungen zählen nicht.</summary>
        public void OptionVomBenutzer(TaskDialogRadioButton option, bool gewaehlt)
        {
            if (_synchron > 0) return;
            option.Checked = gewaehlt;
        }

        /// <summary>Der Nutzer prüft eine Bestätigung. Übertragungen zählen nicht.</summary>
        public void PruefungVomBenutzer(TaskDialogVerificationCheckBox pruefung, bool gewaehlt)
        {
            if (_synchron > 0) return;
            pruefung.Checked = gewaehlt;
        }

        /// <summary>Der Nutzer klappt die Details auf oder zu. Übertragungen zählen nicht.</summary>
        public void DetailsVomBenutzer(TaskDialogExpander details, bool aufgeklappt)
        {
            if (_synchron > 0) return;
            details.Expanded = aufgeklappt;
        }

        /// <summary>Holt die Texte der Seite in ihre Bauteile und lässt neu vermessen.</summary>
        public void UebertrageTexte()
        {
            FuehreTexte();
            Neuvermessen();
        }

        /// <summary>Holt die Texte der Seite in ihre Bauteile, ohne neu vermessen zu lassen.</summary>
        public void FuehreTexte()
        {
            TaskDialogPage seite = Seite;
            string text = Meldungsfenster.Kuerze(seite.Heading);
            if (Ueberschrift is { } kopf)
            {
                kopf.Text = text;
                kopf.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }
            // Die Seite führt höchstens 256 Links; jenseits der Grenze gilt der Text als reiner Text.
            int rest = 256;
            bool zuViele = false;
            string hauptText = "";
            if (Beschreibung is { } haupt)
            {
                hauptText = Befuelle(haupt, seite.Text, ref rest, ref zuViele);
            }
            if (FussText is { } fuss)
            {
                Befuelle(fuss, seite.Footnote?.Text, ref rest, ref zuViele);
                if (seite.Footnote is { } fn) FuehreFussnote(fn);
            }
            // Die Eingabehilfe meldet dem Bildschirmleser Überschrift und Hauptinhalt zusammen.
            _fenster.SetzeBeschreibung(hauptText.Length == 0 ? text : text.Length == 0 ? hauptText : $"{text} {hauptText}");
            if (zuViele) Anwendung.Melde(new InvalidOperationException(
                "Die Seite hat mehr als 256 Links; die weiteren bleiben Text."));
        }

        /// <summary>
        /// Übernimmt den Text in den Block – Links als Verweise, wenn die Seite sie erlaubt – und gibt
        /// den Text ohne Auszeichnung zurück.
        /// </summary>
        private string Befuelle(TextBlock block, string? text, ref int rest, ref bool zuViele)
        {
            text = Meldungsfenster.Kuerze(text);
            _stuecke.Clear();
            bool zuViele2 = false;
            int zahl = 0;
            if (Seite.EnableLinks && text.Length > 0) zahl = TaskDialogAuszeichnung.Zerlege(text, rest, _stuecke, out zuViele2);
            zuViele |= zuViele2;
            block.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (zahl == 0)
            {
                block.Inlines.Clear();
                block.Text = text;
                return text;
            }
            rest -= zahl;
            block.Text = "";
            block.Inlines.Clear();
            // Zurück geht der Text der Stücke ohne die Auszeichnung.
            StringBuilder klartext = new StringBuilder();
            foreach (TaskDialogAuszeichnung.Stueck s in _stuecke)
            {
                klartext.Append(s.Text);
                if (s.Href == null) block.Inlines.Add(new Run(s.Text));
                else block.Inlines.Add(Verweis(s.Text, s.Href));
            }
            _stuecke.Clear();
            return klartext.ToString();
        }

        /// <summary>
        /// Der Textverweis eines Links: ein absolutes Ziel wird als Adresse geführt, ohne selbst zu
        /// navigieren, jedes andere als QuickInfo gezeigt; ein Klick meldet den Link der Seite.
        /// </summary>
        private Hyperlink Verweis(string text, string href)
        {
            var verweis = new Hyperlink(new Run(text));
            if (Uri.TryCreate(href, UriKind.Absolute, out Uri? ziel))
            {
                verweis.NavigateUri = ziel;
                // Nicht selbst navigieren – die Seite meldet den Klick.
                verweis.RequestNavigate += (_, e) => e.Handled = true;
            }
            else
            {
                // Ein Ziel, das sich nicht als Adresse lesen lässt – ein Dateipfad vor allem –, trägt
                // der Verweis als QuickInfo.
                verweis.ToolTip = href;
            }
            TaskDialogPage seite = Seite;
            verweis.Click += (_, _) =>
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo? fehler = null;
                seite.RaiseLinkClicked(href, ref fehler);
                fehler?.Throw();
            };
            return verweis;
        }
    }

    /// <summary>
    /// Die aufklappbaren Details einer Seite: oben der Kopf zum Aufklappen, darunter der
    /// auswählbare Text, der zu Beginn verborgen ist.
    /// </summary>
    internal sealed class DetailsAnsicht : StackPanel
    {
        public DetailsAnsicht()
        {
            Kopf = new Expander();
            Inhalt = new SelectableTextBlock
            {
                IsTabStop = false,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Wellavik.UI.Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed,
            };
            Children.Add(Kopf);
            Children.Add(Inhalt);
        }

        /// <summary>Der Kopf zum Auf- und Zuklappen.</summary>
        public Expander Kopf { get; }

        /// <summary>Der Text der Details.</summary>
        public TextBlock Inhalt { get; }
    }
}
