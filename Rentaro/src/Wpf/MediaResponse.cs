/*
 * Reads an HTTP body into a byte array, rejecting a declared or actual size over the limit. It
 * cancels when no data arrives within the idle timeout, which restarts after every chunk. A stall
 * becomes a TimeoutException, while cancellation by the caller's token propagates unchanged.
 */
namespace Rentaro.Wpf;

using System.IO;
using System.Net.Http;

internal static class MediaResponse
{
    internal static async Task<byte[]> Read(HttpContent content, int maximumBytes, TimeSpan idleTimeout, CancellationToken ct)
    {
        // A missing Content-Length compares as false, so the size is then checked only while
        // reading.
        if (content.Headers.ContentLength > maximumBytes) throw new IOException("Изображение слишком большое.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(idleTimeout);
        try
        {
            using var input = await content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[8192];
            while (true)
            {
                var read = await input.ReadAsync(buffer, deadline.Token).ConfigureAwait(false);
                if (read == 0) return output.ToArray();
                // Checked before writing, so the buffer never holds more than maximumBytes.
                if (output.Length + read > maximumBytes) throw new IOException("Изображение слишком большое.");
                output.Write(buffer, 0, read);
                // Restarts the idle timer after each chunk, so a slow but steady download is not
                // cut off.
                deadline.CancelAfter(idleTimeout);
            }
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested && deadline.IsCancellationRequested) { throw new TimeoutException("Media download stalled.", e); }
    }
}
