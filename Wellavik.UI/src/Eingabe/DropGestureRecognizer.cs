/*
 * Turns an element's routed drag events into this recognizer's own DragOver, DragLeave and Drop
 * events, wrapping the dragged DataObject with DataPackage.Aus. Verbinde hooks the handlers and
 * Trenne unhooks them. The _erlaubt flag gates every handler, and _gesetzt records whether this
 * recognizer itself switched on the element's AllowDrop, so only its own change is undone.
 */
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Media;

namespace Wellavik.UI.Eingabe;

/// <summary>Nimmt Ablagen von <see cref="DragDrop"/> entgegen.</summary>
public sealed class DropGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// True only while this recognizer turned the element's AllowDrop on; Erlaube and Trenne clear
    /// it whenever they turn AllowDrop off again.
    /// </summary>
    private bool _gesetzt;

    private bool _erlaubt = true;

    /// <summary>Darf das Element Ablagen annehmen? (Vorgabe <c>true</c>.)</summary>
    public bool AllowDrop
    {
        get => _erlaubt;
        set
        {
            _erlaubt = value;
            // When no element is attached, only the flag changes; Verbinde applies it later
            // through Erlaube.
            if (Element is { } element)
            {
                Erlaube(element);
            }
        }
    }

    /// <summary>Eine abgelegte Sache schwebt über dem Element.</summary>
    public event EventHandler<DragGestureEventArgs>? DragOver;
    /// <summary>Die abgelegte Sache ist wieder vom Element weg.</summary>
    public event EventHandler<DragGestureEventArgs>? DragLeave;
    /// <summary>Die abgelegte Sache wurde fallen gelassen.</summary>
    public event EventHandler<DropEventArgs>? Drop;

    private protected override void Verbinde(UIElement element)
    {
        Erlaube(element);
        // DragEnter and DragOver share one handler, so subscribers get a DragOver as soon as the
        // drag enters.
        element.DragEnter += Ueber;
        element.DragOver += Ueber;
        element.DragLeave += Verlassen;
        element.Drop += Abgelegt;
    }

    private protected override void Trenne(UIElement element)
    {
        element.DragEnter -= Ueber;
        element.DragOver -= Ueber;
        element.DragLeave -= Verlassen;
        element.Drop -= Abgelegt;
        if (_gesetzt)                                       // was die Markierung gesetzt hat, nimmt sie auch mit.
        {
            element.AllowDrop = false;
        }
        _gesetzt = false;
    }

    private void Erlaube(UIElement element)
    {
        // If the element already allowed drops, _gesetzt stays false, so switching AllowDrop off
        // later leaves the element's own setting alone.
        if (_erlaubt && !element.AllowDrop)
        {
            element.AllowDrop = true;
            _gesetzt = true;
        }
        else if (!_erlaubt && _gesetzt)
        {
            element.AllowDrop = false;
            _gesetzt = false;
        }
    }

    private void Ueber(object? sender, DragEventArgs e)
    {
        if (!_erlaubt)
        {
            return;
        }
        var args = new DragGestureEventArgs(DataPackage.Aus(e.Data), e.Position);
        DragOver?.Invoke(Element, args);
        // An accepted Copy becomes Copy if the source allows it, otherwise Move if allowed,
        // otherwise None; for example, allowed Move alone yields Move, and any other accepted
        // operation yields None.
        e.Effects = args.AcceptedOperation == DataPackageOperation.Copy
            ? (e.AllowedEffects & DragDropEffects.Copy) != 0
                ? DragDropEffects.Copy
                : e.AllowedEffects & DragDropEffects.Move
            : DragDropEffects.None;
        e.Handled = true;                                   // sonst behandeln Überlagerung/Fenster dieselbe Ablage
    }

    private void Verlassen(object? sender, DragEventArgs e)
    {
        if (_erlaubt)
        {
            DragLeave?.Invoke(Element, new DragGestureEventArgs(DataPackage.Aus(e.Data), e.Position));
        }
    }

    private void Abgelegt(object? sender, DragEventArgs e)
    {
        if (!_erlaubt)
        {
            return;
        }
        // Drop subscribers receive the package's View rather than the package itself.
        var args = new DropEventArgs(DataPackage.Aus(e.Data).View, e.Position);
        Drop?.Invoke(Element, args);
        e.Handled = true;
    }
}
