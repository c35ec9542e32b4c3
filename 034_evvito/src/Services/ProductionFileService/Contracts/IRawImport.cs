using System;
using System.IO;
using System.IO.Packaging;
using Microsoft.Extensions.Logging;
using evvito.Services.CryptographyService.Contracts;
using evvito.Services.DriverService.Contracts;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProjectService.Contracts;
using evvito.Utils;
using evvito.Services.ProductionFileService;

namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>The public surface of <see cref="RawImport"/> that its callers use.</summary>
public interface IRawImport
{
    string MasterKey { get; }
    string ServiceKey { get; }
    long ImportRaw(string filename, Stream stream, string owner);
}
