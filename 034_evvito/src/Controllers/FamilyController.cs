using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using evvito.Middlewares;
using evvito.Models;
using evvito.Services.FamilyProgService;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Swashbuckle.AspNetCore.Annotations;
using System.Security.Claims;
using System.Linq;
using Microsoft.AspNetCore.Authorization;

namespace evvito.Controllers
{
    [Route("zenbevio/api/v1/[controller]")]
    [ApiController]
    public class FamilyController : ControllerBase
    {
        /// <summary>
        /// Service that builds and validates family programming files; every action here passes it
        /// the caller's OemId claim.
        /// </summary>
        private readonly IFamilyProgService _familyProgService;
        ///<value>Property <c>_logger</c> is a logger.</value>
        private readonly ILogger _logger;

        /// <summary> Constructor</summary>
        public FamilyController(IFamilyProgService familyProgService, ILogger<ProjectsController> logger)
        {
            // Assigned only from the container, so both fields are set before any action runs.
            _familyProgService = familyProgService;
            _logger = logger;
        }

        /// <summary>
        /// Generate family programming file.
        /// All files will be encoded in binary. 
        /// </summary>
        /// <param name="prodFile" example="binary">A project file.</param>
        /// <param name="gtin" example="()121236541232">Gtin.</param>
        /// <param name="fwVersion" example="2.0">Firmware version.</param>
        /// <param name="hwVersion" example="1.0-21jun17">Hardware version</param>
        /// <returns>Generated product file for a lower spec driver.</returns>
        [HttpPost("generate", Name = "GenerateFamilyProdFile")]
        [SwaggerResponse(200, null, typeof(byte[]))]
        [SwaggerResponse(404, "No family programming available for the given driver.")]
        [Authorize(Policy = "PrivateScope")]
        [Produces("application/xml", "text/plain")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<IActionResult> GenerateFamilyProdFile([Required] IFormFile prodFile, string gtin = null, string fwVersion = null, string hwVersion = null)
        {
            // FamilyProgrammingException means the service found no family programming for the
            // given driver, so it maps to 404; anything else is logged and becomes 500.
            try
            {
                // get oemId
                string oemIdClaimValue = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;

                // The upload is handed to the service as a stream rather than read into memory
                // here; the service consumes it before the response is sent.
                Stream stream = prodFile.OpenReadStream();
                // Empty gtin, fwVersion or hwVersion are passed on as null; how they narrow the
                // driver range is left to the service.
                Stream result = await _familyProgService.GenerateFamilyProgrammingPf(stream, gtin, fwVersion, hwVersion, oemIdClaimValue);
                
                // The result stream is given to File, which disposes it after writing. The
                // download name is the upload name with "family" in front, so "proj.xml" becomes
                // "familyproj.xml".
                return File(result, "application/octet-stream", $"family{prodFile.FileName}");
            }
            catch (FamilyProgrammingException e)
            {
                // The exception message goes back as the 404 body, so the caller can see why no
                // family programming was produced.
                return NotFound(e.Message);
            }
            catch (Exception e)
            {
                // The full exception is logged here; the client only receives the messages built
                // by GetErrorMsg.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                // The body holds the outer message plus the inner message, if there is one, so
                // wrapped service errors stay readable.
                return StatusCode(500, GetErrorMsg(e));
            }
        }

        /// <summary>
        /// Generate family multi driver programming file. All driver specific information will be driver.txt from PKR plus multi_driver.json. 
        /// Multi_driver.json contains driver specific information that are same fields in DriverInfo.txt but extended 
        /// to include multiple drivers. If any of driver contains item that is not in driver.txt from PKR, it will be 
        /// added except parameter and calibration which need to be added manually.
        /// If driver is missing in the multi_driver.json, it will not be added. If unknown driver is in multi_driver.json 
        /// but not in PKR, they will be ignored. 
        /// If item is in the driver.txt from PKR but not in the multi_driver.json, that item will be remain unless you provide
        /// driverInfos. Absent driver override this.
        /// 
        /// Optionally add driverInfos.json to override multi_driver.info. They are have high priority and overrides all. 
        /// If driver is missing in the driverInfos, it will not be added. If unknown driver is in driverInfos but not in PKR, 
        /// it will be added.
        /// 
        /// All files will be encoded in binary. 
        /// </summary>
        /// <remarks>
        /// driverInfos example :
        /// 
        ///     [
        ///       {
        ///         "gtin": "(01)7320500480032",
        ///         "portfolio_name": "Doris 17W B ADV DA8",
        ///         "type_name": "SHO_7537248_xxx",
        ///         "driver_list_id": 7537248,
        ///         "zdb_type_id": 270153,
        ///         "description_gs1plus": "Doris 17W B ADV DA8",
        ///         "packaging_info": "NULL",
        ///         "vendor": "Calnorex",
        ///         "product_name": "SmartSetDIM",
        ///         "catalog_number": "",
        ///         "active": "false",
        ///         "archived": "false",
        ///         "combined": "true",
        ///         "driver_ids": [
        ///           4481776,
        ///           4481780,
        ///           4481783,
        ///           4481789,
        ///           7503432,
        ///           7503490,
        ///           7503491,
        ///           8012624,
        ///           8260060
        ///         ],
        ///         "hw_version_from": "1.2",
        ///         "hw_version_to": "2.0",
        ///         "mainsdriver": "true",
        ///         "effect_dim": "No",
        ///         "proto_dim": "No",
        ///         "log_constPWM_dim": "Yes",
        ///         "WLS_dim": "No",
        ///         "motion_sensor": "No",
        ///         "microwave_sensor": "No",
        ///         "battery_powered": "No",
        ///         "LCcontrolUnit": "No",
        ///         "IP66": "Yes",
        ///         "Docking": "No",
        ///         "SpotBeam": "No",
        ///         "LES0mA_possible": "No",
        ///         "Adapter_Required": "NULL",
        ///         "min_current_mA": 20,
        ///         "max_current_mA": 530,
        ///         "nom_current_mA": 600,
        ///         "Dimminglevel": 15,
        ///         "min_inputVoltage_V": 198,
        ///         "max_inputVoltage_V": 264,
        ///         "DeviceMaterial": "Plastic Metal",
        ///         "effect_maxDimRange": "0%",
        ///         "DimmingCurve": "LINEAR",
        ///         "minTemp": -40,
        ///         "maxTemp": 60,
        ///         "Connectedloadcontrol": "false",
        ///         "Motionsensoraccess": "false",
        ///         "Batterymonitoringaccess": "false",
        ///         "Magnetlocative": "false",
        ///         "AddrLimit": 255,
        ///         "noFBUsubprograms": 62,
        ///         "APIs": [
        ///           {
        ///             "instance_number": 0,
        ///             "interface": "DALI2"
        ///           }
        ///         ],
        ///         "memory_banks": [
        ///           {
        ///             "bank_number": 0,
        ///             "bank_size": 64,
        ///             "mem_type": "ROM/PROM",
        ///             "version": "6.0"
        ///           },
        ///           {
        ///             "bank_number": 1,
        ///             "bank_size": 64,
        ///             "mem_type": "RAM+ Checksum",
        ///             "version": "6.0"
        ///           }
        ///         ]
        ///       }
        ///     ]
        /// </remarks>
        /// <param name="prodFile" example="binary">A project file.</param>
        /// <param name="driverInfos" example="[{'id':4481776,'gtin':'(01)00000000000001','portfolio_name':'LT_JEL-CC', ...}]"> A list of driver informations (Optional)</param>
        /// <returns>Generated product file for a lower spec driver.</returns>
        [HttpPost("multidriver", Name = "GenerateFamilyMultiDriverProdFile")]
        [SwaggerResponse(200, null, typeof(byte[]))]
        [SwaggerResponse(404, "No family programming available for the given drivers.")]
        [Authorize(Policy = "PrivateScope")]
        [Produces("application/xml", "text/plain")]
        [ProducesErrorResponseType(typeof(void))]
        public async Task<IActionResult> GenerateFamilyMultiDriverProdFile([Required] IFormFile prodFile, string driverInfos)
        {
            // Same error mapping as the single-driver action: no family programming gives 404, any
            // other failure gives 500.
            try
            {
                // get oemId
                string oemIdClaimValue = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                // The OemId lookup just above uses Single, so a token without exactly one OemId
                // claim throws and ends in the 500 branch.
                Stream stream = prodFile.OpenReadStream();
                // driverInfos is raw JSON text from the query or form and may be null; it is
                // passed to the service unparsed, and the service applies its override rules.
                Stream result = await _familyProgService.GenerateFamilyProgrammingPf(stream, driverInfos, oemIdClaimValue);
                
                // Same naming rule as the single-driver file: "family" is put in front of the
                // uploaded file name.
                return File(result, "application/octet-stream", $"family{prodFile.FileName}");
            }
            catch (FamilyProgrammingException e)
            {
                // The failure reason is returned as the 404 body.
                return NotFound(e.Message);
            }
            catch (Exception e)
            {
                // Logged before responding, so the log keeps the stack trace that the client never
                // sees.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                // Outer and inner exception messages are joined with a space.
                return StatusCode(500, GetErrorMsg(e));
            }
        }
        

        /// <summary>
        /// Validate project file to see if family programming will work.
        /// </summary>
        /// <param name="prodFile" example="binary">A project to validate.</param>
        /// <param name="gtin" example="()121236541232">Gtin.</param>
        /// <param name="fwVersion" example="2.0">Firmware version.</param>
        /// <param name="hwVersion" example="1.0-21jun17">Hardware version</param>
        /// <returns>A list of errors and warning.</returns>
        [HttpPost("check", Name = "CheckFamilyProgramming")]
        [SwaggerResponse(200, "Errors and warning from family generation.", typeof(ValidationSummary))]
        [Authorize(Policy = "PrivateScope")]
        [Produces("application/json")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> CheckFamilyProgramming([Required] IFormFile prodFile, string gtin, string fwVersion, string hwVersion)
        {
            // Validation runs synchronously, unlike generation, so this action blocks the request
            // thread while the file is checked.
            try
            {
                // get oemId
                string oemIdClaimValue = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                // Unlike the generate action, gtin, fwVersion and hwVersion have no null default,
                // but as reference types they can still arrive as null.
                Stream stream = prodFile.OpenReadStream();
                // Errors and warnings come back inside a 200 ValidationSummary; only
                // FamilyProgrammingException gives 404.
                ValidationSummary result = _familyProgService.ValidateFamilyProgrammingPf(stream, gtin, fwVersion, hwVersion, oemIdClaimValue);
                // The implicit conversion wraps the summary as the 200 result.
                return result;
            }
            catch (FamilyProgrammingException e)
            {
                // Returned when the service finds no family programming for the driver at all, as
                // opposed to a summary that lists problems.
                return NotFound(e.Message);
            }
            catch (Exception e)
            {
                // Same handling as the generate actions: log with status 500, then return the
                // combined messages.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, GetErrorMsg(e));
            }
        }


        
        /// <summary>
        /// Validate project file to see if family programming will work.
        /// 
        /// All driver specific information will be driver.txt from PKR plus multi_driver.json. 
        /// Multi_driver.json contains driver specific information that are same fields in DriverInfo.txt but extended 
        /// to include multiple drivers. If any of driver contains item that is not in driver.txt from PKR, it will be 
        /// added except parameter and calibration which need to be added manually.
        /// If driver is missing in the multi_driver.json, it will not be added. If unknown driver is in multi_driver.json 
        /// but not in PKR, they will be ignored. 
        /// If item is in the driver.txt from PKR but not in the multi_driver.json, that item will be remain unless you provide
        /// driverInfos. Absent driver override this.
        /// 
        /// Optionally add driverInfos.json to override multi_driver.info. They are have high priority and overrides all. 
        /// If driver is missing in the driverInfos, it will not be added. If unknown driver is in driverInfos but not in PKR, 
        /// it will be added.
        /// 
        /// </summary>
        /// <param name="prodFile" example="binary">A project to validate.</param>
        /// <param name="driverInfos" example="[{'id':4481776,'gtin':'(01)00000000000001','portfolio_name':'LT_JEL-CC', ...}]"> A list of driver informations (Optional)</param>
        /// <returns>A list of errors and warning.</returns>
        [HttpPost("checkmultidriver", Name = "CheckFamilyMultiDriverProgramming")]
        [SwaggerResponse(200, "Errors and warning from family generation.", typeof(ValidationSummary))]
        [Authorize(Policy = "PrivateScope")]
        [Produces("application/json")]
        [ProducesErrorResponseType(typeof(void))]
        public ActionResult<ValidationSummary> CheckFamilyMultiDriverProgramming([Required] IFormFile prodFile, string driverInfos)
        {
            // Multi-driver counterpart of CheckFamilyProgramming, with the same error mapping.
            try
            {
                // get oemId
                string oemIdClaimValue = HttpContext.User.Claims.Single(x => x.Type == "OemId").Value;
                // The OemId claim must occur exactly once, or Single throws before the stream is
                // opened.
                Stream stream = prodFile.OpenReadStream();
                // driverInfos may be null; the service then relies on the project file and
                // multi_driver.json alone.
                ValidationSummary result = _familyProgService.ValidateFamilyProgrammingPf(stream, driverInfos, oemIdClaimValue);
                // A non-empty summary still returns 200; callers must inspect it for errors.
                return result;
            }
            catch (FamilyProgrammingException e)
            {
                // No family programming is available for these drivers.
                return NotFound(e.Message);
            }
            catch (Exception e)
            {
                // Unexpected failures are logged and returned as 500 with the combined messages.
                LoggerUtils.UnexpectedException(_logger, e, 500);
                return StatusCode(500, GetErrorMsg(e));
            }
        }

        /// <summary>
        /// Adds only one level of inner message; deeper inner exceptions are dropped. Example:
        /// "Parse failed" with inner "Bad XML" gives "Parse failed Bad XML".
        /// </summary>
        private string GetErrorMsg(Exception e)
        {
            string msg = e.Message;
            // Without an inner exception the outer message is returned unchanged.
            if (e.InnerException != null)
                msg += " " + e.InnerException.Message;

            return msg;
        }
    }

}
