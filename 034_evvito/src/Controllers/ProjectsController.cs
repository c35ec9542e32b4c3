/*
 * Exposes an ASP.NET Core web API for projects that belong to the caller's OemId claim. It covers
 * creating, copying, updating and deleting projects; reading and writing their production file
 * options, location and luminaire image; validating them; and producing production files and
 * reports. Each action hands its work to an injected service and maps that service's exceptions to
 * HTTP status codes, mostly ProjectNotFoundException to 404 and anything unexpected to 500 with
 * the exception message as body. Producing a production file takes two calls:
 * GenerateProductionFile validates the project and returns a download id, and
 * DownloadProductionFile needs that id together with the project id. The import, report and copy
 * actions read an uploaded file, choose an importer through DetectImportFormat, and the report and
 * copy actions delete the temporary project they created once the output stream is in hand.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Swashbuckle.AspNetCore.Annotations;
using evvito.Models;
using evvito.Services;
using evvito.Services.DriverService;
using evvito.Services.FamilyProgService;
using evvito.Services.MidnightShiftService;
using evvito.Services.ProductionFileService;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProjectService;
using evvito.Services.ProjectService.Contracts;
using evvito.Services.ReportService;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Controllers
{
    /// <summary>
    /// Every action route starts with this prefix, and the [controller] token becomes "Projects",
    /// so a GET to zenbevio/api/v1/Projects/5 reaches GetProject with id 5.
    /// </summary>
    [Route("zenbevio/api/v1/[controller]")]
    [ApiController]
    public class ProjectsController : ControllerBase
    {
        /// <summary>
        /// Reads and writes the stored project data. It is also used to delete the temporary
        /// projects created by GenerateReportFromPf and CopyFromDriver.
        /// </summary>
        private readonly IProjectInfoService _projectInfoService;
        /// <summary>
        /// Creates production files and returns a download id, which the storage service below then
        /// resolves to a file name and a stream.
        /// </summary>
        private readonly IProductionFileGeneratorService _productionFileGeneratorService;
        private readonly IProductionFileStorageService _productionFileStorageService;
        private readonly IFamilyProgService _familyProgService;
        private readonly IValidationService _validationService;
        private readonly IMidnightShiftService _midnightShiftService;
        private readonly IReportService _reportService;
        /// <summary>
        /// Used only by GenerateReportFromPf: it imports the uploaded file, and its MasterKey and
        /// ServiceKey properties are then passed on to the report service.
        /// </summary>
        private readonly IProductionFileImportService _projectImportservice;
        /// <summary>
        /// Used by ImportProject for the "raw" format and by CopyFromDriver, which accepts only
        /// this kind of input.
        /// </summary>
        private readonly IRawImport _rawImportservice;
        /// <summary>
        /// Used only when DetectImportFormat yields "dr".
        /// </summary>
        private readonly IDriverRegistryImport _driverRegistryImportservice;
        /// <summary>
        /// Stored as the non-generic ILogger, although the constructor receives
        /// ILogger&lt;ProjectsController&gt;. The custom logging calls such as UnexpectedException
        /// and ProjectNotFound are extension methods on this logger.
        /// </summary>
        private readonly ILogger _logger;
        /// <summary>
        /// True when the "onprem" configuration value is true. It is set once in the constructor
        /// and read only by DownloadProductionFile, where it stops the temporary-project cleanup.
        /// </summary>
        private bool _isRunningLocally = false;

        /// <summary>
        /// All dependencies come from dependency injection. The configuration is only read here and
        /// is not kept as a field.
        /// </summary>
        public ProjectsController(
            IProjectInfoService projectService,
            IValidationService validationService,
            IProductionFileGeneratorService productionFileGeneratorService,
            IProductionFileStorageService productionFileStorageService,
            IFamilyProgService familyProgService,
            IMidnightShiftService midnightShiftService,
            IReportService reportService,
            IProductionFileImportService projectImportservice,
            IRawImport rawImportservice,
            IDriverRegistryImport driverRegistryImportservice,
            IConfiguration configuration,
            ILogger<ProjectsController> logger)
        {
            _projectInfoService = projectService;
            _productionFileGeneratorService = productionFileGeneratorService;
            _productionFileStorageService = productionFileStorageService;
            _validationService = validationService;
            _familyProgService = familyProgService;
            _midnightShiftService = midnightShiftService;
            _reportService = reportService;
            _projectImportservice = projectImportservice;
            _rawImportservice = rawImportservice;
            _driverRegistryImportservice = driverRegistryImportservice;
            _logger = logger;

            // GetValue<bool> returns false when the key is missing. The null-conditional together
            // with ?? also leaves the flag false when no configuration is injected.
            _isRunningLocally = configuration?.GetValue<bool>("onprem") ?? false;
        }

        /// <summary>
        /// Handles the Get - request and returns relatedproject infos for the requesting user.
        /// </summary>
        [HttpGet(Name = "GetProjects")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation Successful.")]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<IEnumerable<ProjectInfo>> GetProjects()
        {
            try
            {
                // Single throws when the user has no OemId claim or has more than one. That
                // InvalidOperationException lands in the catch below and becomes a 500. ToList
                // runs inside the try, so errors raised while the service's sequence is enumerated
                // are caught too.
                string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                return _projectInfoService.GetProjects(oemId).ToList();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Handles the Get - request and returns the project for the given id if project is accessible.
        /// </summary>
        [HttpGet("{id}", Name = "GetProject")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Project found.")]
        [SwaggerResponse(403, "Not allowed to access this project.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ProjectInfo> GetProject(long id)
        {
            try
            {
                // Access to the project is checked beforehand by the OwnsProject policy, not here.
                // Any exception other than ProjectNotFoundException is turned into a 500 with no
                // body.
                return _projectInfoService.GetProject(id);
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception)
            {
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Handles the Put - request and updates the given project identified by its uniqueID.
        /// </summary>
        [HttpPut("{id}", Name = "UpdateProject")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Project info updated.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult UpdateProject([Required] long id, string name, string orderCode, string customer, string description)
        {
            try
            {
                // The id comes from the route. The four strings are simple types, so under
                // [ApiController] they bind from the query string, and any that are absent arrive
                // as null and are passed to the service as they are.
                _projectInfoService.UpdateProject(id, name, orderCode, customer, description);
                return Ok();
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                // Unlike GetProject, the 500 response here carries the exception message as its
                // body.
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Post - request and creates a new project.
        /// </summary>
        [HttpPost(Name = "CreateProject")]
        [Produces("application/json")]
        [SwaggerResponse(201, "Project created, returns the project Id", typeof(long))]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> CreateProject([Required] string name, string orderCode, string customer, string description)
        {
            try
            {
                // The OemId claim is read the same way as in GetProjects and is passed to the
                // service along with the project fields. A missing or duplicate claim therefore
                // ends in the 500 branch.
                string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                var newId = _projectInfoService.CreateProject(name, orderCode, customer, description, oemId);

                // Returns 201 Created with the new id as body and a Location header built from the
                // GetProject route, for example .../Projects/42 when newId is 42.
                return CreatedAtAction("GetProject", new { id = newId }, newId);
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Post - request and creates a new project from an existing one.
        /// </summary>
        [HttpPost("{id}/copy", Name = "CreateProjectFromExisting")]
        [Produces("application/json")]
        [SwaggerResponse(201, "Project created, returns the project Id", typeof(long))]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> CreateProjectFromExisting([Required] long id, [Required] string name)
        {
            try
            {
                // The OwnsProject policy guards the source id. The service returns the id of the
                // copy, which then gets the same 201 and Location treatment as CreateProject.
                var newId = _projectInfoService.CreateProjectFromExisting(id, name);

                return CreatedAtAction("GetProject", new { id = newId }, newId);
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Delete - request and deletes a project for the given id.
        /// </summary>
        [HttpDelete("{id}", Name = "DeleteProject")]
        [SwaggerResponse(200, "Project deleted.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult DeleteProject([Required] long id)
        {
            try
            {
                // DownloadProductionFile also calls this action directly and discards its
                // ActionResult. In that case a failed delete is only logged and does not change
                // the download response.
                _projectInfoService.DeleteProject(id);
                return Ok();
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and returns the production file options for the given id if project is accessible.
        /// </summary>
        [HttpGet("{id}/options", Name = "GetPfOptions")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation successfull.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<PfOptions> GetPfOptions([Required] long id)
        {
            try
            {
                // The id must refer to an existing project; otherwise the service's
                // ProjectNotFoundException becomes a 404.
                PfOptions data = _projectInfoService.GetPfOptions(id);
                return data;
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Put - request and updates the production file options for the given project.
        /// </summary>
        [HttpPut("{id}/options", Name = "UpdatePfOptions")]
        [SwaggerResponse(200, "Operation successfull.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult UpdatePfOptions([Required] long id, [Required] PfOptions options)
        {
            try
            {
                // The options are a complex type, so under [ApiController] they bind from the
                // request body. The id binds from the route.
                _projectInfoService.UpdatePfOptions(id, options);
                return Ok();
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and returns the project location for the given id if project is accessible.
        /// </summary>
        [HttpGet("{id}/location", Name = "GetLocation")]
        [SwaggerResponse(200, "Operation successfull.")]
        [SwaggerResponse(204, "No Geo Location found.")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<GeoLocation> GetLocation([Required] long id)
        {
            try
            {
                // The 404 branch below covers only an unknown project. It relies on the service to
                // report a missing project with ProjectNotFoundException.
                GeoLocation location = _projectInfoService.GetLocation(id);

                // The midnight shift is worked out again on every read from the stored time zone,
                // latitude and longitude, and written onto the returned object. Whatever value the
                // service left in midnightShift is replaced.
                location.midnightShift = _midnightShiftService.CalculateMidnightShift(location.TimeZone, location.Latitude, location.Longitude);

                return location;
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Put - request and updates the projects location for the given project.
        /// </summary>
        [HttpPut("{id}/location", Name = "SetLocation")]
        [SwaggerResponse(200, "Operation successfull. Returns the midnight time shift in minutes.")]
        [SwaggerResponse(404, "Project not found.")]
        [SwaggerResponse(416, "Geocoordinates not in Range.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> SetLocation([Required] long id, [Required] GeoLocation location)
        {
            try
            {
                // The location is stored first, and the shift is then computed from the request's
                // values rather than read back. A GeolocationOutOfRangeException thrown by either
                // call becomes a 416.
                _projectInfoService.SetLocation(id, location);
                int midnightShift = _midnightShiftService.CalculateMidnightShift(location.TimeZone, location.Latitude, location.Longitude);
                // The response body is the bare int shift, described in the Swagger text as
                // minutes.
                return Ok(midnightShift);
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (GeolocationOutOfRangeException e)
            {
                // Only the message is logged here, without the exception object, and the same
                // message goes back with the 416.
                _logger.LogError(e.Message);
                return StatusCode(StatusCodes.Status416RangeNotSatisfiable, e.Message);
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and checks if the project is complete and valid.
        /// </summary>
        [HttpGet("{id}/verify", Name = "VerifyProject")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation successfull. Returns a ValidationSummary")]
        [SwaggerResponse(404, "Project not found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> VerifyProject([Required] long id)
        {
            try
            {
                // The summary is returned with 200 whether or not it is valid. Only a missing
                // project, or an unexpected error, changes the status code.
                ValidationSummary validationResult = _validationService.Validate(id);

                return validationResult;
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and generates a new production file for the given project.
        /// </summary>
        [HttpGet("{id}/generate", Name = "GenerateProductionFile")]
        [Produces("application/json")]
        [SwaggerResponse(200, "Operation successfull. Returns a download id. Will id be used from the download production file.")]
        [SwaggerResponse(400, "The Project is incomplete.")]
        [SwaggerResponse(404, "Project not found or production file not generated.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<ActionResult<long>> GenerateProductionFile([Required] long id)
        {
            try
            {
                // Runs the same validation as VerifyProject. Generation happens only when IsValid
                // is true, so the caller has to fix the reported errors first.
                ValidationSummary result = _validationService.Validate(id);

                if (result.IsValid)
                {
                    // The returned id is the downloadId that DownloadProductionFile expects next.
                    // CopyFromDriver calls the same generator with true as the second argument,
                    // while this action passes false.
                    long downloadId = await _productionFileGeneratorService.GenerateProductionFile(id, false, false, null);
                    return downloadId;
                }
                else
                {
                    // A failed validation is reported as 404 with a hint to call verify, not with
                    // the summary itself.
                    return NotFound("Project verification failed. Please call verify to get a list of errors and warnings.");
                }
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound(projectnotFoundException.Message);
            }
            catch (ProjectDriverNotFoundException projectDriverNotFoundException)
            {
                // A missing driver is also reported as 404, but here the exception message is
                // returned as the body.
                _logger.ProjectDriverNotFound(projectDriverNotFoundException, StatusCodes.Status404NotFound);
                return NotFound(projectDriverNotFoundException.Message);
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and downloads the production file for the given project.
        /// </summary>
        [HttpGet("{id}/productionfile", Name = "DownloadProductionFile")]
        [Produces("application/xml", "text/plain")]
        [SwaggerResponse(200, null, typeof(byte[]))]
        [SwaggerResponse(404, "No production file generated yet.", typeof(string))]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "PrivateScope")]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult DownloadProductionFile([Required] long id, [Required] long downloadId)
        {
            try
            {
                (string filename, Stream data) = _productionFileStorageService.GetProductionFile(id, downloadId);
                // File only wraps the stream. The framework writes it after the action returns, so
                // the cleanup below runs before any bytes are sent.
                FileStreamResult fileStreamResult = File(data, "application/octet-stream", filename);

                // The cleanup runs only for OemId "1", and only when not on-prem. For example,
                // OemId "1" with onprem false deletes the project, OemId "1" with onprem true
                // keeps it, and any other OemId keeps it.
                string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                if(oemId == "1" && !_isRunningLocally)
                {
                    // clean up temporary project after the file was downloaded
                    DeleteProject(id);
                }
                // The file is sent as application/octet-stream under the name returned by the
                // storage service, whatever the Produces attribute lists.
                return fileStreamResult;
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                // Unlike most actions in this controller, both 404 branches here return a fixed
                // text instead of the exception message.
                return NotFound("Project not found");
            }
            catch (ProductionFileNotFoundException productionFileNotFoundException)
            {
                _logger.ProductionFileNotFound(productionFileNotFoundException, StatusCodes.Status404NotFound);
                return NotFound("Production file not found");
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Post - request and imports a new project.
        /// The driver file will be converted and extended with directly available information from the production file.
        /// The remaining project information need to be completed afterwards.
        /// </summary>
        [HttpPost("import", Name = "ImportProject")]
        [Produces("application/json", "text/plain")]
        [SwaggerResponse(201, "Project created, returns the project Id", typeof(long))]
        [SwaggerResponse(400, "The provided production file is malformed or invalid.")]
        [SwaggerResponse(403, "The project contains too many drivers.")]
        [SwaggerResponse(404, "Unknown or not supported driver.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> ImportProject([Required] IFormFile file, string? format = null)
        {
            try
            {
                // The using block disposes the upload stream once the chosen importer returns,
                // including on the BadRequest early return and on exceptions.
                using (var stream = file.OpenReadStream())
                {
                    // The project created by the import is tied to the caller's OemId. A missing
                    // or duplicate claim falls through to the final catch and becomes a 500.
                    string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                    long newId = 0;

                    // DetectImportFormat always returns "pf", "raw" or "dr", choosing from the
                    // explicit format if one is given and from the file extension otherwise.
                    var importTargetFormat = DetectImportFormat(format, file.FileName);
                    switch (importTargetFormat)
                    {
                        case "pf":
                            // "pf" is also the fallback for unknown extensions, so any
                            // unrecognised file ends up with the family programming importer.
                            newId = _familyProgService.GenerateFamilyProgrammingImport(file.FileName, stream, oemId);
                            break;
                        case "raw":
                            newId = _rawImportservice.ImportRaw(file.FileName, stream, oemId);
                            break;
                        case "dr":
                            newId = _driverRegistryImportservice.ImportFromDriverRegistry(file.FileName, stream, oemId);
                            break;
                        default:
                            return BadRequest("Invalid import format.");
                    }

                    // Every importer returns the new project id, which is answered with 201 and a
                    // Location pointing at GetProject.
                    return CreatedAtAction("GetProject", new { id = newId }, newId);
                }
            }
            catch (DriverXmlNotFoundException driverXmlNotFoundException)
            {
                // A missing driver XML is treated like an invalid production file: 400 with the
                // outer and inner exception messages joined by GetErrorMsg.
                _logger.ProductionFileInvalid(driverXmlNotFoundException, StatusCodes.Status400BadRequest);
                return BadRequest(GetErrorMsg(driverXmlNotFoundException));
            }
            catch (ProductionFileInvalidException productionFileInvalidException)
            {
                _logger.ProductionFileInvalid(productionFileInvalidException, StatusCodes.Status400BadRequest);
                return BadRequest(GetErrorMsg(productionFileInvalidException));
            }
            catch (TooManyDriversForProjectException tooManyDriversForProjectException)
            {
                _logger.TooManyDriversForProject(tooManyDriversForProjectException, StatusCodes.Status403Forbidden);
                // Too many drivers is reported as 403 instead of 400, again with the combined
                // message.
                return StatusCode(StatusCodes.Status403Forbidden, GetErrorMsg(tooManyDriversForProjectException));
            }
            // catch before RawImportException as the unknown device exception is derived from RawImportException
            catch (RawImportUnknownDeviceException e)
            {
                // The combined message is used both as the log text and as the 400 body.
                var msg = GetErrorMsg(e);
                _logger.LogError(e, msg);
                return BadRequest(msg);
            }
            catch (RawImportException e)
            {
                _logger.LogError(e, "Failed raw import.");
                return BadRequest(GetErrorMsg(e));
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                // Unlike the other actions, this 500 body also carries the inner exception's
                // message.
                return StatusCode(StatusCodes.Status500InternalServerError, GetErrorMsg(e));
            }
        }

        /// <summary>
        /// Maps an explicit format or, when that is null or blank, the file's extension to an
        /// importer key. One leading dot is stripped and the result is compared case-insensitively.
        /// For example, with format null and fileName "lamp.OSRTUR" the extension ".OSRTUR" becomes
        /// "osrtur", which maps to "raw". An explicit format goes through the same table, so it has
        /// to be one of the listed extensions; any other value, including "raw" or "dr" themselves,
        /// maps to "pf".
        /// </summary>
        private string DetectImportFormat(string? format, string fileName)
        {
            var usedFormat = format;
            // A blank format, such as "" or "  ", counts as absent, just like null.
            if (string.IsNullOrWhiteSpace(usedFormat))
            {
                // try to detect format from file extension
                usedFormat = System.IO.Path.GetExtension(fileName) ?? "";
            }
            // remove leading '.' from extension
            if (usedFormat.StartsWith('.'))
            {
                // Only the first character is removed, so ".osrtup" becomes "osrtup". An input
                // without a leading dot is left unchanged.
                usedFormat = usedFormat.Remove(0, 1);
            }
            // A file name with no extension yields an empty string here, which falls to the
            // default arm and becomes "pf".
            return usedFormat.ToLower() switch
            {
                "osrtur" => "raw",
                "osrtup" => "pf",
                "osrtul" => "pf",
                "selvolix" => "dr",
                _ => "pf",
            };

        }

        /// <summary>
        /// Handles the Post - request and uploads a luminaire image transferred as file.
        /// </summary>
        [HttpPost("{id}/LuminaireImage", Name = "UploadLuminaireImage")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")] 
        [Produces("application/json")]
        [SwaggerResponse(201, "Image uploaded, returns the project Id", typeof(long))]
        [SwaggerResponse(400, "The provided luminaire image file is invalid.")]
        [SwaggerResponse(404, "The provided project has not been found.")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<long> UploadLuminaireImage([Required] long id, [Required] IFormFile file)
        {
            // The project id comes from the route and the image arrives as a form file. Validating
            // the image content is left to the service.
            try
            {
                // The upload stream is disposed when SetLuminaireImage returns, so the service has
                // to consume it within that call.
                using (var stream = file.OpenReadStream())
                {
                    _projectInfoService.SetLuminaireImage(id, stream);
                    // Returns 201 with the project id as body and a Location pointing at
                    // GetLuminaireImage for the same project.
                    return CreatedAtAction("GetLuminaireImage", new { id = id }, id);
                }
            }
            catch (ProjectNotFoundException projectNotFoundException)
            {
                _logger.ProjectNotFound(projectNotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (ProjectLuminaireImageFileInvalidException pLFI_Exception)
            {
                _logger.ProjectLuminaireImageFileInvalid(pLFI_Exception, StatusCodes.Status400BadRequest);
                // An invalid image gets a 400 with no body. The details are only in the log.
                return BadRequest();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Get - request and downloads the luminaire image for the given project.
        /// </summary>
        [HttpGet("{id}/LuminaireImage", Name = "GetLuminaireImage")]
        [Produces("application/xml")]
        [SwaggerResponse(200, null, typeof(byte[]))]
        [SwaggerResponse(404, "The provided project has not been found or the Luminaire Image has not been found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public IActionResult GetLuminaireImage([Required] long id)
        {
            try
            {
                (Stream stream, string filename) = _projectInfoService.GetLuminaireImage(id);
                // The service returns (stream, name), the reverse of the (name, stream) order that
                // the production file storage returns. The image is sent as
                // application/octet-stream under the stored name.
                return File(stream, "application/octet-stream", filename);
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (ProjectLuminaireImageNotFoundException projectLuminaireImageNotFoundException)
            {
                _logger.ProjectLuminaireImageNotFound(projectLuminaireImageNotFoundException, StatusCodes.Status404NotFound);
                // A project without an image gives the same bare 404 as an unknown project, and
                // only the log entry tells the two apart.
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// Handles the Get - request and downloads the xml report for the given project.
        /// </summary>
        [HttpGet("{id}/report", Name = "DownloadXmlReport")]
        [Produces("application/xml")]
        [SwaggerResponse(200, null, typeof(byte[]))]
        [SwaggerResponse(404, "The provided project has not been found.")]
        [Microsoft.AspNetCore.Authorization.Authorize(Policy = "OwnsProject")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<IActionResult> DownloadXmlReport([Required] long id)
        {
            try
            {
                // The report for a stored project is made with an empty string and two null keys.
                // GenerateReportFromPf passes the keys taken from its import instead.
                Stream data = await _reportService.GenerateReport(id, "", null, null);

                // The download always has the fixed name report.rpt.
                return File(data, "application/octet-stream", "report.rpt");
            }
            catch (ProjectNotFoundException projectnotFoundException)
            {
                _logger.ProjectNotFound(projectnotFoundException, StatusCodes.Status404NotFound);
                return NotFound();
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// Handles the Post - request and generates a report for a production file.
        /// </summary>
        [HttpPost("reportfrompf", Name = "GenerateReportFromPf")]
        [Produces("application/xml")]
        [SwaggerResponse(200, "Returns the generated report from the production file", typeof(byte[]))]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<IActionResult> GenerateReportFromPf([Required] IFormFile pf)
        {
            try
            {
                using (var stream = pf.OpenReadStream())
                {
                    // The uploaded file is imported as a temporary project under the caller's
                    // OemId. A missing or duplicate claim ends in the 500 branch.
                    string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;

                    // The importer is called with true as its last argument, which ImportPf
                    // receives only here.
                    var id = _projectImportservice.ImportPf(pf.FileName, stream, oemId, true);

                    // MasterKey and ServiceKey are read from the import service after ImportPf has
                    // run, so ImportPf has to stay before this call.
                    Stream data = await _reportService.GenerateReport(id, "", _projectImportservice.MasterKey, _projectImportservice.ServiceKey);

                    // The delete that follows calls the service directly, not the DeleteProject
                    // action. An exception from it therefore reaches this catch and turns the
                    // whole response into a 500.
                    FileStreamResult fileStreamResult = File(data, "application/octet-stream", "report.rpt");

                    // cleanup the temporary project
                    _projectInfoService.DeleteProject(id);

                    return fileStreamResult;
                }
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }

        /// <summary>
        /// Handles the Post-request and generates a copy of the input file with recalculated checksum.
        /// Note: It may be a family programming or raw readback file.
        /// </summary>
        [HttpPost("copyfromdriver", Name = "CopyFromDriver")]
        [Produces("application/xml", "text/plain")]
        [SwaggerResponse(200, "Returns the generated production file", typeof(byte[]))]
        [SwaggerResponse(422, "Invalid inputfile")]
        [Microsoft.AspNetCore.Authorization.Authorize]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<IActionResult> CopyFromDriver([Required] IFormFile pf)
        {
            try
            {
                using (var stream = pf.OpenReadStream())
                {
                    // The OemId claim owns the temporary raw import. A missing or duplicate claim
                    // ends in the 500 branch.
                    string oemId = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                    // only allow readback
                    if (!string.IsNullOrWhiteSpace(pf.FileName) && pf.FileName.Contains('.') && DetectImportFormat(null, pf.FileName) != "raw")
                    {
                        // Rejected only when the file name is non-blank, contains a dot and is not
                        // detected as "raw". For example, "a.osrtup" maps to "pf" and gets 422,
                        // while "readback" (no dot) or a blank name goes on to the raw importer.
                        return UnprocessableEntity("Only readback input is accepted, extension is .osrtur");
                    }
                    // The raw importer creates a temporary project from the upload, which is then
                    // validated and regenerated below.
                    var id = _rawImportservice.ImportRaw(pf.FileName, stream, oemId);

                    // raw imports holds all values, no validation error expected
                    var results = _validationService.Validate(id);
                    
                    // unfortunately the ready back contains sometimes Dxx Keys which do not match the master/service key therefore we ignore validation errors in the keys
                    if (!IsValidIgnoreEncryptedKeys(results))
                    {
                        // Reached only when an error remains that IsValidIgnoreEncryptedKeys does
                        // not excuse. The 404 body lists the errors through BuildErrorString.
                        return NotFound("The import contains errors. " + results.BuildErrorString());
                    }
                    // The download id goes straight to the storage service. The generator gets
                    // true as its second argument here, where GenerateProductionFile passes false.
                    var downloadId = await _productionFileGeneratorService.GenerateProductionFile(id, true, false, null);
                    // The storage lookup uses the same project id together with the new download
                    // id, and returns the file name and the data stream.
                    var (filename, data) = _productionFileStorageService.GetProductionFile(id, downloadId);
                    // The response wraps the generated file under its stored name. It is built
                    // before the temporary project is deleted, since that delete follows right
                    // after.
                    FileStreamResult fileStreamResult = File(data, "application/octet-stream", filename);

                    // cleanup the temporary project
                    _projectInfoService.DeleteProject(id);

                    // Every failure in this action, including a failed delete, ends in the single
                    // catch below as a 500.
                    return fileStreamResult;
                }
            }
            catch (Exception e)
            {
                _logger.UnexpectedException(e, StatusCodes.Status500InternalServerError);
                return StatusCode(StatusCodes.Status500InternalServerError, e.Message);
            }
        }


        /// <summary>
        /// This action has no Authorize attribute, so it can answer requests without an
        /// authenticated user.
        /// </summary>
        [HttpGet("getbranding", Name = "GetBranding")]
        [Produces("text/plain")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<string> GetBranding()
        {
            // The null-conditionals fall back to the default string when there is no context, no
            // user, no claims or no Branding claim. SingleOrDefault still throws when several
            // Branding claims are present.
            var branding = HttpContext?.User?.Claims?.SingleOrDefault(x => x.Type == "Branding")?.Value ?? "BRAND_SYROVIO";
            return branding;
        }

        /// <summary>
        /// Treats a summary as acceptable when every error message is tied to a key property. For
        /// example, take a message with MsgId 45 and RelatedProperties [7], and an error with
        /// RelatedProperties [7, 9]. The key ids are {7}, the error's first property 7 is in that
        /// set, so the result is true. An error with RelatedProperties [] would make it false.
        /// </summary>
        private bool IsValidIgnoreEncryptedKeys(ValidationSummary summary)
        {
            // An already valid summary skips the scan entirely.
            if(summary.IsValid)
            {
                return true;
            }
            // The key property ids are collected once from all messages before the loop checks the
            // errors against them.
            var keyPropertyIds = GetKeyPropertyIds(summary.Messages);

            foreach (var msg in summary.Messages)
            {
                if (msg.Type == DiagnosticMsg.MsgType.Error)
                {
                    // Only error messages can make the result false. Warnings and other message
                    // types are never checked.
                    if (!IsKeyRelatedErrorMsg(msg, keyPropertyIds)) return false;
                }
            }
            return true;
        }

        private bool IsKeyRelatedErrorMsg(DiagnosticMsg msg, List<long> keyPropertyIds)
        {
            // An error that names no related property counts as not key-related, so it makes the
            // summary fail.
            if (msg.RelatedProperties == null || msg.RelatedProperties.Length < 1) return false;
            // Only the first related property is compared, so in the example above the 9 in [7, 9]
            // plays no part.
            return keyPropertyIds.Contains(msg.RelatedProperties[0]);
        }

        private List<long> GetKeyPropertyIds(DiagnosticMsg[] messages)
        {
            // Takes the first related property of each message whose MsgId is 45, whatever its
            // Type. Duplicates stay in the list, which does not affect the Contains check.
            var keyPropertyIds = messages.Where(m => m.MsgId == 45).Select(m => m.RelatedProperties[0]).ToList();
            return keyPropertyIds;
        }

        private string GetErrorMsg(Exception e)
        {
            // Appends only one level of inner exception. For example, outer "Import failed." with
            // inner "Bad header." gives "Import failed. Bad header.", and any deeper inner
            // exceptions are left out.
            var msg = e.Message;
            if (e.InnerException != null)
            {
                msg += " " + e.InnerException.Message;
            }
            return msg;
        }
    }
}
