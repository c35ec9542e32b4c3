/*
 * Copies a stream into a byte array through a 16 KiB buffer and a MemoryStream. The loop ends when
 * a read returns 0. Example: a 40,000-byte stream reads 16384, 16384, 7232, then 0.
 */
namespace DDStoreRestClient.Extensions
{
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    internal static class StreamExtensions
    {
        public static async Task<byte[]> ReadAsBytesAsync(this Stream input, CancellationToken cancellationToken = default)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                // Only the async version rewinds a seekable stream; the sync version reads from
                // the current position.
                if (input.CanSeek)
                {
                    // Make sure we read from the beginning, even if the stream is in the middle or already read.
                    input.Seek(0, SeekOrigin.Begin);
                }
                int read;
                // ConfigureAwait(false) keeps each continuation from resuming on the caller's
                // captured context.
                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public static byte[] ReadAsBytes(this Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
    }
}
