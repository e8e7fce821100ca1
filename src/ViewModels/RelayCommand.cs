using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MinecraftConnectTool.ViewModels
{
    /// <summary>
    /// Synchronous <see cref="ICommand"/> backed by a pair of delegates.
    /// </summary>
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// Exactly one of _execute and _executeAsync is set, depending on the constructor used.
        /// </summary>
        private readonly Action? _execute;
        private readonly Func<bool>? _canExecute;
        private readonly Func<Task>? _executeAsync;

        /// <summary>Creates a command that runs <paramref name="execute"/> synchronously.</summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Creates a command that runs <paramref name="executeAsync"/>; the caller is responsible for guarding re-entry.</summary>
        public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
        {
            _executeAsync = executeAsync;
            _canExecute = canExecute;
        }

        /// <inheritdoc/>
        public event EventHandler? CanExecuteChanged
        {
            // Handlers are attached to CommandManager.RequerySuggested, so WPF re-queries
            // CanExecute on its own after input and focus changes. There is no method here to
            // raise the event.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <inheritdoc/>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        /// <inheritdoc/>
        public void Execute(object? parameter)
        {
            // Execute returns as soon as the task has been started, without waiting for it to
            // finish.
            if (_executeAsync != null)
            {
                // The caller is responsible for guarding re-entry. Observe awaits the task, so a
                // fault is rethrown on the caller's dispatcher, as a synchronous command's is.
                Observe(_executeAsync());
                static async void Observe(Task task) => await task;
            }
            else
            {
                _execute?.Invoke();
            }
        }
    }

    /// <summary>
    /// Typed variant of <see cref="RelayCommand"/> that converts the command parameter
    /// via <c>(T)parameter</c>.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T?>? _execute;
        private readonly Func<T?, bool>? _canExecute;

        /// <summary>Creates a command that invokes <paramref name="execute"/> with the cast command parameter.</summary>
        public RelayCommand(Action<T?> execute, Func<T?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <inheritdoc/>
        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <inheritdoc/>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke((T?)parameter) ?? true;

        /// <inheritdoc/>
        public void Execute(object? parameter)
        {
            // The parameter is cast directly, so a null or differently typed parameter follows C#
            // cast rules for T, and a mismatched type throws InvalidCastException.
            _execute?.Invoke((T?)parameter);
        }
    }
}
