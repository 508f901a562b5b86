/*
 * Numbers the automation patterns in one byte, from Invoke at 0 to Transform at 14. Each name
 * matches a provider interface in the Provider namespace, for example Toggle and IToggleProvider.
 */
namespace Wellavik.UI.Automation.Peers;

public enum PatternInterface : byte
{
    Invoke,
    Selection,
    Value,
    RangeValue,
    Scroll,
    ExpandCollapse,
    Grid,
    GridItem,
    SelectionItem,
    Text,
    Toggle,
    ScrollItem,
    Table,
    TableItem,
    Transform
}
