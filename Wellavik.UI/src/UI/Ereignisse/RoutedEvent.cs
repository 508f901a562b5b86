namespace Wellavik.UI.Ereignisse;

/// <summary>
/// Verweist auf ein Ereignis.
/// </summary>
public abstract class RoutedEvent
{
    /// <summary>Prüft, ob der <see cref="Delegate"/>-Handler zu diesem <see cref="RoutedEvent"/> passt.</summary>
    internal abstract bool PasstHandler(Delegate handler);

    /// <summary>Prüft, ob das <see cref="RoutedEventArgs"/> zu diesem <see cref="RoutedEvent"/> passt.</summary>
    internal abstract bool PasstArgs(RoutedEventArgs e);

    /// <summary>Ruft den <see cref="Delegate"/>-Handler mit einer Ereignis-Vorlage auf. Der Handler muss zuerst über
    /// <see cref="PasstHandler"/> geprüft werden.</summary>
    internal abstract void Rufe(Delegate handler, object sender, RoutedEventArgs e);

    /// <summary>
    /// Arguments are stored unchecked. ToString reads OwnerType.Name, so besitzer must not be null.
    /// </summary>
    private protected RoutedEvent(string name, RoutingStrategy strategie, Type besitzer)
    {
        Name = name;
        RoutingStrategy = strategie;
        OwnerType = besitzer;
    }

    /// <summary>
    /// Der Name dieses <see cref="RoutedEvent"/>. <c>OwnerType.Name</c> und <see cref="Name"/> ergeben
    /// zusammen eine lesbare Bezeichnung.
    /// </summary>
    public string Name { get; }

    /// <summary>Wie dieses Ereignis bei Elementschachtelung gerichtet wird.</summary>
    public RoutingStrategy RoutingStrategy { get; }

    /// <summary>Der besitzende Typ.</summary>
    public Type OwnerType { get; }

    /// <inheritdoc/>
    public override string ToString()
    {
        // For an owner type named Button and the name Click, this gives "Button.Click".
        return OwnerType.Name + "." + Name;
    }
}
