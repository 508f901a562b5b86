namespace Wellavik.UI.Markup;

/// <summary>Gibt die Vorgabe für die Ablage eines Markuptyps an.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class AblageVorgabeAttribute : Attribute
{
    /// <summary>
    /// The value is stored as passed; null or empty is not rejected here.
    /// </summary>
    public AblageVorgabeAttribute(string attribute) => Attribute = attribute;

    public string Attribute { get; }
}
