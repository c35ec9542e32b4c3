/*
 * Declares conversion of a DD file or a raw file into a feature file, both as strings, with an
 * optional family flag for DD files, and a version query.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using evvito.Middlewares;
using evvito.Services.ProductionFileService.Contracts;
using evvito.Services.ProductionFileService;

namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>The public surface of <see cref="DDf2FFServiceClient"/> that its callers use.</summary>
public interface IDDf2FFServiceClient
{
    string ConvertDDFile2FeatureFile(string content, bool family = false);
    string ConvertRawFile2FeatureFile(string content);
    string GetVersion();
}
