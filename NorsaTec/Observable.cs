/*
 * Supplies change notification for view models. Set stores a new value and raises PropertyChanged
 * with the calling property's name, but only when the value differs. RelayCommand adapts plain
 * delegates to ICommand, and it raises CanExecuteChanged only when RaiseCanExecute is called.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorsaTec;

public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the values equal, so a
    /// setter can skip dependent work. The field is written before Raise, so handlers read the new
    /// value.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        Raise(name);
        return true;
    }
}

public sealed class RelayCommand : System.Windows.Input.ICommand
{
    private readonly Action<object?> _action;
    private readonly Func<object?, bool>? _can;

    public RelayCommand(Action action, Func<bool>? can = null)
        : this(_ => action(), can is null ? null : _ => can())
    {
    }

    public RelayCommand(Action<object?> action, Func<object?, bool>? can = null)
    {
        _action = action;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Without a predicate, every parameter counts as executable.
    /// </summary>
    public bool CanExecute(object? parameter) => _can?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _action(parameter);

    public void RaiseCanExecute()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
