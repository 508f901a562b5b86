/*
 * Carries an input action in routed event arguments bound to
 * TextBoxBase.EingabeaktionAusgeloestEvent.
 */
using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

public sealed class EingabeaktionEventArgs : RoutedEventArgs
{
    /// <summary>
    /// The sole constructor fixes the routed event, so callers choose only the action.
    /// </summary>
    public EingabeaktionEventArgs(Eingabeaktion aktion) : base(TextBoxBase.EingabeaktionAusgeloestEvent) => Aktion = aktion;

    public Eingabeaktion Aktion { get; }
}
