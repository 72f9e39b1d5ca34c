/*
 * Checks that a sealed voice packet opens only when it is unchanged and under the direction key it
 * was sealed with, and that the replay window accepts each counter once within a span of
 * sixty-four.
 */
using Rentaro.Core;
using Xunit;

namespace Rentaro.Tests;

public sealed class VoiceProtocolTests
{
    static readonly byte[] Master = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Packets in these tests are sealed with the key for the true direction, so the key for the
    /// false direction acts as the wrong key.
    /// </summary>
    static readonly byte[] Up = VoiceProtocol.DirectionKey(Master, true);

    [Fact]
    public void SealedPacketsOpenOnlyUntouchedAndUnderTheirOwnKey()
    {
        var session = Guid.NewGuid();
        var packet = VoiceProtocol.Seal(session, VoiceProtocol.Audio, 7, "opus"u8, Up);
        Assert.True(VoiceProtocol.Header(packet, out var id, out var counter));
        Assert.Equal((session, 7UL), (id, counter));
        Assert.Equal("opus"u8.ToArray(), VoiceProtocol.Open(packet, Up));
        Assert.Null(VoiceProtocol.Open(packet, VoiceProtocol.DirectionKey(Master, false)));
        // A changed payload byte or header byte (the kind) fails authentication.
        foreach (var index in new[] { VoiceProtocol.HeaderSize, 4 })
        {
            var tampered = (byte[])packet.Clone();
            tampered[index] ^= 1;
            Assert.Null(VoiceProtocol.Open(tampered, Up));
        }
        // A packet cut short by one byte must also fail to open.
        Assert.Null(VoiceProtocol.Open(packet[..^1], Up));
        // Open returns null for a heartbeat sealed with an eight-byte payload, even under the
        // right key.
        Assert.Null(VoiceProtocol.Open(VoiceProtocol.Seal(session, VoiceProtocol.Heartbeat, 0, new byte[8], Up), Up));
    }

    [Fact]
    public void ReplayWindowTakesEachCounterOnceWithinSixtyFour()
    {
        var window = new ReplayWindow();
        Assert.True(window.Accept(10));
        Assert.False(window.Accept(10));
        Assert.True(window.Accept(8));
        Assert.False(window.Accept(8));
        Assert.False(window.Accept(0));
        Assert.True(window.Accept(100));
        // After 100 is accepted, 36 is 64 behind and is refused, while 37 is 63 behind and still
        // falls inside the window.
        Assert.False(window.Accept(36));
        Assert.True(window.Accept(37));
    }
}
