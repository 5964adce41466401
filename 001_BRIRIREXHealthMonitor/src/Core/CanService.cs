/*
 * Hosted service that owns one CAN adapter connection and turns its state into two observable
 * properties, IsOpen and Status. Opening, closing, SDO reads and recovery all pass through one
 * operation semaphore, so only one of them touches the adapter at a time. A separate semaphore
 * guards the flag that merges concurrent recovery requests into one. A reader/writer lock protects
 * the two properties. Each property setter raises StatusChangedUnsafe after the lock is released,
 * and only when the value actually changed.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BRIRIREX.Can;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace BRIRIREX.HealthMonitor.Core;

public class CanService : IHostedService, ICanService, IDisposable
{
    private readonly ICan _can;
    private readonly ILogger<CanService> _logger;
    private bool _isOpen = false;
    private bool _isRecovering = false;
    private bool _disposed = false;
    /// <summary>
    /// Raised on whichever thread changed IsOpen or Status, which includes the adapter's
    /// IsOpenChanged callback and thread-pool threads.
    /// </summary>
    public event EventHandler? StatusChangedUnsafe;
    /// <summary>
    /// Serializes every call into the adapter (Open, Close, ReadSdo); it is always released in a
    /// finally block.
    /// </summary>
    private readonly SemaphoreSlim _operationSemaphore = new(1, 1);
    private readonly ReaderWriterLockSlim _statusLock = new();
    private string _status = string.Empty;
    /// <summary>
    /// Guards _isRecovering only; it is held briefly and never across adapter calls.
    /// </summary>
    private readonly SemaphoreSlim _isRecoveringSemaphore = new(1, 1);

    public CanService(ILogger<CanService> logger, ICan can)
    {
        ArgumentNullException.ThrowIfNull(can, nameof(can));
        _logger = logger;
        _can = can;
        // hook up CAN events
        _can.IsOpenChanged += OnCanIsOpenChanged;
        _logger.LogDebug("Instance of {name} created", nameof(CanService));
    }
    public bool IsOpen
    {
        get
        {
            _statusLock.EnterReadLock();
            try { return _isOpen; }
            finally { _statusLock.ExitReadLock(); }
        }
        private set
        {
            bool changed = false;
            _statusLock.EnterWriteLock();
            try
            {
                if (value != _isOpen)
                {
                    _isOpen = value;
                    changed = true;
                }
            }
            finally { _statusLock.ExitWriteLock(); }
            // The event fires outside the write lock, so a handler that reads IsOpen or Status
            // cannot deadlock on the lock.
            if (changed)
            {
                StatusChangedUnsafe?.Invoke(this, new EventArgs());
            }
        }
    }

    public string Status
    {
        get
        {
            _statusLock.EnterReadLock();
            try { return _status; }
            finally { _statusLock.ExitReadLock(); }
        }
        private set
        {
            var changed = false;
            _statusLock.EnterWriteLock();
            try
            {
                if (value != _status)
                {
                    _status = value;
                    changed = true;
                }

            }
            finally { _statusLock.ExitWriteLock(); }
            if (changed)
            {
                StatusChangedUnsafe?.Invoke(this, new EventArgs());
            }
        }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("{name} starting", nameof(CanService));
        //attempt to start the connection
        Task.Run(() => OpenConnectionAsync(cancellationToken), cancellationToken);
        // return right away
        return Task.CompletedTask;
    }

    private async Task OpenConnectionAsync(CancellationToken cancellationToken)
    {
        string? failureMessage = null;
        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            _can.Open();
        }
        catch (Exception ex)
        {
            _logger.LogError("Unable to Open CAN during Start: {ex}", ex.Message);
            failureMessage = ex.Message;
        }
        finally
        {
            _operationSemaphore.Release();
            // Status is set after the semaphore is released, so listeners of the change event do
            // not run while the adapter lock is held.
            if(failureMessage != null)
            {
                Status = failureMessage;
            }
        }
    }

    /// <summary>
    /// Close failures are logged and swallowed, so host shutdown continues.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("{name} stopping", nameof(CanService));

        await _operationSemaphore.WaitAsync(cancellationToken);
        try
        {
            _logger.LogDebug("Closing CAN");
            _can.Close();
        }
        catch (Exception ex)
        {
            _logger.LogError("Unable to Close CAN during Stop: {ex}", ex.Message);
        }
        finally
        {
            _operationSemaphore.Release();
        }
        _logger.LogDebug("Closed CAN, end of {class}.{name}", nameof(CanService), nameof(StopAsync));
    }

    private void OnCanIsOpenChanged(object? sender, bool isOpen)
    {
        IsOpen = isOpen;
    }

    /// <summary>
    /// Only QDCanNotOpenException marks the connection as dropped: the exception is rethrown, and
    /// after the semaphore is released Status gets its message and IsOpen becomes false. Other
    /// exceptions propagate without changing either property.
    /// </summary>
    public async Task<SdoReadResult> ReadSdoAsync(byte nodeId, ushort index, byte subIndex, CancellationToken cancellationToken = default)
    {
        bool canDropped = false;
        string? failureMessage = null;
        await _operationSemaphore.WaitAsync(cancellationToken);

        try
        {
            return _can.ReadSdo(nodeId, index, subIndex);
        }
        catch (QDCanNotOpenException ex)
        {
            _logger.LogError("Read SDO failed, CAN no longer open - {ex}", ex.Message);
            failureMessage = ex.Message;
            canDropped = true;
            throw;
        }
        finally
        {
            _operationSemaphore.Release();
            if(canDropped)
            {
                Status = failureMessage ?? "";
                IsOpen = false;
            }
        }
    }

    /// <summary>
    /// The first caller sets _isRecovering and runs the open; a caller that arrives while the flag
    /// is set does not open the adapter itself. That caller takes and releases the operation
    /// semaphore once and then returns.
    /// </summary>
    public async Task RequestRecoveryAsync(CancellationToken cancellationToken = default)
    {
        // first check if recovery is in progress
        _logger.LogInformation("Recovery requested");
        bool skipThisRequest = false;
        await _isRecoveringSemaphore.WaitAsync(cancellationToken);
        if (_isRecovering)
        {
            skipThisRequest = true;
        }
        else
        {
            _isRecovering = true;
        }
        _isRecoveringSemaphore.Release();
        
        
        // YES... don't do it twice
        if (skipThisRequest)
        {
            _logger.LogInformation("Recovery already in progress");
            // ... but allow caller to wait for it to finish, first by using _operationSemaphore
            await _operationSemaphore.WaitAsync(cancellationToken);
            _operationSemaphore.Release();
            return;
        }

        // NO... do the recovery
        try
        {
            // Cancellation can only interrupt this wait; once the semaphore is held, the open and
            // the reset of the flag always run.
            await _operationSemaphore.WaitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelled before the recovery began: the flag is reset so later requests still run.
            await _isRecoveringSemaphore.WaitAsync();
            _isRecovering = false;
            _isRecoveringSemaphore.Release();
            throw;
        }

        // Check CAN adapter
        _logger.LogInformation("Opening CAN");
        string? failureMessage = null;
        try
        {
            _can.Open();
            _logger.LogInformation("CAN opened successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError("Error opening CAN - recovery failed: {ex}", ex.Message);
            failureMessage = ex.Message;
        }
        finally
        {
            // acquire _isRecoveringSemaphore to reset the flag; if cancelled, wait again without the cancellationToken
            // since the lock must still be released once the recovery work is done
            try
            {
                await _isRecoveringSemaphore.WaitAsync(cancellationToken);
            }
            catch(OperationCanceledException)
            {
                _logger.LogDebug("Awaiting _isRecoveringSemaphore without cancellationToken");
                await _isRecoveringSemaphore.WaitAsync();
                _logger.LogDebug("Done waiting for _isRecoveringSemaphore without cancellationToken");
            }
            finally
            {
                _isRecovering = false;
                _isRecoveringSemaphore.Release();
            }
            // there's still work do do with _operationSemaphore
            _operationSemaphore.Release();

            // A successful recovery clears the failure text of an earlier open or read.
            Status = failureMessage ?? string.Empty;
        }
    }

    /// <summary>
    /// Repeated calls return early through _disposed. Dispose detaches from the adapter event and
    /// disposes both semaphores; it does not close the adapter, which StopAsync does.
    /// </summary>
    public void Dispose()
    {
        _logger.LogDebug("{name} called", nameof(Dispose));
        if (_disposed)
        {
            return;
        }
        _logger.LogInformation("{name} disposing", nameof(CanService));
        _disposed = true;
        _can.IsOpenChanged -= OnCanIsOpenChanged;
        _isRecoveringSemaphore.Dispose();
        _operationSemaphore.Dispose();
    }
}
