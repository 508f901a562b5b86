using Wellavik.UI.Controls;

namespace Wellavik.UI.Dienste;

/// <summary>Das Ereignis einer beginnenden Navigierung in einem Webinhalt.</summary>
public sealed class WebNavigationArgs(Uri ziel)
{
    /// <summary>Das Ziel der Navigierung.</summary>
    public Uri Ziel { get; } = ziel;

    /// <summary>Setzen, um diese Navigierung zu verbieten.</summary>
    public bool Cancel { get; set; }
}
