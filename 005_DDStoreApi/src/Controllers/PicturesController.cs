/*
 * Serves PNG pictures and their thumbnails by reference name through the picture service,
 * returning 404 when the service gives back no stream.
 */
using System;
using DDStoreApi.Services.Contracts;
using Microsoft.AspNetCore.Mvc;

namespace DDStoreApi.Controllers
{
    [ApiVersion("1")]
    [Route("ddstore/api/v{version:apiVersion}/[controller]")]
    [ApiController]
    public class PicturesController : ControllerBase
    {
        private IPictureService _pictureService;

        public PicturesController(IPictureService pictureService)
        {
            _pictureService = pictureService;
        }

        /// <summary>
        /// The picref is passed straight to the service and is also used as the download file name.
        /// </summary>
        [HttpGet("{picref}", Name = "getPictureByRef")]
        [Produces("image/png", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, null, typeof(Byte[]))]
        public IActionResult Get(string picref)
        {
            var stream = _pictureService.GetPictureStream(picref);
            if (stream == null)
            {
                return NotFound("No picture found for the given picref");
            }

            // The content type is always image/png, whatever the actual file holds.
            return File(stream, "image/png", picref);
        }

        /// <summary>
        /// Same flow as Get, but the stream comes from the service's thumbnail lookup.
        /// </summary>
        [HttpGet("thumb/{picref}", Name = "getThumb")]
        [Produces("image/png", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, null, typeof(Byte[]))]
        public IActionResult GetThumb(string picref)
        {
            var stream = _pictureService.GetThumbPictureStream(picref);
            if (stream == null)
            {
                return NotFound("No picture found for the given picref");
            }

            return File(stream, "image/png", picref);
        }
    }
}
