using Avalonia.Controls;
using Avalonia.Interactivity;
using BRIRIREX.HealthMonitor.Settings;

namespace BRIRIREX.HealthMonitor;

public partial class SettingsPageView : UserControl
{
    /// <summary>
    /// Avalonia needs a parameterless constructor to create the view from XAML. DataContext then
    /// stays unset, so both click handlers do nothing.
    /// </summary>
    public SettingsPageView()
    {
        InitializeComponent();
    }

    public SettingsPageView(SettingsPageViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void NowButton_Click(object? sender, RoutedEventArgs e)
    {
        // Non-MVVM pattern: set the field in the view-model from tapping.
        if (DataContext is SettingsPageViewModel vm)
        {
            vm.UpdateLastServiceHoursToNow();
        }
    }

    private void UpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        // Non-MVVM pattern: set the field in the view-model from tapping.
        if (DataContext is SettingsPageViewModel vm)
        {
            vm.UpdateNewServiceHours();
        }
    }
}
