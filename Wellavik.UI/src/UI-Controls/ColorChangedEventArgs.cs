using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>
/// Die Daten zum Ereignis einer Farbänderung: die Farbe davor und danach.
/// </summary>
public sealed class ColorChangedEventArgs : System.EventArgs
{
    /// <summary>Die Farbe vor der Änderung.</summary>
    public Color OldColor
    {
        get;
        // Only this assembly fills in the colors; handlers receive them read-only.
        internal set;
    }

    /// <summary>Die Farbe nach der Änderung.</summary>
    public Color NewColor
    {
        get;
        internal set;
    }
}
