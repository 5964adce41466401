using Avalonia;
using Avalonia.Controls;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace BRIRIREX.HealthMonitor.Core;

/// <summary>
/// Attached property that scrolls a DataGrid to its last row when items are added, provided
/// ItemsSource raises collection-change notifications.
/// </summary>
public class AutoScrollDataGridBehavior
{
    public static readonly AttachedProperty<bool> AutoScrollProperty =
        AvaloniaProperty.RegisterAttached<AutoScrollDataGridBehavior, AvaloniaObject, bool>(
            "AutoScroll",
            defaultValue: false);

    public static bool GetAutoScroll(AvaloniaObject obj) => obj.GetValue(AutoScrollProperty);
    public static void SetAutoScroll(AvaloniaObject obj, bool value) => obj.SetValue(AutoScrollProperty, value);

    // Track which DataGrid instances we've already subscribed to, so we don't subscribe more than once
    private static readonly Dictionary<DataGrid, INotifyCollectionChanged?> _subscribedCollections = new();
    /// <summary>
    /// Each handler delegate is kept per grid, because a lambda can only be removed from
    /// CollectionChanged with the same instance. Both maps are static and hold the grids while they
    /// are subscribed.
    /// </summary>
    private static readonly Dictionary<DataGrid, NotifyCollectionChangedEventHandler> _collectionHandlers = new();

    static AutoScrollDataGridBehavior()
    {
        AutoScrollProperty.Changed.AddClassHandler<DataGrid>(OnAutoScrollChanged);

        // Handle ItemsSource being replaced
        DataGrid.ItemsSourceProperty.Changed.AddClassHandler<DataGrid>(OnItemsSourceChanged);
    }

    private static void OnAutoScrollChanged(DataGrid dataGrid, AvaloniaPropertyChangedEventArgs args)
    {
        // A change to true subscribes, also again whenever the grid is shown; a change to false, or
        // the grid leaving the visual tree, unsubscribes, so the static maps let go of the grid.
        dataGrid.AttachedToVisualTree -= OnAttachedToVisualTree;
        dataGrid.DetachedFromVisualTree -= OnDetachedFromVisualTree;
        if (args.NewValue is not true)
        {
            Unsubscribe(dataGrid);
            return;
        }

        dataGrid.AttachedToVisualTree += OnAttachedToVisualTree;
        dataGrid.DetachedFromVisualTree += OnDetachedFromVisualTree;
        SubscribeToCollectionChanges(dataGrid);
    }

    private static void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        SubscribeToCollectionChanges((DataGrid)sender!);

    private static void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e) =>
        Unsubscribe((DataGrid)sender!);

    private static void Unsubscribe(DataGrid dataGrid)
    {
        if (_subscribedCollections.Remove(dataGrid, out var old) && old is not null
            && _collectionHandlers.Remove(dataGrid, out var handler))
        {
            old.CollectionChanged -= handler;
        }
    }

    /// <summary>
    /// Called every time ItemsSource is reassigned. Re-subscribes to the new collection.
    /// </summary>
    private static void OnItemsSourceChanged(DataGrid dataGrid, AvaloniaPropertyChangedEventArgs args)
    {
        if (GetAutoScroll(dataGrid) == false) return;

        // Unsubscribe from old collection
        if (_subscribedCollections.TryGetValue(dataGrid, out var old) && old is not null)
        {
            if (_collectionHandlers.TryGetValue(dataGrid, out var handler))
            {
                old.CollectionChanged -= handler;
                _collectionHandlers.Remove(dataGrid);
            }
            // Cleared so that the subscribe step does not treat the replaced collection as the
            // current one.
            _subscribedCollections[dataGrid] = null;
        }

        SubscribeToCollectionChanges(dataGrid);
    }

    private static void SubscribeToCollectionChanges(DataGrid? dataGrid)
    {
        if (dataGrid?.ItemsSource is not INotifyCollectionChanged newCollection)
            return;

        // Prevents a second handler when the AutoScroll and ItemsSource changes both reach the
        // same collection.
        if (_subscribedCollections.TryGetValue(dataGrid, out var existing) && existing == newCollection)
            return; // already subscribed to this exact instance

        NotifyCollectionChangedEventHandler handler = (s, e) => OnCollectionChanged(dataGrid, e);
        newCollection.CollectionChanged += handler;
        _collectionHandlers[dataGrid] = handler;
        _subscribedCollections[dataGrid] = newCollection;
    }

    private static void OnCollectionChanged(DataGrid dataGrid, NotifyCollectionChangedEventArgs e)
    {
        // Only Add actions scroll. Finding the last item needs an IList, and an empty list is
        // skipped.
        if (e.Action == NotifyCollectionChangedAction.Add && dataGrid.ItemsSource is IList items && items.Count > 0)
        {
            dataGrid.ScrollIntoView(items[items.Count - 1], null);
        }
    }
}
