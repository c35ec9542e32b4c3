using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel.DataAnnotations;

using LedModuleStoreRestClient.Models;
using LedModuleStoreApi.Services;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Swashbuckle.AspNetCore.Annotations;
using Microsoft.Extensions.Logging;
using System.Xml.Serialization; 

namespace LedModuleStoreApi.Controllers
{
    /// <summary>
    /// Handles API requests for LED module related data.
    /// 
    /// The controller uses Azure Active Directory B2C for authenticating users.
    /// It checks if the Authorization header (e.g. "Bearer ???") contains a valid
    /// token issued by Azure Active Directory B2C, refer to Azure App Registration
    /// to see how this is configured.
    /// The audience of the token must match the client Id of the Azure AD App Registration.
    /// The token must not have expired.
    /// The token must have been issued by the correct token issuer.
    /// 
    /// The controller uses the subject of the token (i.e., the users AAD details containg 
    /// the OemId claim) as the key to identify the correct data in the data base.
    /// </summary>
    [ApiController]
    [ApiVersion("1")]
    [Route("ledmodulestore/api/v{version:apiVersion}/[controller]")]
    public class ModulesController : ControllerBase
    {
        /// <summary>
        /// The controller logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// The data base operations object used to access the Azure data base.
        /// </summary>
        private ILedModuleRepositoryService _ledModuleService;

        /// <summary>
        /// Delegate returning the OemId of the registered owner making the current API request.
        /// </summary>
        public Func<string> GetOwnerFunc;


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="ledModuleService">Data base operations object used to access Database.</param>
        ///  <param name="logger">The logger.</param>
        public ModulesController(ILedModuleRepositoryService ledModuleService, ILogger<ModulesController> logger)
        {
            _ledModuleService = ledModuleService;
            _logger = logger;
            // GetOwnerFunc is a public field so it can be replaced, for example in tests, with a
            // delegate that returns a fixed OemId instead of reading the request claims.
            GetOwnerFunc = GetOwner;
        }

        // GET: ledmodulestore/api/v1/Modules/
        /// <summary>
        /// Returns a list of all LED module information data sets stored in the data base.
        /// </summary>
        /// <remarks>
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <returns>The list of LED module information data sets.</returns>
        [HttpGet(Name = nameof(GetModules))]
        [Produces("application/json")]
        public ActionResult<IEnumerable<LedModuleInfo>> GetModules(bool includeNonPublished = false)
        {
            // GetModules has no try/catch, so any exception from reading the claim or from the
            // service is not turned into a 404 or 400 here.
            string owner = GetOwnerFunc();
            return _ledModuleService.GetModules(owner, includeNonPublished);
        }

        // GET: ledmodulestore/api/v1/Modules/5
        /// <summary>
        /// Returns the LED module matching the given Id from the data base.
        /// </summary>
        /// <remarks>
        /// This will return all of the LED module setup data including details of all display controllers.
        /// 
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <param name="id">The id of the LED module to return.</param>
        /// <returns>The LED module</returns>
        [HttpGet("{id}", Name = nameof(GetModule))]
        [Produces("application/json")]
        [SwaggerResponse(200, "Returns the LED module data", typeof(LedModule))]
        [SwaggerResponse(404, "No LED module with the given Id found.", typeof(string))]
        public ActionResult<LedModule> GetModule(long id)
        {
            try
            {
                // The owner is read inside the try, so a missing or duplicated OemId claim ends up
                // in the generic catch and returns 500 rather than 404.
                string owner = GetOwnerFunc();
                return _ledModuleService.GetModule(id, owner);
            }
            catch(ArgumentException ex)
            {
                // The service signals a missing module, or one not owned by this caller, with an
                // ArgumentException, so its message becomes the 404 body.
                return (NotFound(ex.Message));
            }
            catch (Exception ex)
            {
                // Any other failure is logged and its message is returned as the 500 body.
                _logger?.LogError(ex, "Exception in GetModule");
                return (StatusCode(500, ex.Message));
            }
        }

        // POST: ledmodulestore/api/v1/modules
        /// <summary>
        /// Saves a new LED module to the data base. Includes all of the LED module setup data
        /// as described in the ModuleSetup model.
        ///</summary>
        /// <remarks>
        /// Returns the Id of the newly insterted LED module.
        /// 
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <returns>The module Id</returns>
        /// <param name="value"/>
        [HttpPost(Name = nameof(CreateLedModule))]
        [Consumes("application/json")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Returns the new module Id", typeof(long))]
        [SwaggerResponse(400, "Led module data validation failed.", typeof(string))]
        public ActionResult<long> CreateLedModule([FromBody] LedModule value)
        {
            try
            {
                string owner = GetOwnerFunc();
                // The service validates the module, and an ArgumentException from it is reported
                // as 400 with the validation message.
                return _ledModuleService.CreateLedModule(value, owner);
            }
            catch(ArgumentException ex)
            {
                return (BadRequest(ex.Message));
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Exception in CreateLedModule");
                return (StatusCode(500, ex.Message));
            }
        }

        // PUT: ledmodulestore/api/v1/Modules/5
        /// <summary>
        /// Updates an existing LED module in the data base. Includes all of the LED module setup data
        /// as described in the ModuleSetup model.
        ///</summary>
        /// <remarks>
        /// Returns the Id of the updated LED module.
        /// 
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <returns>The module Id</returns>
        /// <param name="id"/>
        /// <param name="value"/>
        [HttpPut("{id}", Name = nameof(UpdateModule))]
        [Consumes("application/json")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Returns the module Id", typeof(long))]
        [SwaggerResponse(400, "Led module data validation failed.", typeof(string))]
        public ActionResult<long> UpdateModule(long id, [FromBody] LedModule value)
        {
            try
            {
                string owner = GetOwnerFunc();
                // The route id and the body are both passed to the service, which is where any
                // check that they match would happen.
                return _ledModuleService.UpdateLedModule(id ,value, owner);
            }
            catch (ArgumentException ex)
            {
                return (BadRequest(ex.Message));
            }
            catch (Exception ex)
            {
                // The log text here is the same as in CreateLedModule, so this message does not
                // distinguish update failures from create failures.
                _logger?.LogError(ex, "Exception in CreateLedModule");
                return (StatusCode(500, ex.Message));
            }
        }

        // DELETE: ledmodulestore/api/v1/Modules/{id}
        /// <summary>
        /// Deletes the LED module matching the given Id from the data base.
        /// </summary>
        /// <remarks>
        /// This will delete all of the LED module setup data including details of all display controllers.
        /// 
        /// This operation can only be performed by the LED module owner (i.e., the LED module creator).
        /// Trying to delete a LED module of another user does nothing.
        /// </remarks>
        /// <param name="id"></param>
        [HttpDelete("{id}", Name = "DeleteModule")]
        public void Delete(long id)
        {
            // Delete returns void, so the caller gets a success status whether or not a module
            // owned by this OemId existed.
            string owner = GetOwnerFunc();
            _ledModuleService.DeleteModule(id, owner);
        }

        // POST: ledmodulestore/api/v1/Modules/import
        /// <summary>
        /// Imports an LED module from the LED module resource xml-file.
        ///</summary>
        /// <remarks>
        /// Returns the Id of the newly insterted LED module.
        /// 
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <returns>The module Id</returns>
        /// <param name="moduleXml"/>
        [HttpPost("import", Name = nameof(ImportLedModule))]
        [Produces("application/json")]
        [SwaggerResponse(201, "The new module Id", typeof(long))]
        public ActionResult<long> ImportLedModule([Required] IFormFile moduleXml)
        {
            // The owner is read before the upload is opened, so a request without a single OemId
            // claim fails before any file is read.
            string owner = GetOwnerFunc();

            using (Stream stream = moduleXml.OpenReadStream())
            {
                // StreamReader uses its default encoding detection, so the whole upload is read
                // into one string before the service parses it.
                using (StreamReader reader = new StreamReader(stream))
                {
                    string moduleXmlString = reader.ReadToEnd();

                    long newModuleId = _ledModuleService.ImportModule(moduleXmlString, owner);

                    // The Location header points to GetModule, and it needs the version route
                    // value because the route template contains v{version:apiVersion}.
                    return CreatedAtAction("GetModule", new { id = newModuleId, version=HttpContext.GetRequestedApiVersion().ToString() }, newModuleId);
                }
            }
        }

        // GET: ledmodulestore/api/v1/Modules/5/export
        /// <summary>
        /// Exports a LED module as a resource xml-file.
        ///</summary>
        /// <remarks>
        /// Requires a valid Azure ADB2C token in the Authorization header (e.g. Authorization = Bearer ???).
        /// </remarks>
        /// <returns>The module LED module as xml-file</returns>
        /// <param name="id"/>
        [HttpGet("{id}/export", Name = nameof(ExportLedModule))]
        [Consumes("application/json")]
        [Produces("application/xml", "application/json")]
        [SwaggerResponse(200, "The module xml file", typeof(long))]
        [SwaggerResponse(404, "A module with the given module Id does not exist.", typeof(byte[]))]
        public IActionResult ExportLedModule([Required] long id)
        {
            string owner = GetOwnerFunc();

            // The service returns a null stream both when the id does not exist and when it
            // belongs to another owner, so the two cases look the same to the caller.
            var (stream, fileName) = _ledModuleService.ExportModule(id, owner);

            if (stream == null)
            {
                return NotFound("The requested module is not found or you don't have access to it.");
            }

            // File takes ownership of the stream and disposes it after the response is written.
            return File(stream, "application/octet-stream", fileName);
        }

        /// <summary>
        /// Extracts the reqistered owner OemId from the request.
        /// <remarks>
        /// The AzureAd B2C token in the authorization header contains the user information (if validated by middleware).
        /// The information about the user contain the OemId.
        /// </remarks>
        /// </summary>
        /// <returns></returns>
        private string GetOwner()
        {
            // Single throws if the principal has no OemId claim or has more than one, so every
            // caller must carry exactly one.
            return HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
        }
    }
}
