using Wellavik.UI.Automation;
using Wellavik.UI.Controls;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein Eintrag der <see cref="CollectionView"/>.
/// </summary>
/// <remarks><para>
/// Das <see cref="ContentControl"/> hält die Daten und findet sein Aussehen aus der <see cref="DataTemplate"/> seines Besitzers.
/// </para></remarks>
public sealed class CollectionViewItem : ContentControl
{
    public static readonly WellavikProperty<bool> IsSelectedProperty =
        WellavikProperty.Register<CollectionViewItem, bool>(nameof(IsSelected),
            new PropertyMetadata<bool>(false)
            {
                Geaendert = (o, _, neu) =>
                {
                    var e = (CollectionViewItem)o;
                    // Only the Ausgewaehlt flag is switched; any other automation state bits stay
                    // as they are.
                    e.Automation.Zustand = neu ? e.Automation.Zustand | AutomationZustand.Ausgewaehlt : e.Automation.Zustand & ~AutomationZustand.Ausgewaehlt;
                    // The background is recomputed on every selection change, so it always follows
                    // IsSelected.
                    e.Faerbe();
                },
            });

    ///<summary>Erzeugt ein neues Element vom Typ <see cref="CollectionViewItem"/>.</summary>
    internal CollectionViewItem(CollectionView besitzer)
    {
        Besitzer = besitzer;
        Automation.Rolle = AutomationRolle.Listeneintrag;
        Automation.Aktionen = AutomationAktionen.Auswaehlen;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Sets the unselected background at creation, because the change callback runs only when
        // IsSelected moves away from its default false.
        Faerbe();

        // Each new DataContext resets template, content, role and selection, so an item handed
        // different data shows that data consistently.
        this.Abonniere(DataContextProperty, (o, _, neu) => ((CollectionViewItem)o).Zeige(neu));
    }

    internal CollectionView Besitzer { get; }

    /// <summary>Wahr, wenn der Eintrag gewählt ist.</summary>
    public bool IsSelected
    {
        get => GetValue<bool>(IsSelectedProperty);
        internal set => SetValue(IsSelectedProperty, value);
    }

    /// <summary>Wahr, wenn er die Überschrift einer Gruppe ist.</summary>
    public bool IsGroupHeader { get; private set; }

    /// <summary>Wahr, wenn er der Abschluss einer Gruppe ist.</summary>
    public bool IsGroupFooter { get; private set; }

    // die Daten sind entweder ein Eintrag oder ein Gruppenteil;
    // dieser zeigt seine Gruppe mit der Vorlage der Überschrift oder des Abschlusses.
    internal void Zeige(object? daten)
    {
        var gruppe = daten as Gruppenteil;
        var kopf = gruppe?.Kopf ?? false;
        // A Gruppenteil with Kopf false is a footer; plain data is neither header nor footer.
        var fuss = gruppe is not null && !gruppe.Kopf;
        IsGroupHeader = kopf;
        IsGroupFooter = fuss;

        ContentTemplate = gruppe is null ? Besitzer?.ItemTemplate
            : gruppe.Kopf ? Besitzer?.GroupHeaderTemplate : Besitzer?.GroupFooterTemplate;
        Content = gruppe is null ? daten : gruppe.Gruppe;
        Automation.Rolle = gruppe is null ? AutomationRolle.Listeneintrag : AutomationRolle.Text;
        // Selection is looked up with the raw daten, so for a group part the Gruppenteil itself is
        // passed, not its group.
        IsSelected = Besitzer?.IstAusgewaehlt(daten) ?? false;
    }

    protected override ControlTemplate? StandardVorlage => Standard;

    // gleiches Gehäuse wie beim ListBoxItem
    static readonly ControlTemplate Standard = ControlTemplate.Fuer<ContentControl>(
        (_, k) => ListBoxItem.Zeile(k));

    static readonly SolidColorBrush Gewaehlt = new(Color.FromArgb(0x40, 0x00, 0x78, 0xD7));

    /// <summary>
    /// Uses the fixed translucent brush when the theme has no pressed-surface resource; it is set
    /// at Stil precedence.
    /// </summary>
    private void Faerbe() => SetValue(BackgroundProperty, IsSelected ? (FindResource<Brush>(Themes.ThemeFarben.FlaecheGedrueckt) ?? Gewaehlt) : ListBoxItem.Durchsichtig, Vorrang.Stil);

    static CollectionViewItem()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(CollectionViewItem), UIElement.PointerPressedEvent,
            (s, e) =>
            {
                // Only an unhandled left-button press selects the item; marking it handled keeps
                // later handlers that check Handled from acting on it again.
                if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links) return;
                var it = (CollectionViewItem)s;
                it.Besitzer?.Geklickt(it);
                e.Handled = true;
            }, false);
    }
}
