/*
 * Hosts a navigation view whose selection decides which page control fills the content frame, and
 * keeps a breadcrumb trail in step with that selection. Menu clicks, breadcrumb clicks and
 * NavigateMessage broadcasts all end in NavigateToPage(FANavigationViewItem). That method selects
 * the item, rebuilds the breadcrumbs from the item's ancestor chain and creates the page through
 * the PageTypes tag table. Pages come from the service provider when one was given, otherwise from
 * Activator. A close request only hides the window unless CanClose is set.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BRIRIREX.HealthMonitor.Core;
using BRIRIREX.HealthMonitor.Logs;

namespace BRIRIREX.HealthMonitor;

public partial class MainWindowView : Window
{
    private readonly ILogger<MainWindowView> _logger;
    private readonly IServiceProvider? _services;

    public bool CanClose { get; set; }

    /// <summary>
    /// With no view model, DataContext is left alone; with no services, pages are built through
    /// Activator; logging calls use ?. so a null logger is tolerated.
    /// </summary>
    public MainWindowView() : this(null!, null, null)
    {
    }

    private readonly ObservableCollection<string> _breadcrumbItems = [];

    public MainWindowView(MainWindowViewModel vm, ILogger<MainWindowView>? logger, IServiceProvider? services)
    {
        _logger = logger!;
        _services = services;

        InitializeComponent();

        if (vm is not null)
            DataContext = vm;

        BreadcrumbBar.ItemsSource = _breadcrumbItems;

        // Listen for cross-view navigation (e.g. "Navigate to log viewer")
        WeakReferenceMessenger.Default.Register<NavigateMessage>(this, (_, msg) =>
        {
            // The message carries a page type, which is mapped back to a nav item by its tag.
            NavigateToPage(msg.Value);
        });

        // Set initial selection via the shared helper
        if (NavView.MenuItems.ElementAt(0) is FANavigationViewItem firstItem)
            NavigateToPage(firstItem);
    }
 
    private void NavView_ItemInvoked(object? sender, FANavigationViewItemInvokedEventArgs e)
    {
        if (e.InvokedItemContainer is FANavigationViewItem navItem)
            NavigateToPage(navItem);
    }

    /// <summary>
    /// Only descendants of top-level items are searched, so a top-level item returns null, which
    /// ends the ancestor walk.
    /// </summary>
    private FANavigationViewItem? FindParentItem(FANavigationViewItem child)
    {
        foreach (var item in NavView.MenuItems.OfType<FANavigationViewItem>())
        {
            var parent = FindParentInTree(item, child);
            if (parent is not null)
                return parent;
        }

        return null;
    }

    /// <summary>
    /// Depth-first search that returns the direct parent of target, not the top-level root.
    /// </summary>
    private static FANavigationViewItem? FindParentInTree(FANavigationViewItem node, FANavigationViewItem target)
    {
        foreach (var child in node.MenuItems.OfType<FANavigationViewItem>())
        {
            if (child == target)
                return node;

            var found = FindParentInTree(child, target);
            if (found is not null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Each parent is inserted at the front, so the list runs root first; for C under B under A the
    /// result is [A, B].
    /// </summary>
    private List<FANavigationViewItem> BuildAncestorChain(FANavigationViewItem navItem)
    {
        var ancestors = new List<FANavigationViewItem>();
        var current = navItem;
        while (FindParentItem(current) is { } parent)
        {
            ancestors.Insert(0, parent);
            current = parent;
        }
        return ancestors;
    }

    /// <summary>
    /// Breadcrumb entries are plain labels, so the item is found again by its Content text, and the
    /// first item with an equal label wins.
    /// </summary>
    private void BreadcrumbBar_ItemClicked(FABreadcrumbBar sender, FABreadcrumbBarItemClickedEventArgs e)
    {
        if (e.Item is not string clickedLabel)
            return;

        // Search the top-level menu items, then the footer items, for a match by content text
        foreach (FANavigationViewItem item in NavView.MenuItems)
        {
            if (item.Content?.ToString() == clickedLabel)
            {
                NavigateToPage(item);
                return;
            }
        }

        foreach (FANavigationViewItem item in NavView.FooterMenuItems)
        {
            if (item.Content?.ToString() == clickedLabel)
            {
                NavigateToPage(item);
                return;
            }
        }
    }

    /// <summary>
    /// Navigates to the page declared by <paramref name="pageViewType"/>, finding the
    /// corresponding nav item via its <c>Tag</c> attribute.
    /// </summary>
    private void NavigateToPage(Type pageViewType)
    {
        // When no entry has this type, the default pair has a null key and the method does
        // nothing.
        var kvp = PageTypes.FirstOrDefault(kv => kv.Value == pageViewType);
        var tag = kvp.Key;
        if (tag is not null)
        {
            foreach (FANavigationViewItem navItem in NavView.MenuItems)
            {
                if (navItem.Tag is string t && t == tag)
                {
                    NavigateToPage(navItem);
                    return;
                }

                // Also search children
                foreach (var child in navItem.MenuItems.OfType<FANavigationViewItem>())
                {
                    if (child.Tag is string ct && ct == tag)
                    {
                        NavigateToPage(child);
                        return;
                    }
                }
            }

            foreach (FANavigationViewItem navItem in NavView.FooterMenuItems)
            {
                if (navItem.Tag is string t && t == tag)
                {
                    NavigateToPage(navItem);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Keys are the Tag strings set on nav items in the markup; NavigateToPage(Type) searches this
    /// table in reverse.
    /// </summary>
    internal static readonly FrozenDictionary<string, Type> PageTypes = new Dictionary<string, Type>
    {
        ["Compressor"] = typeof(CompressorPageView),
        ["Logs"] = typeof(LogsPageView),
        ["Settings"] = typeof(SettingsPageView),
    }.ToFrozenDictionary();

    private void NavigateToPage(FANavigationViewItem navItem)
    {
        NavView.SelectedItem = navItem;

        var navTag = navItem.Tag?.ToString();
        var ancestors = BuildAncestorChain(navItem);

        // Always update breadcrumbs from the ancestor chain, even if the same tag is reselected
        UpdateBreadcrumbs(navItem, ancestors);

        // A missing or unknown tag falls back to the compressor page.
        var pageType = navTag is not null && PageTypes.TryGetValue(navTag, out var t) ? t : typeof(CompressorPageView);
        // GetRequiredService throws for an unregistered type, and Activator needs a public
        // parameterless constructor; the page is requested again on every navigation, even for the
        // same item.
        var content = (Control)(_services is not null ? _services.GetRequiredService(pageType) : Activator.CreateInstance(pageType)!);
        ContentFrame.Content = content;
    }

    private void UpdateBreadcrumbs(FANavigationViewItem navItem, List<FANavigationViewItem> ancestors)
    {
        // Clearing and refilling the bound ObservableCollection makes the breadcrumb bar redraw
        // through its change notifications.
        _breadcrumbItems.Clear();

        // Add each ancestor's label
        foreach (var ancestor in ancestors)
        {
            // Items without Content are skipped, so the trail can be shorter than the ancestor
            // chain.
            if (ancestor.Content?.ToString() is { } ancestorLabel)
                _breadcrumbItems.Add(ancestorLabel);
        }

        // Add the currently selected item
        if (navItem.Content?.ToString() is { } currentLabel)
            _breadcrumbItems.Add(currentLabel);
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // The window stays alive and only hidden until CanClose is set to true before Close is
        // called.
        if (!CanClose)
        {
            _logger?.LogDebug("Cancelling close of main window");
            e.Cancel = true;
            Hide();
            return;
        }

        _logger?.LogDebug("Closing main window");
    }
}
