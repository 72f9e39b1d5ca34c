namespace Rentaro.Core;

/// <summary>Screen frame extracted from a GIF, including its graphic-extension metadata.</summary>
public sealed record GifAvatarFrame(
    int Left,
    int Top,
    int Width,
    int Height,
    int DelayMilliseconds,
    int DisposalMethod,
    int? TransparentColorIndex)
{
    /// <summary>
    /// Position of this frame's image separator in the sanitized output, not in the source bytes,
    /// because dropped comments and extensions shift later frames.
    /// </summary>
    internal int EncodedOffset { get; init; }
    /// <summary>
    /// Covers the image descriptor, any local color table and the LZW data through its zero
    /// terminator; the preceding graphic control extension is excluded.
    /// </summary>
    internal int EncodedLength { get; init; }
}

/// <summary>
/// Metadata recovered from a validated static or animated GIF profile picture.
/// </summary>
public sealed record GifAvatarData(
    byte[] Bytes,
    int Width,
    int Height,
    GifAvatarFrame[] Frames,
    int? LoopCount,
    uint? BackgroundColorArgb,
    int BackgroundColorIndex)
{
    public int FrameCount => Frames.Length;

    public int[] DelaysMilliseconds => [.. Frames.Select(frame => frame.DelayMilliseconds)];

    /// <summary>
    /// Length of the 13-byte header plus the global color table, e.g. 13 + 768 = 781 for a
    /// 256-entry table.
    /// </summary>
    internal int HeaderLength { get; init; }
}

/// <summary>
/// GIF sanitizer for user avatars. It drops comments and unknown application extensions while preserving
/// transparency, animation, frame positions, disposal methods, delays and NETSCAPE/ANIMEXTS loop
/// metadata.
/// </summary>
public static class GifAvatar
{
    public const int MaxBytes = 5 * 1024 * 1024;
    /// <summary>
    /// 20 MiB, the playback ceiling; chat uses 10 MiB and avatars 5 MiB.
    /// </summary>
    public const int MaxPlaybackBytes = 4 * MaxBytes;
    public const int MaxDimension = 1 << 10;
    public const int MaxFrames = 1000;
    public const long MaxTotalFramePixels = 32L * 1000 * 1000;
    public const long MaxPlaybackFramePixels = 100L * 1000 * 1000;

    public static bool IsGif(ReadOnlySpan<byte> bytes) =>
        bytes.StartsWith("GIF87a"u8) || bytes.StartsWith("GIF89a"u8);

    public static byte[] Normalize(byte[] bytes) => Sanitize(bytes).Bytes;

    /// <summary>Parses and sanitizes a complete GIF-avatar representation.</summary>
    public static GifAvatarData Inspect(byte[] bytes) => Sanitize(bytes);

    /// <summary>
    /// Parses a complete GIF and returns a canonical byte stream. Bytes after the trailer are
    /// rejected; comments and application extensions other than NETSCAPE/ANIMEXTS loop metadata
    /// are never included.
    /// Use <see cref="SanitizeForChat"/> for greater chat/message budgets.
    /// </summary>
    public static GifAvatarData Sanitize(byte[] bytes) =>
        Parse(bytes, MaxTotalFramePixels, MaxBytes);

    /// <summary>
    /// Sanitizes a GIF within the 10 MiB chat/message budget.
    /// </summary>
    public static GifAvatarData SanitizeForChat(byte[] bytes) =>
        Parse(bytes, MaxTotalFramePixels, MaxBytes * 2);

    /// <summary>
    /// Sanitizes a received GIF of up to 20 MiB for local playback.
    /// </summary>
    public static GifAvatarData SanitizeForPlayback(byte[] bytes) =>
        Parse(bytes, MaxPlaybackFramePixels, MaxPlaybackBytes);

    /// <summary>
    /// Output is the input with only comment and non-loop application extensions removed, so it is
    /// never longer than the input.
    /// </summary>
    private static GifAvatarData Parse(byte[] bytes, long pixelBudget, int byteBudget)
    {
        if (bytes.Length == 0 || bytes.Length > byteBudget)
            throw new InvalidOperationException(
                $"GIF-аватар должен быть не больше {byteBudget / 1024 / 1024} МБ.");
        if (!IsGif(bytes)) throw Invalid();

        var offset = 6;
        int U16()
        {
            var start = Take(2);
            return bytes[start] | bytes[start + 1] << 8;
        }
        int U8() => bytes[Take(1)];
        int Take(int count)
        {
            // Comparing against bytes.Length - count avoids overflowing offset + count on a large
            // count.
            if (count < 0 || offset > bytes.Length - count) throw Invalid();
            var start = offset;
            offset += count;
            return start;
        }
        (int Start, int End, int DataLength) SubBlocks()
        {
            var start = offset;
            var total = 0;
            while (true)
            {
                var size = U8();
                // End includes the zero terminator; DataLength counts payload bytes only, without
                // the size bytes.
                if (size == 0) return (start, offset, total);
                Take(size);
                total += size;
            }
        }

        var logicalWidth = U16();
        var logicalHeight = U16();
        if (logicalWidth is < 1 or > MaxDimension || logicalHeight is < 1 or > MaxDimension)
            throw new InvalidOperationException("GIF-аватар: размер не больше 1024 × 1024 пикселей.");

        var packed = U8();
        var backgroundIndex = U8();
        _ = U8(); // pixel aspect ratio only affects on-screen aspect ratio.
        // Addition binds tighter than the shift, so low bits 7 give 1 << 8 = 256 entries and 768
        // table bytes.
        var globalTableSize = (packed & 0x80) == 0 ? 0 : 1 << (packed & 0x07) + 1;
        uint? backgroundArgb = null;
        if (globalTableSize > 0)
        {
            var tableStart = Take(globalTableSize * 3);
            if (backgroundIndex >= globalTableSize) throw Invalid();
            var p = tableStart + backgroundIndex * 3;
            backgroundArgb = 0xff000000U | (uint)bytes[p] << 16 | (uint)bytes[p + 1] << 8 | bytes[p + 2];
        }

        var headerEnd = offset;
        using var output = new MemoryStream(bytes.Length);
        // The header and global color table are copied unchanged.
        output.Write(bytes, 0, offset);
        var frames = new List<GifAvatarFrame>();
        int? loopCount = null;
        var pendingDelay = 0;
        var pendingDisposal = 0;
        int? pendingTransparent = null;
        var pendingGraphics = false;

        while (offset < bytes.Length)
        {
            var extensionStart = offset;
            var introducer = U8();
            if (introducer == 0x3B)
            {
                // The trailer must be the final byte, come after at least one image, and not
                // follow an unused graphic control extension.
                if (frames.Count == 0 || pendingGraphics || offset != bytes.Length) throw Invalid();
                output.WriteByte(0x3B);
                return new(output.ToArray(), logicalWidth, logicalHeight, [.. frames], loopCount,
                    backgroundArgb, backgroundIndex) { HeaderLength = headerEnd };
            }

            if (introducer == 0x21)
            {
                var label = U8();
                switch (label)
                {
                    case 0xF9:
                        // Two graphic control extensions before one image are rejected, so each
                        // applies to exactly one frame.
                        if (pendingGraphics || U8() != 4) throw Invalid();
                        var graphicPacked = U8();
                        pendingDisposal = graphicPacked >> 2 & 0x07;
                        // Bits 0xE0 are reserved and 0x02 is the user-input flag; both must be
                        // clear, and only disposal methods 0–3 are accepted.
                        if ((graphicPacked & 0xE2) != 0 || pendingDisposal > 3) throw Invalid();
                        // The delay is stored in hundredths of a second; at most 65535 × 10 =
                        // 655350 ms.
                        pendingDelay = U16() * 10;
                        var transparent = U8();
                        pendingTransparent = (graphicPacked & 0x01) == 0 ? null : transparent;
                        if (U8() != 0) throw Invalid(); // block terminator
                        pendingGraphics = true;
                        output.Write(bytes, extensionStart, offset - extensionStart);
                        break;
                    case 0xFF:
                        if (U8() != 11) throw Invalid();
                        var applicationOffset = Take(11);
                        var application = bytes.AsSpan(applicationOffset, 11);
                        var isNetscape = application.SequenceEqual("NETSCAPE2.0"u8);
                        var isAnimextsVariant = application.SequenceEqual("ANIMEXTS1.0"u8);
                        var data = SubBlocks();
                        if (isNetscape || isAnimextsVariant)
                        {
                            // The only accepted payload is [3][1][count lo][count hi][0]: one
                            // 3-byte sub-block with id 1, and at most one loop extension per file.
                            if (loopCount is not null || data.End - data.Start != 5 || bytes[data.Start] != 3 ||
                                bytes[data.Start + 1] != 1) throw Invalid();
                            loopCount = bytes[data.Start + 2] | bytes[data.Start + 3] << 8;
                            output.Write(bytes, extensionStart, offset - extensionStart);
                        }
                        // Other application extensions, including Adobe XMP, may be unknown
                        // metadata from the source GIF writer; they are not rendered or forwarded.
                        break;
                    case 0xFE:
                        SubBlocks(); // Comment extensions are not rendered or forwarded.
                        break;
                    default:
                        throw Invalid();
                }
            }
            else if (introducer == 0x2C)
            {
                var left = U16();
                var top = U16();
                var frameWidth = U16();
                var frameHeight = U16();
                var framePacked = U8();
                // The subtraction form keeps the frame inside the canvas without overflowing left
                // + width.
                if (frameWidth < 1 || frameHeight < 1 || left > logicalWidth - frameWidth ||
                    top > logicalHeight - frameHeight || (framePacked & 0x18) != 0) throw Invalid();
                // The whole canvas is charged per frame, so a 1024 × 1024 GIF allows 30 frames
                // within 32 million pixels, or 95 within 100 million.
                if (frames.Count >= MaxFrames ||
                    (long)logicalWidth * logicalHeight * (frames.Count + 1) > pixelBudget)
                    throw new InvalidOperationException(
                        $"GIF слишком большой для аватара. Уменьшите размер или длительность: до 1000 кадров и {pixelBudget / 1_000_000} мегапикселей суммарно.");

                var localTableSize = globalTableSize;
                if ((framePacked & 0x80) != 0)
                {
                    localTableSize = 1 << (framePacked & 0x07) + 1;
                    Take(localTableSize * 3);
                }
                // A null transparent index compares false and passes; a set index must fall inside
                // the active color table.
                if (localTableSize == 0 || pendingTransparent >= localTableSize) throw Invalid();
                var lzwSize = U8();
                // Minimum LZW code sizes outside 2–8 and images with no data bytes are rejected.
                if (lzwSize is < 2 or > 8 || SubBlocks().DataLength == 0) throw Invalid();

                frames.Add(new(left, top, frameWidth, frameHeight, pendingDelay, pendingDisposal,
                               pendingTransparent)
                    {
                        EncodedOffset = checked((int)output.Position),
                        EncodedLength = offset - extensionStart
                    });
                output.Write(bytes, extensionStart, offset - extensionStart);
                // Graphic control values apply only to the next image, so they are reset after
                // each one.
                pendingGraphics = false;
                pendingDelay = 0;
                pendingDisposal = 0;
                pendingTransparent = null;
            }
            else throw Invalid();
        }

        throw Invalid(); // Missing trailer.
    }

    /// <summary>Creates a standalone normalized GIF from one frame, retaining the animation header.</summary>
    public static byte[] SingleFrame(GifAvatarData gif, int index)
    {
        // The unsigned cast also rejects negative indexes.
        if ((uint)index >= (uint)gif.Frames.Length) throw new ArgumentOutOfRangeException(nameof(index));
        var frame = gif.Frames[index];
        // Offsets must lie inside Bytes; 12 is the smallest frame: a 10-byte descriptor, the LZW
        // size byte and a terminator.
        if (gif.HeaderLength < 13 || gif.HeaderLength > gif.Bytes.Length ||
            frame.EncodedOffset < gif.HeaderLength || frame.EncodedLength < 12 ||
            frame.EncodedOffset > gif.Bytes.Length - frame.EncodedLength) throw Invalid();

        // Header, an 8-byte graphic control extension, the frame, then the trailer byte.
        var single = new byte[checked(gif.HeaderLength + 8 + frame.EncodedLength + 1)];
        Buffer.BlockCopy(gif.Bytes, 0, single, 0, gif.HeaderLength);
        single[4] = (byte)'9'; // GIF89a allows the graphic control extension we reconstruct.
        // The canvas shrinks to the frame's own size.
        single[6] = (byte)frame.Width; single[7] = (byte)(frame.Width >> 8);
        single[8] = (byte)frame.Height; single[9] = (byte)(frame.Height >> 8);
        var output = gif.HeaderLength;
        single[output++] = 0x21; single[output++] = 0xF9; single[output++] = 4;
        // 0x04 sets disposal method 1; bit 0 marks transparency.
        single[output++] = (byte)(0x04 | (frame.TransparentColorIndex is null ? 0 : 0x01));
        // Zero delay, since a single frame has no successor.
        single[output++] = 0; single[output++] = 0;
        single[output++] = (byte)(frame.TransparentColorIndex ?? 0);
        single[output++] = 0;
        // Copy only this frame. EncodedOffset points at its source image separator and
        // EncodedLength intentionally excludes all interleaved non-graphics extensions.
        Buffer.BlockCopy(gif.Bytes, frame.EncodedOffset, single, output, frame.EncodedLength);
        // In the normalized single-frame output, the image separator immediately follows this
        // reconstructed graphic-control extension.
        if (single[output] != 0x2C) throw Invalid();
        Array.Clear(single, output + 1, 4); // This canonical frame starts at the canvas origin.
        single[^1] = 0x3B;
        return single;
    }

    private static InvalidOperationException Invalid() => new(
        "GIF-файл повреждён или содержит неподдерживаемые данные. Выберите другой GIF.");
}
