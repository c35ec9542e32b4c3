/*
 * Lets the import overloads share one request builder. Each class holds one form of file content
 * (a path, a stream or a byte array) and adds it to a RestSharp request as a multipart file under
 * the given parameter name.
 */
using RestSharp;
using System.IO;

namespace LedModuleStoreRestClient
{
    internal interface IFileParameter
    {
        void AddFileParameter(RestRequest request, string parameterName);
    }

    internal class FileParameter : IFileParameter
    {
        private string _filePath;

        internal FileParameter(string filepath)
        {
            _filePath = filepath;
        }

        public void AddFileParameter(RestRequest request, string parameterName)
        {
            // Only the path is stored; RestSharp reads the file, not this class.
            request.AddFile(parameterName, _filePath);
        }
    }

    internal class StreamParameter : IFileParameter
    {
        private Stream _stream;
        private string _fileName;

        internal StreamParameter(Stream stream, string filename)
        {
            _stream = stream;
            _fileName = filename;
        }

        public void AddFileParameter(RestRequest request, string parameterName)
        {
            // The lambda gives RestSharp the same stream object each time it runs, so the stream
            // must still be readable when the request is sent.
            request.AddFile(parameterName, () => _stream, _fileName);
        }
    }

    internal class ByteArrayParameter : IFileParameter
    {
        private byte[] _data;
        private string _fileName;

        internal ByteArrayParameter(byte[] data, string filename)
        {
            _data = data;
            _fileName = filename;
        }

        public void AddFileParameter(RestRequest request, string parameterName)
        {
            request.AddFile(parameterName, _data, _fileName);
        }
    }
}
