/*
 * Exposes HTTP endpoints for the luminaire info of one driver within a project: the info types
 * that driver offers, which type is selected, and the properties of the selected type. Each action
 * forwards the projectId and driverId query values to ILumInfoService and maps its exceptions to
 * status codes. A missing project, a missing project driver or no luminaire info gives 404, an
 * unsupported type on SetSelectedType gives 403, and any other exception is logged and returned as
 * 500 with its message. Property reads pass through ITranslationService before returning, and a
 * property update is followed by a validation of that project driver, whose summary becomes the
 * response.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Swashbuckle.AspNetCore.Annotations;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.LumInfoService;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.ValidationService.Contracts;
using Microsoft.Extensions.Logging.Abstractions;
using evvito.Services.TranslationService;

namespace evvito.Controllers
{
    /// <summary>
    /// Routes are built from the controller name, so the actions resolve to LumInfos,
    /// LumInfos/selected and LumInfos/selected/properties, and the OwnsProject authorization policy
    /// is evaluated for every action in the class before it runs.
    /// </summary>
    [Route("zenbevio/api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "OwnsProject")]
    public class LumInfosController : ControllerBase
    {
        ///<value>Property <c>_lumInfoService</c> is a lumInfoService.</value>
        public readonly ILumInfoService _lumInfoService;
        ///<value>Property <c>_validationService</c> is a validationService.</value>
        public readonly IValidationService _validationService;
        ///<value>Property <c>_translationService</c> is a translationService.</value>
        private readonly ITranslationService _translationService;
        ///<value>Property <c>_logger</c> is a logger.</value>
        public readonly ILogger _logger;

        /// <summary>
        /// All four dependencies arrive through dependency injection, and the logger is typed to
        /// this controller so its entries are categorized under this class.
        /// </summary>
        public LumInfosController(
            ILumInfoService lumInfoService,
            IValidationService validationService,
            ITranslationService translationService,
            ILogger<LumInfosController> logger)
        {
            _lumInfoService = lumInfoService;
            _validationService = validationService;
            _translationService = translationService;
            _logger = logger;
        }

        #region availableTypes
        /// <summary>
        /// GET /zenbevio/api/v1/LumInfos?projectId={id}&driverId={id}
        /// 
        /// {
        ///     "projectId": 1,
        ///     "driverId": 1
        /// }
        /// 
        /// Get availableTypes Lum Info of the given project
        /// Available types can be previously retrieved using /Types Enum
        /// </summary>
        /// <param name="projectId" example="1">Id of project</param>
        /// <param name="driverId" example="1">Id of driver</param>
        /// <returns>Available types of the project</returns>
        [HttpGet(Name = "getAvailableTypes")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successful.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Luminaire Info available for this driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<LumInfoType[]> GetAvailableTypes([Required] long projectId, [Required] long driverId)
        {
            // Each action uses the same catch order: the three lookup failures first, each logged
            // with the status it maps to, then a catch-all for anything unexpected.
            try
            {
                // The service decides which types the driver supports; if it yields none without
                // throwing, the client receives an empty JSON array with status 200, not a 404.
                IEnumerable<LumInfoType> lumInfoTypes = _lumInfoService.GetAvailableTypes(projectId, driverId);

                // ToArray materializes the sequence inside the try, so an exception raised by lazy
                // enumeration in the service is still caught by the handlers below instead of
                // escaping during serialization.
                return lumInfoTypes.ToArray();
            }
            catch (ProjectNotFoundException e)
            {

                // The 404 answers carry no body, so the exception message from the service is only
                // written to the log, not sent to the client.
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (ProjectDriverNotFoundException e)
            {

                // A project that exists but has no driver with this id ends here, with the same
                // empty 404 as a missing project.
                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (NoLumInfoForThisDriver e)
            {

                // A driver that has no luminaire info at all ends here and is also answered with
                // an empty 404.
                LoggerUtils.NoLumInfo(_logger, e, 404);
                return NotFound();
            }
            catch(Exception e)
            {
                // Only this fallback handler puts the exception message into the response body.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// GET /zenbevio/api/v1/LumInfos/selected?projectId={id}&driverId={id}
        /// 
        /// {
        ///     "projectId": 1,
        ///     "driverId": 1
        /// }
        /// 
        /// Get the selected Lum Info of the given project
        /// If none selected, the general luminaire (type = 0) will be selected
        /// </summary>
        /// <param name="projectId" example="1">Id of project</param>
        /// <param name="driverId" example="1">Id of driver</param>
        /// <returns>Selected type of the project</returns>
        [HttpGet("selected", Name = "getSelectedType")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successful.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Luminaire Info available for this driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<LumInfoType> GetSelectedType([Required] long projectId, [Required] long driverId)
        {
            try
            {
                // The service supplies the type to report when nothing was chosen yet, so this
                // action just returns whatever type it gets.
                LumInfoType lumInfoType = _lumInfoService.GetSelectedType(projectId, driverId);

                return lumInfoType;
            }
            catch (ProjectNotFoundException e)
            {

                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (ProjectDriverNotFoundException e)
            {

                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (NoLumInfoForThisDriver e)
            {

                LoggerUtils.NoLumInfo(_logger, e, 404);
                return NotFound();
            }
            catch(Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// PUT /zenbevio/api/v1/LumInfos/selected?projectId={id}&driverId={id}
        /// 
        /// {
        ///     "projectId": 1,
        ///     "driverId": 1,
        ///     "type": 8
        /// }
        /// 
        /// Set the given project to use the given Luminaire info Type
        /// Only one of the types can be selected at a given time
        /// If the given type is already selected, there will be no update
        /// </summary>
        /// <param name="projectId" example="1">Id of project</param>
        /// <param name="driverId" example="1">Id of driver</param>
        /// <param name="type" example="8">id of luminaire info type</param>
        [HttpPut("selected", Name = "SetSelectedType")]
        [SwaggerResponse(200, "Operation Successful.")]
        [SwaggerResponse(403, "Unsupported Luminaire Info type or not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Luminaire Info available for this driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult SetSelectedType([Required] long projectId, [Required] long driverId, [Required] LumInfoType type)
        {
            try
            {
                // Checking that the type fits the driver happens inside the service; a type the
                // driver does not support comes back as UnsupportedLumInfoTypeForDriver.
                _lumInfoService.SetSelectedType(projectId, driverId, type);

                return Ok();
            }
            catch (ProjectNotFoundException e)
            {

                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (ProjectDriverNotFoundException e)
            {

                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (NoLumInfoForThisDriver e)
            {

                LoggerUtils.NoLumInfo(_logger, e, 404);
                return NotFound();
            }
            catch (UnsupportedLumInfoTypeForDriver e)
            {

                // Forbid asks the authentication scheme to produce the forbidden response, giving
                // the 403 listed for unsupported types without any message body.
                LoggerUtils.UnsupportedLumInfo(_logger, e, 403);
                return Forbid();
            }
            catch(Exception e)
            {
                // Any other failure during the update, such as a storage error, lands here and is
                // returned as 500 with its message.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, e.Message);
            }
        }
        #endregion availableTypes

        #region selectedProperties


        /// <summary>
        /// GET /zenbevio/api/v1/LumInfos/selected/properties?projectId={id}&driverId={id}
        /// 
        /// {
        ///     "projectId": 1,
        ///     "driverId": 1
        /// }
        /// 
        /// Get the properties of the selected luminaire.
        /// </summary>
        /// <param name="projectId" example="1">Id of project</param>
        /// <param name="driverId" example="1">Id of driver</param>
        /// <returns>List of Properties.</returns>
        [HttpGet("selected/properties", Name = "GetLumInfoProperties")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successful.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Luminaire Info available for this driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<ActionResult<IEnumerable<Property>>>GetProperties([Required] long projectId, [Required] long driverId, [FromHeader(Name = "X-LANG")] string locale = "en")
        {
            try
            {
                // The properties belong to whichever type is currently selected for this project
                // driver.
                IEnumerable<Property> properties = _lumInfoService.GetProperties(projectId, driverId);

                // LocalizeProperties returns nothing that is used here, so a translation reaches
                // the client only through changes it makes to the objects in properties; when no
                // translation service was injected, the properties are returned untranslated. The
                // locale comes from the X-LANG header and defaults to en when that header is
                // absent.
                if(_translationService != null)
                    await _translationService.LocalizeProperties(properties, locale);
                
                // ToList runs the enumeration inside the try, so errors from a lazy sequence are
                // still mapped by the handlers below.
                return properties.ToList();
            }
            catch (ProjectNotFoundException e)
            {

                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (ProjectDriverNotFoundException e)
            {

                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (NoLumInfoForThisDriver e)
            {

                LoggerUtils.NoLumInfo(_logger, e, 404);
                return NotFound();
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, e.Message);
            }
        }

        /// <summary>
        /// PATCH /zenbevio/api/v1/LumInfos/selected/properties?projectId={id}&driverId={id}
        /// 
        /// {
        ///     "projectId": 1,
        ///     "driverId": 1,
        ///     "properties": [
        ///         {
        ///             "dataType": "String",
        ///             "description": "The ONLY use right now is for PLM cluster",
        ///             "name": "SavedClusterName",
        ///             "value": "test"
        ///         }
        ///     ]
        /// }
        /// 
        /// Update the properties of the selected luminaire.
        /// </summary>
        /// <param name="projectId" example="1">Id of project</param>
        /// <param name="driverId" example="1">Id of driver</param>
        /// <param name="properties">List of Properties</param>
        /// <returns>ValidationResult.</returns>
        [HttpPatch("selected/properties", Name = "UpdateLumInfoProperties")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successful.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Luminaire Info available for this driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> UpdateProperties([Required] long projectId, [Required] long driverId, [FromBody] IEnumerable<Property> properties)
        {
            try
            {
                // The update is applied before validation, so the returned summary describes the
                // project driver after the change.
                _lumInfoService.UpdateProperties(projectId, driverId, properties);
                // Validation findings are returned as a 200 body whatever they contain; an error
                // status comes only from the exceptions caught below.
                ValidationSummary validationResult = _validationService.Validate(projectId, driverId);
                return validationResult;
            }
            catch (ProjectNotFoundException e)
            {

                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (ProjectDriverNotFoundException e)
            {

                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (NoLumInfoForThisDriver e)
            {

                LoggerUtils.NoLumInfo(_logger, e, 404);
                return NotFound();
            }
            catch (Exception e)
            {
                // A failure inside either the update or the validation lands here; if the update
                // succeeded and validation then threw, the change may already be stored even
                // though the client gets 500.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, e.Message);
            }
        }

        #endregion selectedProperties
    }

}
