namespace Wellavik.UI.Markup;

/// <summary>Nennt die Eigenschaft, die den Inhalt eines Markupelements aufnimmt.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
public sealed class ContentPropertyAttribute : Attribute
{
    /// <summary>
    /// Inherited, so a subclass uses its base's content property unless it declares its own.
    /// </summary>
    public ContentPropertyAttribute(string name) => Name = name;

    public string Name { get; }
}
