/*
 * Wraps an action as an ICommand that can always execute; RaiseCanExecuteChanged lets bound
 * controls query it again.
 */
using System;
using System.Windows.Input;

namespace PelbeVel;

public class RelayCommand : ICommand
{
    private readonly Action<object> _execute;

    public RelayCommand(Action<object> execute)
    {
        _execute = execute;
    }

    public bool CanExecute(object parameter) => true;

    public void Execute(object parameter) => _execute(parameter);

    public event EventHandler CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
