using Wellavik.UI.Animation;
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Markup;
using Wellavik.UI.Media;

namespace Wellavik.UI.Controls;

/// <summary>Meldet den Klick auf einen Knopf des Dialogs.</summary>
public sealed class ContentDialogButtonClickEventArgs : EventArgs
{
    /// <summary>Unterbricht das Schließen, zum Beispiel wenn der Inhalt noch ungültig ist.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Fragt, bevor der Dialog zugeht; meldet, was bestätigt wurde.</summary>
public sealed class ContentDialogClosingEventArgs : EventArgs
{
    public ContentDialogClosingEventArgs(ContentDialogResult result)
    {
        // Result is fixed here; closing handlers can only veto through Cancel, not change how the
        // dialog closes.
        Result = result;
    }

    /// <summary>Wie der Dialog geschlossen wird.</summary>
    public ContentDialogResult Result { get; }

    /// <summary>Hält den Dialog offen.</summary>
    public bool Cancel { get; set; }
}

/// <summary>Der Dialog ist wieder zu.</summary>
public sealed class ContentDialogClosedEventArgs : EventArgs
{
    public ContentDialogClosedEventArgs(ContentDialogResult result)
    {
        // These arguments carry no Cancel, because the dialog is already shut when they are
        // raised.
        Result = result;
    }

    public ContentDialogResult Result { get; }
}
