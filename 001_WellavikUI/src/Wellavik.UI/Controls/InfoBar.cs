using System;

namespace Wellavik.UI.Controls;

/// <summary>
/// Daten des Schliessversuchs einer Mitteilungsleiste; <see cref="Cancel"/> haelt ihn auf.
/// </summary>
public sealed class InfoBarClosingEventArgs : EventArgs {
    public InfoBarClosingEventArgs(InfoBarCloseReason reason) {
        Reason = reason;
    }

    public InfoBarCloseReason Reason { get; }

    public bool Cancel { get; set; }
}

/// <summary>
/// Daten der geschlossenen Mitteilungsleiste.
/// </summary>
public sealed class InfoBarClosedEventArgs : EventArgs {
    public InfoBarClosedEventArgs(InfoBarCloseReason reason) {
        Reason = reason;
    }

    public InfoBarCloseReason Reason { get; }
}
