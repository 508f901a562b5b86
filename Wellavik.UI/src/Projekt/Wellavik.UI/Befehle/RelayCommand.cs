using System.Windows.Input;

namespace Wellavik.UI.Befehle;

/// <summary>Ein einfacher Befehl ohne Daten.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private Func<bool>? _canExecute;
    /// <summary>
    /// Set while _execute runs, so CanExecute is false for the duration and nested calls are
    /// ignored.
    /// </summary>
    private bool _laeuft;

    /// <exception cref="ArgumentNullException"><paramref name="execute"/> ist leer.</exception>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        // A null canExecute means the command is allowed whenever it is not already running.
        _canExecute = canExecute;
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>Wird ausgelöst, wenn sich die Ausführbarkeit geändert hat.</summary>
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => !_laeuft && Befehl.Darf(_canExecute);

    /// <summary>Führt den Befehl aus, sofern er nicht gerade schon läuft. Ausnahmen gehen
    /// an die Anwendung.</summary>
    /// <param name="parameter">Wird nicht verwendet.</param>
    public void Execute(object? parameter)
    {
        // The check runs again here, so a direct call while running or disallowed returns
        // silently.
        if (!CanExecute(parameter))
            return;
        // The flag is set before the action runs, so a nested Execute from inside it stops at the
        // check above. Finally clears it even when an exception propagates.
        _laeuft = true;
        try
        {
            // Exceptions that Anwendung.Melde accepts are swallowed. Others leave Execute after
            // the flag is reset.
            _execute();
        }
        catch (Exception ausnahme) when (Anwendung.Melde(ausnahme))
        {
        }
        finally
        {
            _laeuft = false;
        }
    }

    /// <summary>Teilt mit, dass sich die Ausführbarkeit geändert hat.</summary>
    public void RaiseCanExecuteChanged() => Befehl.Ausloesen(CanExecuteChanged, this);
}
