using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.ProjectService;
using System.Linq;
using System.Collections.Generic;
using evvito.Services.ValidationService.Contracts;
using evvito.Utils;
using Microsoft.AspNetCore.Authorization;

namespace evvito.Controllers
{

    /// <summary>
    /// No Authorize attribute, so this list is served without the project or scope policies used
    /// elsewhere.
    /// </summary>
    [Route("zenbevio/api/v1/[controller]")]
    [ApiController]
    public class LedModulesController : ControllerBase
    {
        private readonly ILedModuleStoreClient _ledModuleStoreClient;

        public LedModulesController(ILedModuleStoreClient ledModuleStoreClient)
        {
            _ledModuleStoreClient = ledModuleStoreClient;
        }

        /// <summary>
        /// Get the list of ledmodules
        /// </summary>
        /// <returns>List of ledmodules</returns>
        [HttpGet(Name = "get")]
        [Produces("application/json")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<IEnumerable<LedModuleInfo>> Get()
        {
            // Any failure, including an unreachable store, is turned into 404 without logging.
            try
            {
                // The store answers with the modules of the caller's OEM (the client sends the
                // caller's key). The result is projected to Id and Name only, so no other module
                // data reaches the client.
                var allLedModules = _ledModuleStoreClient.Api.ModulesApi.GetModules(false);

                // ToList materializes the modules inside the try, so enumeration errors also end
                // in the 404 branch.
                return allLedModules.Select(m =>
                    new LedModuleInfo() { Id = m.Id, Name = m.Name }).ToList();

            }
            catch (Exception)
            {
                // The exception is swallowed: callers cannot tell a store outage from an empty
                // result.
                return NotFound();
            }

        }
    }
}
