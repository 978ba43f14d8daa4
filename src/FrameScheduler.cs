/*
 * Paces frame work: callers signal requests, and a waiter sleeps until a request is pending and
 * the interval since the last frame start has elapsed. A one-slot channel that drops extra writes
 * holds at most one pending request, so bursts collapse into one. WaitForFrameAsync only reports
 * readiness without consuming the request; TryBeginFrame must follow to take it and record the
 * start time. After Dispose, waits and begins return false.
 */
using System.Threading.Channels;

namespace Hex1b;

/// <summary>
/// Paces frame requests so that consecutive frames start at least one
/// interval apart. Pending requests are coalesced into a single request.
/// </summary>
internal sealed class FrameScheduler : IDisposable
{
    private TimeSpan _interval;
    private TimeProvider _timeProvider;
    private readonly object _lock = new();
    private readonly Channel<bool> _requests;
    private readonly CancellationTokenSource _lifetime = new();
    private bool _hasStarted;
    private long _lastStarted;
    private bool _disposed;

    public FrameScheduler(TimeSpan interval, TimeProvider timeProvider)
    {
        _interval = interval;
        _timeProvider = timeProvider;
        // Capacity one with DropWrite makes TryWrite fail quietly when a request is already
        // pending, so three RequestFrame calls before a read leave one item.
        _requests = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropWrite,
        });
    }

    internal void RequestFrame()
    {
        lock (_lock)
        {
            if (!_disposed)
            {
                _requests.Writer.TryWrite(true);
            }
        }
    }

    internal async Task<bool> WaitForFrameAsync(CancellationToken cancellationToken)
    {
        CancellationTokenSource linked;
        lock (_lock)
        {
            if (_disposed)
            {
                return false;
            }

            linked = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken,
                _lifetime.Token);
        }

        using var _ = linked;
        try
        {
            while (true)
            {
                // Waits for an item without removing it and returns false once the channel is
                // completed and empty.
                if (!await _requests.Reader.WaitToReadAsync(linked.Token).ConfigureAwait(false))
                {
                    return false;
                }

                TimeSpan remaining;
                lock (_lock)
                {
                    remaining = GetRemaining();
                }

                // With a 16 ms interval and 10 ms elapsed, this delays 6 ms and then loops to
                // recheck.
                if (remaining <= TimeSpan.Zero)
                {
                    return true;
                }

                await Task.Delay(remaining, _timeProvider, linked.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_disposed && !cancellationToken.IsCancellationRequested)
        {
            // Cancellation caused by Dispose rather than the caller's token is reported as false
            // instead of thrown.
            return false;
        }
    }

    internal bool TryBeginFrame(bool bypassPacing = false)
    {
        lock (_lock)
        {
            // Pacing is checked before reading, so a call that is too early leaves the request
            // queued; bypassPacing skips only the interval check.
            if (_disposed ||
                (!bypassPacing && GetRemaining() > TimeSpan.Zero) ||
                !_requests.Reader.TryRead(out _))
            {
                return false;
            }

            _lastStarted = _timeProvider.GetTimestamp();
            _hasStarted = true;

            return true;
        }
    }

    private TimeSpan GetRemaining()
    {
        if (!_hasStarted)
        {
            // Before the first frame starts there is nothing to pace against.
            return TimeSpan.Zero;
        }
        var elapsed = _timeProvider.GetElapsedTime(_lastStarted);
        return _interval - elapsed;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _requests.Writer.TryComplete();
        }
        // Cancelling wakes waiters blocked in WaitToReadAsync or Task.Delay through their linked
        // tokens.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
