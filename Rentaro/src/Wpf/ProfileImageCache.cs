using System.Windows.Media.Imaging;

namespace Rentaro.Wpf;

/// <summary>
/// Avatars and profile banners, shared by every card, popup and list. One download runs per URL and
/// kind; a caller's token only stops its own wait. Decoded images stay in memory and the bytes on
/// disk for a week.
/// </summary>
internal static class ProfileImageCache
{
    private const int MaximumBytes = 8 << 20;
    /// <summary>
    /// Redirects are off so a reply from the accepted host cannot lead the fetch to another host.
    /// </summary>
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly MediaDiskCache disk = new(Path.Combine(Settings.MediaCacheDirectory, "profiles"), 64L << 20, TimeSpan.FromDays(7), false);
    private static readonly Dictionary<string, AvatarAnimationAsset> avatars = [];
    private static readonly Dictionary<string, BitmapSource> banners = [];
    private static readonly Dictionary<string, Task<object>> pending = [];
    private static readonly SemaphoreSlim workers = new(4, 4);
    private static readonly object gate = new();
    private static long avatarBytes;

    /// <summary>A banner or other still image; no URL gives null.</summary>
    public static async Task<ImageSource?> Load(string? url, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url)) return null;
        lock (gate) if (banners.TryGetValue(url, out var cached)) return cached;
        return (BitmapSource)await Shared(url, false, ct);
    }

    /// <summary>An avatar; a GIF keeps its animation. No URL gives null.</summary>
    public static async Task<AvatarAnimationAsset?> LoadAvatar(string? url, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(url)) return null;
        lock (gate) if (avatars.TryGetValue(url, out var cached)) return cached;
        return (AvatarAnimationAsset)await Shared(url, true, ct);
    }

    private static Task<object> Shared(string url, bool avatar, CancellationToken ct)
    {
        var key = (avatar ? "avatar " : "banner ") + url;
        Task<object> work;
        lock (gate)
        {
            if (!pending.TryGetValue(key, out work!))
            {
                pending[key] = work = Fetch(url, avatar);
                // A failed load leaves no entry, so the next request tries again.
                _ = work.ContinueWith(_ => { lock (gate) pending.Remove(key); }, TaskScheduler.Default);
            }
        }
        return work.WaitAsync(ct);
    }

    /// <summary>
    /// Only https on port 443 to the image host, with no user info, query or fragment.
    /// </summary>
    internal static bool Valid(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "imagedelivery.net" && uri.Port == 443
        && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0;

    private static async Task<object> Fetch(string url, bool avatar)
    {
        if (!Valid(url)) throw new InvalidOperationException("Неверный адрес изображения.");
        await workers.WaitAsync().ConfigureAwait(false);
        try
        {
            var key = MediaDiskCache.Key(url);
            var bytes = await Task.Run(() => disk.Read(key, MaximumBytes)).ConfigureAwait(false);
            if (bytes is not null)
                try { return Remember(url, avatar, bytes); }
                catch (Exception failure) when (failure is IOException or FileFormatException or NotSupportedException or ArgumentException or InvalidOperationException) { disk.Forget(key); }
            var generation = disk.Generation;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Accept.ParseAdd("image/gif, image/png, image/jpeg");
            request.Headers.UserAgent.ParseAdd("Dranodex/1.0");
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            bytes = await MediaResponse.Read(response.Content, MaximumBytes, http.Timeout, CancellationToken.None).ConfigureAwait(false);
            // Decoding first keeps bytes that fail to decode out of the disk cache.
            var decoded = Remember(url, avatar, bytes);
            disk.Write(key, bytes, generation, CancellationToken.None);
            return decoded;
        }
        finally { workers.Release(); }
    }

    private static object Remember(string url, bool avatar, byte[] bytes)
    {
        if (!avatar)
        {
            var banner = Decode(bytes, 960);
            lock (gate) MediaDiskCache.Remember(banners, url, banner, 32L << 20);
            return banner;
        }
        // A GIF goes through the playback sanitizer; any other picture is one still frame.
        var asset = GifAvatar.IsGif(bytes) ? AvatarAnimation.Decode(bytes) : new AvatarAnimationAsset([Decode(bytes, 256)], [0], null);
        var size = asset.Frames.Sum(frame => (long)frame.PixelWidth * frame.PixelHeight * 4);
        lock (gate)
        {
            // Past 64 MiB of decoded frames the whole set is dropped rather than single entries.
            if (avatarBytes + size > 64L << 20) { avatars.Clear(); avatarBytes = 0; }
            if (avatars.TryAdd(url, asset)) avatarBytes += size;
        }
        return asset;
    }

    private static BitmapSource Decode(byte[] bytes, int width)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = width;
        image.StreamSource = stream;
        image.EndInit();
        // Frozen so the bitmap made on a worker thread can be used on the UI thread.
        image.Freeze();
        return image;
    }
}
