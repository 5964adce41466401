using CommunityToolkit.Mvvm.ComponentModel;

namespace BRIRIREX.HealthMonitor.Core;

/// <summary>
/// Base of the view models; ViewLocator finds their views by name.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
