using System.Collections.Generic;
using System.Linq;
using DDStoreApi.Models;
using Microsoft.AspNetCore.Http;

namespace DDStoreApi.Middlewares
{
    public static class HttpContextMW
    {
        /// <summary>
        /// The caller's "Branding" claim, read as evvito reads it; callers without one (no or an
        /// invalid API key) get the default brand.
        /// </summary>
        public static string ExtractBranding(this HttpContext httpContext)
        {
            return httpContext?.User?.Claims?.SingleOrDefault(x => x.Type == "Branding")?.Value ?? "BRAND_SYROVIO";
        }

        /// <summary>
        /// Keeps the entries of the given brand.
        /// </summary>
        public static IEnumerable<DdInfo> FilterBranding(IEnumerable<DdInfo> ddInfos, string branding)
        {
            return ddInfos.Where(ddInfo => ddInfo.Brand == branding);
        }
    }
}
