using System;
using System.Collections.Generic;
using System.Linq;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Layout;
using Wellavik.UI.Media;
using Wellavik.UI.Themes;

namespace Wellavik.UI.Controls;

/// <summary>
/// Ein auswählbarer Eintrag einer <see cref="ListBox"/> – mit eigenem Bildschirm-Teilnehmer.
/// </summary>
public class ListBoxItem : ContentControl
{
    /// <summary>
    /// Die durchsichtige Vorgabe-Füllung, damit der Eintrag auch ohne eigene Füllung Treffer bekommt.
    /// </summary>
    internal static readonly SolidColorBrush Durchsichtig = new(Color.FromArgb(0, 255, 255, 255));

    /// <summary>
    /// Die vorgegebene Haut – ein Rahmen mit der Füllung um den Inhalt.
    /// </summary>
    private static readonly ControlTemplate Standard =
        ControlTemplate.Fuer<ContentControl>(static (_, k) => Zeile(k));

    /// <summary>Meldet Klicks und Fokus des Eintrags an seine Liste.</summary>
    static ListBoxItem()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(
            typeof(ListBoxItem), UIElement.PointerPressedEvent,
            static (s, e) =>
            {
                if (e.Handled ||
                    e.GeaenderteTaste is not (ZeigerTasten.Links or ZeigerTasten.Rechts))
                    return;
                if (ItemsControl.ItemsControlFromItemContainer((ListBoxItem)s) is ListBox { } liste)
                {
                    liste.Geklickt(((ListBoxItem)s), e);
                    // nur der Linksklick endet hier, der Rechtsklick steigt weiter auf
                    if (e.GeaenderteTaste == ZeigerTasten.Links)
                        e.Handled = true;
                }
            });
        EventManager.RegisterClassHandler<RoutedEventArgs>(
            typeof(ListBoxItem), UIElement.GotFocusEvent,
            static (s, e) =>
            {
                if (s == e.Source && ItemsControl.ItemsControlFromItemContainer((ListBoxItem)s) is ListBox { } liste)
                    liste.ContainerFokussiert((ListBoxItem)s);
            });
    }

    public ListBoxItem()
    {
        // anklickbar auch ohne eigene Füllung
        if (Background == null)
            SetValue(BackgroundProperty, Durchsichtig, Vorrang.Vorgabe);

        Automation.Rolle = AutomationRolle.Listeneintrag;
        Automation.Aktionen = AutomationAktionen.Auswaehlen;
        Abonniere(Selector.IsSelectedProperty, static (o, _, neu) =>
        {
            AutomationDaten d = ((UIElement)o).Automation;
            d.Zustand = (AutomationZustand)((ushort)d.Zustand & ~(ushort)AutomationZustand.Ausgewaehlt |
                (neu ? (ushort)AutomationZustand.Ausgewaehlt : 0));
        });
    }

    /// <summary>Ob dieser Eintrag in der <see cref="ListBox"/> gewählt ist.</summary>
    public bool IsSelected
    {
        get => GetValue(Selector.IsSelectedProperty);
        set => SetValue(Selector.IsSelectedProperty, value);
    }

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new SelectorItemAutomationPeer(this);

    /// <inheritdoc/>
    protected override ControlTemplate StandardVorlage => Standard;

    public static Border Zeile(VorlagenKontext k)
    {
        ArgumentNullException.ThrowIfNull(k);

        Border e = new() { Child = Darsteller(k) };

        k.Binde(e, Border.BackgroundProperty, BackgroundProperty);
        return e;
    }
}

/// <summary>Die Einträge, die auf die Reise gehen sollen, samt ihrer Herkunft.</summary>
public sealed class ListenEintraege
{
    /// <summary>Die gezogenen Einträge in der Reihenfolge der Liste.</summary>
    public IReadOnlyList<object> Eintraege { get; }

    /// <summary>Das Element, aus dem gezogen wurde.</summary>
    public UIElement Quelle { get; }

    private readonly Dictionary<object, System.Collections.IList> _herkunft = new(System.Collections.Generic.ReferenceEqualityComparer.Instance);

    internal ListenEintraege(
        UIElement quelle, IReadOnlyList<object> eintraege, Func<object, System.Collections.IList?> herkunft)
    {
        Quelle = quelle;
        Eintraege = eintraege;
        foreach (object eintrag in eintraege)
            if (herkunft(eintrag) is { } liste)
                _herkunft[eintrag] = liste;
    }

    internal System.Collections.IList? HerkunftVon(object eintrag) =>
        _herkunft.GetValueOrDefault(eintrag);
}

/// <summary>
/// Was an listenähnlichen Ziehen-ablegen-Gegenständen mehrfach vorkommt.
/// </summary>
internal static class Listenziehen
{
    /// <summary>Höchstzahl der Einträge, die ein Zug mitnimmt.</summary>
    public const int MaxEintraege = 10_000;

    /// <summary>Das Format, unter dem die Einträge im Datenobjekt liegen.</summary>
    private const string Format = "Wellavik.Eintraege";

    /// <summary>Die Liste hinter einem <see cref="ItemsControl"/>, wenn sie sich ändern lässt, sonst <c>null</c>.</summary>
    public static System.Collections.IList? Veraenderbar(ItemsControl control)
    {
        if (control.ItemsSource is { } quelle)
        {
            System.Collections.IList? liste = quelle as System.Collections.IList;
            return liste != null && !liste.IsReadOnly && !liste.IsFixedSize ? liste : null;
        }
        return control.Items;
    }

    /// <summary>Die Liste, wenn sie sich ändern lässt, sonst <c>null</c>.</summary>
    public static System.Collections.IList? Veraenderbar(object? liste) =>
        liste is System.Collections.IList { IsReadOnly: false, IsFixedSize: false } l ? l : null;

    /// <summary>
    /// Packt die Einträge samt ihrem Text in ein ziehbares Datenobjekt.
    /// </summary>
    public static DataObject Daten(ListenEintraege eintraege, string? text = null)
    {
        DataObject daten = new();
        daten.SetData(Format, eintraege);
        daten.SetText(text ?? string.Join("\r\n", eintraege.Eintraege.Select(static e => e?.ToString() ?? "")));
        return daten;
    }

    /// <summary>Die Einträge eines Zugs aus einer Liste, sonst <c>null</c>.</summary>
    public static ListenEintraege? Eintraege(DragEventArgs e)
    {
        return e.Data.GetData(Format) as ListenEintraege;
    }

    /// <summary>
    /// Fügt die Einträge an der Stelle <paramref name="index"/> in <paramref name="ziel"/> ein; beim
    /// Verschieben werden sie vorher aus ihrer Herkunft entfernt.
    /// </summary>
    public static bool Lege(System.Collections.IList ziel, int index, ListenEintraege daten, bool verschieben)
    {
        try
        {
            if (verschieben)
            {
                foreach (object eintrag in daten.Eintraege)
                    if (daten.HerkunftVon(eintrag) is { } quelle && Stelle(quelle, eintrag) is var j and >= 0)
                    {
                        // in derselben Liste rückt die Einfügestelle nach vorn
                        if (ReferenceEquals(quelle, ziel) && j < index) index--;
                        quelle.RemoveAt(j);
                    }
            }
            index = Math.Clamp(index, 0, ziel.Count);
            foreach (object eintrag in daten.Eintraege)
                ziel.Insert(index++, eintrag);
            return true;
        }
        catch (Exception ausnahme) when (Anwendung.Melde(ausnahme)) { return false; }
    }

    /// <summary>Die erste Stelle, an der eintrag in liste vorkommt, sonst <c>-1</c>.</summary>
    public static int Stelle(System.Collections.IList liste, object eintrag)
    {
        // zuerst dieselbe Instanz
        for (int i = 0; i < liste.Count; i++)
            if (ReferenceEquals(liste[i], eintrag)) return i;
        return liste.IndexOf(eintrag);         // sonst ein gleicher Eintrag
    }

    /// <summary>Wandelt einen Punkt aus <paramref name="element"/>s lokalem System in das der Wurzel.</summary>
    public static Point ZuWurzel(Visual element, Point punkt)
    {
        Matrix m = Matrix.Identity;
        int tiefe = 0;
        for (Visual? v = element; v != null && tiefe < WellavikObject.MaxBaumTiefe; v = v.VisualParent, tiefe++)
            m *= v.LokalZuEltern;
        return m.Transform(punkt);
    }
}

/// <summary>
/// Eine dünne Linie in der <see cref="OverlayEbene"/>, die beim Ziehen die Einfügestelle zeigt.
/// </summary>
internal sealed class Ablagemarke
{
    /// <summary>Der Eintrag in der Overlay-Ebene, sobald es einen gibt.</summary>
    private OverlayEintrag? _eintrag;

    /// <summary>Zeigt die Marke waagrecht ab <c>links</c>/<c>oben</c> in <c>besitzer</c>, <c>breite</c> lang und <c>dicke</c> hoch.</summary>
    public void Zeige(FrameworkElement besitzer, double links, double oben, double breite, double dicke = 2)
    {
        OverlayEbene? ebene = OverlayEbene.Von(besitzer);
        if (ebene == null) return;

        if (_eintrag == null || _eintrag.Besitzer != besitzer)
        {
            Verberge();
            _eintrag = new OverlayEintrag(besitzer) { IsHitTestVisible = false };
        }

        _linie.Background = besitzer.FindResource<Brush>(ThemeFarben.Akzent) ?? Vorgabe;
        _linie.Width = Math.Max(0d, breite);
        _linie.Height = dicke;
        _eintrag.Child ??= _linie;
        _eintrag.Lage = Listenziehen.ZuWurzel(besitzer, new Point(links, oben - dicke / 2));
        if (!_eintrag.IstOffen) ebene.Oeffne(_eintrag);
    }

    /// <summary>Nimmt die Marke aus der Overlay-Ebene.</summary>
    public void Verberge()
    {
        if (_eintrag is { IstOffen: true } e && OverlayEbene.Von(e) is { } ebene)
            ebene.Schliesse(e);
    }

    private readonly Border _linie = new() { IsHitTestVisible = false };
    private static readonly SolidColorBrush Vorgabe = new(Color.FromRgb(0x00, 0x78, 0xD7));
}

/// <summary>
/// Erkennt, wann aus einem Druck ein Zug wird.
/// </summary>
internal sealed class Ziehbeginn
{
    /// <summary>Wo gedrückt wurde.</summary>
    private Point _start;

    /// <summary>Ob ein Druck aussteht.</summary>
    private bool _gedrueckt;

    /// <summary>Merkt sich einen Druck an der Lage <c>lage</c>.</summary>
    public void Druck(Point lage) { _start = lage; _gedrueckt = true; }

    /// <summary>Vergisst den Druck.</summary>
    public void Los() => _gedrueckt = false;

    /// <summary>Ob ein Druck aussteht.</summary>
    public bool Gedrueckt => _gedrueckt;

    /// <summary>Ob sich der Zeiger seit dem Druck weit genug bewegt hat, um einen Zug zu
    /// beginnen; danach gilt der Druck als verbraucht.</summary>
    public bool Ueberschritten(Point lage)
    {
        if (!_gedrueckt) return false;
        if (Math.Abs(lage.X - _start.X) < 4d
            && Math.Abs(lage.Y - _start.Y) < 4d) return false;
        _gedrueckt = false;
        return true;
    }
}
