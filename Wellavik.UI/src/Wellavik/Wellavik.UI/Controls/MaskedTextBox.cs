using System;
using System.ComponentModel;
using System.Globalization;

using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Beim Tippen abgelehnt.</summary>
/// <param name="position">Die Stelle des Eingabepuffers, die der Anbieter nennt.</param>
/// <param name="rejectionHint">Warum die Eingabe abgelehnt wurde.</param>
public sealed class MaskInputRejectedEventArgs(int position, MaskedTextResultHint rejectionHint) : EventArgs
{
    /// <summary>Die gegebene Stelle der Maske.</summary>
    public int               Position       { get; } = position;

    /// <summary>Warum die Eingabe abgelehnt wurde.</summary>
    public MaskedTextResultHint RejectionHint { get; } = rejectionHint;
}

/// <summary>
/// Freitext, in den nach einer <see cref="Mask"/> Zeichen gegeben werden.
/// </summary>
/// <remarks>
/// <para>Die Maske folgt <see cref="MaskedTextProvider"/>:
/// <c>0</c> Ziffer, <c>9</c> Ziffer oder Leerstelle, <c>#</c> dasselbe mit Vorzeichen,
/// <c>L</c> Buchstabe, <c>?</c> Buchstabe oder Leerstelle, <c>A</c> ein Buchstabe oder
/// eine Ziffer, <c>.</c> <c>,</c> <c>:</c> <c>/</c> die Trenner der Kultur <c>\</c> ein
/// Zeichen als Text, sonst ein fester Buchstabe.</para>
///
/// <para>Der Ersetzmodus liegt in <see cref="InsertKeyMode"/>; ohne Vorgabe übernimmt die
/// Einfg-Taste ihn zur Laufzeit. <see cref="IsOverwriteModeChanged"/> meldet beides.</para>
/// </remarks>
[DefaultEvent(nameof(MaskInputRejected))]
[AblageVorgabe("Mask=\"00.00.0000\"")]
public class MaskedTextBox : TextBox
{
    /// <summary>Die längste Maske, die angenommen wird.</summary>
    public const int MaxMaskenLaenge = 256;

    /// <summary>
    /// Die Maske.
    /// </summary>
    public static readonly WellavikProperty<String> MaskProperty = WellavikProperty.Register<MaskedTextBox, String>(
        "Mask", new PropertyMetadata<String>(String.Empty)
        {
            Begrenzung = (_, w) => w ?? String.Empty,
            Validierung = IstGueltigeMaske,
            Geaendert = (o, _, _) => ((MaskedTextBox)o).MaskeGeaendert()
        });

    /// <summary>
    /// Das Zeichen, mit dem noch nicht belegte Stellen angezeigt werden.
    /// </summary>
    public static readonly WellavikProperty<Char> PromptCharProperty = WellavikProperty.Register<MaskedTextBox, Char>(
        "PromptChar", new PropertyMetadata<Char>('_')
        {
            Validierung = MaskedTextProvider.IsValidInputChar,
            Geaendert = (o, _, _) => ((MaskedTextBox)o).Baue()
        });

    /// <summary>
    /// Ob das <see cref="PromptChar"/> verschwindet, wenn der Anbieter keinen Fokus hat.
    /// </summary>
    public static readonly WellavikProperty<Boolean> HidePromptOnLeaveProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "HidePromptOnLeave", new PropertyMetadata<Boolean>(false)
        {
            Geaendert = (o, _, _) => ((MaskedTextBox)o).Zeige(((MaskedTextBox)o).CaretIndex)
        });

    /// <summary>
    /// Ob das <see cref="PromptChar"/> selbst eingegeben werden darf.
    /// </summary>
    public static readonly WellavikProperty<Boolean> AllowPromptAsInputProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "AllowPromptAsInput", new PropertyMetadata<Boolean>(true)
        {
            Geaendert = (o, _, _) => ((MaskedTextBox)o).Baue()
        });

    /// <summary>
    /// Ob nur die ASCII-Zeichen 32 bis 127 angenommen werden.
    /// </summary>
    public static readonly WellavikProperty<Boolean> AsciiOnlyProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "AsciiOnly", new PropertyMetadata<Boolean>(false)
        {
            Geaendert = (o, _, _) => ((MaskedTextBox)o).Baue()
        });

    /// <summary>
    /// Ob feste Zeichen der Maske beim Einfügen übersprungen werden.
    /// </summary>
    public static readonly WellavikProperty<Boolean> SkipLiteralsProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "SkipLiterals", new PropertyMetadata<Boolean>(true)
        {
            Geaendert = (o, _, neu) =>
            {
                if (((MaskedTextBox)o)._anbieter is { } p)
                {
                    p.SkipLiterals = neu;
                }
            }
        });

    /// <summary>
    /// Ob die erste unbelegte Stelle zurückgesetzt wird, wenn sie übersprungen wird.
    /// </summary>
    public static readonly WellavikProperty<Boolean> ResetOnPromptProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "ResetOnPrompt", new PropertyMetadata<Boolean>(true)
        {
            Geaendert = (o, _, neu) =>
            {
                if (((MaskedTextBox)o)._anbieter is { } p)
                {
                    p.ResetOnPrompt = neu;
                }
            }
        });

    /// <summary>
    /// Ob ein Zeichen, das denselben Wert hat wie das <see cref="PromptChar"/>,
    /// als Leerstelle gewertet wird.
    /// </summary>
    public static readonly WellavikProperty<Boolean> ResetOnSpaceProperty = WellavikProperty.Register<MaskedTextBox, Boolean>(
        "ResetOnSpace", new PropertyMetadata<Boolean>(true)
        {
            Geaendert = (o, _, neu) =>
            {
                if (((MaskedTextBox)o)._anbieter is { } p)
                {
                    p.ResetOnSpace = neu;
                }
            }
        });

    /// <summary>
    /// Ob Einfügen und Ersetzen eine ungültige Teileingabe vollständig zurückweisen.
    /// </summary>
    public static readonly WellavikProperty<Boolean> RejectInputOnFirstFailureProperty
        = WellavikProperty.Register<MaskedTextBox, Boolean>(nameof(RejectInputOnFirstFailure));

    /// <summary>
    /// Wie die Einfg-Taste den Ersetzmodus ändert.
    /// </summary>
    public static readonly WellavikProperty<InsertKeyMode> InsertKeyModeProperty = WellavikProperty.Register<MaskedTextBox, InsertKeyMode>(
        nameof(InsertKeyMode), new PropertyMetadata<InsertKeyMode>(InsertKeyMode.Default)
        {
            Validierung = w => w <= InsertKeyMode.Overwrite,
            Geaendert = (o, alt, _) => ((MaskedTextBox)o).ArtGeaendert(alt)
        });

    /// <summary>
    /// Wie der Inhalt als Text gegeben wird: <c>Text</c>.
    /// </summary>
    public static readonly WellavikProperty<MaskFormat> TextMaskFormatProperty
        = WellavikProperty.Register<MaskedTextBox, MaskFormat>(
            nameof(TextMaskFormat), new PropertyMetadata<MaskFormat>(MaskFormat.IncludeLiterals)
            {
                Validierung = w => w <= MaskFormat.IncludePromptAndLiterals,
                Geaendert = (o, _, _) => ((MaskedTextBox)o).Zeige(((MaskedTextBox)o).CaretIndex)
            });

    /// <summary>
    /// Wie ausgeschnitten und kopiert wird.
    /// </summary>
    public static readonly WellavikProperty<MaskFormat> CutCopyMaskFormatProperty
        = WellavikProperty.Register<MaskedTextBox, MaskFormat>(
            nameof(CutCopyMaskFormat), new PropertyMetadata<MaskFormat>(MaskFormat.IncludeLiterals)
            {
                Validierung = w => w <= MaskFormat.IncludePromptAndLiterals
            });

    /// <summary>
    /// Die Kultur der Maske: Trenner, Ziffern und Groß- und Kleinschreibung.
    /// Ist eine Kultur angehängt, richten sich Tipp und Anzeige bei einem Wechsel nach ihr.
    /// </summary>
    public static readonly WellavikProperty<CultureInfo> KulturProperty = WellavikProperty.Register<MaskedTextBox, CultureInfo>(
        "Kultur", new PropertyMetadata<CultureInfo>(CultureInfo.InvariantCulture)
        {
            Begrenzung = (_, w) => w ?? CultureInfo.InvariantCulture,
            Geaendert = (o, _, _) => ((MaskedTextBox)o).Baue()
        });

    private MaskedTextProvider? _anbieter;
    private String _ausgabe = String.Empty, _anzeige = String.Empty;
    private Boolean _ueberschreiben;
    private Int32 _stand;

    static MaskedTextBox()
    {
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(MaskedTextBox),
            KeyDownEvent, (s, e) => ((MaskedTextBox)s).Taste(e));
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(MaskedTextBox),
            GotFocusEvent, (s, e) =>
            { if (ReferenceEquals(s, e.Source)) ((MaskedTextBox)s).FokusGeaendert(); });
        EventManager.RegisterClassHandler<RoutedEventArgs>(typeof(MaskedTextBox),
            LostFocusEvent, (s, e) =>
            { if (ReferenceEquals(s, e.Source)) ((MaskedTextBox)s).FokusGeaendert(); });
    }

    /// <summary>
    /// Die Maske, nach der die Eingabe geprüft wird.
    /// </summary>
    public String Mask { get => GetValue(MaskProperty); set => SetValue(MaskProperty, value); }

    /// <summary>
    /// Das Zeichen, mit dem noch nicht belegte Stellen angezeigt werden.
    /// </summary>
    public Char PromptChar { get => GetValue(PromptCharProperty); set => SetValue(PromptCharProperty, value); }

    /// <summary>
    /// Ob das <see cref="PromptChar"/> verschwindet, wenn der Anbieter keinen Fokus hat.
    /// </summary>
    public Boolean HidePromptOnLeave { get => GetValue(HidePromptOnLeaveProperty); set => SetValue(HidePromptOnLeaveProperty, value); }

    /// <summary>
    /// Ob das <see cref="PromptChar"/> selbst eingegeben werden darf.
    /// </summary>
    public Boolean AllowPromptAsInput { get => GetValue(AllowPromptAsInputProperty); set => SetValue(AllowPromptAsInputProperty, value); }

    /// <summary>
    /// Ob nur die ASCII-Zeichen 32 bis 127 angenommen werden.
    /// </summary>
    public Boolean AsciiOnly { get => GetValue(AsciiOnlyProperty); set => SetValue(AsciiOnlyProperty, value); }

    /// <summary>
    /// Ob feste Zeichen der Maske beim Einfügen übersprungen werden
    /// und die Teileingabe weiterläuft.
    /// </summary>
    public Boolean SkipLiterals { get => GetValue(SkipLiteralsProperty); set => SetValue(SkipLiteralsProperty, value); }

    /// <summary>
    /// Ob die erste unbelegte Stelle zurückgesetzt wird, wenn sie übersprungen wird.
    /// </summary>
    public Boolean ResetOnPrompt { get => GetValue(ResetOnPromptProperty); set => SetValue(ResetOnPromptProperty, value); }

    /// <summary>
    /// Ob ein Zeichen, das denselben Wert hat wie das <see cref="PromptChar"/>,
    /// als Leerstelle gewertet und die Stelle zurückgesetzt wird.
    /// </summary>
    public Boolean ResetOnSpace { get => GetValue(ResetOnSpaceProperty); set => SetValue(ResetOnSpaceProperty, value); }

    /// <summary>
    /// Ob Einfügen und Ersetzen eine Teileingabe vollständig zurückweisen,
    /// sobald ein Zeichen nicht passt, statt nur dieses Zeichen zu verwerfen.
    /// Standard ist <c>false</c>: die gültigen Anteile einer Einfügung kommen an.
    /// </summary>
    public Boolean RejectInputOnFirstFailure { get => GetValue(RejectInputOnFirstFailureProperty); set => SetValue(RejectInputOnFirstFailureProperty, value); }

    /// <summary>
    /// Wie die Einfg-Taste den Ersetzmodus ändert. Standard ist
    /// <see cref="InsertKeyMode.Default"/>: die Taste schaltet ihn zur Laufzeit um.
    /// </summary>
    public InsertKeyMode InsertKeyMode { get => GetValue(InsertKeyModeProperty); set => SetValue(InsertKeyModeProperty, value); }

    /// <summary>
    /// Stellt <see cref="TextBox.Text"/> mit jedem Zeichen der Maske, aber ohne die
    /// <see cref="PromptChar"/>, dar. <see cref="MaskFormat.IncludePrompt"/> fügt die
    /// Vorgabe als Stellenhalter ein.
    /// </summary>
    public MaskFormat TextMaskFormat { get => GetValue(TextMaskFormatProperty); set => SetValue(TextMaskFormatProperty, value); }

    /// <summary>
    /// Wie beim Ausschneiden und Kopieren gegeben wird.
    /// </summary>
    public MaskFormat CutCopyMaskFormat { get => GetValue(CutCopyMaskFormatProperty); set => SetValue(CutCopyMaskFormatProperty, value); }

    /// <summary>
    /// Die Kultur, nach der die Maske Trenner, Ziffern und Groß- und Kleinschreibung
    /// deutet. Wird sie gewechselt, während die Maske schon Zeichen trägt, werden sie in
    /// die neue Form der Maske übertragen; was dort nicht mehr passt, entfällt.
    /// </summary>
    public CultureInfo Kultur { get => GetValue(KulturProperty); set => SetValue(KulturProperty, value); }

    /// <summary>
    /// Ob der Eingabepuffer vollständig belegt ist, die Optionalteile also entfallen.
    /// </summary>
    public Boolean MaskCompleted => _anbieter?.MaskCompleted ?? true;

    /// <summary>
    /// Ob der Eingabepuffer vollständig belegt ist, auch die Optionalteile.
    /// </summary>
    public Boolean MaskFull => _anbieter?.MaskFull ?? false;

    /// <summary>
    /// Ob die Eingabe im Ersetzmodus läuft.
    /// </summary>
    /// <remarks>
    /// Ohne Anbieter gibt es keinen Puffer, also auch keinen Ersetzmodus;
    /// <see cref="InsertKeyMode"/> sagt das auch dann nicht, wenn es <c>Overwrite</c> nennt.
    /// </remarks>
    public Boolean IsOverwriteMode => _anbieter is not null
        && (InsertKeyMode == InsertKeyMode.Overwrite
            || (InsertKeyMode == InsertKeyMode.Default && _ueberschreiben));

    /// <summary>Beim Tippen abgelehnt.</summary>
    public event EventHandler<MaskInputRejectedEventArgs>? MaskInputRejected;

    /// <summary>Die <see cref="Mask"/> ist gewechselt.</summary>
    public event EventHandler? MaskChanged;

    /// <summary>Der Ersetzmodus hat sich geändert.</summary>
    public event EventHandler? IsOverwriteModeChanged;

    protected override Boolean ProtokollErlaubt => _anbieter is null;
    protected override Boolean ImeErlaubt => _anbieter is null && base.ImeErlaubt;

    internal override Boolean HatGedaempfte => _anbieter is not null;

    internal override Boolean IstGedaempft(Int32 index)
    {
        return _anbieter is { } p && index < p.Length
            && PromptSichtbar && p.IsAvailablePosition(index)
            && Puffer.Laenge == p.Length;
    }

    /// <summary>
    /// Mit Maske meldet der Peer die Anzeige samt festen Zeichen und Stellenhaltern.
    /// </summary>
    internal override String WertFuerPeer => _anbieter is not null ? _anzeige : Text;

    /// <summary>
    /// Die Bedienungshilfen melden die Anzeige, dieselbe Form wie der Peer.
    /// </summary>
    protected internal override String AnzeigeText() => _anbieter is not null ? _anzeige : base.AnzeigeText();

    private Boolean PromptSichtbar => !HidePromptOnLeave || IsFocused;

    private static Boolean IstGueltigeMaske(String maske)
    {
        if (String.IsNullOrEmpty(maske))
        {
            return true;
        }
        if (maske.Length > MaxMaskenLaenge)
        {
            return false;
        }
        try
        {
            _ = new MaskedTextProvider(maske, CultureInfo.InvariantCulture);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private void MaskeGeaendert()
    {
        Baue();
        MaskChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Baut aus <see cref="Mask"/> und den Eigenschaften den Anbieter und verteilt den Inhalt.
    /// </summary>
    private void Baue()
    {
        _stand++;

        MaskedTextProvider? alt = _anbieter;
        String neu = alt is not null ? alt.ToString(false, false) : Puffer.ToString();
        Int32 caret = CaretIndex;
        String maske = Mask;
        Boolean war = IsOverwriteMode;

        if (maske.Length == 0)
        {
            _anbieter = null;
            Puffer.RueckgaengigGrenze = UndoLimit;

            // Ohne Maske bleiben die eingegebenen Zeichen samt festen Zeichen stehen.
            if (alt is not null)
            {
                SetzeAnzeige(alt.ToString(false, true), caret);
            }

            GleicheEigenschaftAb();
        }
        else
        {
            MaskedTextProvider p = new(maske, Kultur, AllowPromptAsInput,
                                       PromptChar, '\0', AsciiOnly)
            {
                SkipLiterals  = SkipLiterals,
                ResetOnPrompt = ResetOnPrompt,
                ResetOnSpace  = ResetOnSpace
            };

            // Gilt Maske und Zeichen in der neuen Form, gehen sie durch den Anbieter,
            // damit Entfall der Optionalteile wirkt; was der Anbieter nicht nimmt,
            // kommt als Eingabe in den passenden Ausschnitt.
            if (neu.Length > 0 && !p.Set(neu))
            {
                p.Clear();
                Int32 i = 0;
                foreach (Char c in neu[..Math.Min(neu.Length, MaxMaskenLaenge)])
                {
                    if (i < p.Length && p.InsertAt(c, i, out Int32 naechste, out _))
                    {
                        i = naechste + 1;
                    }
                }
            }

            _anbieter = p;
            Puffer.RueckgaengigGrenze = 0;
            Zeige(caret);
        }

        if (war != IsOverwriteMode)
        {
            IsOverwriteModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ArtGeaendert(InsertKeyMode alt)
    {
        if (war(alt) != IsOverwriteMode)
        {
            IsOverwriteModeChanged?.Invoke(this, EventArgs.Empty);
        }

        Boolean war(InsertKeyMode a) => _anbieter is not null
            && (a == InsertKeyMode.Overwrite
                || (a == InsertKeyMode.Default && _ueberschreiben));
    }

    private String Anzeige(MaskedTextProvider p)
    {
        return p.ToString(ignorePasswordChar: true, includePrompt: PromptSichtbar, includeLiterals: true,
                          startPosition: 0, length: p.Length);
    }

    /// <summary>
    /// Setzt Anzeige und Ausgabe des Anbieters und stellt den Text neu dar.
    /// </summary>
    private void Zeige(Int32 caret)
    {
        if (_anbieter is not { } p)
        {
            return;
        }

        MaskFormat form = TextMaskFormat;
        _ausgabe = p.ToString(true, form.HasFlag(MaskFormat.IncludePrompt),
                              form.HasFlag(MaskFormat.IncludeLiterals), 0, p.Length);
        _anzeige = Anzeige(p);

        SetzeAnzeige(_anzeige, caret);
        GleicheEigenschaftAb();

        InvalidateVisual();
    }

    private void FokusGeaendert()
    {
        if (_anbieter is not null && HidePromptOnLeave)
        {
            Zeige(CaretIndex);
        }
        else
        {
            Ansicht.InvalidateVisual();
        }
    }

    private void Abgelehnt(Int32 stelle, System.ComponentModel.MaskedTextResultHint hinweis)
    {
        MaskInputRejected?.Invoke(this, new(stelle, hinweis));
    }

    private protected override Boolean PasstZumPuffer(String text)
    {
        return _anbieter is not null ? String.Equals(text, _ausgabe, StringComparison.Ordinal)
                                     : base.PasstZumPuffer(text);
    }

    private protected override String TextAusPuffer()
        => _anbieter is not null ? _ausgabe : base.TextAusPuffer();

    /// <summary>
    /// Ein neuer Wert ersetzt den ganzen Puffer des Anbieters; ein leerer Wert leert ihn.
    /// </summary>
    private protected override void UebernimmText(String neu)
    {
        if (_anbieter is not { } p)
        {
            base.UebernimmText(neu);
            return;
        }

        if (neu.Length == 0)
        {
            p.Clear();
            Zeige(0);
        }
        else
        {
            Einfuegen(neu, 0, p.Length);
        }
    }

    private protected override String? KopierText(Int32 von, Int32 bis)
    {
        if (_anbieter is not { } p || von >= p.Length)
        {
            return null;
        }
        MaskFormat form = CutCopyMaskFormat;
        return p.ToString(true, form.HasFlag(MaskFormat.IncludePrompt),
                          form.HasFlag(MaskFormat.IncludeLiterals),
                          von, Math.Min(bis, p.Length) - von);
    }

    // ----- Eingabe: der Anbieter besitzt den Puffer ------------------------------------

    /// <remarks>Der Stand sichert gegen Änderungsereignisse im Hook: wird der Anbieter
    /// während der Aktion ersetzt, gilt die Aktion als erledigt.</remarks>
    protected override Boolean PruefeAenderung(in Textaenderung aenderung)
    {
        if (_anbieter is null)
        {
            return true;
        }

        switch (aenderung.Art)
        {
            case Textaenderungsart.Tippen:
                // Ein ganzer Block wird zeichenweise gegeben; der Lauf endet,
                // sobald der Anbieter ersetzt wurde.
                ReadOnlySpan<Char> tipp = aenderung.Neu;
                for (Int32 i = 0; i < tipp.Length; i++)
                {
                    if (!SetzeZeichen(tipp[i]))
                    {
                        break;
                    }
                }
                break;

            case Textaenderungsart.Ruecktaste:
            case Textaenderungsart.Entfernen:
                Loesche(aenderung.Art == Textaenderungsart.Ruecktaste, aenderung.Wortweise);
                break;

            case Textaenderungsart.Ausschneiden:
                // Auswahl oder Zeichen am Cursor.
                Loesche(false, false);
                break;

            case Textaenderungsart.Einfuegen:
                Einfuegen(new String(aenderung.Neu), SelectionStart, SelectionLength);
                break;

            case Textaenderungsart.Wert:
                UebernimmText(new String(aenderung.Neu));
                break;
        }
        return false;
    }

    private Boolean SetzeZeichen(Char c)
    {
        if (_anbieter is not { } p)
        {
            return false;
        }
        Int32 stand = _stand, start = SelectionStart, laenge = SelectionLength;

        // Hinter dem letzten Zeichen ist kein Platz mehr.
        if (start >= p.Length)
        {
            Abgelehnt(start, System.ComponentModel.MaskedTextResultHint.UnavailableEditPosition);
            return stand == _stand;
        }

        if (laenge > 0
            ? p.Replace(c, start, start + laenge - 1, out Int32 naechste, out System.ComponentModel.MaskedTextResultHint hinweis)
            : IsOverwriteMode
                ? p.Replace(c, start, out naechste, out hinweis)
                : p.InsertAt(c, start, out naechste, out hinweis))
        {
            Zeige(naechste + 1);
        }
        else
        {
            Abgelehnt(naechste, hinweis);
        }
        return stand == _stand;
    }

    private void Loesche(Boolean rueckwaerts, Boolean wort)
    {
        if (_anbieter is not { } p)
        {
            return;
        }

        Int32 start = SelectionStart, laenge = SelectionLength, ende;
        if (laenge > 0)
        {
            ende = start + laenge - 1;
        }
        else if (rueckwaerts)
        {
            if (start == 0)
            {
                return;
            }
            ende  = start - 1;
            start = wort ? 0 : start - 1;
        }
        else
        {
            if (start >= p.Length)
            {
                return;
            }
            ende = wort ? p.Length - 1 : start;
        }

        // Eine Markierung kann hinter den Puffer reichen.
        ende = Math.Min(ende, p.Length - 1);

        // Hat sich die Anzeige nicht geändert, rückt der Cursor beim Entfernen
        // zur nächsten Eingabestelle.
        String alt = p.ToDisplayString();
        if (!p.RemoveAt(start, ende, out Int32 an, out System.ComponentModel.MaskedTextResultHint hinweis))
        {
            Abgelehnt(an, hinweis);
            return;
        }
        Int32 neu = !String.Equals(alt, p.ToDisplayString(), StringComparison.Ordinal) | rueckwaerts
            ? start
            : Math.Max(start, p.FindEditPositionFrom(start, true));

        Zeige(neu);
    }

    /// <remarks>Der Stand sichert gegen Änderungsereignisse im Hook: greift die Textquelle
    /// während der Aktion ein und ersetzt den Anbieter, gilt die Aktion als erledigt.</remarks>
    private void Einfuegen(String text, Int32 start, Int32 laenge)
    {
        if (_anbieter is not { } p)
        {
            return;
        }
        if (text.Length == 0)
        {
            Loesche(false, false);
            return;
        }

        Int32 stand = _stand;

        // Geprüft wird an einer Kopie des Puffers: eine abgelehnte Einfügung
        // lässt den Anbieter unverändert.
        MaskedTextProvider kopie = (MaskedTextProvider)p.Clone();
        Int32 danach;
        if (RejectInputOnFirstFailure)
        {
            // Ein einziger Aufruf des Anbieters nimmt den gesamten Teilstring an
            // oder lehnt ihn ab.
            if (laenge == 0
                ? !kopie.InsertAt(text, start, out Int32 naechste, out System.ComponentModel.MaskedTextResultHint hinweis)
                : !kopie.Replace(text, start, start + laenge - 1, out naechste, out hinweis))
            {
                Abgelehnt(naechste, hinweis);
                return;
            }
            danach = naechste + 1;
        }
        else
        {
            Int32 sp = start, ep = start + laenge;

            // Die Länge ist begrenzt, damit eine beliebig lange Zeichenkette
            // nicht O(n²) kostet.
            foreach (Char zeichen in text[..Math.Min(text.Length, MaxBaumTiefe)])
            {
                if (sp >= kopie.Length)
                {
                    // Hinter dem letzten Zeichen ist keine Stelle mehr.
                    Abgelehnt(sp, System.ComponentModel.MaskedTextResultHint.UnavailableEditPosition);
                    if (stand != _stand)
                    {
                        return;
                    }
                    continue;
                }
                Boolean ok = sp < ep
                    ? kopie.Replace(zeichen, sp, out Int32 naechste, out System.ComponentModel.MaskedTextResultHint hinweis)
                    : kopie.InsertAt(zeichen, sp, out naechste, out hinweis);
                if (ok)
                {
                    sp = naechste + 1;
                }
                else
                {
                    Abgelehnt(naechste, hinweis);
                }
                if (stand != _stand)
                {
                    return;
                }
            }

            // Die Auswahl ersetzen: was zu ihr gehörte und nicht bestätigt wurde, entfällt.
            if (sp < ep)
            {
                kopie.RemoveAt(sp, Math.Min(ep, kopie.Length) - 1);
            }
            danach = sp;
        }

        if (stand != _stand)
        {
            return;
        }

        _anbieter = kopie;
        Zeige(danach);
    }

    private void Taste(KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Insert || e.Modifikatoren != ModifierKeys.None
            || _anbieter is null || InsertKeyMode != InsertKeyMode.Default)
        {
            return;
        }
        e.Handled = true;
        _ueberschreiben = !_ueberschreiben;
        IsOverwriteModeChanged?.Invoke(this, EventArgs.Empty);
    }
}
