/*
 * WPF command that runs a parameterless action and asks an optional parameterless predicate
 * whether it may run. The command parameter is ignored by both members.
 */
using System;
using System.Windows.Input;

namespace Sydario.App.Presentation.Commands
{
    /// <summary>
    /// 简单的命令实现，用于解耦逻辑与 UI
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            // Subscribers are attached to CommandManager.RequerySuggested, so WPF decides when to
            // ask CanExecute again rather than this class.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// With no predicate given, the command can always execute.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();
    }
}
