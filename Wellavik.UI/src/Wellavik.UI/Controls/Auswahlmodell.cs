using System.Collections;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>
/// Das gemeinsame Auswahlmodell für die mehrzeiligen Steuerelemente.
/// <para>
/// Es führt Auswahl, aktuellen Eintrag und Eingabemarke für Maus und Tastatur. Sein Verhalten
/// ändert sich nur über die Auswahlart (<see cref="Modus"/>). Es rechnet nicht mit
/// Oberflächenkoordinaten und zeichnet nichts.
/// </para>
/// <para>
/// Jede Veränderung läuft in einem Abschnitt (<see cref="Aktion"/>). Wirft ein Schritt, wird
/// der Zustand vor dem Abschnitt wiederhergestellt und die Ausnahme gemeldet; sonst erfährt
/// <see cref="Geaendert"/> die hinzugekommenen und die entfernten Elemente.
/// </para>
/// </summary>
public sealed class Auswahlmodell
{
    private readonly List<object> _liste = new();
    private readonly HashSet<object> _menge = new();
    private readonly Func<int> _anzahl;
    private readonly Func<int, object> _element;
    private readonly int _thread = Environment.CurrentManagedThreadId;

    // Abgewählte Elemente, die noch aus _liste zu entfernen sind (siehe Verdichte).
    private HashSet<object>? _geloescht;

    private SelectionMode _modus;
    private List<object>? _hinzu;
    private List<object>? _weg;
    private HashSet<object>? _hinzuMenge;
    private HashSet<object>? _wegMenge;
    private List<(object Element, bool War, bool Wiederhergestellt)>? _journal;

    /// <summary>
    /// Erstellt das Auswahlmodell.
    /// <para>
    /// <paramref name="anzahl"/> liefert die Anzahl der Einträge,
    /// <paramref name="element"/> das Element an einem Index.
    /// </para>
    /// </summary>
    public Auswahlmodell(Func<int> anzahl, Func<int, object> element)
    {
        _anzahl = anzahl ?? throw new ArgumentNullException(nameof(anzahl));
        _element = element ?? throw new ArgumentNullException(nameof(element));
    }

    /// <summary>Der aktuelle Eintrag, oder -1.</summary>
    public int Aktuell { get; private set; } = -1;

    /// <summary>Die Eingabemarke der Bereichsauswahl.</summary>
    public int Anker { get; private set; } = -1;

    /// <summary>Der Index des zuletzt einzeln gewählten Eintrags, oder -1.</summary>
    public int ZuletztGewaehlt { get; private set; } = -1;

    /// <summary>
    /// Tritt nach einer Veränderung der Auswahl ein, mit den hinzugekommenen und den
    /// entfernten Elementen.
    /// </summary>
    public event Action<IReadOnlyList<object>, IReadOnlyList<object>>? Geaendert;

    // ==== Zustand ================================================================

    /// <summary>
    /// Die gerade eingetragene Auswahlart.
    /// Beim Wechsel zu <see cref="SelectionMode.Single"/> bleibt nur das erste ausgewählte Element.
    /// </summary>
    public SelectionMode Modus
    {
        get => _modus;
        set
        {
            if((uint)value > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            Pruefe();
            _modus = value;
            if(value == SelectionMode.Single && _menge.Count > 1)
            {
                Aktion(
                    () =>
                    {
                        var erster = Ausgewaehlt[0];
                        Setze(erster, -1);
                    }
                );
            }
        }
    }

    /// <summary>
    /// Die ausgewählten Elemente, in der Reihenfolge, in der sie ausgewählt wurden.
    /// </summary>
    public IReadOnlyList<object> Ausgewaehlt
    {
        get
        {
            Pruefe();
            Verdichte();
            return _liste;
        }
    }

    /// <summary>Prüft, ob das Element ausgewählt ist.</summary>
    public bool IstAusgewaehlt(object element)
    {
        Pruefe();
        return _menge.Contains(element);
    }

    // ==== Eingabe ================================================================

    /// <summary>
    /// Ein Klick auf den Eintrag an <paramref name="index"/>, mit den gedrückten Umschalttasten.
    /// </summary>
    public void Klicke(int index, ModifierKeys mod)
    {
        Pruefe();
        if(!Gueltig(index))
        {
            return;
        }
        var strg = (mod & ModifierKeys.Control) != 0;
        var umschalt = (mod & ModifierKeys.Shift) != 0;
        Aktion(
            () =>
            {
                var element = _element(index);
                switch(_modus)
                {
                    case SelectionMode.Single:
                        if(strg && _menge.Contains(element))
                        {
                            Lass(element);
                        }
                        else
                        {
                            Setze(element, index);
                        }
                        break;
                    case SelectionMode.Multiple:
                        Schalte(element, index);
                        break;
                    default:
                        if(umschalt && Anker >= 0)
                        {
                            Bereich(Anker, index, strg);
                        }
                        else if(strg)
                        {
                            Schalte(element, index);
                        }
                        else
                        {
                            Setze(element, index);
                        }
                        break;
                }
                Aktuell = index;
                if(!umschalt || Anker < 0 || _modus != SelectionMode.Extended)
                {
                    Anker = index;
                }
            }
        );
    }

    /// <summary>
    /// Bewegt den aktuellen Eintrag mit der Tastatur nach <paramref name="index"/> und
    /// wählt je nach Auswahlart und Umschalttasten mit.
    /// </summary>
    public void Navigiere(int index, ModifierKeys mod)
    {
        Pruefe();
        var anzahl = _anzahl();
        if(anzahl <= 0)
        {
            return;
        }
        index = Math.Clamp(index, 0, anzahl - 1);
        var strg = (mod & ModifierKeys.Control) != 0;
        var umschalt = (mod & ModifierKeys.Shift) != 0;
        Aktion(() =>
        {
            Aktuell = index;
            switch(_modus)
            {
                case SelectionMode.Single:
                    Setze(_element(index), index);
                    Anker = index;
                    break;
                case SelectionMode.Multiple:
                    if(!umschalt)
                    {
                        Anker = index;
                    }
                    break;
                default:
                    if(umschalt && Anker >= 0)
                    {
                        Bereich(Anker, index, strg);
                    }
                    else if(!strg)
                    {
                        Setze(_element(index), index);
                        Anker = index;
                    }
                    break;
            }
        }
        );
    }

    /// <summary>
    /// Die Leertaste: schaltet den aktuellen Eintrag um (Mehrfachauswahl, oder erweiterte Auswahl
    /// mit Strg) oder wählt ihn allein aus.
    /// </summary>
    public void Leertaste(ModifierKeys mod)
    {
        Pruefe();
        var index = Aktuell;
        if(!Gueltig(index))
        {
            return;
        }
        var strg = (mod & ModifierKeys.Control) != 0;
        Aktion(
            () =>
            {
                var element = _element(index);
                if(_modus == SelectionMode.Multiple || (_modus == SelectionMode.Extended && strg))
                {
                    Schalte(element, index);
                }
                else
                {
                    Setze(element, index);
                }
                Anker = index;
            }
        );
    }

    /// <summary>Wählt alle Einträge aus (nicht bei Einzelauswahl).</summary>
    public void AlleAuswaehlen()
    {
        Pruefe();
        if(_modus == SelectionMode.Single)
        {
            return;
        }

        var anzahl = _anzahl();
        if(anzahl <= 0)
        {
            return;
        }
        Aktion(() => Bereich(0, anzahl - 1, false));
    }

    /// <summary>
    /// Setzt den aktuellen Eintrag, ohne die Auswahl zu ändern; ein ungültiger Index ergibt -1.
    /// </summary>
    public void SetzeAktuell(int index)
    {
        Pruefe();
        Aktuell = Gueltig(index) ? index : -1;
    }

    /// <summary>
    /// Setzt die Eingabemarke, ohne einen Eintrag auszuwählen; ein ungültiger Index ergibt -1.
    /// </summary>
    public void SetzeAnker(int index)
    {
        Pruefe();
        Anker = Gueltig(index) ? index : -1;
    }

    /// <summary>
    /// Wählt allein das Element aus. Ist <paramref name="index"/> gültig, werden auch der
    /// aktuelle Eintrag und die Eingabemarke dorthin gesetzt.
    /// </summary>
    public void Waehle(object element, int index = -1)
    {
        Aktion(() => Setze(element, index));
        if(!Gueltig(index))
        {
            return;
        }
        Aktuell = index;
        Anker = index;
    }

    /// <summary>Fügt das Element zur Auswahl hinzu (bei Einzelauswahl ersetzt es sie).</summary>
    public void Fuege(object element)
    {
        if(_modus == SelectionMode.Single)
        {
            Waehle(element);
            return;
        }
        Aktion(() => Nimm(element));
    }

    /// <summary>Entfernt das Element aus der Auswahl.</summary>
    public void Entferne(object element) => Aktion(() => Lass(element));

    /// <summary>Hebt die Auswahl auf.</summary>
    public void Leere() => Aktion(() => Ersetze(null, 0, -1, false));

    /// <summary>
    /// Passt aktuellen Eintrag, Eingabemarke und zuletzt gewählten Eintrag an, wenn ab
    /// <paramref name="ab"/> <paramref name="anzahl"/> Einträge eingefügt (positiv) oder
    /// entfernt (negativ) wurden.
    /// </summary>
    public void Verschiebe(int ab, int anzahl)
    {
        int Neu(int i)
        {
            if(i < ab)
            {
                return i;
            }
            if(anzahl >= 0)
            {
                return i + anzahl;
            }
            if(i >= ab - anzahl)
            {
                return i + anzahl;
            }
            return ab - 1;
        }

        Pruefe();
        Aktuell = Neu(Aktuell);
        Anker = Neu(Anker);
        ZuletztGewaehlt = Neu(ZuletztGewaehlt);
    }

    /// <summary>
    /// Entfernt aus der Auswahl jedes Element, für das <paramref name="nochDa"/> <c>false</c>
    /// liefert. Ist die Auswahl danach leer, wird der von <paramref name="ersatz"/> gelieferte
    /// Index ausgewählt, sofern er gültig ist.
    /// </summary>
    public void Bereinige(Func<object, bool> nochDa, Func<int>? ersatz = null)
    {
        ArgumentNullException.ThrowIfNull(nochDa);
        Pruefe();
        Aktion(
            () =>
            {
                Begrenze();
                ZuletztGewaehlt = -1;
                for(var i = 0; i < _liste.Count; i++)
                {
                    if(_menge.Contains(_liste[i]) && !nochDa(_liste[i]))
                    {
                        Lass(_liste[i]);
                    }
                }
                WaehleErsatz(ersatz);
            }
        );
    }

    private void WaehleErsatz(Func<int>? ersatz)
    {
        if(_menge.Count == 0 && ersatz != null)
        {
            var e = ersatz();
            if(Gueltig(e))
            {
                Setze(_element(e), e);
            }
        }
    }

    /// <summary>
    /// Wie <see cref="Bereinige(Func{object, bool}, Func{int})"/>, prüft aber nur die
    /// <paramref name="kandidaten"/>.
    /// </summary>
    public void Bereinige(IEnumerable? kandidaten, Func<object, bool> nochDa, Func<int>? ersatz = null)
    {
        ArgumentNullException.ThrowIfNull(nochDa);
        Pruefe();
        Aktion(() =>
        {
            Begrenze();
            if(kandidaten != null)
            {
                foreach(var e in kandidaten)
                {
                    if(_menge.Contains(e) && !nochDa(e))
                    {
                        Lass(e);
                    }
                }
            }
            WaehleErsatz(ersatz);
        }
        );
    }

    private void Begrenze()
    {
        var anzahl = _anzahl();
        if(Aktuell >= anzahl)
        {
            Aktuell = anzahl - 1;
        }
        if(Anker >= anzahl)
        {
            Anker = anzahl - 1;
        }
        if(ZuletztGewaehlt >= anzahl)
        {
            ZuletztGewaehlt = -1;
        }
    }

    // ==== Intern ================================================================

    private bool Gueltig(int index) => index >= 0 && index < _anzahl();

    private void Pruefe()
    {
        if(Environment.CurrentManagedThreadId != _thread)
        {
            throw new InvalidOperationException(
                "Das Auswahlmodell gehört dem Thread, der es angelegt hat.");
        }
    }

    /// <summary>
    /// Entfernt die abgewählten Elemente aus der Liste.
    /// </summary>
    private void Verdichte()
    {
        var geloescht = _geloescht;
        if(geloescht is { Count: > 0 })
        {
            _liste.RemoveAll(geloescht.Contains);
            geloescht.Clear();
        }
    }

    // ==== Ein Veränderungsabschnitt ====

    /// <summary>
    /// Führt <paramref name="schritt"/> als Veränderungsabschnitt aus. Verschachtelte Aufrufe
    /// laufen im äußeren Abschnitt mit. Wirft der Schritt, wird der vorherige Zustand
    /// wiederhergestellt; sonst wird <see cref="Geaendert"/> ausgelöst, wenn sich etwas geändert hat.
    /// </summary>
    private void Aktion(Action schritt)
    {
        Pruefe();
        if(_hinzu != null)
        {
            schritt();
            return;
        }
        var hinzu = new List<object>();
        var hinzuMenge = new HashSet<object>();
        var weg = new List<object>();
        var wegMenge = new HashSet<object>();
        var journal = new List<(object, bool, bool)>();
        _hinzu = hinzu;
        _hinzuMenge = hinzuMenge;
        _weg = weg;
        _wegMenge = wegMenge;
        _journal = journal;
        var aktuell = Aktuell;
        var anker = Anker;
        var zuletzt = ZuletztGewaehlt;
        IReadOnlyList<object> hinzuZugang;
        IReadOnlyList<object> wegZugang;
        try
        {
            schritt();
            Verdichte();
            hinzuZugang = Fertig(_hinzu, _hinzuMenge);
            wegZugang = Fertig(_weg, _wegMenge);
        }
        catch(Exception ausnahme)
        {
            Zuruecknehmen();
            Aktuell = aktuell;
            Anker = anker;
            ZuletztGewaehlt = zuletzt;
            Beende();
            if(!Anwendung.MeldeAusnahme(ausnahme))
            {
                throw;
            }
            return;
        }
        Beende();
        if(hinzuZugang.Count > 0 || wegZugang.Count > 0)
        {
            Geaendert?.Invoke(hinzuZugang, wegZugang);
        }
    }

    private void Beende()
    {
        _hinzu = null;
        _hinzuMenge = null;
        _weg = null;
        _wegMenge = null;
        _journal = null;
    }

    // Liefert die Elemente der Liste, die noch in der Menge stehen, in der Reihenfolge der Liste.
    private static IReadOnlyList<object> Fertig(List<object> liste, HashSet<object> menge)
    {
        if(liste.Count == menge.Count)
        {
            return liste;
        }
        var erhalten = new List<object>(menge.Count);
        for(var i = 0; i < liste.Count; i++)
        {
            if(menge.Remove(liste[i]))
            {
                erhalten.Add(liste[i]);
            }
        }
        return erhalten;
    }

    /// <summary>
    /// Stellt die Auswahl vor Abschnittsbeginn wieder her, indem das Journal rückwärts
    /// abgearbeitet wird.
    /// </summary>
    private void Zuruecknehmen()
    {
        for(var i = _journal!.Count - 1; i >= 0; i--)
        {
            var (element, war, wiederhergestellt) = _journal[i];
            try
            {
                if(war)
                {
                    _menge.Remove(element);
                    if(wiederhergestellt)
                    {
                        (_geloescht ??= new()).Add(element);
                    }
                    else
                    {
                        _liste.RemoveAt(_liste.Count - 1);
                    }
                }
                else
                {
                    _menge.Add(element);
                    _geloescht?.Remove(element);
                }
            }
            catch(Exception ausnahme)
            {
                Anwendung.MeldeAusnahme(ausnahme);
            }
        }
        try
        {
            Verdichte();
        }
        catch(Exception ausnahme)
        {
            Anwendung.MeldeAusnahme(ausnahme);
        }
    }

    // ==== Einzelne Veränderungen ====

    // Wählt allein das Element aus.
    private void Setze(object element, int index = -1)
    {
        ZuletztGewaehlt = index;
        if(_menge.Count == 1 && _menge.Contains(element))
        {
            return;
        }
        Ersetze(element, 0, -1, false, true);
    }

    // Wählt das Element ab, wenn es ausgewählt ist, sonst wählt es es aus.
    private void Schalte(object element, int index)
    {
        if(_menge.Contains(element))
        {
            Lass(element);
            return;
        }
        Nimm(element);
        ZuletztGewaehlt = index;
    }

    // Wählt den Bereich aus; ohne behalten wird alles andere abgewählt.
    private void Bereich(int von, int bis, bool behalten)
    {
        if(von > bis)
        {
            (von, bis) = (bis, von);
        }
        Ersetze(null, von, bis, behalten);
        ZuletztGewaehlt = -1;
    }

    /// <summary>
    /// Wählt das einzelne Element (wenn <paramref name="einzeln"/>) und die Einträge von
    /// <paramref name="von"/> bis <paramref name="bis"/> aus. Ohne <paramref name="behalten"/>
    /// wird jedes andere Element abgewählt.
    /// </summary>
    private void Ersetze(object? einzelnes, int von, int bis, bool behalten, bool einzeln = false)
    {
        if(!behalten)
        {
            var gemischt = new HashSet<object>();
            if(einzeln)
            {
                gemischt.Add(einzelnes!);
            }
            for(var i = von; i <= bis; i++)
            {
                gemischt.Add(_element(i));
            }
            for(var i = 0; i < _liste.Count; i++)
            {
                if(_menge.Contains(_liste[i]) && !gemischt.Contains(_liste[i]))
                {
                    Lass(_liste[i]);
                }
            }
        }
        if(einzeln)
        {
            Nimm(einzelnes!);
        }
        for(var i = von; i <= bis; i++)
        {
            Nimm(_element(i));
        }
    }

    /// <remarks>
    /// Fügt das Element ans Ende der Liste an, wenn es noch nicht ausgewählt ist. War es im
    /// selben Zug abgewählt und steht noch in der Liste, bleibt es an seiner Stelle.
    /// </remarks>
    private void Nimm(object element)
    {
        if(!_menge.Add(element))
        {
            return;
        }
        var wiederhergestellt = _geloescht != null && _geloescht.Remove(element);
        if(!wiederhergestellt)
        {
            _liste.Add(element);
        }
        _journal?.Add((element, true, wiederhergestellt));
        Vermerke(element, true);
    }

    private void Lass(object element)
    {
        if(!_menge.Remove(element))
        {
            return;
        }
        (_geloescht ??= new()).Add(element);
        _journal?.Add((element, false, false));
        Vermerke(element, false);
    }

    /// <summary>
    /// Vermerkt eine Änderung für <see cref="Geaendert"/>; hebt sie eine gegenteilige Änderung
    /// im selben Abschnitt auf, entfällt diese.
    /// </summary>
    private void Vermerke(object element, bool hinzu)
    {
        var (liste, menge, gegen) = hinzu ? (_hinzu!, _hinzuMenge!, _wegMenge!) : (_weg!, _wegMenge!, _hinzuMenge!);
        if(gegen.Remove(element))
        {
            return;
        }
        if(menge.Add(element))
        {
            liste.Add(element);
        }
    }
}
