using System.Windows.Input;

namespace Wellavik.UI.Befehle;

/// <summary>Ein typisierter Befehl mit Daten.</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private Func<T, bool>? _canExecute;
    private bool _laeuft;

    /// <exception cref="ArgumentNullException"><paramref name="execute"/> ist leer.</exception>
    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _canExecute = canExecute;
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    /// <summary>Wird ausgelöst, wenn sich die Ausführbarkeit geändert hat.</summary>
    public event EventHandler? CanExecuteChanged;

    /// <inheritdoc />
    public bool CanExecute(object? parameter) =>
        !_laeuft && Passt(parameter, out T wert) && Befehl.Darf(_canExecute, wert);

    /// <summary>Führt den Befehl mit einem passenden Wert aus, sofern er nicht gerade schon
    /// läuft. Ausnahmen gehen an die Anwendung.</summary>
    /// <param name="parameter">Der Wert für den Delegaten.</param>
    public void Execute(object? parameter)
    {
        if (_laeuft || !Passt(parameter, out T wert) || !Befehl.Darf(_canExecute, wert))
            return;
        _laeuft = true;
        try
        {
            _execute(wert);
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

    private static bool Passt(object? parameter, out T wert)
    {
        if (parameter is T typisiert)
        {
            wert = typisiert;
            return true;
        }
        wert = default!;
        return parameter is null && default(T) is null;
    }
}
