using System.Windows.Media.Imaging;

namespace Rentaro.Wpf;

/// <summary>
/// Decoded avatar or chat GIF frames with their timing. A static picture is a single frame.
/// </summary>
internal sealed class AvatarAnimationAsset
{
    private readonly int[] delays;
    private readonly int? loopCount;
    private readonly long cycle;

    public AvatarAnimationAsset(BitmapSource[] frames, int[] delaysMs, int? loopCount)
    {
        if (frames.Length == 0 || delaysMs.Length != frames.Length) throw new ArgumentException("Frames and delays must match.", nameof(delaysMs));
        Frames = frames;
        // Delays under 20 ms, 0 included, play at 100 ms, as browsers show such GIFs.
        delays = [.. delaysMs.Select(delay => delay < 20 ? 100 : delay)];
        this.loopCount = loopCount;
        cycle = delays.Sum(delay => (long)delay);
    }

    public BitmapSource[] Frames { get; }
    public ImageSource First => Frames[0];
    public bool IsAnimated => Frames.Length > 1;

    /// <summary>
    /// The frame shown after the given play time and how long it still stays. Without a loop
    /// extension the animation plays once; a loop count of 0 repeats forever and n repeats n more
    /// times. After the last play it ends on the last frame.
    /// </summary>
    public int FrameAt(long elapsedMs, out bool ended, out int waitMs)
    {
        long plays = loopCount switch { null => 1, 0 => long.MaxValue, { } count => count + 1L };
        ended = !IsAnimated || elapsedMs / cycle >= plays;
        if (ended) { waitMs = 1000; return Frames.Length - 1; }
        long position = Math.Max(0, elapsedMs) % cycle;
        for (int index = 0; ; index++)
        {
            if (position < delays[index]) { waitMs = (int)(delays[index] - position); return index; }
            position -= delays[index];
        }
    }
}
