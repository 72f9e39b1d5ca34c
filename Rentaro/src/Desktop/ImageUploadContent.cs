/*
 * Sends a fixed byte array as an HTTP body in 64 KiB chunks, reporting the completed fraction
 * after each chunk. Because the length is known up front, a Content-Length can be sent.
 */
using System.Net;
using System.Net.Http;

namespace Rentaro.Desktop;

sealed class ImageUploadContent(byte[] bytes, IProgress<double>? progress) : HttpContent
{
    protected override bool TryComputeLength(out long length) { length = bytes.Length; return true; }
    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
        SerializeToStreamAsync(stream, context, CancellationToken.None);
    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < bytes.Length)
        {
            // An empty array skips the loop, so no progress is reported and nothing divides by
            // zero.
            var count = Math.Min(65536, bytes.Length - offset);
            await stream.WriteAsync(bytes.AsMemory(offset, count), cancellationToken);
            offset += count;
            progress?.Report(offset / (double)bytes.Length);
        }
    }
}
