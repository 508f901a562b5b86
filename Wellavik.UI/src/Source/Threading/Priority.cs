namespace Wellavik.UI.Threading;

/// <summary>Dispatcher work priority.</summary>
public enum DispatcherPrioritaet : byte
{
    Hintergrund,
    Rendern,
    Layout,
    Normal,
    Eingabe,

    // Die Namen, unter denen Aufrufer dieselben Stufen nennen.
    ContextIdle = Hintergrund,
    Render = Rendern,
    Angezeigt = Rendern,
    System = Eingabe,
}
