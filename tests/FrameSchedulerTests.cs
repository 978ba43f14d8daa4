/*
 * Checks FrameScheduler against a FakeTimeProvider, whose clock moves only when Advance is called,
 * so pacing is tested without real delays.
 */
using Microsoft.Extensions.Time.Testing;

namespace Hex1b;

public sealed class FrameSchedulerTests
{
    private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(16);

    [Fact]
    public async Task CoalescesRequestsAndPacesFramesFromTheirStart()
    {
        var time = new FakeTimeProvider();
        using var scheduler = new FrameScheduler(Interval, time);
        scheduler.RequestFrame();
        scheduler.RequestFrame();
        Assert.True(await scheduler.WaitForFrameAsync(CancellationToken.None));
        Assert.True(scheduler.TryBeginFrame());
        // Both requests coalesced into the frame just begun, so nothing is pending even when
        // pacing is bypassed.
        Assert.False(scheduler.TryBeginFrame(bypassPacing: true));

        scheduler.RequestFrame();
        // A new request within 16 ms of the last frame's start must wait, and the wait completes
        // at 10 + 6 = 16 ms.
        Assert.False(scheduler.TryBeginFrame());
        var wait = scheduler.WaitForFrameAsync(CancellationToken.None);
        time.Advance(TimeSpan.FromMilliseconds(10));
        Assert.False(wait.IsCompleted);
        time.Advance(TimeSpan.FromMilliseconds(6));
        Assert.True(await wait);
        Assert.True(scheduler.TryBeginFrame());

        scheduler.RequestFrame();
        Assert.False(scheduler.TryBeginFrame());
        // bypassPacing lets a pending frame begin before the interval ends.
        Assert.True(scheduler.TryBeginFrame(bypassPacing: true));
    }

    [Fact]
    public async Task DisposeEndsWaitsWhileTheCallersOwnCancellationThrows()
    {
        var time = new FakeTimeProvider();
        var scheduler = new FrameScheduler(Interval, time);
        using var cancellation = new CancellationTokenSource();
        var cancelled = scheduler.WaitForFrameAsync(cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);

        scheduler.RequestFrame();
        // The first frame begins at once, with no earlier frame to pace against.
        Assert.True(scheduler.TryBeginFrame());
        scheduler.RequestFrame();
        var waiting = scheduler.WaitForFrameAsync(CancellationToken.None);
        Assert.False(waiting.IsCompleted);
        // Dispose ends pending and later waits with false rather than throwing, and then blocks
        // frames even with bypass.
        scheduler.Dispose();
        Assert.False(await waiting);
        Assert.False(await scheduler.WaitForFrameAsync(CancellationToken.None));

        scheduler.RequestFrame();
        Assert.False(scheduler.TryBeginFrame(bypassPacing: true));
    }
}
