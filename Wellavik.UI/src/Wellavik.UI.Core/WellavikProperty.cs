namespace Wellavik.UI;

/// <summary>Eine Eigenschaft, registriert auf genau einer Besitzerklasse unter einem Namen.</summary>
public abstract class WellavikProperty
{
    /// <summary>Die Zahl der bisher registrierten Eigenschaften; liefert die nächste Nummer.</summary>
    private static int _anzahl;

    /// <summary>Legt den Eintrag an, der die Werte dieser Eigenschaft für ein Objekt hält.</summary>
    internal abstract Wertspeicher NeuerSpeicher(WellavikObject objekt);

    /// <summary>Nimmt den Wert einer Stufe auf dem Objekt zurück.</summary>
    internal abstract void LoescheStufe(WellavikObject objekt, Vorrang stufe, int tiefe);

    /// <summary>Übernimmt den wirksamen Wert des Elternknotens in die Stufe „Geerbt“ des Kindes.</summary>
    internal abstract void UebernimmVon(WellavikObject? eltern, WellavikObject kind, int tiefe);

    /// <summary>Die Objektform für Beobachter (<see cref="WellavikObject.Abonniere(WellavikProperty, Action)"/>).</summary>
    internal abstract IDisposable Abonniere(WellavikObject objekt, Action geaendert);

    /// <summary>Der Typ der Werte dieser Eigenschaft.</summary>
    internal abstract Type Werttyp { get; }

    /// <summary>Liest den wirksamen Wert ohne Typangabe.</summary>
    internal abstract object? LiesAus(WellavikObject objekt);

    /// <summary>Setzt den lokalen Wert ohne Typangabe.</summary>
    internal abstract void SchreibeIn(WellavikObject objekt, object? wert);

    private protected WellavikProperty(string name, Type besitzer, bool inherits, bool angehaengt, bool nurLesbar)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
        OwnerType = besitzer;
        Inherits = inherits;
        IsAttached = angehaengt;
        IsReadOnly = nurLesbar;
        lock (Sperre)
        {
            if (!Registriert.TryAdd((besitzer, name), this))
                throw new ArgumentException($"Die Eigenschaft „{name}“ ist für {besitzer.Name} bereits registriert.", nameof(name));
            Index = _anzahl++;
            if (inherits)
                _vererbbare = [.. _vererbbare, this];
        }
    }

    /// <summary>Ob der wirksame Wert an die Kinder im Baum weitergegeben wird (WPFs <c>FrameworkPropertyMetadataOptions.Inherits</c>).</summary>
    public bool Inherits { get; }

    /// <summary>Ob die Eigenschaft angehängt ist (WPF <c>RegisterAttached</c>): sie wird auf Objekten gesetzt, die nicht vom Besitzertyp stammen, etwa <c>Grid.Column</c> auf einem Text.</summary>
    public bool IsAttached { get; }

    /// <summary>Ob die Eigenschaft nur lesbar ist: schreiben kann nur, wer den <see cref="WellavikPropertyKey{T}"/> hält.</summary>
    public bool IsReadOnly { get; }

    /// <summary>Der Besitzertyp der Eigenschaft.</summary>
    public Type OwnerType { get; }

    /// <summary>Der Name der Eigenschaft; wird zusammen mit dem Besitzertyp registriert und angezeigt.</summary>
    public string Name { get; }

    /// <summary>Die laufende Nummer der Registrierung; die Einträge eines Objekts sind nach ihr geordnet.</summary>
    public int Index { get; }

    /// <summary>Die Zahl aller registrierten Eigenschaften.</summary>
    public static int Anzahl => Volatile.Read(ref _anzahl);

    /// <summary>Die vererbbaren Eigenschaften in der Reihenfolge ihrer Registrierung.</summary>
    internal static WellavikProperty[] Vererbbare => Volatile.Read(ref _vererbbare);

    /// <summary>Registriert eine schreibbare, typisierte Eigenschaft auf dem Besitzertyp; ohne Metadaten gilt <c>default(TValue)</c> als Standardwert.</summary>
    /// <exception cref="ArgumentException">Der Name ist für den Besitzertyp schon vergeben.</exception>
    public static WellavikProperty<TValue> Register<TOwner, TValue>(string name, PropertyMetadata<TValue>? metadata = null) where TOwner : WellavikObject
        => new(name, typeof(TOwner), metadata ?? new PropertyMetadata<TValue>(), angehaengt: false, nurLesbar: false);

    /// <summary>Registriert eine schreibgeschützte Eigenschaft und liefert ihren Schreibschlüssel.</summary>
    public static WellavikPropertyKey<TValue> RegisterReadOnly<TOwner, TValue>(string name, PropertyMetadata<TValue>? metadata = null) where TOwner : WellavikObject
        => new(new WellavikProperty<TValue>(name, typeof(TOwner), metadata ?? new PropertyMetadata<TValue>(), angehaengt: false, nurLesbar: true));

    /// <summary>Registriert eine angehängte Eigenschaft: der Besitzertyp (etwa <c>Grid</c>) stellt sie bereit, gesetzt wird sie auf Objekten beliebiger anderer Typen.</summary>
    public static WellavikProperty<TValue> RegisterAttached<TOwner, TValue>(string name, PropertyMetadata<TValue>? metadata = null)
        => new(name, typeof(TOwner), metadata ?? new PropertyMetadata<TValue>(), angehaengt: true, nurLesbar: false);

    /// <summary>Registriert eine schreibgeschützte angehängte Eigenschaft; <see cref="RegisterAttached{TOwner, TValue}(string, PropertyMetadata{TValue})"/> und <see cref="RegisterReadOnly{TOwner, TValue}(string, PropertyMetadata{TValue})"/> in einem Schritt.</summary>
    public static WellavikPropertyKey<TValue> RegisterAttachedReadOnly<TOwner, TValue>(string name, PropertyMetadata<TValue>? metadata = null)
        => new(new WellavikProperty<TValue>(name, typeof(TOwner), metadata ?? new PropertyMetadata<TValue>(), angehaengt: true, nurLesbar: true));

    /// <summary>Alle nicht angehängten Eigenschaften, die für den Typ gelten, nach der Nummer der Registrierung geordnet.</summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2059", Justification = "Aufgerufen nur mit dem Typ eines lebenden Objekts: der Typ und seine Basistypen sind erzeugt, ihre statischen Konstruktoren bleiben erhalten.")]
    internal static WellavikProperty[] Fuer(Type typ)
    {
        // Jeder Typ registriert seine Eigenschaften im statischen Konstruktor, der erst beim ersten Zugriff auf die Klasse läuft.
        for (var b = typ; b is not null && b != typeof(object); b = b.BaseType)
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(b.TypeHandle);
        lock (Sperre)
        {
            return Registriert.Values
                .Where(p => !p.IsAttached && p.OwnerType.IsAssignableFrom(typ))
                .OrderBy(p => p.Index)
                .ToArray();
        }
    }

    /// <summary>Den Namen mit dem Besitzertyp verknüpft; für Fehlermeldungen.</summary>
    public override string ToString() => OwnerType.Name + "." + Name;

    /// <summary>Sperre für Registrierungen und überschriebene Standardwerte.</summary>
    private protected static readonly System.Threading.Lock Sperre = new();

    /// <summary>Alle registrierten Eigenschaften nach Besitzertyp und Name.</summary>
    private static readonly Dictionary<(Type Typ, string Name), WellavikProperty> Registriert = [];

    /// <summary>Die vererbbaren Eigenschaften in der Reihenfolge ihrer Registrierung.</summary>
    private static WellavikProperty[] _vererbbare = [];
}

/// <summary>Eine typisierte Eigenschaft.</summary>
public sealed class WellavikProperty<T> : WellavikProperty
{
    /// <summary>Die für einzelne Objekttypen überschriebenen Standardwerte; wird als Ganzes ersetzt.</summary>
    private (Type Typ, T Standard)[] _ueberschrieben = [];
    internal WellavikProperty(string name, Type besitzer, PropertyMetadata<T> metadata, bool angehaengt, bool nurLesbar)
        : base(name, besitzer, Gepruefte(name, metadata).Inherits, angehaengt, nurLesbar)
        => Metadata = metadata;

    /// <summary>Die Metadaten der Eigenschaft: Standardwert, Vererbung, Rückrufe und Validierung.</summary>
    public PropertyMetadata<T> Metadata { get; }

    internal override Wertspeicher NeuerSpeicher(WellavikObject objekt) => new Wertspeicher<T>(this, StandardFuer(objekt));
    internal override Type Werttyp => typeof(T);
    internal override object? LiesAus(WellavikObject objekt) => objekt.GetValue(this);
    internal override void SchreibeIn(WellavikObject objekt, object? wert)
    {
        if (wert is T bestimmt)
        {
            objekt.SetValue(this, bestimmt);
            return;
        }
        if (wert is null && default(T) is null)
        {
            objekt.SetValue(this, default!);
            return;
        }
        throw new ArgumentException($"Der Wert passt nicht zu {this} ({typeof(T).Name}).", nameof(wert));
    }

    /// <summary>Legt für den Objekttyp <paramref name="forType"/> und seine Ableitungen einen anderen Standardwert fest.</summary>
    public void OverrideMetadata(Type forType, T defaultValue)
    {
        ArgumentNullException.ThrowIfNull(forType);
        if (!typeof(WellavikObject).IsAssignableFrom(forType) || (!IsAttached && !OwnerType.IsAssignableFrom(forType)))
            throw new ArgumentException($"{forType.Name} trägt die Eigenschaft {this} nicht.", nameof(forType));
        if (forType == OwnerType)
            throw new ArgumentException($"Für {forType.Name} gilt der registrierte Standardwert von {this}.", nameof(forType));
        var pruefung = Metadata.Validierung;
        if (pruefung is not null && !pruefung(defaultValue))
            throw new ArgumentException($"Der Standardwert „{defaultValue}“ ist für {this} ungültig.", nameof(defaultValue));
        lock (Sperre)
        {
            if (_ueberschrieben.Any(u => u.Typ == forType))
                throw new InvalidOperationException($"Der Standardwert von {this} ist für {forType.Name} schon überschrieben.");
            Volatile.Write(ref _ueberschrieben, [.. _ueberschrieben, (forType, defaultValue)]);
        }
    }

    /// <summary>Liefert den für <paramref name="forType"/> geltenden Standardwert (mit allem, was <see cref="OverrideMetadata"/> gesetzt hat).</summary>
    public T GetDefaultValue(Type forType)
    {
        ArgumentNullException.ThrowIfNull(forType);
        var liste = Volatile.Read(ref _ueberschrieben);
        return Standard(forType, liste);
    }

    /// <summary>Der Standardwert für den Typ des Objekts; ohne Überschreibungen der registrierte.</summary>
    internal T StandardFuer(WellavikObject objekt)
    {
        var liste = Volatile.Read(ref _ueberschrieben);
        return liste.Length is 0 ? Metadata.DefaultValue : Standard(objekt.GetType(), liste);
    }

    /// <summary>Sucht vom Typ aufwärts bis zum Besitzertyp die nächste Überschreibung; sonst der registrierte Standardwert.</summary>
    private T Standard(Type typ, (Type Typ, T Standard)[] liste)
    {
        for (var b = typ; b is not null && b != OwnerType; b = b.BaseType)
            foreach (var (t, wert) in liste)
                if (t == b)
                    return wert;
        return Metadata.DefaultValue;
    }

    internal override void LoescheStufe(WellavikObject objekt, Vorrang stufe, int tiefe) => objekt.LoescheStufe(this, stufe, tiefe);

    internal override IDisposable Abonniere(WellavikObject objekt, Action geaendert)
        => objekt.Abonniere(this, (_, _, _) => geaendert());

    internal override void UebernimmVon(WellavikObject? eltern, WellavikObject kind, int tiefe)
    {
        var eintrag = eltern?.Finde(this);
        if (eintrag is { HatWert: true })
            kind.SetzeStufe(this, eintrag.Wirksam, Vorrang.Geerbt, tiefe);
        else
            kind.LoescheStufe(this, Vorrang.Geerbt, tiefe);
    }

    private static PropertyMetadata<T> Gepruefte(string name, PropertyMetadata<T> metadata)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        var pruefung = metadata.Validierung;
        if (pruefung is not null && !pruefung(metadata.DefaultValue))
            throw new ArgumentException($"Der Standardwert von „{name}“ besteht die eigene Validierung nicht.", nameof(metadata));
        return metadata;
    }
}

/// <summary>Der Schreibschlüssel einer schreibgeschützten Eigenschaft: nur mit ihm lässt sich ihr lokaler Wert setzen oder löschen (Gegenstück zu WPFs <c>DependencyPropertyKey</c>).</summary>
public sealed class WellavikPropertyKey<T>
{
    internal WellavikPropertyKey(WellavikProperty<T> eigenschaft)
    {
        Property = eigenschaft;
    }

    /// <summary>Die Eigenschaft, die mit diesem Schlüssel freigeschaltet ist.</summary>
    public WellavikProperty<T> Property { get; }
}

/// <summary>Metadaten einer Eigenschaft: Standardwert, Vererbung, Änderungsrückruf, Begrenzung und Validierung.</summary>
public sealed class PropertyMetadata<T>(T defaultValue = default!)
{
    /// <summary>Der ohne gesetzten Wert geltende Wert (WPF <c>PropertyMetadata.DefaultValue</c>).</summary>
    public T DefaultValue { get; } = defaultValue;

    /// <summary>Ob der wirksame Wert an die Kinder im Baum weitergegeben wird (WPF <c>FrameworkPropertyMetadataOptions.Inherits</c>).</summary>
    public bool Inherits { get; init; }

    /// <summary>Der Änderungsrückruf (WPF <c>PropertyChangedCallback</c>); erhält das Objekt, den alten und den neuen Wert.</summary>
    public Action<WellavikObject, T, T>? Geaendert { get; init; }

    /// <summary>Die Begrenzung (WPF <c>CoerceValueCallback</c>); <c>WellavikObject.CoerceValue</c> lässt den Wert erneut durch sie laufen.</summary>
    public Func<WellavikObject, T, T>? Begrenzung { get; init; }

    /// <summary>Ob auch der Standardwert durch die Begrenzung läuft.</summary>
    internal bool BegrenztStandard { get; init; }

    /// <summary>Die Validierung; ungültige Werte werden mit einer Ausnahme abgewiesen.</summary>
    public Func<T, bool>? Validierung { get; init; }
}

/// <summary>Die Werte einer Eigenschaft auf einem Objekt über alle Stufen.</summary>
internal abstract class Wertspeicher(int index)
{
    /// <summary>Die Nummer der Registrierung der Eigenschaft; die Einträge eines Objekts sind nach ihr geordnet.</summary>
    public readonly int Index = index;

    public byte Gesetzt;
    public bool HatWert => Gesetzt != 0;
    public bool Hat(Vorrang stufe) => (Gesetzt & (1 << (byte)stufe)) != 0;

    public System.IDisposable? Bindung;
}

/// <summary>Die Werte einer typisierten Eigenschaft auf einem Objekt: je Stufe ein Wert, dazu der wirksame Wert nach Vorrang und Begrenzung.</summary>
internal sealed class Wertspeicher<T>(WellavikProperty<T> eigenschaft, T standard) : Wertspeicher(eigenschaft.Index)
{
    /// <summary>Die Werte je Stufe, nach <see cref="Vorrang"/> geordnet.</summary>
    private readonly T[] _stufen = new T[(int)Vorrang.Lokal + 1];

    /// <summary>Der Standardwert für den Typ des Objekts.</summary>
    private readonly T _standard = standard;

    /// <summary>Die Eigenschaft, deren Werte hier liegen.</summary>
    public readonly WellavikProperty<T> Eigenschaft = eigenschaft;

    /// <summary>Die Beobachter jeder wirksamen Wertänderung.</summary>
    public Action<WellavikObject, T, T>? Beobachter;

    /// <summary>Der Wert der stärksten gesetzten Stufe nach der Begrenzung; ohne gesetzte Stufe der Standardwert.</summary>
    public T Wirksam { get; private set; } = standard;

    /// <summary>Der Wert, der auf der Stufe liegt.</summary>
    public T Lies(Vorrang stufe) => _stufen[(int)stufe];

    /// <summary>Legt den Wert auf die Stufe; scheitert die Begrenzung, bleibt die Stufe wie zuvor.</summary>
    /// <returns>Ob sich der wirksame Wert geändert hat.</returns>
    public bool Setze(WellavikObject objekt, Vorrang stufe, T wert, out T alt)
    {
        var vorher = _stufen[(int)stufe];
        var gesetzt = Gesetzt;
        _stufen[(int)stufe] = wert;
        Gesetzt |= (byte)(1 << (int)stufe);
        try
        {
            return Bestimme(objekt, out alt);
        }
        catch
        {
            _stufen[(int)stufe] = vorher;
            Gesetzt = gesetzt;
            throw;
        }
    }

    /// <summary>Nimmt den Wert der Stufe heraus.</summary>
    /// <returns>Ob sich der wirksame Wert geändert hat.</returns>
    public bool Loesche(WellavikObject objekt, Vorrang stufe, out T alt)
    {
        alt = Wirksam;
        if (!Hat(stufe))
            return false;
        _stufen[(int)stufe] = default!;
        Gesetzt &= (byte)~(1 << (int)stufe);
        return Bestimme(objekt, out alt);
    }

    /// <summary>Lässt den Wert erneut durch die Begrenzung laufen.</summary>
    /// <returns>Ob sich der wirksame Wert geändert hat.</returns>
    public bool BegrenzeNeu(WellavikObject objekt, out T alt) => Bestimme(objekt, out alt);

    /// <summary>Bestimmt den wirksamen Wert: die stärkste gesetzte Stufe, sonst der Standardwert, danach die Begrenzung.</summary>
    private bool Bestimme(WellavikObject objekt, out T alt)
    {
        alt = Wirksam;
        var roh = _standard;
        for (var stufe = Vorrang.Lokal; stufe >= Vorrang.Geerbt; stufe--)
        {
            if (Hat(stufe))
            {
                roh = _stufen[(int)stufe];
                break;
            }
        }
        var metadata = Eigenschaft.Metadata;
        var neu = metadata.Begrenzung is { } begrenzung && (HatWert || metadata.BegrenztStandard) ? begrenzung(objekt, roh) : roh;
        Wirksam = neu;
        return !EqualityComparer<T>.Default.Equals(alt, neu);
    }
}
