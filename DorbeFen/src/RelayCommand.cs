/*
 * An ICommand that passes Execute straight to the given delegate. It can always execute, so
 * CanExecuteChanged drops subscribers and never fires.
 */
using System;
using System.Windows.Input;

namespace DorbeFen;

public sealed class RelayCommand : ICommand
{
    public event EventHandler CanExecuteChanged { add { } remove { } }
    private Action<object> _execute;

    public RelayCommand(Action<object> execute)
    {
        _execute = execute;
    }

    public bool CanExecute(object parameter) => true;
    public void Execute(object parameter) => _execute(parameter);
}
