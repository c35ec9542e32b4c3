using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService;

/// <summary>
/// Not written yet (issue 9 covers project management only): importing fails, so the import
/// endpoints answer with their error status.
/// </summary>
public class ProductionFileImportService : IProductionFileImportService
{
    public long ImportPf(string fileName, Stream stream, string owner, bool temporary) => throw new NotImplementedException();
    public string MasterKey { get; private set; }
    public string ServiceKey { get; private set; }
}
