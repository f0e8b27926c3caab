using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace NorleTro.Wpf.Ui;

/// <summary>
/// Change notification for the few view models whose values change while they are on screen
/// (verdicts, selections, settings being edited).
/// </summary>
public abstract class Vm : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Stores the value and raises the change; false when nothing changed, so callers can skip derived raises.</summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    /// <summary>Raises properties that are worked out from another one.</summary>
    protected void RaiseAll(params string[] names)
    {
        foreach (var name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
