/*
 * A combo box entry that, on an unhandled left-button pointer press, marks the press handled and
 * passes the entry to the owning ComboBox. Entries are not focusable by default. The read-only
 * IsHighlighted flag can be written only through SetzeHervorgehoben, which is internal to the
 * assembly.
 */
using Wellavik.UI.Automation;
using Wellavik.UI.Eingabe;
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>Ein Eintrag der Auswahlbox.</summary>
public class ComboBoxItem : ListBoxItem
{
    private static readonly WellavikPropertyKey<bool> IsHighlightedPropertyKey =
        WellavikProperty.RegisterReadOnly<ComboBoxItem, bool>(nameof(IsHighlighted), null);

    public static readonly WellavikProperty<bool> IsHighlightedProperty = IsHighlightedPropertyKey.Property;

    static ComboBoxItem()
    {
        EventManager.RegisterClassHandler<PointerEventArgs>(typeof(ComboBoxItem),
            PointerPressedEvent,
            (s, e) =>
            {
                // Handled presses and other buttons are ignored, so they stay available to other
                // handlers.
                if (e.Handled || e.GeaenderteTaste != ZeigerTasten.Links)
                    return;
                // An entry hosted by anything other than a ComboBox leaves the event unhandled.
                if (ItemsControl.ItemsControlFromItemContainer((ComboBoxItem)s) is not ComboBox auswahl)
                    return;
                e.Handled = true;
                auswahl.EintragGeklickt((ComboBoxItem)s);
            });
    }

    public ComboBoxItem()
    {
        SetValue(FocusableProperty, false, Vorrang.Standard);
    }

    public bool IsHighlighted => GetValue(IsHighlightedProperty);

    /// <summary>
    /// The private key is required for writing, because IsHighlightedProperty alone is read-only.
    /// </summary>
    internal void SetzeHervorgehoben(bool wert) => SetValue<bool>(IsHighlightedPropertyKey, wert);
}
