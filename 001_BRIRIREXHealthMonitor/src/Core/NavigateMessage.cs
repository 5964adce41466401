using CommunityToolkit.Mvvm.Messaging.Messages;

namespace BRIRIREX.HealthMonitor.Core;

/// <summary>
/// Asks the main window to navigate to the page whose view type is Value.
/// </summary>
public class NavigateMessage(Type pageViewType) : ValueChangedMessage<Type>(pageViewType)
{
}
