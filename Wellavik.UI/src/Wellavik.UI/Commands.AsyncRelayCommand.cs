using System;
using Wellavik.UI.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Wellavik.UI.Befehle {
    /// <summary>
    /// Ein <see cref="ICommand"/>, das auf <see cref="Task"/> läuft. ICommand.Execute ist <c>async void</c>;
    /// <see cref="ExecuteAsync"/> liefert die darunterliegende Task. Solange eine Ausführung läuft,
    /// liefert <see cref="CanExecute"/> false, und ein weiterer Aufruf von <see cref="ExecuteAsync"/>
    /// kehrt ohne Wirkung zurück.
    /// </summary>
    public sealed class AsyncRelayCommand : ICommand {
        private readonly Func<bool> _canExecute;
        private readonly Func<Task> _execute;

        public AsyncRelayCommand(Func<Task> execute, Func<bool> canExecute = null) {
            _canExecute = canExecute;
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>Gesetzt, solange die erzeugte Task noch läuft.</summary>
        public bool LaeuftGerade { get; private set; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
            => !LaeuftGerade && Befehl.Darf(_canExecute);

        // Erfüllt die ICommand.Execute(object)-Signatur (async void); die
        // tatsächliche Task ist in ExecuteAsync verfügbar.
#pragma warning disable CA1030
        public async void Execute(object parameter) => await ExecuteAsync();
#pragma warning restore CA1030

        /// <summary>
        /// Führt den Handler aus, sofern <see cref="CanExecute"/> es erlaubt. Fehler, die die Anwendung
        /// nicht behandelt, werden nach der abschließenden Meldung von CanExecuteChanged weitergeworfen.
        /// </summary>
        public async Task ExecuteAsync() {
            // LaeuftGerade makes CanExecute false, so a call during a running execution returns
            // here.
            if (!CanExecute(null))
                return;

            System.Runtime.ExceptionServices.ExceptionDispatchInfo fehler = null;
            // Set before the first notification, so listeners already see CanExecute as false.
            LaeuftGerade = true;
            try {
                try {
                    // If this notification throws, the handler never runs. The exception is kept
                    // and rethrown at the end.
                    RaiseCanExecuteChanged();
                } catch (Exception ausnahme) {
                    fehler = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ausnahme);
                }
                if (fehler == null) {
                    await _execute();
                }
            } catch (Exception ausnahme) when (Anwendung.Melde(ausnahme)) {
            } catch (Exception ausnahme) {
                fehler = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ausnahme);
            } finally {
                // Flagge zuerst freigeben, damit CanExecute bei der folgenden Meldung
                // wieder true liefern kann.
                LaeuftGerade = false;
            }

            // Always runs, even after a failure, so listeners see the command enabled again. Its
            // own exception is kept only if none came earlier.
            try {
                RaiseCanExecuteChanged();
            } catch (Exception ausnahme) {
                if (fehler == null) {
                    fehler = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ausnahme);
                }
            }
            // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
            fehler?.Throw();
        }

        public void RaiseCanExecuteChanged() => Befehl.Ausloesen(CanExecuteChanged, this);
    }
}
