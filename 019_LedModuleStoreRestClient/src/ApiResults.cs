/*
 * Wraps a downloaded stream so callers can read it into a byte array, copy it to a file, or take
 * the raw stream. The read and copy methods dispose the stream and clear the field. Extension
 * methods let these calls chain straight onto a Task that yields a BinaryFile.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using LedModuleStoreRestClient.Extensions;

namespace LedModuleStoreRestClient
{
    public struct BinaryFile
    {
        /// <summary>
        /// BinaryFile is a struct, so clearing this field after a read changes only the copy the
        /// method ran on. Other copies still hold the disposed stream.
        /// </summary>
        private Stream _stream;

        internal BinaryFile(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public async Task<byte[]> ToArrayAsync()
        {
            byte[] data = null;
            using (_stream)
            {
                // The async read rewinds a seekable stream to its start first, while ToArray below
                // reads from the stream's current position.
                data = await _stream.ReadAsBytesAsync();
            }

            _stream = null;

            return data;
        }

        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public byte[] ToArray()
        {
            byte[] data = null;
            using (_stream)
            {
                data = _stream.ReadAsBytes();
            }

            _stream = null;

            return data;
        }

        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public void ToFile(string filePath)
        {
            using (_stream)
            {
                // FileMode.Create overwrites an existing file at filePath or creates a new one.
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    _stream.CopyTo(fileStream);
                }
            }

            _stream = null;
        }

        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public async Task ToFileAsync(string filePath)
        {
            using (_stream)
            {
                using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    await _stream.CopyToAsync(fileStream);
                }
            }

            _stream = null;
        }

        /// <summary>
        /// Returns the stream without disposing it, so the caller owns it from here. After any
        /// method above, this copy returns null.
        /// </summary>
        public Stream ToStream()
        {
            return _stream;
        }
    }

    public static class BinaryFileExtensions
    {
        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public static async Task<byte[]> ToArrayAsync(this Task<BinaryFile> task)
        {
            return await (await task).ToArrayAsync();
        }

        /// <summary>
        /// Do not dispose of the stream to properly read.
        /// </summary>
        public static async Task<Stream> ToStreamAsync(this Task<BinaryFile> task)
        {
            return (await task).ToStream();
        }

        /// <summary>
        /// Dispose of the stream.
        /// </summary>
        public static async Task ToFileAsync(this Task<BinaryFile> task, string filePath)
        {
            await (await task).ToFileAsync(filePath);
        }
    }
}
