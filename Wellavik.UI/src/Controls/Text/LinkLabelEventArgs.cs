using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

/// <summary>Die Daten von <see cref="LinkLabel.LinkClicked"/>: der <see cref="Link"/>,
/// auf den gedrückt wurde, und die Taste dazu.</summary>
public sealed class LinkLabelLinkClickedEventArgs : EventArgs
{
    public LinkLabelLinkClickedEventArgs(LinkLabel.Link link, ZeigerTasten button = ZeigerTasten.Links)
    {
        // A null link is rejected here, so handlers can read Link without a null check.
        Link = link ?? throw new ArgumentNullException(nameof(link));
        Button = button;
    }

    /// <summary>Der gedrückte Link.</summary>
    public LinkLabel.Link Link { get; }

    /// <summary>Die dazu gedrückte Taste.</summary>
    public ZeigerTasten Button { get; }
}
