/*
 * Code-behind for the log export page. It keeps the range calendar and the view model's date range
 * in step both ways. On export it asks for a save location and passes that file's local path to
 * the view model, which writes the legacy .dat file.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace BRIRIREX.HealthMonitor.Logs;

/// <summary>
/// Interaction logic for ExportLogsPageView.axaml
/// </summary>
public partial class ExportLogsPageView : UserControl
{
    public ExportLogsPageView()
    {
        InitializeComponent();
    }

    public ExportLogsPageView(ExportLogsPageViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        // Later changes to InitialSelectedDateRange also reselect the calendar, not just the value
        // present at construction.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        SelectInitialRange(viewModel);
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ExportLogsPageViewModel.InitialSelectedDateRange) && sender is ExportLogsPageViewModel vm)
        {
            SelectInitialRange(vm);
        }
    }

    private void SelectInitialRange(ExportLogsPageViewModel vm)
    {
        // Both ends must be non-null; a range missing either end leaves the calendar as it is.
        if (vm.InitialSelectedDateRange is { Item1: { } start, Item2: { } end })
        {
            RangeCalendar.SelectedDates.Clear();
            RangeCalendar.SelectedDates.AddRange(start.Date, end.Date);
            RangeCalendar.DisplayDate = end.Date;
        }
    }

    private void RangeCalendar_SelectedDatesChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ExportLogsPageViewModel vm && RangeCalendar.SelectedDates.Count > 0)
        {
            // Taking Min and Max makes the range independent of click order; an empty selection
            // sends nothing.
            vm.UpdateSelectedDateRange(RangeCalendar.SelectedDates.Min(), RangeCalendar.SelectedDates.Max());
        }
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportLogsPageViewModel vm || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
        {
            return;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export logs",
            SuggestedFileName = $"HealthMonitorLog-{DateTime.Now:yyyy-MM-dd}.dat",
            DefaultExtension = "dat"
        });
        // Null when the picker is cancelled or the file has no local path, and then nothing is
        // written.
        if (file?.TryGetLocalPath() is { } path)
        {
            await vm.SaveSelectedAsLegacyDatFileAsync(path);
        }
    }
}
