/*
 * Exposes the API version and the database version as JSON strings under the Version route, both
 * read from the version service.
 */
using DDStoreApi.Services.Contracts;
using Microsoft.AspNetCore.Mvc;


namespace DDStoreApi.Controllers
{
    [ApiVersion("1")]
    [Route("ddstore/api/v{version:apiVersion}/[controller]")]
    [ApiController]
    public class VersionController : ControllerBase
    {

        IVersionService _versionService;

        public VersionController(IVersionService versionService)
        {
            _versionService = versionService;
        }

        [HttpGet("api", Name = "getApiVersion")]
        [Produces("application/json", new string[] { })]
        public ActionResult<string> GetApiVersion()
        {
            // The service's string is wrapped in an ActionResult<string>, giving a 200 response.
            return _versionService.GetApiVersion();
        }

        [HttpGet("db", Name = "getDatabaseVersion")]
        [Produces("application/json", new string[] { })]
        public ActionResult<string> GetDatabaseVersion()
        {
            // Same flow as GetApiVersion, returning the database version string.
            return _versionService.GetDatabaseVersion();
        }
    }
}
