/*
 * Base class for WPF view models: Set stores a new value and raises PropertyChanged only when the
 * value actually differs, and Changed lets subclasses notify properties computed from other
 * fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Rentaro.Wpf;

public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns true only on a real change, so callers can chain extra notices; an equal value
    /// leaves the field alone and raises nothing.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }

    public void Changed(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new(name));
    }
}
