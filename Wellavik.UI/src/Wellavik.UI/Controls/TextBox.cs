using System;
using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Controls
{
    /// <summary>
    /// Textbox zur Textbearbeitung
    /// </summary>
    public class TextBox : TextBoxBase
    {
        /// <summary>
        /// Maximale Verschachtelungstiefe der Angleichung, als Schutz gegen Endlosrekursion.
        /// </summary>
        private const int MaxTiefe = 16;

        private int _tiefe;
        private bool _imAbgleich;
        private bool _gleicheNach;

        public TextBox() { }

        /// <summary>
        /// The coercion turns null into "", so TextGesetzt never receives null.
        /// </summary>
        public string Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
        protected override AutomationPeer OnCreateAutomationPeer() => new TextBoxAutomationPeer(this);

        public string SelectedText
        {
            get
            {
                return Puffer.Text.Slice(SelectionStart, SelectionStart + SelectionLength - SelectionStart).ToString();
            }
        }

        protected internal override string AnzeigeText() => GetValue(TextProperty);

        /// <summary>
        /// Der Wert, den eine AutomationPeer beim Lesen sieht.
        /// </summary>
        internal virtual string WertFuerPeer => this.Text;

        /// <summary>
        /// Passt der Inhalt des Puffers zum Text.
        /// </summary>
        private protected virtual bool PasstZumPuffer(string text) => Puffer.Text.SequenceEqual(text.AsSpan());

        /// <summary>
        /// Der Inhalt des Puffers als Textwert.
        /// </summary>
        private protected virtual string TextAusPuffer() => Puffer.ToString();

        /// <summary>
        /// Übernimmt einen neuen Textinhalt in den Puffer.
        /// </summary>
        private protected virtual void UebernimmText(string neu) => SetzeTextVonAussen(neu.AsSpan());

        protected override void OnTextGeaendert() => GleicheEigenschaftAb();

        /// <summary>
        /// Gleicht die Eigenschaft <see cref="TextProperty"/> mit dem Puffer ab, sofern
        /// <see cref="TextProperty"/> noch nicht mit dem Puffer passt.
        /// </summary>
        private protected void GleicheEigenschaftAb()
        {
            if (PasstZumPuffer(this.GetValue(TextProperty)))
            {
                return;
            }

            // The previous flag is restored, not cleared, so a nested call does not reset the flag
            // of an outer one.
            var zuvor = _imAbgleich;

            _imAbgleich = true;
            try
            {
                SetValue(TextProperty, TextAusPuffer());
            }
            finally
            {
                _imAbgleich = zuvor;
            }
        }

        /// <summary>
        /// Wird nach einer Änderung der Eigenschaft <see cref="TextProperty"/> aufgerufen.
        /// </summary>
        private void TextGesetzt(string neu)
        {
            // Returning when the buffer already matches ends the loop in which a value written
            // from the buffer comes back here. MaxTiefe caps how deeply nested calls can go.
            if (PasstZumPuffer(neu) || _tiefe >= MaxTiefe)
            {
                return;
            }

            // The caret is read before the content is replaced. Only a change made inside
            // GleicheEigenschaftAb restores it, clamped to the new length: caret 10 with new
            // length 4 gives 4.
            var caret = Puffer.Caret;

            _tiefe++;
            try
            {
                UebernimmText(neu);
                if (_imAbgleich)
                {
                    CaretIndex = Math.Min(caret, Puffer.Laenge);
                }
            }
            finally
            {
                _tiefe--;
            }

            // This runs only in the outermost call. If the buffer still differs from the property,
            // for example after the depth limit was hit, the buffer is written back once.
            // _gleicheNach stops that write from starting another write-back.
            if (_tiefe == 0 && !_gleicheNach && !PasstZumPuffer(this.GetValue(TextProperty)))
            {
                _gleicheNach = true;
                try
                {
                    SetValue(TextProperty, TextAusPuffer());
                }
                finally
                {
                    _gleicheNach = false;
                }
            }
        }

        /// <summary>
        /// Der Inhalt der Textbox als Zeichenkette.
        /// </summary>
        /// <remarks>
        /// Das ist die Textbox-Ansicht über den Inhalt des Controls. Sie wird
        /// mit dem Puffer abgeglichen.
        /// </remarks>
        public static readonly WellavikProperty<string> TextProperty = WellavikProperty.Register<TextBox, string>(nameof(Text), new PropertyMetadata<string>("")
        {
            Begrenzung = (o, w) => w ?? "",
            Geaendert = (o, _, neu) => ((TextBox)o).TextGesetzt(neu),
        });
    }
}
