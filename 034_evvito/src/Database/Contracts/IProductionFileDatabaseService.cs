/*
 * AddProductionFile returns the new file's ID, which GetProductionFile takes together with the
 * same project ID.
 */
using evvito.Models;

namespace evvito.Database.Contracts;

/// <summary>A project's generated production files.</summary>
public interface IProductionFileDatabaseService
{
    long AddProductionFile(long projectId, byte[] binary);
    ProductionFile GetProductionFile(long projectId, long id);
}
