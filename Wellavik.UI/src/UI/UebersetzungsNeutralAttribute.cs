namespace Wellavik.UI;

/// <summary>Kennzeichnet einen Text, der nicht übersetzt wird (etwa Namen und Kennungen für die Automation).</summary>
[AttributeUsage(AttributeTargets.All, Inherited = false)]
public sealed class UebersetzungsNeutralAttribute : Attribute
{
}
