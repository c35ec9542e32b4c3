/*
 * Reads the rest of a stream into a byte array in 16 KiB chunks, with an async form that first
 * rewinds seekable streams and honours a cancellation token.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace LedModuleStoreRestClient.Extensions
{
    static class StreamExtensions
    {
        public async static Task<byte[]> ReadAsBytesAsync(this Stream input, CancellationToken cancellationToken = default(CancellationToken))
        {
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                if (input.CanSeek)
                {
                    input.Seek(0, SeekOrigin.Begin);
                }

                int read;
                // The loop ends when a read returns zero bytes, so an already-empty stream yields
                // an empty array. ConfigureAwait(false) keeps the continuation off the caller's
                // synchronization context.
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }

        public static byte[] ReadAsBytes(this Stream input)
        {
            var buffer = new byte[16 * 1024];
            using (var ms = new MemoryStream())
            {
                int read;
                // There is no rewind here, so reading starts at the stream's current position.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }

                return ms.ToArray();
            }
        }
    }
}
