using Wellavik.UI.Ereignisse;
using Wellavik.UI.Eingabe;

namespace Wellavik.UI.Controls;

public sealed class EingabeaktionEventArgs : RoutedEventArgs
{
    public Eingabeaktion Aktion { get; }
}
