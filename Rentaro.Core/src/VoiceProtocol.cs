/*
 * Seals voice packets as a 29-byte header that is authenticated but left readable, followed by
 * AES-GCM ciphertext and a 16-byte tag. DirectionKey derives each direction's key from a shared
 * master. Open checks framing through Header before decrypting what Seal produced. ReplayWindow
 * separately rejects duplicate or stale counters.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
namespace Rentaro.Core;
public static class VoiceProtocol
{
    /// <summary>
    /// 4 magic + 1 kind + 16 session + 8 counter bytes.
    /// </summary>
    public const int HeaderSize = 29;
    public const int Overhead = 45;
    public const int MaxDatagram = 1400;
    /// <summary>The two packet kinds: an Opus frame, or a probe that the relay echoes.</summary>
    public const byte Audio = 0, Heartbeat = 1;
    /// <summary>
    /// HMAC over a fixed label keyed by the master, so each direction gets its own key.
    /// </summary>
    public static byte[] DirectionKey(byte[] master, bool upstream)
    {
        return HMACSHA256.HashData(master, Encoding.ASCII.GetBytes(upstream ? "rentaro-v1-up" : "rentaro-v1-down"));
    }

    public static byte[] Seal(Guid session, byte kind, ulong counter, ReadOnlySpan<byte> payload, byte[] key)
    {
        if (kind > Heartbeat || payload.Length + Overhead > MaxDatagram) throw new ArgumentException("Invalid packet");
        var packet = new byte[Overhead + payload.Length];
        "MRX1"u8.CopyTo(packet);
        packet[4] = kind;
        session.TryWriteBytes(packet.AsSpan(5, 16));
        BinaryPrimitives.WriteUInt64BigEndian(packet.AsSpan(HeaderSize - 8), counter);
        // Four zero bytes then the header's counter, so distinct counters give distinct nonces.
        Span<byte> nonce = stackalloc byte[12];
        nonce.Clear();
        packet.AsSpan(HeaderSize - 8, 8).CopyTo(nonce[4..]);
        using var aes = new AesGcm(key, 16);
        // The header is associated data, so tampering with it fails Open.
        aes.Encrypt(nonce, payload, packet.AsSpan(HeaderSize, payload.Length),
            packet.AsSpan(packet.Length - 16), packet.AsSpan(0, HeaderSize));
        return packet;
    }

    /// <summary>
    /// The inverse of Seal: the payload, or null when the header is malformed or the packet does
    /// not authenticate under the key.
    /// </summary>
    public static byte[]? Open(byte[] packet, byte[] key)
    {
        if (!Header(packet, out _, out _)) return null;
        Span<byte> nonce = stackalloc byte[12];
        nonce.Clear();
        packet.AsSpan(HeaderSize - 8, 8).CopyTo(nonce[4..]);
        var payload = new byte[packet.Length - Overhead];
        using var aes = new AesGcm(key, 16);
        try { aes.Decrypt(nonce, packet.AsSpan(HeaderSize, payload.Length), packet.AsSpan(packet.Length - 16), payload, packet.AsSpan(0, HeaderSize)); }
        catch (CryptographicException) { return null; }
        return payload;
    }

    public static bool Header(ReadOnlySpan<byte> data, out Guid session, out ulong counter)
    {
        session = default; counter = 0;
        if (data.Length < Overhead || data.Length > MaxDatagram || !data[..4].SequenceEqual("MRX1"u8) || data[4] > Heartbeat) return false;
        // Counter zero is refused, as in ReplayWindow.
        session = new Guid(data.Slice(5, 16)); counter = BinaryPrimitives.ReadUInt64BigEndian(data.Slice(HeaderSize - 8, 8)); return counter > 0;
    }
}
/// <summary>
/// Bit i of seen marks counter highest minus i.
/// </summary>
public sealed class ReplayWindow
{
    private ulong highest, seen;
    public bool Accept(ulong counter)
    {
        if (counter == 0) return false;
        if (counter > highest)
        {
            // Example: highest 10, counter 12 shifts the map by 2 and sets bit 0; shifts of 64 or
            // more reset it, as C# masks shift counts.
            var shift = counter - highest; seen = shift >= 64 ? 1UL : (seen << (int)shift) | 1; highest = counter; return true;
        }
        ulong offset = highest - counter;
        // Refuses counters 64 or more behind or already marked.
        if (offset >= 64 || (seen & (1UL << (int)offset)) != 0) return false;
        seen |= 1UL << (int)offset;
        return true;
    }
}
