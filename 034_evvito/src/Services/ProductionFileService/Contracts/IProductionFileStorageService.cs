namespace evvito.Services.ProductionFileService.Contracts;

/// <summary>Stores generated production files and hands them out for download.</summary>
public interface IProductionFileStorageService
{
    long SaveProductionFile(long projectId, Stream package);
    (string filename, Stream data) GetProductionFile(long projectId, long downloadId);
}
