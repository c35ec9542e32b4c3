/*
 * Serves a versioned, read-only JSON API over DdInfo records held in an injected database context.
 * A listing request reads the branding from the request, then runs a database query with paging,
 * search, filter and scope, a branding filter, and a scope-based post-processing step, in that
 * order. A second endpoint builds a probe record from query values and asks the context whether it
 * is supported.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DDStoreApi.Database;
using DDStoreApi.Models;
using DDStoreApi.Middlewares;


namespace DDStoreApi.Controllers
{
    [ApiVersion("1")]
    [ApiController]
    [Route("ddstore/api/v{version:apiVersion}/[controller]", Name ="getDdInfo")]
    public class DdInfosController : ControllerBase
    {
        private DDMetaInfosContext _dbContext;

        public DdInfosController(DDMetaInfosContext dbContext)
        {
            _dbContext = dbContext;
        }

        [Produces("application/json")]
        [HttpGet(Name ="getDdInfo")]
        public ActionResult<IEnumerable<DdInfo>> Get(
            int offset = -1,
            int limit = 20,
            string search = "",
            string filter = "",
            string scope = "pc"
            )
        {
            // Branding comes from the request context rather than the query string, so identical
            // queries may return different records for different callers.
            var model = HttpContext.ExtractBranding();
            Console.WriteLine($"getDdInfo: branding = '{model}'");
            return GetBrandedDdInfos(offset, limit, search, filter, scope, model);
        }
        
        
        /// <summary>
        /// Branding is passed in as an argument here, so this pipeline does not read HttpContext
        /// itself.
        /// </summary>
        internal DdInfo[] GetBrandedDdInfos(
            int offset,
            int limit,
            string search,
            string filter,
            string scope,
            string branding)
        {
            var ddinfos = _dbContext.GetDdInfos(offset, limit, search, filter, scope);            
            var brandedDdInfos = HttpContextMW.FilterBranding(ddinfos, branding);
            var finalDdInfos = P3Helper.KeepP3Happy4InvSyrovioRebranding(brandedDdInfos, scope);
            return finalDdInfos;
        }
        
        [Produces("application/json")]
        [HttpGet("issupported", Name = "CheckIfDriverIsSupported")]
        public ActionResult<bool> CheckIfDriverIsSupported(
              int ddstoreId = 0,
              string modelId = "",
              string gtin = "",
              string fwVersion = "",
              string scope = "pc"
            )
        {
            // Only these four fields are set on the probe record; defaults of 0 and empty strings
            // are passed through unchanged.
            DdInfo ddinfo = new DdInfo() { Id = ddstoreId, modelId = modelId, gtin = gtin, fwVersion = fwVersion };
            return _dbContext.CheckIfDriverIsSupported(ddinfo, scope);
        }
    }
}
