/*
 * Checks the desktop shell and one attached behavior on the headless platform.
 * HealthMonitorAppTests hands a host from HealthMonitorTestHost.Build to HealthMonitorApp's static
 * Services and Host, lets StartDesktop create the main window and start the host, and navigates
 * with messenger messages. It then checks that disposing the host ends the legacy host process.
 * AutoScrollDataGridBehaviorTests counts the handlers the behavior adds to a grid's rows, to show
 * it subscribes only while auto-scroll is on and the grid sits in a shown window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using BRIRIREX.HealthMonitor;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Logs;
using BRIRIREX.Tests.Can;
using CommunityToolkit.Mvvm.Messaging;
using FluentAvalonia.UI.Controls;

namespace BRIRIREX.Tests.HealthMonitor;

/// <summary>
/// Shares the legacy host collection, so xUnit runs these tests one after another with the other
/// classes that start a legacy host.
/// </summary>
[Collection(LegacyHostCollection.Name)]
public class HealthMonitorAppTests
{
    [AvaloniaFact]
    public async Task StartsTheHostAndShowsTheMainWindowWithItsThreePages()
    {
        using var dictionary = DictionaryFile.Default();
        var logs = Directory.CreateTempSubdirectory().FullName;
        using var host = HealthMonitorTestHost.Build(logs);
        // Both statics are set before StartDesktop, which uses them.
        HealthMonitorApp.Services = host.Services;
        HealthMonitorApp.Host = host;
        // As under StartWithClassicDesktopLifetime, but not started: the headless session keeps the UI thread.
        var desktop = new ClassicDesktopStyleApplicationLifetime();
        ((HealthMonitorApp)Application.Current!).StartDesktop(desktop);
        // StartDesktop sets HostStartTask; awaiting it means the host has started before the
        // window is checked.
        await HealthMonitorApp.HostStartTask!;

        var window = Assert.IsType<MainWindowView>(desktop.MainWindow);
        window.Show();
        Assert.Equal("BRIRIREX Health Monitor", window.Title);
        var nav = window.NavView;
        Assert.Equal(["Compressor", "Logs"], nav.MenuItems.Cast<FANavigationViewItem>().Select(i => i.Content));
        Assert.Equal(["Settings"], nav.FooterMenuItems.Cast<FANavigationViewItem>().Select(i => i.Content));
        var frame = window.ContentFrame;
        var breadcrumb = window.BreadcrumbBar;
        Assert.IsType<CompressorPageView>(frame.Content);
        Assert.Equal(["Compressor"], breadcrumb.ItemsSource!.Cast<string>());

        // NavigateMessage goes through the default WeakReferenceMessenger. The next line reads the
        // frame straight after Send, so the navigation takes effect during Send.
        WeakReferenceMessenger.Default.Send(new NavigateMessage(typeof(LogsPageView)));
        Assert.IsType<LogsPageView>(frame.Content);
        WeakReferenceMessenger.Default.Send(new NavigateMessage(typeof(SettingsPageView)));
        Assert.IsType<SettingsPageView>(frame.Content);
        // The breadcrumb follows the page that was navigated to last.
        Assert.Equal(["Settings"], breadcrumb.ItemsSource!.Cast<string>());

        // The bus is opened through the legacy host the client started.
        var can = (ICanService)host.Services.GetService(typeof(ICanService))!;
        await HealthMonitorTestHost.WaitUntil(() => can.IsOpen);
        // Exactly one legacy host process is running; it is kept so its exit can be checked after
        // the host is disposed.
        var legacyHost = LegacyHostCollection.RunningHosts().Single();

        // Closing the window only hides it.
        window.Close();
        Assert.False(window.IsVisible);
        Assert.False(window.CanClose);

        // Disposing the host closes CAN, which ends the legacy host. (The desktop lifetime's
        // shutdown would end the headless session, so it is left to the program.)
        host.Dispose();
        // The legacy host gets 5 s to exit after the host is disposed.
        Assert.True(legacyHost.WaitForExit(5000));
        // Clearing the statics keeps this host from being seen by later tests that use
        // HealthMonitorApp.
        HealthMonitorApp.Services = null;
        HealthMonitorApp.Host = null;
    }
}

public class AutoScrollDataGridBehaviorTests
{
    /// <summary>
    /// Counts the collection handlers that AutoScrollDataGridBehavior keeps.
    /// </summary>
    private sealed class Rows : System.Collections.ObjectModel.ObservableCollection<int>
    {
        /// <summary>
        /// The behavior's handlers currently subscribed; the add and remove accessors keep this in
        /// step with the base event.
        /// </summary>
        public int AutoScrollHandlers;

        public override event System.Collections.Specialized.NotifyCollectionChangedEventHandler? CollectionChanged
        {
            add { AutoScrollHandlers += Counts(value); base.CollectionChanged += value; }
            remove { AutoScrollHandlers -= Counts(value); base.CollectionChanged -= value; }
        }

        /// <summary>
        /// A handler counts when its method is declared on a type whose full name starts with the
        /// behavior's, such as a type nested in it, so the grid's own handlers count 0.
        /// </summary>
        private static int Counts(Delegate? handler) =>
            handler?.Method.DeclaringType?.FullName?.StartsWith(typeof(AutoScrollDataGridBehavior).FullName!) == true ? 1 : 0;
    }

    [AvaloniaFact]
    public void FollowsTheGridOnlyWhileAutoScrollIsSetAndTheGridIsShown()
    {
        var rows = new Rows();
        var grid = new Avalonia.Controls.DataGrid { ItemsSource = rows };
        var window = new Avalonia.Controls.Window { Content = grid };
        window.Show();

        AutoScrollDataGridBehavior.SetAutoScroll(grid, true);
        Assert.Equal(1, rows.AutoScrollHandlers);
        AutoScrollDataGridBehavior.SetAutoScroll(grid, false);
        Assert.Equal(0, rows.AutoScrollHandlers);

        AutoScrollDataGridBehavior.SetAutoScroll(grid, true);
        // Taking the grid out of the window drops the handler even though auto-scroll is still
        // set, and putting it back subscribes again.
        window.Content = null;
        Assert.Equal(0, rows.AutoScrollHandlers);
        window.Content = grid;
        Assert.Equal(1, rows.AutoScrollHandlers);
        window.Close();
    }
}
