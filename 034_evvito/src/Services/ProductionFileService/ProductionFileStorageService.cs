using evvito.Database.Contracts;
using evvito.Services.ProductionFileService.Contracts;

namespace evvito.Services.ProductionFileService;

/// <summary>
/// Keeps generated production files in the database; the download id is the stored file's id.
/// </summary>
public class ProductionFileStorageService : IProductionFileStorageService
{
    private readonly IProductionFileDatabaseService _dbService;

    public ProductionFileStorageService(IProductionFileDatabaseService dbService)
    {
        _dbService = dbService;
    }

    public long SaveProductionFile(long projectId, Stream package)
    {
        using var buffer = new MemoryStream();
        package.Seek(0, SeekOrigin.Begin);
        package.CopyTo(buffer);
        return _dbService.AddProductionFile(projectId, buffer.ToArray());
    }

    public (string filename, Stream data) GetProductionFile(long projectId, long downloadId)
    {
        var file = _dbService.GetProductionFile(projectId, downloadId) ?? throw new ProductionFileNotFoundException(projectId);
        // The name is built here, not stored: project 7 with download 12 gives
        // project_7_12.osrtup.
        return ($"project_{projectId}_{downloadId}.osrtup", new MemoryStream(file.Binary));
    }
}
