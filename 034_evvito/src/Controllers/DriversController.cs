/*
 * Exposes a REST API for the drivers of one project. It lists the drivers, adds or replaces one
 * (by gtin with optional versions, by xmlRef or by modelId), deletes one, and reads or changes a
 * driver's count, properties, operating mode, features and programming selection. Each action
 * calls one or a few injected services inside a try block and turns the services' exception types
 * into status codes. Not-found exceptions become 404, ambiguity and incompatibility become 409,
 * some ArgumentException cases become 416 or 404, and a final catch returns 500 with the exception
 * message. After a property, operating-mode or programming-selection change, the validation
 * service runs and its summary becomes the response body.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;
using evvito.Models;
using evvito.Services.DriverService;
using evvito.Services.DriverService.Contracts;
using evvito.Services.FeatureService;
using evvito.Services.FeatureService.Contracts;
using evvito.Services.TranslationService;
using evvito.Services.ValidationService.Contracts;
using evvito.Services.ProjectService;
using evvito.Database.Contracts;

namespace evvito.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "Drivers", so every action is under
    /// zenbevio/api/v1/Drivers. projectId is in no route template, so [ApiController] binds it from
    /// the query string on every action, along with simple parameters such as gtin or driverCount.
    /// [ApiController] also turns model-validation failures into a 400 response before an action
    /// body runs.
    /// </summary>
    [Route("zenbevio/api/v1/[controller]")]
    [ApiController]
    [Authorize(Policy = "OwnsProject")]
    public class DriversController : ControllerBase
    {
        /// <summary>
        /// Serves the driver list, adding, changing and deleting drivers, the driver count,
        /// properties, features, permissions, locked features and the AstroDim savings calculation.
        /// </summary>
        private readonly IProjectDriversService _projectDriversService;
        /// <summary>
        /// Used only by the operating-mode actions, both to list the modes and to set the selected
        /// one.
        /// </summary>
        private readonly IOperatingModeService _operatingModeService;
        /// <summary>
        /// Used only by the programming-selection actions, both to apply a selection and to read it
        /// back as a string.
        /// </summary>
        private readonly IFeatureService _featureService;
        /// <summary>
        /// Called after property, operating-mode and programming-selection changes; its summary, or
        /// messages taken from it, form the response body of those actions.
        /// </summary>
        private readonly IValidationService _validationService;
        /// <summary>
        /// Read only by CalcAstroDimEnergySavings, to fetch the project's geo location.
        /// </summary>
        private readonly IProjectInfoDatabaseService _projectInfoService;
        /// <summary>
        /// May be null; each localizing action checks it and returns items untranslated when it is
        /// absent.
        /// </summary>
        private readonly ITranslationService? _translationService;
        /// <summary>
        /// Declared as the non-generic interface but filled from ILogger&lt;DriversController&gt;,
        /// so entries carry the controller's type name as category; the LoggerUtils helpers receive
        /// it as their first argument.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// All dependencies come from dependency injection, and the constructor only stores them.
        /// </summary>
        public DriversController(IProjectDriversService projectDriversService,
                                 IOperatingModeService operatingModeService,
                                 IFeatureService featureService, 
                                 IValidationService validationService,
                                 IProjectInfoDatabaseService projectInfoService,
                                 ITranslationService? translationService,
                                 ILogger<DriversController> logger)
        {
            _projectDriversService = projectDriversService;
            _operatingModeService = operatingModeService;
            _featureService = featureService;
            _validationService = validationService;
            _projectInfoService = projectInfoService;
            _translationService = translationService;
            _logger = logger;
        }

        #region Project specific functions

        /// <summary>
        /// Lists every driver of the project. ProducesErrorResponseType(typeof(void)), here and on
        /// each action, only tells Swagger that error responses have no schema; it does not change
        /// what the catch blocks send.
        /// </summary>
        [HttpGet(Name = "GetDrivers")]
        [SwaggerResponse(200, "Operation Successfull. A list of drivers associated to the project is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<IEnumerable<DdInfo>> Get([Required] long projectId)
        {
            try
            {
                // ToList does two jobs. ActionResult<T> converts implicitly only from a concrete
                // type, not from an interface-typed IEnumerable. Building the list here also means
                // an exception raised while the service's sequence is enumerated surfaces inside
                // this try and is mapped below, not later during serialization.
                return _projectDriversService.GetDriversDDInfo(projectId).ToList();
            }
            catch (ProjectNotFoundException e)
            {
                // Each catch logs through a LoggerUtils helper, passing the status code it is
                // about to return, and then returns a bare 404 with no body.
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                // The catch-all sends the exception message as the 500 body. It must stay last,
                // because C# rejects a catch clause placed after one for its base type.
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion


        #region Driver

        #region CRUD functions

        /// <summary>
        /// Both ProjectNotFoundException and ProjectDriverNotFoundException map to a bodiless 404,
        /// so a caller cannot tell from the response whether the project or the driver was not
        /// found.
        /// </summary>
        [HttpGet("{driverId}", Name = "GetDriver")]
        [SwaggerResponse(200, "Operation Successfull. Informations about the provided driver id are returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or ProjectDriver not found for the provided project.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<DdInfo> Get([Required] long projectId, [Required] long driverId)
        {
            try
            {
                // DdInfo is a concrete type, so the service result converts implicitly to
                // ActionResult<DdInfo> with no wrapping.
                return _projectDriversService.GetDriverDDInfo(projectId, driverId);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// gtin is required; fwVersion and hwVersion become empty strings when the query omits
        /// them. A 409 tells the caller that the gtin matched more than one driver and the versions
        /// must be supplied to narrow it.
        /// </summary>
        [HttpPost(Name = "AddDriver")]
        [SwaggerResponse(200, "Operation Successfull. New Driver added, returns the driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project or cannot add more drivers to the provided project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters.")]
        [SwaggerResponse(409, "Multiple matching drivers found, specify the version parameters to get a single match.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> AddDriver([Required] long projectId, [Required] string gtin, string fwVersion = "", string hwVersion = "")
        {
            try
            {
                // The long from the service is sent as the 200 body, documented as the new
                // driver's id. Route names such as AddDriver serve URL generation and play no part
                // in request matching.
                return _projectDriversService.AddDriver(projectId, gtin, fwVersion, hwVersion);
            }
            catch (ProjectNotFoundException e)
            {
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                // On a driver-data parsing failure this action returns 500 with the exception
                // message, whereas the change actions return 500 with no body for the same
                // exception.
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
            catch (MultiDriverIncompatibleException e)
            {
                // MultiDriverIncompatibleException is logged directly rather than through
                // LoggerUtils. It becomes 409 with its message, the same status as an ambiguous
                // match.
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Adds a driver identified only by xmlRef. The exception mapping matches AddDriver,
        /// including both 409 cases, even though the Swagger attributes list no 409 here.
        /// </summary>
        [HttpPost("xmlref", Name = "AddDriverFromXmlRef")]
        [SwaggerResponse(200, "Operation Successfull. New Driver added, returns the driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project or cannot add more drivers to the provided project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> AddDriverFromXmlRef([Required] long projectId, [Required] string xmlRef)
        {
            try
            {
                // The service's id is returned unchanged as the 200 body.
                return _projectDriversService.AddDriverFromXmlRef(projectId, xmlRef);
            }
            catch (ProjectNotFoundException e)
            {
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                // After the LoggerUtils entry, a second error entry records e.ToString(), which
                // includes the exception type, message, inner exceptions and stack trace. This is
                // the only action that logs an unexpected exception twice.
                _logger.LogError(e.ToString());
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Works like AddDriverFromXmlRef, with modelId as the lookup key instead of xmlRef.
        /// </summary>
        [HttpPost("modelid", Name = "AddDriverFromModelId")]
        [SwaggerResponse(200, "Operation Successfull. New Driver added, returns the driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project or cannot add more drivers to the provided project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> AddDriverFromModelId([Required] long projectId, [Required] string modelId)
        {
            try
            {
                return _projectDriversService.AddDriverFromModelId(projectId, modelId);
            }
            catch (ProjectNotFoundException e)
            {
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch(DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Replaces the driver behind driverId with the one matched by gtin and the optional
        /// versions. Unlike adding, an unknown project driver is its own 404 case. The 200 body is
        /// documented as the new driver id.
        /// </summary>
        [HttpPut("{driverId}", Name = "ChangeDriver")]
        [SwaggerResponse(200, "Operation Successfull. Driver changed, returns the new driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters or no ProjectDriver found for the given id.")]
        [SwaggerResponse(409, "Multiple matching drivers found, specify the version parameters to get a single match.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> ChangeDriver([Required] long projectId, [Required] long driverId, [Required] string gtin, string fwVersion = "", string hwVersion = "")
        {
            try
            {
                return _projectDriversService.ChangeDriver(projectId, driverId, gtin, fwVersion, hwVersion);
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
            catch (DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                // Here a parsing failure returns 500 with no body, so the exception message
                // appears only in the log.
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Same exception mapping as ChangeDriver, with xmlref as the lookup key; the 409 cases are
        /// handled even though Swagger does not list them.
        /// </summary>
        [HttpPut("{driverId}/xmlref", Name = "ChangeDriverXmlRef")]
        [SwaggerResponse(200, "Operation Successfull. Driver changed, returns the new driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> ChangeDriverXmlRef([Required] long projectId, [Required] long driverId, [Required] string xmlref)
        {
            try
            {
                return _projectDriversService.ChangeDriverFromXmlRef(projectId, driverId, xmlref);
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
            catch (DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Same as ChangeDriverXmlRef, keyed by modelid.
        /// </summary>
        [HttpPut("{driverId}/modelid", Name = "ChangeDriverModelId")]
        [SwaggerResponse(200, "Operation Successfull. Driver changed, returns the new driver Id", typeof(long))]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given parameters or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> ChangeDriverModelId([Required] long projectId, [Required] long driverId, [Required] string modelid)
        {
            try
            {
                return _projectDriversService.ChangeDriverFromModelId(projectId, driverId, modelid);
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
            catch(DriverXmlNotFoundException e)
            {
                LoggerUtils.DriverXmlNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (DriverDataParsingFailedException e)
            {
                LoggerUtils.DriverDataParsingFailed(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (DriverNotUniquelyIdentifiedException e)
            {
                LoggerUtils.DriverNotUniquelyIdentifiedException(_logger, e, 409);
                return Conflict(e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Removes the driver from the project. Only the project and driver lookups get their own
        /// 404 mapping.
        /// </summary>
        [HttpDelete("{driverId}", Name = "DeleteDriver")]
        [SwaggerResponse(200, "Operation Successfull, the driver has been deleted from the project.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult DeleteDriver([Required] long projectId, [Required] long driverId)
        {
            try
            {
                _projectDriversService.DeleteDriver(projectId, driverId);

                // Ok() with no value sends status 200 with an empty body, not 204.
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion


        #region Driver count functions

        /// <summary>
        /// Reads the count stored for this project driver.
        /// </summary>
        [HttpGet("{driverId}/count", Name = "GetDriverMultiplicity")]
        [SwaggerResponse(200, "Operation Successfull, returns the driver count.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<int> GetDriverMultiplicity([Required] long projectId, [Required] long driverId)
        {
            try
            {
                var count = _projectDriversService.GetDriverMultiplicity(projectId, driverId);
                // The int converts implicitly to ActionResult<int> and is serialized as a bare
                // JSON number.
                return count;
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Swagger lists no 200 response here, but a successful call returns an empty 200 from
        /// Ok().
        /// </summary>
        [HttpPut("{driverId}/count" , Name = "ChangeDriverMultiplicity")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [SwaggerResponse(409, "The selected driver does not support multiplicity.")]
        [SwaggerResponse(416, "The number of drivers must be in range 1 .. 64.")]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult ChangeDriverMultiplicity([Required] long projectId, [Required] long driverId, [Required] int driverCount)
        {
            try
            {
                // driverCount is passed on unchanged. An ArgumentException from the service
                // becomes 416, the status documented for a count outside 1 .. 64.
                _projectDriversService.SetDriverMultiplicity(projectId, driverId, driverCount);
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
            catch (MultiDriverIncompatibleException e)
            {
                _logger.LogError(e, e.Message);
                return Conflict(e.Message);
            }
            catch (ArgumentException e)
            {
                // ArgumentNullException and ArgumentOutOfRangeException derive from
                // ArgumentException, so either one thrown by the service also lands here and
                // produces 416 with its message.
                _logger.LogError(e, e.Message);
                return StatusCode(416, e.Message);
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #region Properties functions

        /// <summary>
        /// featureId is -1 when the query omits it and is handed to the service unchanged. The
        /// X-LANG request header selects the locale, with "en" used when the header is absent.
        /// </summary>
        [HttpGet("{driverId}/properties", Name = "GetDriverProperties")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. A list of properties for the specified driver is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<ActionResult<IEnumerable<Property>>> GetProperties([Required] long projectId, [Required] long driverId, long featureId = -1, [FromHeader(Name = "X-LANG")] string locale = "en")
        {
            try
            {
                var util = _projectDriversService.GetProperties(projectId, driverId, featureId);
                // Translation is optional: without a translation service the properties go out as
                // the service produced them. Otherwise LocalizeProperties is awaited for the given
                // locale before the list is built.
                if (_translationService is not null)
                    await _translationService.LocalizeProperties(util, locale);

                // ToList supplies the concrete type needed for the implicit conversion to
                // ActionResult, as in the driver list.
                return util.ToList();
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
            catch (FeatureForDriverNotFoundException e)
            {
                // FeatureForDriverNotFoundException is the third way this action yields a bodiless
                // 404, logged through its own helper.
                LoggerUtils.FeatureForDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        // Sets properties
        [HttpPatch("{driverId}/properties", Name = "UpdateDriverProperties")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The provided properties have been updated. A list of diagnostic messages is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> UpdateProperties([Required] long projectId, [Required] long driverId, [FromBody] IEnumerable<Property> properties)
        {
            // Writes the given properties and then validates the project. The 200 body is the
            // validation summary, so problems found after the update arrive as messages, not as an
            // error status.
            try
            {
                // Validation runs only after this call returns, so it sees the updated values.
                _projectDriversService.UpdateProperties(projectId, driverId, properties);

                // Only projectId is passed here, whereas SetOperatingMode also passes driverId.
                var validationResult = _validationService.Validate(projectId: projectId);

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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        // Sets properties
        [HttpPatch("{driverId}/namedproperties", Name = "UpdatePropertiesByName")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The provided properties have been updated. A list of diagnostic messages is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> UpdatePropertiesByName([Required] long projectId, [Required] long driverId, [FromBody] IEnumerable<NamedProperty> properties)
        {
            // Same flow as UpdateProperties, but the body items are NamedProperty, so the call
            // below resolves at compile time to the service method that accepts that element type.
            try
            {
                _projectDriversService.UpdateProperties(projectId, driverId, properties);

                var validationResult = _validationService.Validate(projectId: projectId);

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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #region Operating Mode functions

        /// <summary>
        /// Lists the driver's operating modes, localized by the X-LANG header when a translation
        /// service exists.
        /// </summary>
        [HttpGet("{driverId}/opmodes", Name = "GetOperatingModes")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. A list of available operating mode for the specified driver is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<ActionResult<IEnumerable<OperatingMode>>> GetOperatingModes([Required] long projectId, [Required] long driverId, [FromHeader(Name = "X-LANG")] string locale = "en")
        {
            try
            {                
                // ToList runs before localization, so the service's sequence is enumerated once
                // and LocalizeOpModes works on the same list that is returned.
                var util = _operatingModeService.GetOperatingModes(projectId, driverId).ToList();
                if (_translationService is not null)
                    await _translationService.LocalizeOpModes(util, locale);

                return util;
            }
            catch (ProjectNotFoundException e)
            {
                LoggerUtils.ProjectNotFound(_logger, e, 404);
                return NotFound();
            }
            catch  (ProjectDriverNotFoundException e)
            {
                LoggerUtils.ProjectDriverNotFound(_logger, e, 404);
                return NotFound();
            }
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Returns the mode the service reports as current, with no localization, unlike the list
        /// action.
        /// </summary>
        [HttpGet("{driverId}/opmodes/selected", Name = "GetSelectedOperatingMode")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The currently selected Operating Mode is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<OperatingMode> GetSelectedOperatingMode([Required] long projectId, [Required] long driverId)
        {
            try
            {
                return _operatingModeService.GetCurrentOperatingMode(projectId, driverId);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// opModeId is passed to the service as given. An ArgumentException from the service is
        /// treated as an unknown mode and returned as 404 with its message.
        /// </summary>
        [HttpPut("{driverId}/opmodes/selected", Name = "SetOperatingMode")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull.The currently selected Operating Mode has been changed.A list of diagnostic messages is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no Operating Mode found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> SetOperatingMode([Required] long projectId, [Required] long driverId, [Required] long opModeId)
        {
            try
            {
                _operatingModeService.SetOperatingMode(projectId, driverId, opModeId);

                // This validation call receives both projectId and driverId, unlike the property
                // and programming-selection actions.
                var validationResult = _validationService.Validate(projectId, driverId);

                return validationResult;
            }
            catch (ArgumentException e)
            {
                // This catch comes before the project and driver catches, and C# rejects a
                // derived-type catch after its base, so those two exception types do not derive
                // from ArgumentException. Any other ArgumentException, including
                // ArgumentNullException, is reported as an unknown operating mode.
                LoggerUtils.OperatingModeNotFound(_logger, e, 404);
                return NotFound(e.Message);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Looks a mode up by name among those GetOperatingModes returns, then sets it by its id,
        /// so after the lookup it follows the same path as SetOperatingMode.
        /// </summary>
        [HttpPut("{driverId}/opmodes/selectbyname", Name = "SetOperatingModeByName")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The currently selected Operating Mode has been changed. A list of diagnostic messages is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no driver found for the given driverId or no Operating Mode found.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> SetOperatingModeByName([Required] long projectId, [Required] long driverId, [Required] string opModeName)
        {
            try
            {
                // Matching uses string ==, which is ordinal and case-sensitive, and FirstOrDefault
                // takes the first hit when several modes share a name. Names are compared
                // untranslated, because nothing is localized here. For example, with modes "Eco"
                // and "eco", opModeName "eco" selects only the second.
                var opMode = _operatingModeService.GetOperatingModes(projectId, driverId)
                    .Where(om => om.Name == opModeName)
                    .FirstOrDefault();

                // An unmatched name is raised as an ArgumentException inside the try, so the catch
                // below reports it. For opModeName "Night" with no match, the response is 404 with
                // the body "Operating mode Night not found."
                if (opMode == null)
                    throw new ArgumentException($"Operating mode {opModeName} not found.");

                _operatingModeService.SetOperatingMode(projectId, driverId, opMode.Id);

                var validationResult = _validationService.Validate(projectId, driverId);

                return validationResult;
            }
            catch (ArgumentException e)
            {
                LoggerUtils.OperatingModeNotFound(_logger, e, 404);
                return NotFound(e.Message);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #region Features function

        /// <summary>
        /// Only features whose IsPublicFeature is true are kept. The filter runs before
        /// localization, so non-public features are never passed to the translation service.
        /// </summary>
        [HttpGet("{driverId}/features", Name = "GetFeatures")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The list of available features for the specified driver is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<ActionResult<IEnumerable<Feature>>> GetFeatures([Required] long projectId, [Required] long driverId, [FromHeader(Name = "X-LANG")] string locale = "en")
        {
            try
            {
                var util = _projectDriversService.GetFeatures(projectId, driverId).Where(f => f.IsPublicFeature).ToList();
                if (_translationService is not null)
                    await _translationService.LocalizeFeatures(util, locale);

                return util;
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Returns the driver's permissions as the service gives them, with no localization and no
        /// filtering.
        /// </summary>
        [HttpGet("{driverId}/permissions", Name = "GetPermissions")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. The list of available permissions for the specified driver is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<IEnumerable<Permission>> GetPermissions([Required] long projectId, [Required] long driverId)
        {
            try
            {
                return _projectDriversService.GetPermissions(projectId, driverId);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #region Feature Programming Selections

        /// <summary>
        /// According to its Swagger text, the selection comes back as one comma-separated string of
        /// feature names rather than a JSON array.
        /// </summary>
        [HttpGet("{driverId}/programmingselection", Name = "GetProgrammingSelection")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. A comma separated list of selected feature names for the specified driver is returned.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<string> GetProgrammingSelection([Required] long projectId, [Required] long driverId)
        {
            try
            {
                return _featureService.GetProgrammingSelections(projectId, driverId);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// features is a single query value holding the whole selection. The response combines the
        /// selection as stored afterwards with messages from both the setter and a project-wide
        /// validation.
        /// </summary>
        [HttpPut("{driverId}/programmingselection", Name = "SetProgrammingSelection")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. A comma separated list of selected feature names for the specified driver is returned. Including a validation result.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ProgrammingSelectionResult> SetProgrammingSelection([Required] long projectId, [Required] long driverId, [Required] string features)
        {
            try
            {
                // The setter returns its own diagnostic messages, which are kept for the combined
                // summary.
                var messages1 = _featureService.SetProgrammingSelections(projectId, driverId, features);
                // The selection is read back rather than echoed from the input, so the response
                // reflects the stored state rather than the request string.
                var features1 = _featureService.GetProgrammingSelections(projectId, driverId);

                // Validates the whole project after the change, passing only projectId.
                var validationResult = _validationService.Validate(projectId);

                // Union places the setter's messages first, keeps first-seen order and drops
                // duplicates using the message type's default equality. For example, [A, B] and
                // [B, C] give [A, B, C] when the two B entries compare equal; under reference
                // equality both B entries remain.
                var messages = messages1.Union(validationResult.Messages).ToArray();

                // The merged array becomes a new ValidationSummary, so the response carries it
                // instead of the summary the validation service returned.
                return new ProgrammingSelectionResult { ProgrammingSelections = features1, ValidationSummary = new ValidationSummary(messages) };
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Turns programming on or off for one feature name and returns the full resulting
        /// selection, merging messages the same way as SetProgrammingSelection.
        /// </summary>
        [HttpPut("{driverId}/programmingsingleselection", Name = "SetProgrammingSingleSelection")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successfull. A comma separated list of selected feature names for the specified driver is returned. Including a validation summary.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ProgrammingSelectionResult> SetProgrammingSingleSelection([Required] long projectId, [Required] long driverId, [Required] string feature, [Required] bool programming)
        {
            try
            {
                // feature and programming are passed as given, and the setter's messages come
                // first in the merged list.
                var messages1 = _featureService.SetProgrammingSelection(projectId, driverId, feature, programming);
                var features = _featureService.GetProgrammingSelections(projectId, driverId);

                var validationResult = _validationService.Validate(projectId);

                var messages = messages1.Union(validationResult.Messages).ToArray();

                return new ProgrammingSelectionResult { ProgrammingSelections = features, ValidationSummary = new ValidationSummary(messages) };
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// The route has no {driverId} segment, so driverId is read from the query string. The
        /// literal segment lockedfeatures takes precedence over the {driverId} template, so it is
        /// never bound as a driver id. Per its Swagger text, the body is semicolon-separated,
        /// unlike the comma-separated programming selection.
        /// </summary>
        [HttpGet("lockedfeatures", Name = "GetLockedFeatures")]
        [SwaggerResponse(200, "Operation Successfull. A semicolon separated list of locked features or an empty string if partial is not selected.", typeof(string))]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<string> GetLockedFeatures([Required] long projectId, [Required] long driverId)
        {
            try
            {
                return _projectDriversService.GetPartialLockedFeatures(projectId, driverId);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #region AstroDim Properties

        /// <summary>
        /// Like lockedfeatures, this route takes driverId from the query. channel defaults to the
        /// string "0" and is passed on unchanged, and the savings come back as a string.
        /// </summary>
        [HttpGet("calcastrosavings", Name = "CalcAstroDimEnergySavings")]
        [SwaggerResponse(200, "The energy saving in %", typeof(string))]
        [SwaggerResponse(404, "Project not found or no ProjectDriver found for the given id or no AstroDim feature.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<string> CalcAstroDimEnergySavings([Required] long projectId, [Required] long driverId, string channel = "0")
        {
            try
            {
                // A project with no stored location does not fail here: the null-coalescing
                // operator substitutes a default-constructed GeoLocation, and the calculation
                // proceeds with it.
                var location = _projectInfoService.GetProjectGeoLocation(projectId) ?? new GeoLocation();

                // Both calls share one try, so an exception from the location lookup is mapped the
                // same way as one from the calculation.
                return _projectDriversService.CalcAstroDimEnergySavings(projectId, driverId, location, channel);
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
            catch (Exception e)
            {
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        #endregion

        #endregion

    }
}
