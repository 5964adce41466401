/*
 * Builds the main window from the service provider and ties the desktop lifetime to the generic
 * host. StartDesktop starts the host without waiting for it. It resolves the settings page model
 * so the theme is applied, places the window at the stored bounds and saves the bounds back
 * whenever the window is hidden. Desktop exit stops the host, and host stopping posts Exit to the
 * UI thread; the tray's exit item also ends in Exit.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BRIRIREX.HealthMonitor.Settings;

namespace BRIRIREX.HealthMonitor;

/// <summary>
/// The Avalonia application. Program sets Services and Host before Avalonia starts; the host is
/// started here and stopped when the desktop lifetime exits, and a host stopped from outside
/// (SIGTERM, Ctrl+C) shuts the desktop lifetime down.
/// </summary>
public partial class HealthMonitorApp : Application
{
    public static IServiceProvider? Services { get; set; }
    public static IHost? Host { get; set; }
    public static Task? HostStartTask { get; private set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        DataTemplates.Add(new ViewLocator(Services));
    }

    /// <summary>
    /// Stays null unless StartDesktop runs with both Services and Host set; the tray handlers and
    /// Exit then do nothing.
    /// </summary>
    private IClassicDesktopStyleApplicationLifetime? _desktop;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            StartDesktop(desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    internal void StartDesktop(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Without both, no host starts and no main window is assigned.
        if (Services is not null && Host is not null)
        {
            _desktop = desktop;
            // Not awaited, so the window appears while hosted services are still starting; code
            // that needs the host running can await HostStartTask.
            HostStartTask = Host.StartAsync();

            var settingsService = Services.GetRequiredService<IUserSettingsService>();
            var settings = settingsService.Settings;
            // Applies the stored theme at start.
            Services.GetRequiredService<SettingsPageModel>();

            var window = new MainWindowView(Services.GetRequiredService<MainWindowViewModel>(),
                Services.GetRequiredService<ILogger<MainWindowView>>(), Services)
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Position = new PixelPoint(settings.WindowPosX, settings.WindowPosY),
                Width = settings.WindowWidth,
                Height = settings.WindowHeight
            };
            window.PropertyChanged += (_, e) =>
            {
                // The bounds are copied only when the window turns invisible, not on every move or
                // resize, and they are then handed to SaveDeferred.
                if (e.Property == Visual.IsVisibleProperty && !window.IsVisible)
                {
                    settings.WindowPosX = window.Position.X;
                    settings.WindowPosY = window.Position.Y;
                    settings.WindowWidth = window.Width;
                    settings.WindowHeight = window.Height;
                    settingsService.SaveDeferred();
                }
            };
            desktop.MainWindow = window;

            var hostLifetime = Services.GetRequiredService<IHostApplicationLifetime>();
            desktop.Exit += (_, _) => hostLifetime.StopApplication();
            // Cancellation-token callbacks may run off the UI thread, so Exit is posted to the
            // dispatcher rather than called directly.
            hostLifetime.ApplicationStopping.Register(() => Dispatcher.UIThread.Post(Exit));
        }
    }

    private void TrayShow_Click(object? sender, EventArgs e)
    {
        if (_desktop?.MainWindow is { } window)
        {
            window.Show();
            window.Activate();
        }
    }

    private void TrayExit_Click(object? sender, EventArgs e) => Exit();

    private void Exit()
    {
        if (_desktop is not null)
        {
            if (_desktop.MainWindow is MainWindowView window)
            {
                // Set before Shutdown so the flag is already in place when the lifetime closes the
                // window.
                window.CanClose = true;
            }
            _desktop.Shutdown();
        }
    }
}
