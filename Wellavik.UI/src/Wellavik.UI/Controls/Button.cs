/*
 * Adds default and cancel roles and an optional flyout to the shared button behaviour. Changing
 * IsDefault clears IsDefaulted at once when it becomes false, then asks the owning window to
 * recompute its default button. IsDefaulted can be set only through SetzeIsDefaulted. On click,
 * the base first raises Click and runs the command, then the flyout opens. A cancel button then
 * gives an open dialog a false DialogResult if none is set yet.
 */
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Markup;

namespace Wellavik.UI.Controls;

/// <summary>Eine gewöhnliche Schaltfläche.</summary>
public class Button : ButtonBase
{
    public static readonly WellavikProperty<bool> IsDefaultProperty = WellavikProperty.Register<Button, bool>(
        nameof(IsDefault),
        new PropertyMetadata<bool>(false) { Geaendert = (o, _, _) => ((Button)o).StandardGewechselt() });

    /// <summary>
    /// IsCancel has no change callback; it is only read when a click happens.
    /// </summary>
    public static readonly WellavikProperty<bool> IsCancelProperty = WellavikProperty.Register<Button, bool>(
        nameof(IsCancel),
        new PropertyMetadata<bool>(false));

    /// <summary>
    /// The key stays private, so outside code can read IsDefaulted but only SetzeIsDefaulted can
    /// write it.
    /// </summary>
    private static readonly WellavikPropertyKey<bool> IsDefaultedPropertyKey = WellavikProperty.RegisterReadOnly<Button, bool>(nameof(IsDefaulted));

    /// <summary>Ob diese Schaltfläche gerade die Standardschaltfläche des Fensters ist. Schreibgeschützt.</summary>
    public static readonly WellavikProperty<bool> IsDefaultedProperty = IsDefaultedPropertyKey.Property;

    public static readonly WellavikProperty<FlyoutBase?> FlyoutProperty = WellavikProperty.Register<Button, FlyoutBase?>(
        nameof(Flyout));

    public bool IsDefault { get => GetValue(IsDefaultProperty); set => SetValue(IsDefaultProperty, value); }

    public bool IsCancel { get => GetValue(IsCancelProperty); set => SetValue(IsCancelProperty, value); }

    /// <summary>Ob diese Schaltfläche gerade die Standardschaltfläche des Fensters ist. Schreibgeschützt.</summary>
    public bool IsDefaulted => GetValue(IsDefaultedProperty);

    internal void SetzeIsDefaulted(bool wert) => SetValue(IsDefaultedPropertyKey, wert);

    private void StandardGewechselt()
    {
        // Only clearing happens here; turning IsDefaulted on is left to the window's
        // AktualisiereStandard.
        if (!IsDefault)
        {
            SetzeIsDefaulted(false);
        }

        Window.FensterVon(this)?.AktualisiereStandard();
    }

    public FlyoutBase? Flyout { get => GetValue(FlyoutProperty); set => SetValue(FlyoutProperty, value); }

    protected override void OnClick()
    {
        // Click handlers and the command run before the flyout is shown.
        base.OnClick();
        Flyout?.ShowAt(this);
        if (IsCancel)
        {
            var fenster = Window.FensterVon(this);
            // Only an open dialog with no result yet is changed, so a result set earlier, for
            // example by a click handler, is not overwritten.
            if (fenster is { IstDialog: true, IstOffen: true } && fenster.DialogResult is null)
            {
                fenster.DialogResult = false;
            }
        }
    }
}
