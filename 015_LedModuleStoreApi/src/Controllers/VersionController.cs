using System;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace LedModuleStoreApi.Controllers
{
    /// <summary>
    /// Returns the API version. 
    /// </summary>
    [ApiController]
    [ApiVersion("1")]
    [Route("ledmodulestore/api/v{version:apiVersion}/[controller]")]
    public class VersionController : ControllerBase
    {
        // GET: ledmodulestore/api/v1/Version
        /// <summary>
        /// Returns the API version.
        ///</summary>
        /// <returns>The API version</returns>
        [HttpGet(Name = nameof(GetApiVersion))]
        [Produces("application/json")]
        public ActionResult<string> GetApiVersion()
        {
            // The value comes from the assembly version of this service, not from the ApiVersion
            // attribute of the route.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
