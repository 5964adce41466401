/*
 * Picks a view for any ViewModelBase by turning its type name into a view type name, then builds
 * it from the service provider or, failing that, with its parameterless constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using BRIRIREX.HealthMonitor.Core;

namespace BRIRIREX.HealthMonitor;

[RequiresUnreferencedCode("Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    private readonly IServiceProvider _services;
    public ViewLocator(IServiceProvider services = null) => _services = services;

    public Control Build(object param)
    {
        if (param is null)
            return null;

        // Every "ViewModel" in the full name is replaced, so SettingsPageViewModel becomes
        // SettingsPageView in the same namespace.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type == null)
        {
            return new TextBlock { Text = "Not Found: " + name };
        }

        return (_services?.GetService(type) ?? Activator.CreateInstance(type)) as Control;
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
