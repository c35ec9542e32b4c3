/*
 * Serves device description XML files, or their "fea" variants, over versioned GET routes. Files
 * can be found by gtin with firmware and hardware versions, by naed, by model id or by a direct
 * xml reference. It also serves the family file and the database zips, and accepts password-gated
 * imports over POST. Each lookup asks the database context for matching rows. When more than one
 * row matches, it narrows them by the branding taken from the request, and a tie that remains
 * returns 409. The single remaining xmlRef is mapped to the requested format and streamed through
 * the XML service, and a missing stream returns 404.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using DDStoreApi.Database;
using DDStoreApi.Middlewares;
using DDStoreApi.Models;
using DDStoreApi.Services.Contracts;
using DDStoreApi.Services.SecurityService.Contracts;

namespace DDStoreApi.Controllers
{
    /// <summary>
    /// The [controller] token resolves to "DdFile", so this controller lives under
    /// ddstore/api/v1/DdFile.
    /// </summary>
    [ApiVersion("1")]
    [Route("ddstore/api/v{version:apiVersion}/[controller]")]
    [ApiController]
    public class DdFileController : ControllerBase
    {
        private IXmlService _xmlService;

        private DDMetaInfosContext _dbContext;

        private IDbZipService _dbZipService;

        private IDDf2FFServiceClient _ddf2FFService;

        private IDataLocationService _dataLocationService;

        private IDdFileImportService _ddFileImportService;
        
        /// <summary>
        /// The expected import password, read once when each controller instance is built.
        /// </summary>
        private String _importPwd;
        
        public DdFileController(IXmlService xmlService, 
            IDbZipService dbZipService,
            DDMetaInfosContext dbContext,
            IDDf2FFServiceClient ddf2FFService,
            IDataLocationService dataLocationService,
            IDdFileImportService ddFileImportService)
        {
            _xmlService = xmlService;
            _dbZipService = dbZipService;
            _dbContext = dbContext;
            _ddf2FFService = ddf2FFService;
            _dataLocationService = dataLocationService;
            _ddFileImportService = ddFileImportService;
            // If the variable import_pwd is unset, this is null and ImportDdFile rejects every
            // request with 403.
            _importPwd = System.Environment.GetEnvironmentVariable("import_pwd");
        }

        /// <summary>
        /// The branding read from the request only matters when the gtin and version search returns
        /// more than one row.
        /// </summary>
        [HttpGet(Name = "getDdfileBySearch")]
        [Produces("text/xml", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "A xml device description file.", typeof(Byte[]))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(404, "No xml found for the given gtin and fw combination", typeof(String))]
        public IActionResult Get([Required] string gtin, string fwVersion = "", string hwVersion = "", string format = "dd")
        {
            var branding = HttpContextMW.ExtractBranding(HttpContext);
            var queryResult = _dbContext.SearchUnique(gtin, fwVersion, hwVersion);
            return ReturnXml(format, branding, ref queryResult);
        }

        /// <summary>
        /// The list is passed by ref, so the caller's variable holds the narrowed list after brand
        /// resolution. No rows returns 404, and rows still tied after brand filtering return 409.
        /// </summary>
        internal IActionResult ReturnXml(string format, string branding, ref List<DdInfo> queryResult)
        {
            if (queryResult.Count() == 0)
            {
                return NotFound("No xml found for the given gtin, fw and hw combination");
            }
            else if (queryResult.Count() > 1)
            {
                queryResult = ResolveByBrand(queryResult, branding);
                if(queryResult.Count > 1)
                {
                    return Conflict("Multiple matching ddfiles found, specify the version parameters to get a single match");
                }
            }

            // Exactly one entry is left here: an empty list has returned 404, and an unresolved
            // tie has returned 409.
            var xmlName = GetXmlReferenceName(queryResult[0].xmlRef, format);
            var stream = _xmlService.GetXmlStream(xmlName);
            if (stream == null)
            {
                return NotFound("Not found");
            }

            // The download name is the mapped name, so format "fea" on "dev.xml" yields a file
            // named "dev.fea".
            return File(stream, "text/xml", xmlName);
        }

        /// <summary>
        /// The brand filter is used only when it leaves exactly one entry. For example, if three
        /// rows match and the filter keeps one, that row is returned. If the filter keeps none or
        /// two, all three come back and the caller answers 409.
        /// </summary>
        List<DdInfo> ResolveByBrand(List<DdInfo> queryResult, string branding)
        {
            var filtered = HttpContextMW.FilterBranding(queryResult, branding);
            if(filtered.Count() == 1)
            {
                return filtered.ToList();
            }
            
            return queryResult;
        }

        /// <summary>
        /// Same lookup flow as ReturnXml, but keyed by naed, and a missing file returns 404 with no
        /// message.
        /// </summary>
        [HttpGet("naed/{naed}", Name = "getDdfileFromNaed")]
        [Produces("text/xml", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "A xml device description file.", typeof(Byte[]))]
        public IActionResult GetFromNaed([Required] string naed, string format = "dd")
        {
            var branding = HttpContextMW.ExtractBranding(HttpContext);
            var queryResult = _dbContext.SearchNaed(naed);
            if (queryResult.Count == 0)
            {
                return NotFound("No xml found for the given naed");
            }
            else if (queryResult.Count > 1)
            {
                queryResult = ResolveByBrand(queryResult, branding);
                if (queryResult.Count > 1)
                {
                    return Conflict("Multiple matching ddfiles found, specify the version parameters to get a single match");
                }
            }

            var xmlName = GetXmlReferenceName(queryResult[0].xmlRef, format);
            var stream = _xmlService.GetXmlStream(xmlName);
            if (stream == null)
            {
                return NotFound();
            }

            return File(stream, "text/xml", xmlName);
        }

        /// <summary>
        /// Same lookup flow as GetFromNaed, keyed by model id.
        /// </summary>
        [HttpGet("modelid/{modelId}", Name = "getDdfileFromModelId")]
        [Produces("text/xml", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "A xml device description file.", typeof(Byte[]))]
        public IActionResult GetFromModelId([Required] string modelId, string format = "dd")
        {
            var branding = HttpContextMW.ExtractBranding(HttpContext);
            var queryResult = _dbContext.SearchModelId(modelId);
            if (queryResult.Count == 0)
            {
                return NotFound("No xml found for the given modelId");
            }
            else if (queryResult.Count > 1)
            {
                queryResult = ResolveByBrand(queryResult, branding);
                if (queryResult.Count > 1)
                {
                    return Conflict("Multiple matching ddfiles found, specify the version parameters to get a single match");
                }
            }

            var xmlName = GetXmlReferenceName(queryResult[0].xmlRef, format);
            var stream = _xmlService.GetXmlStream(xmlName);
            if (stream == null)
            {
                return NotFound();
            }

            return File(stream, "text/xml", xmlName);
        }

        [HttpGet("{xmlref}", Name = "getDdfileByRef")]
        [Produces("text/xml", "text/plain")]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "A xml device description file.", typeof(Byte[]))]
        public IActionResult GetDdfileByRef(string xmlref, string format = "dd")
        {
            // Refs that P3Helper marked for the "pc" scope are mapped back to the stored file
            // name, so "devxInvx.xml" becomes "dev.xml".
            xmlref = P3Helper.RemoveP3FileRebrandedMarkFromXmlRef(xmlref);
            
            // No database lookup happens here, so any file name the XML service can open is
            // served.
            var xmlName = GetXmlReferenceName(xmlref, format);
            var stream = _xmlService.GetXmlStream(xmlName);
            if (stream == null)
            {
                return NotFound("No xml found for the given xmlRef");
            }

            return File(stream, "text/xml", xmlName);
        }

        [HttpGet("family", Name = "getFamiliyFile")]
        [Produces("text/xml", new string[] { })]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "A family programming file.", typeof(Byte[]))]
        public IActionResult GetFamiliyFile()
        {
            // The XML service supplies both the name and the stream; a null stream returns 404
            // with an empty body.
            string fileName = _xmlService.GetFamilyFileName();
            var stream = _xmlService.GetFamilyFileStream(fileName);
            if (stream == null)
            {
                return NotFound("");
            }

            return File(stream, "text/xml", fileName);
        }

        [HttpGet("simpledb", Name = "getSimpleDb")]
        [Produces("application/zip", new string[] { })]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "If the ddstore version is higher than the cur version on the client it returns the file, otherwise status code 204 is returnd.", typeof(Byte[]))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(204, "No newer database available.", null)]
        public IActionResult GetSimpleDb(string curVersion = "")
        {
            // The client's curVersion is handed to the service, and a null stream means there is
            // nothing newer, which returns 204.
            string fileName = _xmlService.GetSimpleDbName();
            Stream stream = _xmlService.GetSimpleDbStream(curVersion, fileName);
            if (stream == null)
            {
                return StatusCode(StatusCodes.Status204NoContent);
            }

            return File(stream, "application/zip", fileName);
        }

        [HttpGet("downloaddb", Name = "DownloadDbUpdate")]
        [Produces("application/zip", new string[] { })]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(200, "The database update for the ZENBEVIO-P.", typeof(Byte[]))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(204, "No newer database available.", null)]
        public IActionResult DownloadDbUpdate(string curVersion = "")
        {
            // Item1 of the tuple is the zip stream; databaseName is reduced to its file-name part
            // for the download name.
            var dbZip = _dbZipService.GetDbZip(curVersion);
            var stream = dbZip.Item1;

            if (stream == null)
            {
                return StatusCode(StatusCodes.Status204NoContent);
            }

            return File(stream, "application/zip", Path.GetFileName(dbZip.databaseName));
        }

        /// <summary>
        /// The [Required] parameters let the ApiController attribute answer 400 on its own when
        /// moduleXml or password is missing.
        /// </summary>
        [HttpPost("import", Name = "ImportDdFile")]
        [Produces("text/plain", new string[] { })]
        [ProducesErrorResponseType(typeof(void))]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(201, "New module added to database.", null)]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(403, "Wrong password.", null)]
        [Swashbuckle.AspNetCore.Annotations.SwaggerResponse(500, "Could not add module to database.", null)]
        public IActionResult ImportDdFile([Required] IFormFile moduleXml, [Required] string password, IFormFile feaXml = null)
        {
            // An unset or blank server password refuses every import, so an empty password sent by
            // a client can never match.
            if (String.IsNullOrWhiteSpace(_importPwd))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "Password not set.");
            }
            // String.Equals here is an ordinal, case-sensitive comparison.
            if (!password.Equals(_importPwd))
            {
                return StatusCode(StatusCodes.Status403Forbidden, "Wrong password.");
            }

            try
            {
                // The service returns the stored entry and a flag telling whether an existing
                // model was replaced; a null entry counts as failure.
                var result = _ddFileImportService.ImportDdFile(moduleXml, feaXml, _dbContext);
                var driverInfo = result.Item1;
                var updatedEntry = result.Item2;

                if (driverInfo == null)
                {
                    return StatusCode(StatusCodes.Status500InternalServerError, "Could not add module to database.");      
                }
                
                // For example, with Id 42 and the flag false, the reply is "Imported new model
                // into database with ID: 42.".
                var message = updatedEntry ? $"Updated existing model in database with ID: {driverInfo.Id}." : $"Imported new model into database with ID: {driverInfo.Id}.";
                return StatusCode(StatusCodes.Status201Created, message);      
            }
            catch(DatabaseMismatchException ex)
            {
                // A DatabaseMismatchException is treated as a client error (400). This catch must
                // stay ahead of the general one.
                return StatusCode(400, ex.Message);
            }
            catch(Exception ex)
            {
                // Any other failure becomes 500, carrying the exception message.
                return StatusCode(StatusCodes.Status500InternalServerError, ex.Message);
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive format "fea" changes the name, and it swaps the
        /// extension: "dev.xml" becomes "dev.fea", and a name without an extension gets ".fea"
        /// appended. "dd" or any other value returns the name unchanged.
        /// </summary>
        private string GetXmlReferenceName(string xmlName, string format)
        {
            if (string.Equals(format, "fea"))
            {
                return Path.ChangeExtension(xmlName, "fea");
            }

            return xmlName;
        }
    }
}
