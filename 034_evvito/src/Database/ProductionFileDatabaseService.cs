/*
 * Stores generated production files as byte arrays per project, each stamped with a creation time
 * from the context.
 */
using evvito.Database.Contracts;
using evvito.Models;

namespace evvito.Database;

/// <summary>A project's generated production files in the database.</summary>
public class ProductionFileDatabaseService : IProductionFileDatabaseService
{
    private readonly EvviToContext _context;

    public ProductionFileDatabaseService(EvviToContext context)
    {
        _context = context;
    }

    public long AddProductionFile(long projectId, byte[] binary)
    {
        // CreationDate comes from the context's GetCurrentDateTime, and file.Id is only filled in
        // by the SaveChanges below.
        var file = new ProductionFile { ProjectId = projectId, Binary = binary, CreationDate = _context.GetCurrentDateTime() };
        _context.ProductionFile.Add(file);
        _context.SaveChanges();
        return file.Id;
    }

    public ProductionFile GetProductionFile(long projectId, long id)
    {
        // The project ID must match as well as the file ID; otherwise the result is null.
        return _context.ProductionFile.SingleOrDefault(x => x.ProjectId == projectId && x.Id == id);
    }
}
