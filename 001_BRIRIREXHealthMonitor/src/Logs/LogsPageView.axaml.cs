/*
 * Shows the logs page with an export-logs view placed in its ExportLogsHost, either created here
 * or passed in with the page's view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace BRIRIREX.HealthMonitor.Logs;

/// <summary>
/// Interaction logic for LogsPageView.axaml
/// </summary>
public partial class LogsPageView : UserControl
{
    public LogsPageView()
    {
        InitializeComponent();
        // This constructor sets no DataContext, so the page uses whatever its parent or caller
        // provides.
        ExportLogsHost.Content = new ExportLogsPageView();
    }

    public LogsPageView(LogsPageViewModel viewModel, ExportLogsPageView exportLogsPageView)
    {
        InitializeComponent();
        DataContext = viewModel;
        ExportLogsHost.Content = exportLogsPageView;
    }
}
