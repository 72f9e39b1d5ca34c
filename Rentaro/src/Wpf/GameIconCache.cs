/*
 * Caches game icons from validated URLs on disk and decodes them into frozen 96-pixel-wide WPF
 * images. Sync handles up to 200 games. It reuses a file named by the SHA-256 of the URL when that
 * file decodes; otherwise it downloads under a 3 MiB cap and writes through a temp file. It then
 * deletes files this pass did not use. The directory override is static and can be set only before
 * DefaultDirectory is first read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rentaro.Core;
using Rentaro.Desktop;

namespace Rentaro.Wpf;

public sealed class GameIconCache
{
    private static readonly object storageGate = new();
    private static string? isolatedDirectory;
    private static bool storageInitialized;
    private readonly string directory;
    private readonly HttpClient http;

    public GameIconCache(string directory, HttpClient http) { this.directory = directory; this.http = http; }
    internal static string DefaultDirectory
    {
        get { lock (storageGate) { storageInitialized = true; return isolatedDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rentaro", "GameIcons"); } }
    }

    private static void UseIsolatedStorageForTests(string path)
    {
        lock (storageGate)
        {
            if (storageInitialized || isolatedDirectory is not null) throw new InvalidOperationException("Game icon storage is already initialized");
            string full = Path.GetFullPath(path), root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
            // The root ends with a separator, so a folder such as Temp2 beside a Temp root does
            // not match.
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Test icon storage must be inside the temporary directory", nameof(path));
            isolatedDirectory = full;
        }
    }

    public static bool ValidUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
        // Passes only HTTPS on port 443 to imagedelivery.net with the fixed path shape and no user
        // info, query or fragment.
        return uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443 && uri.Host == "imagedelivery.net" && uri.UserInfo == "" && uri.Query == "" && uri.Fragment == "" && Regex.IsMatch(uri.AbsolutePath, "\\A/YOUR_ACCOUNT_HASH/rentaro-game-[a-f0-9]{32}/rentaroAvatar\\z");
    }

    private static ImageSource Decode(byte[] bytes)
    {
        using MemoryStream memory = new(bytes);
        BitmapImage image = new();
        // OnLoad decodes the whole stream during EndInit, so the image outlives the disposed
        // MemoryStream, and Freeze lets other threads use it.
        image.BeginInit(); image.StreamSource = memory; image.CacheOption = BitmapCacheOption.OnLoad; image.DecodePixelWidth = 96; image.EndInit(); image.Freeze();
        return image;
    }

    public async Task<Dictionary<string, ImageSource>> Sync(PlayGame[] games, CancellationToken ct)
    {
        Directory.CreateDirectory(directory);
        Dictionary<string, ImageSource> result = new();
        HashSet<string> keep = new();
        foreach (PlayGame game in games.Where(g => ValidUrl(g.IconUrl)).Take(200))
        {
            // A changed URL maps to a new file name, and the old file is removed by the final
            // sweep.
            string path = Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(game.IconUrl))) + ".png");
            keep.Add(path);
            try
            {
                if (File.Exists(path))
                {
                    // An oversized or undecodable cached file is deleted by the catch below and
                    // downloaded again.
                    try { if (new FileInfo(path).Length > 3 * 1024 * 1024) throw new IOException("Game icon too large"); result[game.Id] = Decode(await File.ReadAllBytesAsync(path, ct)); continue; }
                    catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException) { File.Delete(path); }
                }
                using HttpResponseMessage response = await http.GetAsync(game.IconUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // A declared length over the cap skips the game; an absent length is still bounded
                // during the copy.
                if (response.Content.Headers.ContentLength is > 3 * 1024 * 1024) continue;
                await using Stream input = await response.Content.ReadAsStreamAsync(ct);
                using MemoryStream output = new();
                byte[] buffer = new byte[8192];
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;) { if (output.Length + read > 3 * 1024 * 1024) throw new IOException("Game icon too large"); await output.WriteAsync(buffer.AsMemory(0, read), ct); }
                byte[] bytes = output.ToArray();
                // Decoding before saving keeps bytes that fail to decode out of the cache.
                ImageSource image = Decode(bytes);
                string temp = path + ".tmp";
                // Writing to a temp file and then moving it over the target keeps partial files
                // off the final path, and the finally removes any leftover temp.
                try { await File.WriteAllBytesAsync(temp, bytes, ct); ct.ThrowIfCancellationRequested(); File.Move(temp, path, true); result[game.Id] = image; }
                finally { if (File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } } }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or NotSupportedException or FileFormatException or OperationCanceledException) { AppDiagnostics.Record(ex); }
        }
        // A cancelled pass stops here, before the sweep can delete other icons.
        ct.ThrowIfCancellationRequested();
        foreach (string stale in Directory.EnumerateFiles(directory)) if (!keep.Contains(stale)) { try { File.Delete(stale); } catch (IOException) { } }
        return result;
    }
}
