/*
 * Declares per-driver luminaire info in a project. It reports which LumInfoType values the driver
 * offers, reads and sets the selected one, and reads and writes its properties.
 */
using System;
using System.IO;
using System.Linq;
using evvito.Models;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using LedModuleStoreRestClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using evvito.Controllers;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;
using evvito.Services.LumInfoService;

namespace evvito.Services.LumInfoService.Contracts;

/// <summary>The public surface of <see cref="LumInfoService"/> that its callers use.</summary>
public interface ILumInfoService
{
    IEnumerable<LumInfoType> GetAvailableTypes(long projectId, long driverId);
    LumInfoType GetSelectedType(long projectId, long driverId);
    void SetSelectedType(long projectId, long driverId, LumInfoType type);
    /// <summary>
    /// Reads and writes both use the Property model rather than InternalProperty, so values read
    /// here can be edited and passed back to UpdateProperties for the same project and driver.
    /// </summary>
    IEnumerable<Property> GetProperties(long projectId, long driverId);
    void UpdateProperties(long projectId, long driverId, IEnumerable<Property> properties);
}
