/*
 * Serves picture files from the data location's picture folder, either as the raw file or as a PNG
 * thumbnail scaled with ImageSharp. Both methods log and return null on any failure, including
 * names that resolve outside the folder.
 */
using System;
using System.IO;
using DDStoreApi.Services.Contracts;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace DDStoreApi.Services
{
    public class PictureService : IPictureService
    {
        private readonly IDataLocationService _dataLocationService;
        private readonly ILogger _logger;

        public PictureService(IDataLocationService dataLocationService, ILogger<PictureService> logger)
        {
            _dataLocationService = dataLocationService;
            _logger = logger;
        }

        public Stream GetPictureStream(string pictureFileName)
        {
            try
            {
                // The returned FileStream is open; the caller owns it and must dispose it.
                return System.IO.File.OpenRead(_dataLocationService.GetFullPicFilePath(pictureFileName));
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "GetPictureStream OpenRead failed for " + pictureFileName);
                return null;
            }
        }

        public Stream GetThumbPictureStream(string pictureFileName)
        {
            try
            {
                // The thumbnail is built in memory, and its height uses integer arithmetic, so
                // 1024x768 becomes 256x192; a zero width throws and is caught like any other
                // failure.
                Stream output = new MemoryStream(1024);
                using (var input = System.IO.File.OpenRead(_dataLocationService.GetFullPicFilePath(pictureFileName)))
                {
                    using (var image = Image.Load(input))
                    {
                        // Resize the image to a width of 256 and preserve the aspect ratio
                        image.Mutate(ctx => ctx.Resize(256, image.Height * 256 / image.Width));

                        // Save output to stream for return
                        image.SaveAsPng(output);
                    }
                }
                // Rewinds after writing so the caller reads the PNG from its first byte.
                output.Seek(0, SeekOrigin.Begin);

                return output;
            }
            catch (System.Exception e)
            {
                _logger.LogError(e, "GetThumbPictureStream OpenRead failed for " + pictureFileName);
                return null;
            }
        }
    }
}
