/*
 * Checks that the first TryBecomePrimary on a name owns the channel. TryForward must hand a
 * serialized request to the primary's listener intact and report the server's process id.
 * Forwarding with no primary must fail with an error.
 */
using Cyvobex.Core.Integration;

namespace Cyvobex.Tests.Integration;

public class SingleInstanceChannelTests
{
    /// <summary>
    /// A fresh Guid keeps concurrent tests from sharing one channel.
    /// </summary>
    private static string UniqueName() => SingleInstanceChannel.TestScopedBaseName("CyvobexTest", Guid.NewGuid().ToString());

    [Fact]
    public void SecondLaunchForwardsItsRequestWholeToThePrimary()
    {
        var name = UniqueName();
        using var primary = SingleInstanceChannel.TryBecomePrimary(name);
        Assert.NotNull(primary);
        // While the first channel is held, a second claim on the name gives null.
        Assert.Null(SingleInstanceChannel.TryBecomePrimary(name));

        var received = new TaskCompletionSource<string>();
        primary.StartListening(m => received.TrySetResult(m), e => received.TrySetException(new Exception(e)));
        // A space and non-ASCII characters check that the text crosses unchanged.
        var request = new ExternalRequest(ExternalMode.Batch, ["/photos/a 1.jpg", "/photos/照片.png"]);
        var pidSeen = 0;

        var result = SingleInstanceChannel.TryForward(name, request.Serialize(), TimeSpan.FromSeconds(10), pid => pidSeen = pid);

        Assert.True(result.Delivered, result.Error);
        // Both ends live in this process, so the reported id is its own.
        Assert.Equal(Environment.ProcessId, result.ServerProcessId);
        Assert.Equal(Environment.ProcessId, pidSeen);
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(10)));
        var arrived = ExternalRequest.TryParse(received.Task.Result);
        Assert.Equal(request.Mode, arrived!.Mode);
        Assert.Equal(request.Paths, arrived.Paths);
    }

    [Fact]
    public void ForwardingWithNoPrimaryIsNotDelivered()
    {
        // A short timeout keeps the failed attempt quick.
        var result = SingleInstanceChannel.TryForward(UniqueName(), "[]", TimeSpan.FromMilliseconds(300));

        Assert.False(result.Delivered);
        Assert.NotNull(result.Error);
    }
}
