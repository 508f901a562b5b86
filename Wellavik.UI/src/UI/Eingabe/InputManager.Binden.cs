using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Wellavik.UI.Eingabe;

/// <summary>Basis einer Eingabebelegung, die einen <see cref="ICommand"/> auslöst.</summary>
public abstract class InputBinding : WellavikObject
{
    /// <summary><see cref="Command"/>.</summary>
    public static readonly WellavikProperty<ICommand?> CommandProperty = WellavikProperty.Register<InputBinding, ICommand?>(nameof(Command));

    /// <summary>
    /// Der <see cref="ICommand"/>, der ausgeführt wird, wenn die Belegung zutrifft.
    /// </summary>
    public ICommand? Command
    {
        get => GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary><see cref="CommandParameter"/>.</summary>
    public static readonly WellavikProperty<object?> CommandParameterProperty = WellavikProperty.Register<InputBinding, object?>(nameof(CommandParameter));

    /// <summary>
    /// Der Parameter, der an <see cref="ICommand.Execute(object?)"/> geht.
    /// </summary>
    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// Führt den <see cref="Command"/> mit <see cref="CommandParameter"/>, falls erlaubt.
    /// </summary>
    /// <returns><see langword="true"/>, wenn der <see cref="Command"/> ausgeführt wurde.</returns>
    internal bool Fuehre()
    {
        if (Command is not { } befehl) return false;
        object? parameter = CommandParameter;
        if (!befehl.CanExecute(parameter)) return false;
        befehl.Execute(parameter);
        return true;
    }

    protected InputBinding()
    { }
}

/// <summary>
/// Ordnet eine <see cref="KeyGesture"/> einem <see cref="ICommand"/> zu.
/// </summary>
public class KeyBinding : InputBinding
{
    /// <summary><see cref="Gesture"/>.</summary>
    public static readonly WellavikProperty<KeyGesture?> GestureProperty = WellavikProperty.Register<KeyBinding, KeyGesture?>(nameof(Gesture));

    /// <summary>
    /// Die <see cref="KeyGesture"/>, die dem <see cref="ICommand"/> zugeordnet ist.
    /// </summary>
    public KeyGesture? Gesture
    {
        get => GetValue(GestureProperty);
        set => SetValue(GestureProperty, value);
    }

    /// <summary><see cref="KeyGesture.Taste"/> von <see cref="Gesture"/>.</summary>
    /// <remarks>Gibt <see cref="Key.None"/>, falls <see cref="Gesture"/> <see langword="null"/> ist. Legt beim
    /// Setzen eine neue <see cref="Gesture"/> an, falls keine gesetzt ist.</remarks>
    public Key Key
    {
        get => Gesture?.Taste ?? Key.None;
        set
        {
            KeyGesture gesture = (Gesture is not null) ? (KeyGesture)Gesture : new();
            Gesture = gesture with { Taste = value };
        }
    }

    /// <summary><see cref="KeyGesture.Modifikatoren"/> von <see cref="Gesture"/>.</summary>
    /// <remarks>Gibt <see cref="ModifierKeys.None"/>, falls <see cref="Gesture"/> <see langword="null"/> ist. Legt beim
    /// Setzen eine neue <see cref="Gesture"/> an, falls keine gesetzt ist.</remarks>
    public ModifierKeys Modifiers
    {
        get => Gesture?.Modifikatoren ?? ModifierKeys.None;
        set
        {
            KeyGesture gesture = (Gesture is not null) ? (KeyGesture)Gesture : new();
            Gesture = gesture with { Modifikatoren = value };
        }
    }

    /// <summary>
    /// Erzeugt einen <see cref="KeyBinding"/> ohne Belegung.
    /// </summary>
    public KeyBinding()
    { }

    /// <summary>
    /// Erzeugt einen <see cref="KeyBinding"/> zur Tastenkombination <paramref name="geste"/>, auslösend <paramref name="befehl"/>.
    /// </summary>
    public KeyBinding(ICommand befehl, KeyGesture geste)
    {
        Command = befehl;
        Gesture = geste;
    }
}

/// <summary>Eine Liste von <see cref="InputBinding"/>, die kein <see langword="null"/> aufnimmt.</summary>
public sealed class InputBindingCollection : Collection<InputBinding>
{
    /// <inheritdoc/>
    protected override void InsertItem(int index, InputBinding item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.InsertItem(index, item);
    }

    /// <inheritdoc/>
    protected override void SetItem(int index, InputBinding item)
    {
        ArgumentNullException.ThrowIfNull(item);
        base.SetItem(index, item);
    }

    /// <summary>
    /// Führt je <see cref="KeyBinding"/>, dessen <see cref="KeyGesture"/> zu <paramref name="e"/> passt, dessen
    /// <see cref="ICommand"/>, bis einer ausgeführt wurde.
    /// </summary>
    /// <returns><see langword="true"/>, falls einer ausgeführt wurde.</returns>
    internal bool Fuehre(KeyEventArgs e)
    {
        for (int i = 0; i < Count; i++)
        {
            if (this[i] is not KeyBinding bind) continue;
            if (bind.Gesture?.Passt(e.Key, e.Modifikatoren) != true) continue;
            if (bind.Fuehre()) return true;
        }
        return false;
    }
}
