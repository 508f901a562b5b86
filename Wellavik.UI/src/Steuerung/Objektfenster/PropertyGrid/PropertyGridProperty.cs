namespace Wellavik.UI.Controls;

/// <summary>
/// Beschreibt eine einzelne Eigenschaft im <see cref="PropertyGrid"/>.
///
/// Lese- und Schreibzugriff werden als Delegaten übergeben. Mit
/// <see cref="DisplayName"/>, <see cref="Category"/>, <see cref="Description"/>
/// und <see cref="Options"/> lässt sich die Darstellung weiter anpassen.
/// </summary>
public sealed class PropertyGridProperty
{
    private readonly Func<object?> _lies;
    private readonly Action<object?>? _schreibe;
    private string? _anzeige;
    /// <summary>
    /// This flag can only add read-only state. Without a setter the property stays read-only
    /// whatever it holds.
    /// </summary>
    private readonly bool _gesperrt;

    /// <summary>
    /// Erzeugt eine neue Eigenschaft; Name, Wertart und Lesezugriff sind
    /// Pflicht, der Schreibzugriff ist optional.
    /// </summary>
    public PropertyGridProperty(string name, Type valueType, Func<object?> getter, Action<object?>? setter = null)
    {
        // Names that are empty or only whitespace are rejected as well as null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(valueType);
        ArgumentNullException.ThrowIfNull(getter);

        Name = name;
        ValueType = valueType;
        _lies = getter;
        _schreibe = setter;
    }

    /// <summary>
    /// Technischer Schlüssel der Eigenschaft — im Gegensatz zu
    /// <see cref="DisplayName"/> nicht veränderbar.
    /// </summary>
    public string Name { get; }

    /// <summary>Im Raster angezeigter Text; standardmäßig der technische <see cref="Name"/>.</summary>
    public string DisplayName
    {
        // Only null falls back to Name, so an empty DisplayName given through init is kept.
        get => _anzeige ?? Name;
        init => _anzeige = value;
    }

    /// <summary>Rubrik, unter der die Zeile im Raster eingeordnet wird.</summary>
    public string? Category { get; init; }

    /// <summary>Kurze Beschreibung der Eigenschaft.</summary>
    public string? Description { get; init; }

    /// <summary>Wertart der Eigenschaft.</summary>
    public Type ValueType { get; }

    /// <summary>Auswahlwerte, die für die Eigenschaft angeboten werden.</summary>
    public IReadOnlyList<object>? Options { get; init; }

    /// <summary>
    /// Nur lesbar, wenn kein Schreibzugriff übergeben oder die Eigenschaft
    /// ausdrücklich gesperrt wurde.
    /// </summary>
    public bool IsReadOnly
    {
        // For example, with a setter and IsReadOnly = true this is true; with no setter it is
        // always true.
        get => _schreibe is null || _gesperrt;
        init => _gesperrt = value;
    }

    /// <summary>Liest den aktuellen Wert der Eigenschaft aus.</summary>
    public object? GetValue() => _lies();

    /// <summary>
    /// Schreibt einen neuen Wert zurück. Bei falscher Wertart oder ohne
    /// Schreibzugriff wird eine Ausnahme ausgelöst.
    /// </summary>
    public void SetValue(object? value)
    {
        if (IsReadOnly)
        {
            throw new InvalidOperationException($"„{DisplayName}“ ist nur lesbar.");
        }
        // Null passes only for reference types and Nullable<T>. For int, null is rejected; for
        // int? or string, null is accepted.
        if (!(value is null ? !ValueType.IsValueType || Nullable.GetUnderlyingType(ValueType) is not null
                            : ValueType.IsInstanceOfType(value)))
        {
            throw new ArgumentException($"Der Wert passt nicht zu „{DisplayName}“ ({ValueType.Name}).", nameof(value));
        }
        // IsReadOnly was false, so _schreibe is non-null at this point.
        _schreibe!(value);
    }
}
