/*
 * Keeps media bytes as files named by key in one directory, optionally protected with DPAPI for
 * the current user. Entries expire by write time, and a byte capacity is enforced by deleting the
 * least recently accessed files first. One lock serializes reads, writes, removals and the hourly
 * trim. A generation counter lets Forget and ClearAccount stop writes whose data was fetched
 * before them. Remember is a separate helper for an in-memory bitmap dictionary.
 */
namespace Rentaro.Wpf;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

internal sealed class MediaDiskCache : IDisposable
{
    private readonly string directory;
    private readonly long capacity;
    private readonly TimeSpan lifetime;
    private readonly bool encrypted;
    private readonly Timer maintenance;
    /// <summary>
    /// Forget and ClearAccount bump this. A caller reads Generation before fetching and passes it
    /// to Write, which stores nothing if an invalidation happened in between.
    /// </summary>
    private long generation;
    private readonly object gate = new();

    public MediaDiskCache(string directory, long capacity, TimeSpan lifetime, bool encrypted)
    {
        this.directory = directory;
        this.capacity = capacity;
        this.lifetime = lifetime;
        this.encrypted = encrypted;
        // Due time zero runs a first trim at once, then one every hour until Dispose.
        maintenance = new(_ => Trim(), null, TimeSpan.Zero, TimeSpan.FromHours(1));
    }

    /// <summary>
    /// Uppercase hex of a SHA-256 digest, always 64 characters, so any text yields a key that is
    /// safe as a file name.
    /// </summary>
    internal static string Key(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    public long Generation => Interlocked.Read(ref generation);
    /// <summary>
    /// Only these failures are swallowed, becoming a miss or a skipped write; any other exception
    /// reaches the caller.
    /// </summary>
    private static bool CacheError(Exception e) => e is IOException or UnauthorizedAccessException or CryptographicException;

    public byte[]? Read(string key, int limit)
    {
        lock (gate)
        {
            var file = new FileInfo(Path.Combine(directory, key + ".bin"));
            try
            {
                if (!file.Exists) return null;
                // The 65536-byte slack lets a protected file, which is larger than its plain
                // bytes, pass this pre-check; the exact limit is applied after unprotecting.
                // Expiry uses write time, so reads never extend an entry's life.
                if (Expired(file) || file.Length > limit + 65536L) { file.Delete(); return null; }
                var bytes = File.ReadAllBytes(file.FullName);
                // The key is the entropy, so a file renamed to another key fails to unprotect, and
                // that failure deletes it in the catch.
                if (encrypted) bytes = ProtectedData.Unprotect(bytes, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser);
                if (bytes.Length > limit) { file.Delete(); return null; }
                // Marks the entry as recent so TrimLocked keeps it ahead of less used files.
                file.LastAccessTimeUtc = DateTime.UtcNow;
                return bytes;
            }
            catch (Exception e) when (CacheError(e)) { Delete(file.FullName); return null; }
        }
    }

    public void Write(string key, byte[] bytes, long expectedGeneration, CancellationToken ct)
    {
        lock (gate)
        {
            if (generation != expectedGeneration || ct.IsCancellationRequested || bytes.Length > capacity) return;
            var temp = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                Directory.CreateDirectory(directory);
                var stored = encrypted ? ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser) : bytes;
                if (stored.Length > capacity) return;
                // Makes room for the new file before it is written. An existing entry under the
                // same key still counts here and is replaced by the move.
                TrimLocked(capacity - stored.Length);
                if (ct.IsCancellationRequested) return;
                File.WriteAllBytes(temp, stored);
                // Writing a temporary name and then moving it means Read never opens a
                // half-written .bin; the finally removes the temporary file whenever the move did
                // not happen.
                File.Move(temp, Path.Combine(directory, key + ".bin"), true);
            }
            catch (Exception e) when (CacheError(e)) { }
            finally { Delete(temp); }
        }
    }

    public void Forget(string key)
    {
        lock (gate)
        {
            Interlocked.Increment(ref generation);
            Delete(Path.Combine(directory, key + ".bin"));
        }
    }

    public void ClearAccount(Guid account)
    {
        lock (gate)
        {
            Interlocked.Increment(ref generation);
            // Matches only files whose name starts with the account GUID as 32 hex digits followed
            // by a dash.
            try { if (Directory.Exists(directory)) foreach (var file in Directory.EnumerateFiles(directory, account.ToString("N") + "-*.bin")) Delete(file); }
            catch (Exception e) when (CacheError(e)) { }
        }
    }

    private static void Delete(string path) { try { File.Delete(path); } catch (Exception e) when (CacheError(e)) { } }
    private bool Expired(FileInfo file) => DateTime.UtcNow - file.LastWriteTimeUtc >= lifetime;

    // Count-based eviction is insufficient: an otherwise valid entry may exceed
    // the configured byte budget.
    private void Trim() { lock (gate) try { TrimLocked(capacity); } catch (Exception e) when (CacheError(e)) { } }
    private void TrimLocked(long available)
    {
        var root = new DirectoryInfo(directory);
        if (!root.Exists) return;
        // Temporary files older than an hour are left over from failed writes and are removed.
        foreach (var partial in root.EnumerateFiles("*.tmp")) if (DateTime.UtcNow - partial.LastWriteTimeUtc > TimeSpan.FromHours(1)) Delete(partial.FullName);
        long used = 0;
        // Newest access first. Example: available 100 with files of 60, 30 and 20 bytes keeps 60
        // and 30 (used 90), then deletes 20 because only 10 bytes are left.
        foreach (var file in root.GetFiles("*.bin").OrderByDescending(f => f.LastAccessTimeUtc))
        {
            if (Expired(file) || file.Length > available - used) file.Delete();
            else used += file.Length;
        }
    }

    public void Dispose() => maintenance.Dispose();

    internal static void Remember(Dictionary<string, BitmapSource> cache, string key, BitmapSource image, long budget)
    {
        // At least four bytes per pixel, so a 100x50 image at 24 bits counts 100*50*4 = 20000.
        static long Size(BitmapSource f) => (long)f.PixelWidth * f.PixelHeight * Math.Max(4, (f.Format.BitsPerPixel + 7) / 8);
        var size = Size(image);
        if (size > budget) return;
        var used = cache.Values.Sum(Size);
        // Drops entries in enumeration order until the new image fits and fewer than 128 remain.
        while (cache.Count > 0 && (used + size > budget || cache.Count >= 128)) { var first = cache.First(); used -= Size(first.Value); cache.Remove(first.Key); }
        // A removed entry's slot would take the new image ahead of the older ones, so the rest is
        // added again in its order and the new image goes last.
        var kept = cache.ToArray(); cache.Clear(); foreach (var (k, v) in kept) cache.Add(k, v);
        cache[key] = image;
    }
}
