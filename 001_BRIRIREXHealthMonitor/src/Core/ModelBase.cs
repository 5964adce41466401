using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BRIRIREX.HealthMonitor.Core;

/// <summary>
/// Base of the page models: raises PropertyChanged for the calling property by default.
/// </summary>
public class ModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
