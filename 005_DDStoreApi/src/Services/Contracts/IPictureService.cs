/*
 * Opens picture and thumbnail streams by file name; PicturesController answers 404 when a stream
 * is null.
 */
using System.IO;

namespace DDStoreApi.Services.Contracts
{
    public interface IPictureService
    {
        Stream GetPictureStream(string pictureFileName);
        Stream GetThumbPictureStream(string pictureFileName);
    }
}
