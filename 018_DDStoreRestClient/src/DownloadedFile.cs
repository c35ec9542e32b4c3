/*
 * BinaryFile wraps a downloaded stream. Each consuming method reads it into bytes or a file,
 * disposes it and clears the field, so the content is given out once. Because this is a struct,
 * clearing _stream affects only the copy the method runs on; other copies still hold the disposed
 * stream.
 */
namespace DDStoreRestClient
{
    using System.IO;
    using System.Threading.Tasks;
    using DDStoreRestClient.Extensions;

    public struct BinaryFile
    {
        private Stream? _stream;

        internal BinaryFile(Stream stream)
        {
            _stream = stream;
        }

        public async Task<byte[]> ToArrayAsync()
        {
            byte[]? buf = null;

            using (_stream)
            {
                buf = await _stream.ReadAsBytesAsync();
            }

            _stream = null;
            return buf;
        }

        public byte[] ToArray()
        {
            byte[]? buf = null;

            using (_stream)
            {
                buf = _stream.ReadAsBytes();
            }

            _stream = null;
            return buf;
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file. Both the source and the file stream are
        /// disposed when the copy ends or fails.
        /// </summary>
        public void ToFile(string filePath)
        {
            using (_stream)
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                _stream.CopyTo(fileStream);
            }
            _stream = null;
        }

        public async Task ToFileAsync(string filePath)
        {
            using (_stream)
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                await _stream.CopyToAsync(fileStream);
            }
            _stream = null;
        }

        /// <summary>
        /// Hands out the stream without disposing or clearing it, so the caller owns and must
        /// dispose it.
        /// </summary>
        public Stream ToStream()
        {
            return _stream;
        }
    }

    /// <summary>
    /// Let callers chain on the download task directly, e.g. awaiting
    /// GetSimpleDbAsync().ToFileAsync(path), by awaiting the task first and then using the
    /// resulting copy.
    /// </summary>
    public static class BinaryFileExtensions
    {
        public static async Task<byte[]> ToArrayAsync(this Task<BinaryFile> task) => await (await task).ToArrayAsync();

        public static async Task<Stream> ToStreamAsync(this Task<BinaryFile> task) => (await task).ToStream();

        public static async Task ToFileAsync(this Task<BinaryFile> task, string filePath) => await (await task).ToFileAsync(filePath);
    }
}
