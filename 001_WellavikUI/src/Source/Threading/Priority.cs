namespace Wellavik.UI.Threading;

/// <summary>Dispatcher work priority.</summary>
public enum DispatcherPrioritaet : byte
{
    Hintergrund,
    Rendern,
    Layout,
    Normal,
    Eingabe,
}
