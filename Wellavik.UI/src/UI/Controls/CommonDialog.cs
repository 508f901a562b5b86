using Wellavik.UI.Layout;
using Wellavik.UI.Lizenzierung;
using Wellavik.UI.Media;
using System;
using System.Linq;
using System.Threading.Tasks;

// Der gemeinsame Ursprung und der Farbdialog liegen zusammen in dieser Datei.
#pragma warning disable SA1402

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Der gemeinsame Ursprung der Auswahldialoge: ein Dialogfenster über dem Besitzer mit dem Inhalt
    /// der Ableitung und den Knöpfen OK und Abbrechen; mit OK wird die Wahl übernommen.
    /// </summary>
    public abstract class CommonDialog
    {
        /// <summary>Das eigene Auswahlfenster des Dialogs.</summary>
        private sealed class Auswahlfenster : Dialogfenster;

        private Auswahlfenster? _fenster;

        /// <summary>Setzt die Eigenschaften des Dialogs auf ihre Vorgaben zurück.</summary>
        public abstract void Reset();

        private protected abstract string Standardtitel { get; }

        /// <summary>Baut den Inhalt des Dialogs und die Übernahme der Wahl, die nach OK läuft.</summary>
        private protected abstract (UIElement Inhalt, Action Uebernimm) Baue(Window owner);

        /// <summary>Beliebige Daten des Anwendungsprogramms; der Dialog berührt sie nicht.</summary>
        public object? Tag { get; set; }

        /// <summary>Die Überschrift des Dialogfensters; ohne sie gilt der Standardtitel.</summary>
        public string? Title { get; set; }

        /// <summary>Das offene Dialogfenster; null, solange keines offen ist.</summary>
        public Window? DialogWindow => _fenster;

        /// <summary>
        /// Zeigt den Dialog über dem Besitzer. Das Ergebnis ist true, wenn mit OK geschlossen wurde –
        /// die Wahl ist dann schon übernommen.
        /// </summary>
        public Task<bool> ShowDialogAsync(Window owner)
        {
            ArgumentNullException.ThrowIfNull(owner);
            if (_fenster is not null)
            {
                throw new InvalidOperationException("Der Dialog ist schon offen.");
            }
            using var innen = Lizenzwaechter.Innen();
            var fenster = new Auswahlfenster
            {
                Title = Title ?? Standardtitel,
                Owner = owner,
            };
            fenster.UebernimmVon(owner);
            var (inhalt, uebernimm) = Baue(owner);
            Button ok = new() { Name = "Ok", Content = Standardtexte.Text(Standardtext.Ok), IsDefault = true, MinWidth = 88 };
            Button abbrechen = new() { Name = "Abbrechen", Content = Standardtexte.Text(Standardtext.Abbrechen), IsCancel = true, MinWidth = 88 };
            ok.Click += (_, _) => fenster.DialogResult = true;
            abbrechen.Click += (_, _) => fenster.DialogResult = false;
            StackPanel knoepfe = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0),
                Children = { ok, abbrechen },
            };
            DockPanel.SetDock(knoepfe, Dock.Bottom);
            fenster.Content = new DockPanel { Margin = new Thickness(16), Children = { knoepfe, inhalt } };
            fenster.Vermiss();
            var ergebnis = new TaskCompletionSource<bool>();
            fenster.Closed += (_, _) =>
            {
                _fenster = null;
                bool gewaehlt = fenster.DialogResult == true;
                if (gewaehlt) uebernimm();
                ergebnis.TrySetResult(gewaehlt);
            };
            _fenster = fenster;
            try
            {
                // Das Ergebnis meldet das Schließen des Fensters.
                fenster.ZeigeDialogAsync();
            }
            catch
            {
                _fenster = null;
                throw;
            }
            return ergebnis.Task;
        }
    }

    /// <summary>
    /// Der Farbdialog über dem Farbwähler: Vorwahlfarbe, erweiterter Teil, Deckkraft nur ohne
    /// <see cref="SolidColorOnly"/> und bis zu 16 eigene Farben vor den Farbfeldern.
    /// </summary>
    public sealed class ColorDialog : CommonDialog
    {
        private Color[] _eigene = [];

        public ColorDialog() => Reset();

        /// <summary>Die Farbe der Farbwahl.</summary>
        public Color Color { get; set; }

        /// <summary>Ob der erweiterte Teil der Farbwahl offenstehen darf.</summary>
        public bool AllowFullOpen { get; set; }

        /// <summary>Ob der erweiterte Teil offensteht, wenn der Dialog öffnet.</summary>
        public bool FullOpen { get; set; }

        /// <summary>Ob nur vollgedeckte Farben wählbar sind.</summary>
        public bool SolidColorOnly { get; set; }

        /// <summary>Die eigenen Farben – höchstens 16, null gilt als keine. Gelesen wird eine Kopie.</summary>
        public Color[] CustomColors
        {
            get => [.. _eigene];
            set => _eigene = value is null ? [] : [.. value[..Math.Min(value.Length, 16)]];
        }

        public override void Reset()
        {
            Color = Color.FromRgb(0, 0, 0);
            AllowFullOpen = true;
            FullOpen = false;
            SolidColorOnly = true;
            _eigene = [];
        }

        private protected override string Standardtitel => Standardtexte.Text(Standardtext.FarbeWaehlen);

        private protected override (UIElement Inhalt, Action Uebernimm) Baue(Window owner)
        {
            ColorPicker waehler = new()
            {
                Name = "Farbwahl",
                Color = Color,
                IsAlphaVisible = !SolidColorOnly,
                IsAlphaEnabled = !SolidColorOnly,
                IsColorSpectrumVisible = AllowFullOpen,
                IsColorComponentsVisible = AllowFullOpen,
                IsHexInputVisible = AllowFullOpen,
                IsColorPaletteVisible = true,
            };
            if (_eigene.Length > 0)
            {
                // Die eigenen Farben kommen vor die Farbfelder; höchstens 1024 Felder bleiben.
                var felder = _eigene.Concat(waehler.PaletteColors).Take(1024).ToList();
                waehler.PaletteColors.Clear();
                foreach (Color c in felder) waehler.PaletteColors.Add(c);
            }
            return (waehler, () => Color = waehler.Color);
        }
    }
}
