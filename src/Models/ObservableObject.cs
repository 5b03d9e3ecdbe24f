/*
 * Gives the models one Set helper that stores a value and notifies listeners only when it actually
 * changes. Raise covers properties whose value is computed from other fields.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Bratedex.LabelStudio.Models;

/// <summary>
/// Shared <see cref="INotifyPropertyChanged"/> base for the models.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets <paramref name="field"/> and raises <see cref="PropertyChanged"/> only when the value actually changes.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // EqualityComparer<T>.Default decides equality, so a different list instance counts as a
        // change even if its contents are equal.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        // The field is written before the event fires, so handlers that read the property see the
        // new value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    /// <summary>Raises <see cref="PropertyChanged"/> for an explicitly-named property (refreshing a value with no dedicated backing field).</summary>
    protected void Raise([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
