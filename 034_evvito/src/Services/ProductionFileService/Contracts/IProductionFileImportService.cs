namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>Imports a production file (.osrtup) as a new project.</summary>
public interface IProductionFileImportService
{
    long ImportPf(string fileName, Stream stream, string owner, bool temporary);
    string MasterKey { get; }
    string ServiceKey { get; }
    string LuminaireName { get; }
}
