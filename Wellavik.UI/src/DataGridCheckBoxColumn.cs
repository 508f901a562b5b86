namespace Wellavik.UI.Controls;

using System;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;

/// <summary>
/// Eine Spalte mit einem Wahrheitswert der Zeile als Kästchen: anzeigen und schalten über die
/// <see cref="DataGridBoundColumn.Binding"/> (<c>bool</c> oder <c>bool?</c>). Die drei
/// Bauweisen liegen bereit und wechseln einzig ihre Sichtbarkeit — ein Kästchen je
/// <see cref="KaestchenZustand"/>.
/// </summary>
/// <remarks>
/// Das Kästchen schaltet bei der ersten Berührung unmittelbar, und der Datensatz schreibt
/// sich sofort.
/// </remarks>
public class DataGridCheckBoxColumn : DataGridBoundColumn
{
    /// <summary>
    /// Ob das Kästchen einen dritten, unbestimmten Zustand annehmen darf; wirksam, wenn der
    /// Wert vom Typ <c>bool?</c> ist.
    /// </summary>
    public static readonly WellavikProperty<bool> IsThreeStateProperty
            = WellavikProperty.Register<DataGridCheckBoxColumn, bool>("IsThreeState",
                new PropertyMetadata<bool>(false)
                {
                        Geaendert = (o, alt, neu) => ((DataGridCheckBoxColumn)(object)o).InhaltGeaendert()
                });

    /// <summary>Ob das Kästchen einen dritten Zustand annehmen darf. Standardmäßig nicht.</summary>
    public bool IsThreeState
    {
        get => GetValue<bool>(IsThreeStateProperty);
        set => SetValue(IsThreeStateProperty, value);
    }

    /// <summary>
    /// IsThreeState is read once here, so each created element keeps the value it had at creation.
    /// </summary>
    protected internal override UIElement ErzeugeElement()
            => new DataGridKaestchen(IsThreeState);

    /// <inheritdoc/>
    internal override bool IstSofortSchalter => true;

    /// <inheritdoc/>
    internal override bool Schalte(object zeile, out string fehler)
    {
        // Only a binding that reports itself as a truth value can be toggled; anything else fails
        // with a message and nothing is written.
        if (Binding is not { IstWahrheitswert: true } bindung)
        {
            fehler = "Der Wert ist kein Wahrheitswert.";
            return false;
        }
        if (!bindung.Lies(zeile, out var alt))
        {
            fehler = "Der Wert liess sich nicht lesen.";
            return false;
        }
        // Three states only when the column allows them and the bound type is bool?; a plain bool
        // binding can never hold null.
        var dreiZustaende = IsThreeState && bindung.Werttyp == typeof(bool?);
        // With three states the cycle is false → true → null → false. Without them, true and false
        // swap and null becomes true.
        var neu = alt switch
        {
                // Richtig wird mit drei Zuständen Unbestimmt, sonst Falsch.
                true => dreiZustaende ? (bool?)null : false,
                false => true,
                _ => !dreiZustaende,
        };
        return bindung.Schreibe(zeile, neu, out fehler);
    }

    protected internal override void ZeigeWert(UIElement element, object zeile, ZeilenZustand zustand)
    {
        if (element is not DataGridKaestchen kaestchen)
            return;
        // Only loaded rows show their value; every other row state gets KaestchenZustand.Keins.
        kaestchen.Zeige(zustand == ZeilenZustand.Geladen && Binding is Zellbindung bindung
                ? bindung.LiesKaestchen(zeile)
                : KaestchenZustand.Keins);
    }
}

/// <summary>
/// Ein <see cref="CheckBox"/>, dessen <see cref="AutomationPeer"/> nichts beisteuert — als
/// Zelleninhalt gedacht.
/// </summary>
sealed class Anzeigekaestchen : CheckBox
{
    /// <summary>Eine <see cref="AutomationPeer"/>, die nichts beisteuert.</summary>
    sealed class StummerPeer : UIElementAutomationPeer
    {
        public StummerPeer(Anzeigekaestchen owner) : base(owner)
        {
        }

        /// <summary>Keine Rolle.</summary>
        public override AutomationRolle GetRolle() => AutomationRolle.Keine;

        /// <summary>
        /// Returning null exposes no control pattern, so automation sees no toggle on the cell.
        /// </summary>
        public override object GetPattern(PatternInterface patternInterface) => null;
    }

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new StummerPeer(this);
}

/// <summary>
/// Die Kästchen einer <see cref="DataGridCheckBoxColumn"/>, drei an der Zahl mit je einem
/// Zustand; sichtbar ist das, dessen Zustand der Wert ist.
/// </summary>
/// <remarks>
/// Die Kästchen liegen übereinander, zentriert und nicht anklickbar; geschaltet wird über
/// <see cref="DataGridCheckBoxColumn.Schalte"/>.
/// </remarks>
sealed class DataGridKaestchen : FrameworkElement
{
    readonly CheckBox[] _kaestchen = new CheckBox[3];
    KaestchenZustand _zustand;

    public DataGridKaestchen(bool dreiZustaende)
    {
        // The order matters: the box at index i is shown for the state whose byte value is i + 1.
        _kaestchen[0] = Neu(false, dreiZustaende);
        _kaestchen[1] = Neu(true, dreiZustaende);
        _kaestchen[2] = Neu(null, dreiZustaende);
        foreach (var k in _kaestchen)
            AddVisualChild(k);
    }

    /// <summary>Die sichtbare Bauweise wechseln; der unveränderte Zustand ist eine kleine Rechnung.</summary>
    public void Zeige(KaestchenZustand zustand)
    {
        // Repeating the current state skips the loop, so the visibility of the boxes is not
        // touched again.
        if (zustand == _zustand)
            return;
        _zustand = zustand;
        // A state whose byte value is not 1, 2 or 3 leaves all three boxes collapsed.
        for (var i = 0; i < _kaestchen.Length; i++)
            _kaestchen[i].Visibility = (byte)zustand == i + 1 ? Visibility.Visible : Visibility.Collapsed;
    }

    protected override Size MeasureOverride(Size verfuegbar)
    {
        var ergebnis = default(Size);
        foreach (var k in _kaestchen)
        {
            k.Measure(verfuegbar);
            // The size is the largest of the three boxes, so the cell keeps its size when the
            // visible box changes.
            ergebnis = new Size(Math.Max(ergebnis.Width, k.DesiredSize.Width),
                    Math.Max(ergebnis.Height, k.DesiredSize.Height));
        }
        return ergebnis;
    }

    protected override Size ArrangeOverride(Size endgroesse)
    {
        // All three get the full rectangle and centre themselves through their alignment.
        foreach (var k in _kaestchen)
            k.Arrange(new Rect(0, 0, endgroesse.Width, endgroesse.Height));
        return endgroesse;
    }

    /// <summary>
    /// Unsichtbar für den Trefftest.
    /// </summary>
    protected override bool HitTestCore(Point lokal) => false;

    /// <summary>Ein Kästchen in der Zelle: zentriert und nicht anklickbar, der Zustand bleibt ihm überlassen.</summary>
    static CheckBox Neu(bool? wert, bool dreiZustaende) => new Anzeigekaestchen
    {
            IsChecked = wert,
            IsThreeState = dreiZustaende,
            IsHitTestVisible = false,
            Focusable = false,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
    };
}
