/*
 * Declares the contracts an element implements to expose automation patterns. Each interface
 * reports state through getters and acts through methods. Several refer to other elements through
 * UIElement: a grid item names its grid, a selection item names its container, a grid returns an
 * item by row and column, and the table providers return header elements as read-only lists. Text
 * is split in two: ITextProvider covers content, selection, caret and character bounds, and
 * ITextAttributeProvider covers attribute runs and line and paragraph ranges, both addressed by
 * character index.
 */
namespace Wellavik.UI.Automation.Provider;

public interface IExpandCollapseProvider
{
    ExpandCollapseState ExpandCollapseState { get; }

    void Expand();

    void Collapse();
}

public interface IGridItemProvider
{
    int Row { get; }

    int Column { get; }

    int RowSpan { get; }

    int ColumnSpan { get; }

    UIElement ContainingGrid { get; }
}

public interface IGridProvider
{
    int RowCount { get; }

    int ColumnCount { get; }

    UIElement GetItem(int row, int column);
}

public interface IInvokeProvider
{
    void Invoke();
}

public interface IRangeValueProvider
{
    double Value { get; }

    double Minimum { get; }

    double Maximum { get; }

    double SmallChange { get; }

    double LargeChange { get; }

    bool IsReadOnly { get; }

    void SetValue(double value);
}

public interface IScrollItemProvider
{
    void ScrollIntoView();
}

public interface IScrollProvider
{
    double HorizontalScrollPercent { get; }

    double VerticalScrollPercent { get; }

    double HorizontalViewSize { get; }

    double VerticalViewSize { get; }

    bool HorizontallyScrollable { get; }

    bool VerticallyScrollable { get; }

    void Scroll(ScrollAmount horizontalAmount, ScrollAmount verticalAmount);

    void SetScrollPercent(double horizontalPercent, double verticalPercent);
}

public interface ISelectionItemProvider
{
    bool IsSelected { get; }

    UIElement SelectionContainer { get; }

    void Select();

    void AddToSelection();

    void RemoveFromSelection();
}

public interface ISelectionProvider
{
    bool CanSelectMultiple { get; }

    bool IsSelectionRequired { get; }

    System.Collections.Generic.IReadOnlyList<UIElement> GetSelection();
}

public interface ITableItemProvider
{
    System.Collections.Generic.IReadOnlyList<UIElement> GetColumnHeaderItems();
}

public interface ITableProvider
{
    System.Collections.Generic.IReadOnlyList<UIElement> GetColumnHeaders();
}

public interface ITextAttributeProvider
{
    /// <summary>
    /// Returns the attribute for an index and hands back its start and end through out parameters.
    /// The two range methods instead return start and end as a named tuple, whose second element is
    /// called Ende.
    /// </summary>
    TextAttribute GetAttributes(int index, out int start, out int end);

    (int Start, int Ende) GetLineRange(int index);

    (int Start, int Ende) GetParagraphRange(int index);
}

public interface ITextProvider
{
    int TextLength { get; }

    string GetText(int start, int length);

    int SelectionStart { get; }

    int SelectionLength { get; }

    int CaretIndex { get; }

    void Select(int start, int length);

    Wellavik.UI.Media.Rect GetCharacterBounds(int index);
}

public interface IToggleProvider
{
    ToggleState ToggleState { get; }

    void Toggle();
}

public interface ITransformProvider
{
    bool CanMove { get; }

    bool CanResize { get; }

    bool CanRotate { get; }

    void Move(double x, double y);

    void Resize(double width, double height);

    void Rotate(double degrees);
}

public interface IValueProvider
{
    string Value { get; }

    bool IsReadOnly { get; }

    void SetValue(string value);
}
