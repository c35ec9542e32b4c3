using System.Text;
using LedModuleStoreApi.Database;
using LedModuleStoreRestClient.Models;

namespace LedModuleStoreApi.Services;

/// <summary>
/// The store's operations for one owner (OemId): validation, import de-duplication and export on
/// top of the database operations.
/// </summary>
public class LedModuleRepositoryService : ILedModuleRepositoryService
{
    private readonly IDbModuleOperations _db;

    public LedModuleRepositoryService(IDbModuleOperations db)
    {
        _db = db;
    }

    public List<LedModuleInfo>? GetModules(string owner, bool includeNonPublished)
    {
        return _db.GetModules(owner, includeNonPublished).ToList<LedModuleInfo>();
    }

    public LedModule GetModule(long id, string owner)
    {
        var entity = _db.GetEntity(id, owner) ?? throw new ArgumentException($"No LED module with Id {id} found.");
        return ToModule(entity);
    }

    public long CreateLedModule(LedModule value, string owner)
    {
        Validate(value);
        return _db.Create(value, owner);
    }

    public long UpdateLedModule(long id, LedModule value, string owner)
    {
        Validate(value);
        value.Id = id;
        // A published or unknown module is not changed: Update then creates a new row and sets its Id.
        _db.Update(value, owner);
        return value.Id;
    }

    public void DeleteModule(long id, string owner)
    {
        _db.Delete(id, owner);
    }

    public (Stream? stream, string fileName) ExportModule(long id, string owner)
    {
        var entity = _db.GetEntity(id, owner);
        if (entity == null)
        {
            return (null, null);
        }

        var module = ToModule(entity);
        var xml = _db.GenerateModuleXml(module);
        return (new MemoryStream(Encoding.UTF8.GetBytes(xml)), module.Name + ".xml");
    }

    public long ImportModule(string xml, string owner)
    {
        var module = XmlParser.Parse(xml);
        // The Id in the file is the module's Id in the store it was exported from.
        module.OldId = module.Id;

        // The same file imported again by the same owner gives back the module imported before.
        var existing = _db.GetImportEntity(module.Id, module.GetHashCode(), owner);
        return existing?.ModuleId ?? _db.Create(module, owner);
    }

    private static LedModule ToModule(DbEntity entity)
    {
        var module = XmlParser.Parse(entity.ModuleXml);
        module.Id = entity.ModuleId;
        module.OldId = entity.OldId;
        module.IsPublished = entity.IsPublished;
        return module;
    }

    /// <summary>
    /// Throws an ArgumentException, which the controller answers with 400, for data that cannot be
    /// written as module XML.
    /// </summary>
    private static void Validate(LedModule module)
    {
        if (string.IsNullOrWhiteSpace(module.Name))
            throw new ArgumentException("The LED module needs a Name.");
        if (module.Type == null || module.Description == null || module.DocUrl == null)
            throw new ArgumentException("Type, Description and DocUrl of the LED module must be given.");

        foreach (var property in module.Properties ?? throw new ArgumentException("Properties must be given."))
        {
            if (string.IsNullOrEmpty(property?.Info?.Name) || property.Value == null)
                throw new ArgumentException("Every property needs a name (Info.Name) and a Value.");
            if (property.Info.Name.StartsWith("Physical") && !(long.TryParse(property.Value, out var kelvin) && kelvin > 0))
                throw new ArgumentException($"{property.Info.Name} must be a positive whole number (Kelvin).");
        }
    }
}
