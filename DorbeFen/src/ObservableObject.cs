/*
 * Base for bindable objects. SetProperty stores a value and raises PropertyChanged under the
 * calling property's name, but only when the default equality comparer sees a change.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace DorbeFen;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        // Equal values cause no write and no event, and the false result tells callers nothing
        // changed.
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;

        storage = value;

        RaisePropertyChanged(propertyName);

        return true;
    }

    protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new (propertyName));
    }
}
