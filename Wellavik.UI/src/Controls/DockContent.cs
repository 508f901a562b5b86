/*
 * Base for dockable content whose title, id and close flag are Wellavik properties. Title and
 * close-flag changes are passed to the owning DockTabGroup. Close raises a cancellable Closing
 * event, then takes the content out of its group, or a hidden pane out of its DockManager. It then
 * has the manager note the content as closed and raises Closed.
 */
using System;
using System.ComponentModel;
using Wellavik.UI.Automation;
using Wellavik.UI.Automation.Peers;

namespace Wellavik.UI.Controls;

public abstract class DockContent : ContentControl
{
    protected DockContent()
    {
        this.Automation.Rolle = AutomationRolle.Gruppe;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DockContentAutomationPeer(this);

    public string Title
    {
        get => GetValue<string>(TitleProperty);
        set => SetValue<string>(TitleProperty, value);
    }

    public string Id
    {
        get => GetValue<string>(IdProperty);
        set => SetValue<string>(IdProperty, value);
    }

    public bool CanClose
    {
        get => GetValue<bool>(CanCloseProperty);
        set => SetValue<bool>(CanCloseProperty, value);
    }

    public DockTabGroup? Group { get; internal set; }

    internal DockTabGroup? LetzteGruppe { get; set; }

    internal DockManager? VersteckIn { get; set; }

    public event EventHandler<CancelEventArgs>? Closing;

    public event EventHandler? Closed;

    public bool Close()
    {
        PruefeZugriff();
        // Content that may not close returns false without raising either event.
        if (!CanClose)
            return false;

        var closing = Closing;
        if (closing != null)
        {
            var args = new CancelEventArgs();
            closing(this, args);
            if (args.Cancel)
                return false;
        }

        var gruppe = Group;
        // The manager is looked up before removal, because removing the content from its group
        // clears Group.
        var manager = gruppe != null ? DockManager.Von(gruppe) : VersteckIn;

        if (Group != null)
            Group.Items.Remove(this);
        else if (VersteckIn is { } versteck && this is DockPane pane)
            versteck.VerstecktGeschlossen(pane);

        manager?.MerkeGeschlossen(this);
        Closed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// A null title is stored as an empty string. Each change is passed to the group through
    /// TitelGeaendert.
    /// </summary>
    public static readonly WellavikProperty<string> TitleProperty = WellavikProperty.Register<DockContent, string>("Title",
        new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? "",
            Geaendert = (o, _, _) => ((DockContent)o).Group?.TitelGeaendert((DockContent)o)
        });

    /// <summary>
    /// A null id is stored as an empty string.
    /// </summary>
    public static readonly WellavikProperty<string> IdProperty = WellavikProperty.Register<DockContent, string>("Id",
        new PropertyMetadata<string>("")
        {
            Begrenzung = (_, w) => w ?? ""
        });

    /// <summary>
    /// Changes reach the group through TitelGeaendert, just as title changes do.
    /// </summary>
    public static readonly WellavikProperty<bool> CanCloseProperty = WellavikProperty.Register<DockContent, bool>("CanClose",
        new PropertyMetadata<bool>(true)
        {
            Geaendert = (o, _, _) => ((DockContent)o).Group?.TitelGeaendert((DockContent)o)
        });
}
