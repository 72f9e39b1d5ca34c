/*
 * Attaches a sticker URL to WPF Image controls and loads the bitmap for it. Changing the URL
 * clears the image and checks the address. It then takes a frozen bitmap from an in-memory cache,
 * or joins an in-flight task for the same URL, or reads a disk cache, or downloads over HTTPS. One
 * lock guards both dictionaries, and a semaphore allows three downloads at once. Any failure
 * leaves the image blank.
 */
using System.Net.Http
; using System.Text.RegularExpressions; using System.Windows; using System.Windows.Controls; using System.Windows.Media.Imaging;
using Rentaro.Wpf; using Rentaro.Desktop;

namespace Rentaro.Wpf;

public static class StickerImage
{
  /// <summary>
  /// With redirects off, a 3xx response fails EnsureSuccessStatusCode, so bytes come only from the
  /// validated address.
  /// </summary>
  private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false })
  { Timeout = TimeSpan.FromSeconds(10) };
  private static readonly Dictionary<string, BitmapSource> cache = [];
  private static readonly Dictionary<string, Task<BitmapSource>> pending = [];
  private static readonly SemaphoreSlim workers = new(3, 3);
  private static readonly object gate = new();
  private static readonly MediaDiskCache disk = new(Path.Combine(Settings.MediaCacheDirectory, "stickers"), 48L << 20, TimeSpan.FromDays(30), false);
  public static readonly DependencyProperty UrlProperty =
    DependencyProperty.RegisterAttached("Url", typeof(string), typeof(StickerImage), new PropertyMetadata(null, Changed));

  public static void SetUrl(DependencyObject d, string? value) => d.SetValue(UrlProperty, value);
  public static string? GetUrl(DependencyObject d) => (string?)d.GetValue(UrlProperty);

  /// <summary>
  /// Runs on the UI thread; the catch keeps exceptions from escaping this async void handler.
  /// </summary>
  private static async void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
  {
    if (d is not Image image) return;
    image.Source = null;
    if (e.NewValue is not string url || !Valid(url)) return;
    try
    {
      var value = await Load(url);
      // The URL may change while loading, so a slower earlier result must not overwrite a newer
      // one.
      if (GetUrl(image) == url) image.Source = value;
    }
    catch { /* failed remote decode leaves the image blank */ }
  }

  /// <summary>
  /// Accepts only HTTPS on port 443 to one host, with no user info, query or fragment, and a path
  /// holding 32 lowercase hex characters.
  /// </summary>
  private static bool Valid(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri)
    && uri.Scheme == Uri.UriSchemeHttps
    && uri.Host == "imagedelivery.net"
    && uri.Port == 443 && uri.UserInfo.Length == 0 && uri.Query.Length == 0 && uri.Fragment.Length == 0
    && Regex.IsMatch(uri.AbsolutePath, @"\A/ACCOUNT_HASH_PLACEHOLDER/rentaro-sticker-[a-f0-9]{32}/dranodexSticker\z");

  private static async Task<BitmapSource> Load(string url)
  {
    Task<BitmapSource> work;
    lock (gate)
    {
      if (cache.TryGetValue(url, out var value)) return value;
      if (!pending.TryGetValue(url, out work!))
      {
        // With 128 distinct URLs already in flight, new ones throw, which Changed turns into a
        // blank image.
        if (pending.Count is >= 128) throw new InvalidOperationException();
        pending[url] = work = Download(url);
      }
    }
    try
    {
      return await work;
    }
    finally
    {
      // Each awaiter of a shared task runs this; the identity check leaves a newer task for the
      // same URL in place.
      lock (gate) if (pending.TryGetValue(url, out var current) && current == work) pending.Remove(url);
    }
  }

  private static async Task<BitmapSource> Download(string url)
  {
    await workers.WaitAsync().ConfigureAwait(false);
    try
    {
      var key = MediaDiskCache.Key(url);
      var bytes = await Task.Run(() => disk.Read(key, 1 << 20)).ConfigureAwait(false);
      // A cached file that fails to decode is forgotten and downloaded again; reads are capped at
      // 1 << 20 = 1,048,576 bytes.
      if (bytes is not null)
        try { return Decode(url, bytes); }
        catch (Exception failure) when (failure is IOException or FileFormatException or NotSupportedException or ArgumentException) { disk.Forget(key); }
      using var req = new HttpRequestMessage(HttpMethod.Get, url);
      req.Headers.Accept.ParseAdd("image/png");
      req.Headers.UserAgent.ParseAdd("Dranodex/1.0");
      using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
      response.EnsureSuccessStatusCode();
      bytes = await MediaResponse.Read(response.Content, 1 << 20, http.Timeout, CancellationToken.None).ConfigureAwait(false);
      var decoded = Decode(url, bytes);
      // Written only after a successful decode, so undecodable bytes are never persisted.
      disk.Write(key, bytes, disk.Generation, CancellationToken.None);
      return decoded;
    }
    finally { workers.Release(); }
  }

  private static BitmapSource Decode(string url, byte[] bytes)
  {
    using var stream = new MemoryStream(bytes);
    var img = new BitmapImage();
    img.BeginInit();
    // OnLoad reads the whole stream during EndInit, so disposing the MemoryStream afterwards does
    // not break the bitmap.
    img.CacheOption = BitmapCacheOption.OnLoad;
    // WIC downscales during decode.
    img.DecodePixelWidth = 320;
    img.StreamSource = stream;
    img.EndInit();
    // Freezing lets a bitmap decoded off the UI thread be assigned on it.
    img.Freeze();
    lock (gate)
      MediaDiskCache.Remember(cache, url, img, 8L << 20);
    return img;
  }
}
