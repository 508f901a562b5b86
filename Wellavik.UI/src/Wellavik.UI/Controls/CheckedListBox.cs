using System.Collections.Specialized;

using Wellavik.UI.Automation;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Layout;

namespace Wellavik.UI.Controls;

/// <summary>Eine Auswahlliste, deren Einträge angekreuzt sein
/// können.</summary>
/// <remarks>
///   <para>Sie ergänzt die gewöhnliche <see cref="ListBox"/> um den Zustand
///   jedes Eintrags: angekreuzt, nicht angekreuzt oder unbestimmt
///   (<see cref="CheckState"/>). Beliebig viele Einträge können zugleich
///   angekreuzt sein.</para>
///   <para>Das Kästchen ist eine gewöhnliche <see cref="CheckBox"/>. Der Eintrag
///   zeigt sie an, sie ist aber nicht trefffähig: den Anklick und die Leertaste
///   verarbeitet die Liste selbst, bevor sie das Ziel erreichen, und schaltet
///   den Eintrag um.</para>
///   <para>Der Zustand wird an den Einträgen selbst geführt, nicht nach
///   Position, wie in Windows Forms: ein Eintrag bleibt angekreuzt, wenn die
///   Liste gefiltert oder umgestellt wird.</para>
/// </remarks>
public class CheckedListBox : ListBox
{
    /// <summary>Die Breite des Kästchenbereichs.</summary>
    public const double KaestchenBreite = 28;

    /// <summary>Ob der Anklick einen Eintrag ankreuzt/abwählt, nicht
    /// auswählt.</summary>
    public static readonly WellavikProperty<bool> CheckOnClickProperty =
        WellavikProperty.Register<CheckedListBox, bool>(nameof(CheckOnClick),
            new PropertyMetadata<bool>(false));

    /// <summary>Ermöglicht, dass ein Eintrag ohne Wert einen Zustand hat:
    /// die Wörterbuch-Schlüssel dürfen nicht null sein.</summary>
    private static readonly object Leer = new object();

    /// <summary>Der Zustand der einzelnen Einträge. Die Einträge sind
    /// Schlüssel: die Identität, nicht ihr Vergleich, zählt, sonst werden zwei
    /// gleiche Zeichenketten vertauscht. Wer hier fehlt, ist nicht
    /// angekreuzt.</summary>
    private readonly Dictionary<object, CheckState> _zustand
        = new Dictionary<object, CheckState>(ReferenceEqualityComparer.Instance);

    static CheckedListBox()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CheckedListBox),
            PreviewPointerPressedEvent, (s, e) => ((CheckedListBox)s).VorDruck(e));
        EventManager.RegisterClassHandler<KeyEventArgs>(typeof(CheckedListBox),
            PreviewKeyDownEvent, (s, e) => ((CheckedListBox)s).VorTaste(e));
    }

    /// <summary>Ändert sich der Zustand eines Eintrags, entsteht dieses
    /// Ereignis.</summary>
    public event EventHandler<ItemCheckEventArgs> ItemCheck;

    /// <summary>Ob der Anklick den Eintrag ankreuzt statt ihn auszuwählen.</summary>
    public bool CheckOnClick
    {
        get => GetValue(CheckOnClickProperty);
        set => SetValue(CheckOnClickProperty, value);
    }

    /// <summary>Die Einträge, die angekreuzt sind.</summary>
    public IReadOnlyList<object> CheckedItems
    {
        get
        {
            List<object> erg = new List<object>();
            foreach (object eintrag in Items)
            {
                if (Zustand(eintrag) != CheckState.Unchecked) erg.Add(eintrag);
            }
            return erg;
        }
    }

    /// <summary>Die Positionen der Einträge, die angekreuzt sind.</summary>
    public IReadOnlyList<int> CheckedIndices
    {
        get
        {
            List<int> erg = new List<int>();
            for (int i = 0; i < Items.Count; i++)
            {
                if (Zustand(Items[i]) != CheckState.Unchecked) erg.Add(i);
            }
            return erg;
        }
    }

    /// <summary>Ob der Eintrag an der Stelle angekreuzt ist.</summary>
    /// <param name="index">Die Stelle des Eintrags.</param>
    public bool GetItemChecked(int index) => GetItemCheckState(index) != CheckState.Unchecked;

    /// <summary>Kreuzt den Eintrag an der Stelle an oder ab.</summary>
    /// <param name="index">Die Stelle des Eintrags.</param>
    /// <param name="angekreuzt">Ob er angekreuzt ist.</param>
    public void SetItemChecked(int index, bool angekreuzt)
        => SetItemCheckState(index, angekreuzt ? CheckState.Checked : CheckState.Unchecked);

    /// <summary>Der Zustand des Eintrags an der Stelle.</summary>
    /// <param name="index">Die Stelle des Eintrags.</param>
    /// <exception cref="ArgumentOutOfRangeException">Der Eintrag liegt nicht
    /// an dieser Stelle.</exception>
    public CheckState GetItemCheckState(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Items.Count);
        return Zustand(Items[index]);
    }

    /// <summary>Setzt den Zustand des Eintrags an der Stelle; das Ereignis
    /// entsteht.</summary>
    /// <param name="index">Die Stelle des Eintrags.</param>
    /// <param name="zustand">Der neue Zustand.</param>
    /// <exception cref="ArgumentOutOfRangeException">Der Eintrag liegt nicht
    /// an dieser Stelle, oder der Zustand ist unbekannt.</exception>
    public void SetItemCheckState(int index, CheckState zustand)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, Items.Count);
        if (!(zustand >= CheckState.Unchecked && zustand <= CheckState.Indeterminate))
            throw new ArgumentOutOfRangeException(nameof(zustand));
        object eintrag = Items[index];
        CheckState alt = Zustand(eintrag);
        ItemCheckEventArgs e = new ItemCheckEventArgs(index, zustand, alt);
        ItemCheck?.Invoke(this, e);
        // Der Verteiler darf den Zustand ändern; ein unbekannter Zustand wirkt
        // wie keine Änderung.
        CheckState neu = e.NewValue < CheckState.Unchecked || e.NewValue > CheckState.Indeterminate
            ? alt : e.NewValue;
        if (neu == alt) return;     // nichts hat sich geändert
        if (neu == CheckState.Unchecked) _zustand.Remove(eintrag ?? Leer);
        else _zustand[eintrag ?? Leer] = neu;
        // Angezeigt wird es unmittelbar, nicht erst beim nächsten Vorbereiten
        // des Eintrags.
        CheckedListBoxItem anzeige = ItemContainerGenerator.ContainerFromIndex(IndexInAnzeige(eintrag))
            as CheckedListBoxItem;
        anzeige?.ZeigeZustand(neu);
    }

    /// <summary>Der Zustand des Eintrags; wer keinen hat, ist nicht
    /// angekreuzt.</summary>
    CheckState Zustand(object item)
        => _zustand.GetValueOrDefault(item ?? Leer);

    /// <summary>Schaltet den Eintrag um: ein angekreuzter wird abgewählt,
    /// jeder andere angekreuzt.</summary>
    void Schalte(int index)
        => SetItemCheckState(index,
            GetItemCheckState(index) == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked);

    /// <summary>Der Baustein der Liste: der Eintrag mit Kästchen.</summary>
    protected override UIElement GetContainerForItemOverride()
        => new CheckedListBoxItem();

    /// <summary>Ein solcher Eintrag <i>ist</i> ein Eintrag.</summary>
    protected override bool IsItemItsOwnContainerOverride(object item)
        => item is CheckedListBoxItem;

    /// <summary>Zeigt dem Eintrag an, ob er angekreuzt ist.</summary>
    protected override void PrepareContainerForItemOverride(UIElement container, object item)
    {
        base.PrepareContainerForItemOverride(container, item);
        if (container is CheckedListBoxItem eintrag) eintrag.ZeigeZustand(Zustand(item));
    }

    /// <summary>Greift die Änderung des Bestandes auf: der Zustand der
    /// Einträge, die nicht mehr in der Liste sind, vergeht.</summary>
    /// <param name="e">Die Änderung des Bestandes.</param>
    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        base.OnItemsChanged(e);
        // Beim Hinzufügen geht kein Eintrag verloren.
        if (_zustand.Count == 0 || e.Action == NotifyCollectionChangedAction.Add) return;
        HashSet<object> noch = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (object eintrag in Items) noch.Add(eintrag ?? Leer);
        foreach (object vorhanden in _zustand.Keys.ToList())
        {
            if (!noch.Contains(vorhanden)) _zustand.Remove(vorhanden);
        }
    }

    /// <summary>Der Anklick des Zeigers: trifft er den Kästchenbereich, ist
    /// der Eintrag schon ausgewählt oder will <see cref="CheckOnClick"/> es so,
    /// schaltet er den Eintrag um.</summary>
    /// <param name="e">Der Anklick.</param>
    private void VorDruck(PointerEventArgs e)
    {
        if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links || e.Modifikatoren != ModifierKeys.None) return;
        CheckedListBoxItem eintrag = null;
        for (Visual v = e.Source as Visual; v != null && !ReferenceEquals(v, this); v = v.VisualParent)
        {
            if (v is CheckedListBoxItem gefunden) { eintrag = gefunden; break; }
        }
        if (eintrag == null) return;
        int index = ItemContainerGenerator.IndexFromContainer(eintrag);
        if (index < 0) return;

        // Das Ereignis bleibt unbehandelt: die Auswahl der Zeile übernimmt
        // weiterhin die Liste.
        if (e.PositionIn(eintrag).X < KaestchenBreite || CheckOnClick || eintrag.IsSelected)
            Schalte(index);
    }

    /// <summary>Die Leertaste schaltet den Eintrag mit dem Fokus.</summary>
    /// <param name="e">Der Tastendruck.</param>
    private void VorTaste(KeyEventArgs e)
    {
        if (e.Handled || e.Key != Key.Space || e.Modifikatoren != ModifierKeys.None) return;
        int index = FokusIndex;
        if (index < 0 || index >= Items.Count) return;
        Schalte(index);
        e.Handled = true;
    }
}

/// <summary>Ein Eintrag der <see cref="CheckedListBox"/>: sein Kästchen zeigt
/// den Zustand seines Eintrags an und beantwortet den Anklick nicht selbst; die
/// Liste führt beides.</summary>
/// <remarks>
///   <para>Das Kästchen ist eine gewöhnliche <see cref="CheckBox"/> mit drei
///   Zuständen. Es ist weder trefffähig noch fokussierbar; den Zustand setzt
///   die Liste über <see cref="ZeigeZustand"/>.</para>
/// </remarks>
public class CheckedListBoxItem : ListBoxItem
{
    /// <summary>Das Kästchen, sobald die Vorlage gebaut ist.</summary>
    private CheckBox _kaestchen;

    /// <summary>Trägt den Zustand ab, den <see cref="ZeigeZustand"/> entgegengenommen
    /// hat, auch wenn das Kästchen zur Zeit nicht da ist.</summary>
    private CheckState _zustand;

    /// <summary>Legt den Eintrag an; die Automation kann ihn umschalten.</summary>
    public CheckedListBoxItem()
    {
        Automation.Aktionen |= AutomationAktionen.Umschalten;
    }

    private static readonly ControlTemplate Standard = ControlTemplate.Fuer<CheckedListBoxItem>(
        (eintrag, k) => eintrag.Baue(k));

    /// <summary>Stellt das Kästchen neben den Eintrag.</summary>
    protected override ControlTemplate StandardVorlage => Standard;

    /// <summary>Der angezeigte Zustand des Eintrags.</summary>
    public CheckState CheckState => _zustand;

    /// <summary>Baut die Aufteilung und trägt den bereits bekannten Zustand
    /// in das Kästchen.</summary>
    /// <param name="k">Der Vorlagenkontext der Baustelle.</param>
    /// <returns>Die gebaute Aufteilung.</returns>
    private Border Baue(VorlagenKontext k)
    {
        // Das Kästchen bekommt keinen Anklick und keinen Fokus; beides
        // bedient die Liste.
        _kaestchen = new CheckBox { IsThreeState = true, IsHitTestVisible = false, Focusable = false, IsTabStop = false,
            VerticalAlignment = VerticalAlignment.Center, Width = CheckedListBox.KaestchenBreite };
        ZeigeZustand(_zustand);
        DockPanel anordnung = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_kaestchen, Dock.Left);
        anordnung.Children.Add(_kaestchen);
        anordnung.Children.Add(ContentControl.Darsteller(k));
        Border rand = new Border { Child = anordnung };
        // Der Hintergrund folgt dem des Eintrags.
        k.Binde(rand, Border.BackgroundProperty, BackgroundProperty);
        return rand;
    }

    /// <summary>Hält das Kästchen, den Zustand am Eintrag und die Automation
    /// im Gleichschritt.</summary>
    /// <param name="zustand">Der Zustand.</param>
    internal void ZeigeZustand(CheckState zustand)
    {
        _zustand = zustand;
        if (_kaestchen != null)
            _kaestchen.IsChecked = zustand == CheckState.Unchecked ? false
                                 : zustand == CheckState.Checked   ? true
                                 : null;
        // Für die Automation werden nur die Kreuz-Anteile ersetzt; die übrigen
        // Zustände bleiben unangetastet.
        AutomationDaten daten = Automation;
        daten.Zustand = (daten.Zustand & ~(AutomationZustand.Angekreuzt | AutomationZustand.Unbestimmt))
                      | (zustand switch
                      {
                          CheckState.Indeterminate => AutomationZustand.Unbestimmt,
                          CheckState.Checked       => AutomationZustand.Angekreuzt,
                          _                        => AutomationZustand.Keiner,
                      });
    }
}
