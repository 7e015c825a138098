/*
 * Base class of the dialog view models. OnPropertyChanged takes the caller's member name by
 * default, so setters need not pass it. Set stores a value and raises the notification only when
 * the value really changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MelteLor;

/// <summary>
/// Implementación mínima de <see cref="INotifyPropertyChanged"/> para los
/// ViewModels de los diálogos.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Asigna sólo si el valor cambia y emite la notificación; devuelve
    /// <c>true</c> cuando el campo se ha actualizado.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // EqualityComparer<T>.Default handles nulls. Returning false lets callers skip follow-up
        // work, such as a new analysis, when a binding writes back the same value.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
