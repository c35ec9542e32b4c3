/*
 * A health endpoint hidden from API explorer that always returns 200. Each call logs the managed
 * heap size to the console.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using DDStoreApi.Database;
using DDStoreApi.Models;
using Microsoft.AspNetCore.Http;

namespace DDStoreApi.Controllers
{
    [ApiVersion("1")]
    [Route("ddstore/api/v{version:apiVersion}/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class HealthzController : ControllerBase
    {
        [HttpGet]
        public ActionResult Get()
        {
            // Bytes are turned into whole megabytes by integer division, so 450,000,000 bytes
            // gives 429. Passing false reads the heap size without waiting for a collection.
            int usedMB = (int)(GC.GetTotalMemory(false) / 1024 / 1024);
            Console.WriteLine($"Memory: {DateTime.Now} {usedMB} MB");
            // Above 400 MB the endpoint forces a full garbage collection.
            if (usedMB > 400)
            {
                GC.Collect();
            }

            return Ok();
        }
    }
}
