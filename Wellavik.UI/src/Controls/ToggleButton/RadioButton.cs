using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Key = Wellavik.UI.Eingabe.Key;

namespace Wellavik.UI.Controls;

/// <summary>
/// Optionsfeld <c>&lt;RadioButton/&gt;</c> — eine der sich ausschließenden Auswahlen einer Gruppe:
/// das Einschalten eines Feldes schaltet die übrigen der Gruppe aus. Ohne Gruppennamen bilden die
/// Geschwister unter demselben Elternfeld die Gruppe; gleiche Namen (<see cref="GroupName"/>)
/// bilden sie unabhängig vom Baum.
/// </summary>
public class RadioButton : ToggleButton
{
    /// <summary>Höchstzahl besuchter Knoten je Gruppenlauf.</summary>
    public const int MaxSuche = 100000;

    public static readonly WellavikProperty<string> GroupNameProperty;

    /// <summary>Ersetzt <see cref="MaxSuche"/>, solange größer als null.</summary>
    [ThreadStatic]
    internal static int SucheDeckel;

    [ThreadStatic]
    private static List<Visual>? _puffer;

    private static volatile bool _erzeugt;

    private Visual? _tabWurzel;

    static RadioButton()
    {
        GroupNameProperty = WellavikProperty.Register<RadioButton, string>("GroupName",
            new PropertyMetadata<string>("")
            {
                Begrenzung = (_, w) => w ?? "",
                Geaendert = (o, alt, _) => ((RadioButton)o).NameGeaendert(alt)
            });
        _erzeugt = true;
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(RadioButton), KeyDownEvent,
            (s, e) => ((RadioButton)s).Pfeil(e), false);
    }

    public RadioButton()
    {
        Automation.Rolle = AutomationRolle.Optionsfeld;
    }

    /// <summary>
    /// WPF-Gegenstück: <c>RadioButtonAutomationPeer</c> — meldet das Feld als Optionsfeld.
    /// </summary>
    protected override Automation.Peers.AutomationPeer OnCreateAutomationPeer()
    {
        return new Automation.Peers.RadioButtonAutomationPeer(this);
    }

    /// <summary>
    /// WPF-Gegenstück: <c>GroupName</c> — der freie Gruppenname. Ist er leer, gilt der von
    /// <see cref="RadioButtonGroup"/> geerbte Name; ist auch dieser leer, bilden die Geschwister
    /// unter demselben Elternfeld die Gruppe.
    /// </summary>
    public string GroupName
    {
        get => GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }

    /// <summary>Ein Optionsfeld lässt sich durch Klicken nur einschalten.</summary>
    protected override void OnToggle() => IsChecked = true;

    /// <summary>
    /// Wird das Feld eingeschaltet, schaltet die Gruppe die übrigen aus; danach folgen die
    /// Tabulatorhalte der Gruppe.
    /// </summary>
    protected override void OnIsCheckedChanged(bool? neu)
    {
        // Only the first failure is kept and rethrown after both steps, with its original stack
        // trace, so the tab stops are still updated when clearing the group throws.
        ExceptionDispatchInfo? fehler = null;
        if (neu == true)
            try
            {
                LeereGruppe();
            }
            catch (Exception ausnahme)
            {
                fehler = ExceptionDispatchInfo.Capture(ausnahme);
            }

        try
        {
            AktualisiereTabHalte();
        }
        catch (Exception ausnahme)
        {
            fehler ??= ExceptionDispatchInfo.Capture(ausnahme);
        }

        fehler?.Throw();
    }

    /// <summary>Name neu: die alte Gruppe und die eigene richten ihre Tabulatorhalte neu aus.</summary>
    private void NameGeaendert(string alt)
    {
        // An empty old name means the old group was the unnamed siblings under the parent. A named
        // old group is found from this field's own tree.
        AktualisiereGruppe(alt.Length == 0 ? VisualParent! : this, alt);
        AktualisiereTabHalte();
    }

    /// <summary>
    /// Hat sich die Wurzel des Baums geändert, richten sich die Tabulatorhalte der Gruppe neu aus.
    /// </summary>
    /// <inheritdoc/>
    protected override Size ArrangeOverride(Size endgroesse)
    {
        Size groesse = base.ArrangeOverride(endgroesse);
        Visual wurzel = Wurzel();
        // The tab stops are recomputed only when the field lands under a different root, not on
        // every arrange.
        if (!ReferenceEquals(wurzel, _tabWurzel))
        {
            _tabWurzel = wurzel;
            AktualisiereTabHalte();
        }

        return groesse;
    }

    /// <summary>Der oberste Vorfahr dieses Feldes.</summary>
    private Visual Wurzel()
    {
        Visual wurzel = this;
        for (int tiefe = 0; wurzel.VisualParent is { } eltern && tiefe < MaxBaumTiefe; tiefe++)
            wurzel = eltern;
        return wurzel;
    }

    /// <summary>Alle Felder der Gruppe dieses Feldes, das Feld selbst eingeschlossen.</summary>
    public IReadOnlyList<RadioButton> Gruppe()
    {
        ListenBesucher besucher = new() { Liste = new List<RadioButton>() };
        DurchlaufeGruppe(ref besucher);
        return besucher.Liste;
    }

    /// <summary>Der eigene Gruppenname, sonst der geerbte.</summary>
    private string WirksamerName =>
        GroupName.Length > 0 ? GroupName : GetValue(RadioButtonGroup.GroupNameProperty);

    private void DurchlaufeGruppe<T>(ref T besucher) where T : struct, IGruppenBesucher
    {
        string name = WirksamerName;
        // With no name and no parent, the group is this field alone.
        if (name.Length == 0 && VisualParent is null)
        {
            besucher.Besuche(this);
            return;
        }

        Durchlaufe(name.Length == 0 ? VisualParent : this, name, ref besucher);
    }

    /// <summary>
    /// Ohne Namen die namenlosen Geschwister unter <paramref name="anker"/>; mit Namen alle Felder
    /// dieses Namens im ganzen Baum des Ankers.
    /// </summary>
    private static void Durchlaufe<T>(Visual? anker, string name, ref T besucher)
        where T : struct, IGruppenBesucher
    {
        if (anker is null) return;
        if (name.Length == 0)
        {
            // Unnamed groups cover direct children only. Deeper unnamed fields form their own
            // groups.
            for (int i = 0; i < anker.VisualChildrenCount; i++)
                if (anker.TryGetVisualChild(i, out var kind) && kind is RadioButton feld
                    && feld.WirksamerName.Length == 0 && !besucher.Besuche(feld))
                    return;
            return;
        }

        // A named group spans the whole tree, so the search starts at the root. The climb is
        // bounded by MaxBaumTiefe.
        Visual wurzel = anker;
        for (int tiefe = 0; wurzel.VisualParent is { } eltern && tiefe < MaxBaumTiefe; tiefe++)
            wurzel = eltern;

        // Nodes beyond the cap are silently not visited, so fields of very large trees can be left
        // out of the group.
        int deckel = SucheDeckel > 0 ? SucheDeckel : MaxSuche;
        List<Visual> stapel = _puffer ??= new List<Visual>();
        // The buffer is shared per thread, and a visitor can start another run on it by setting
        // IsChecked. Each run works only above its own base, and the finally block trims back to
        // that base, also after an early return or an exception.
        int basis = stapel.Count;
        try
        {
            stapel.Add(wurzel);
            for (int schritt = 0; stapel.Count > basis && schritt < deckel; schritt++)
            {
                Visual knoten = stapel[^1];
                stapel.RemoveAt(stapel.Count - 1);
                if (knoten is RadioButton feld && feld.WirksamerName == name && !besucher.Besuche(feld)) return;
                // Children are pushed in reverse so they pop in order. The run is therefore
                // pre-order in tree order, which the arrow navigation relies on.
                for (int i = knoten.VisualChildrenCount - 1; i >= 0; i--)
                    if (knoten.TryGetVisualChild(i, out var kind))
                        stapel.Add(kind);
            }
        }
        finally
        {
            stapel.RemoveRange(basis, stapel.Count - basis);
        }
    }

    private void LeereGruppe()
    {
        Entkreuzer besucher = new() { Selbst = this };
        DurchlaufeGruppe(ref besucher);
        besucher.Fehler?.Throw();
    }

    private void AktualisiereTabHalte()
    {
        // There are two passes because every field's tab stop depends on whether any field of the
        // group is checked.
        KreuzSucher sucher = default;
        DurchlaufeGruppe(ref sucher);
        HaltSetzer setzer = new() { Einer = sucher.Einer };
        DurchlaufeGruppe(ref setzer);
    }

    private static void AktualisiereGruppe(Visual? anker, string name)
    {
        KreuzSucher sucher = default;
        Durchlaufe(anker, name, ref sucher);
        HaltSetzer setzer = new() { Einer = sucher.Einer };
        Durchlaufe(anker, name, ref setzer);
    }

    /// <summary>
    /// Nach dem Entfernen von <paramref name="kind"/> aus <paramref name="eltern"/>: die
    /// Optionsfelder im entfernten Teilbaum und ihre verbliebenen Gruppen richten die
    /// Tabulatorhalte neu aus.
    /// </summary>
    internal static void NachEntfernen(Visual kind, Visual? eltern)
    {
        // While the static constructor has not run, no RadioButton can exist, so there is nothing
        // to walk.
        if (!_erzeugt) return;
        List<Visual> stapel = _puffer ??= new List<Visual>();
        int basis = stapel.Count;
        try
        {
            stapel.Add(kind);
            for (int deckel = SucheDeckel > 0 ? SucheDeckel : MaxSuche, schritt = 0;
                 stapel.Count > basis && schritt < deckel;
                 schritt++)
            {
                Visual knoten = stapel[^1];
                stapel.RemoveAt(stapel.Count - 1);
                if (knoten is RadioButton feld)
                {
                    // This forces the next arrange to recompute the tab stops under the new root.
                    feld._tabWurzel = null;
                    string name = feld.GroupName;
                    // Unnamed fields nested in the removed subtree keep their sibling group inside
                    // it. Only the removed node itself leaves an unnamed group behind under the
                    // old parent.
                    if (name.Length != 0 || ReferenceEquals(feld, kind))
                    {
                        AktualisiereGruppe(eltern, name);
                        feld.AktualisiereTabHalte();
                    }
                }

                for (int i = knoten.VisualChildrenCount - 1; i >= 0; i--)
                    if (knoten.TryGetVisualChild(i, out var unterknoten))
                        stapel.Add(unterknoten);
            }
        }
        finally
        {
            stapel.RemoveRange(basis, stapel.Count - basis);
        }
    }

    private static bool SichtbarMitVorfahren(Visual feld)
    {
        int tiefe = 0;
        // A hidden ancestor makes the field unreachable. Past MaxBaumTiefe, the ancestors are
        // taken as visible.
        for (Visual? v = feld; v is not null && tiefe < MaxBaumTiefe; v = v.VisualParent, tiefe++)
            if (v.Visibility != Visibility.Visible)
                return false;
        return true;
    }

    /// <summary>Pfeiltasten wählen das vorige oder nächste erreichbare Feld der Gruppe, ringsum.</summary>
    private void Pfeil(KeyEventArgs e)
    {
        Key taste = Schreibrichtung.Waagrecht(this, e.Key);
        // Only keys aimed at this field itself and pressed without modifiers count.
        if (e.Handled || !ReferenceEquals(e.Source, this) || e.Modifikatoren != default) return;
        int richtung = taste switch
        {
            Key.Left or Key.Up => -1,
            Key.Right or Key.Down => 1,
            _ => 0
        };
        if (richtung == 0) return;

        PfeilSucher sucher = new() { Selbst = this };
        DurchlaufeGruppe(ref sucher);
        // The choice wraps around. With reachable fields A, this, B, Right picks B. If this field
        // is last, Right picks A.
        RadioButton? ziel = richtung > 0 ? sucher.Naechstes ?? sucher.Erstes : sucher.Voriges ?? sucher.Letztes;
        if (ziel is null) return;
        e.Handled = true;
        // The key is consumed even if focus fails. The target is checked only once it holds focus.
        if (ziel.Focus()) ziel.IsChecked = true;
    }

    /// <summary>Im Gruppenlauf besucht; <c>false</c> bricht den Lauf ab, <c>true</c> läuft weiter.</summary>
    private interface IGruppenBesucher
    {
        bool Besuche(RadioButton feld);
    }

    /// <summary>Sammelt die Gruppe in einer Liste.</summary>
    private struct ListenBesucher : IGruppenBesucher
    {
        public List<RadioButton> Liste;

        public bool Besuche(RadioButton feld)
        {
            Liste.Add(feld);
            return true;
        }
    }

    /// <summary>Wahrt die Gruppenregel: alle außer dem eigenen eingeschalteten Feld ausschalten.</summary>
    private struct Entkreuzer : IGruppenBesucher
    {
        public RadioButton Selbst;
        public ExceptionDispatchInfo? Fehler;

        public bool Besuche(RadioButton feld)
        {
            // If this field was unchecked during the run, the remaining fields are left alone.
            if (Selbst.IsChecked != true) return false;
            if (ReferenceEquals(feld, Selbst) || feld.IsChecked != true) return true;
            try
            {
                feld.IsChecked = false;
            }
            catch (Exception ausnahme)
            {
                // A failing field does not stop the rest from being cleared. Only the first
                // failure is kept.
                Fehler ??= ExceptionDispatchInfo.Capture(ausnahme);
            }

            return true;
        }
    }

    /// <summary>Prüft, ob die Gruppe ein eingeschaltetes Feld kennt.</summary>
    private struct KreuzSucher : IGruppenBesucher
    {
        public bool Einer;

        public bool Besuche(RadioButton feld)
        {
            Einer |= feld.IsChecked == true;
            return true;
        }
    }

    /// <summary>
    /// Setzt je Feld <see cref="UIElement.IsTabStopProperty"/>: ist ein Feld eingeschaltet, ist nur
    /// dieses ein Tabulatorhalt; sonst sind es alle.
    /// </summary>
    private struct HaltSetzer : IGruppenBesucher
    {
        public bool Einer;

        public bool Besuche(RadioButton feld)
        {
            // Example: with none of A, B, C checked, all three are tab stops. With B checked, only
            // B is.
            feld.SetValue(IsTabStopProperty, !Einer || feld.IsChecked == true, Vorrang.Benutzer);
            return true;
        }
    }

    /// <summary>
    /// Die erreichbaren Felder der Gruppe (aktiviert, <see cref="UIElement.Focusable"/>, sichtbar mit
    /// allen Vorfahren) in Laufreihenfolge — das erste, das letzte und die Nachbarn von
    /// <see cref="Selbst"/>.
    /// </summary>
    private struct PfeilSucher : IGruppenBesucher
    {
        public RadioButton Selbst;
        public RadioButton? Erstes, Letztes, Voriges, Naechstes;
        private bool _gesehen;

        public bool Besuche(RadioButton feld)
        {
            if (ReferenceEquals(feld, Selbst))
            {
                _gesehen = true;
                return true;
            }

            // This field itself counts as a position even when unreachable. Other unreachable
            // fields are skipped.
            if (!feld.IsEnabled || !feld.Focusable || !SichtbarMitVorfahren(feld)) return true;
            Erstes ??= feld;
            Letztes = feld;
            // Next is the first reachable field after this one. Previous is the last reachable
            // field before it.
            if (_gesehen) Naechstes ??= feld;
            else Voriges = feld;
            return true;
        }
    }
}
