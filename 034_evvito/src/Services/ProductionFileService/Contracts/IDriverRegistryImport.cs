/*
 * Declares a single import that takes a file name, its content stream and an owner string, and
 * returns a long id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProjectService.Contracts;
using Microsoft.Extensions.Logging;
using evvito.Utils;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService;

namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>The public surface of <see cref="DriverRegistryImport"/> that its callers use.</summary>
public interface IDriverRegistryImport
{
    long ImportFromDriverRegistry(string filename, Stream stream, string owner);
}
