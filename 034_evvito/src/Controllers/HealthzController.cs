/*
 * Health probe that answers every GET with 200 OK, first logging managed heap size and forcing a
 * garbage collection above 400 MB.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Controllers
{
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("zenbevio/api/v1/[controller]")]      
    public class HealthzController : ControllerBase
    {
        [HttpGet]
        public ActionResult Get()
        {
          // Dividing by 1024 twice truncates bytes to whole megabytes, and false reads the heap
          // size without waiting for a collection.
          long memory_mb = GC.GetTotalMemory(false)/1024/1024;
          Console.WriteLine($"Memory: {DateTime.Now} {memory_mb} MB");
          if (memory_mb > 400)
          {
            GC.Collect();
          }
          return Ok();
        }

    }
}
