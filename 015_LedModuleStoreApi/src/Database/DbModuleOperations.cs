/*
 * Stores each owner's LED modules as XML text in database rows and converts between LedModule
 * objects and DbEntity records. GetModules parses each row's XML back into a module and fills in
 * identity and publish state from the row. Create and Update build the XML with GenerateModuleXml
 * and save at once. Update edits only an unpublished row owned by the caller and otherwise inserts
 * a new row. Lookups by module id subtract 0x10000 before matching the row key.
 */
using evvito.Utils;
using System.Xml.Linq;
using LedModuleStoreRestClient.Models;
using LedModuleStoreApi.Services;

namespace LedModuleStoreApi.Database;

public class DbModuleOperations : IDbModuleOperations
{
    private readonly LedModuleStoreContext _context;

    public DbModuleOperations(LedModuleStoreContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The results come lazily, ordered by row Id, and the query runs only as the caller
    /// enumerates, so the context must still be usable at that point.
    /// </summary>
    public IEnumerable<LedModule> GetModules(string owner, bool includeNonPublished)
    {
        IQueryable<DbEntity> query;

        if (includeNonPublished)
        {
            query = _context.Modules.Where(m => m.Owner == owner).OrderBy(m => m.Id);
        }
        else
        {
            query = _context.Modules
                .Where(m => m.Owner == owner && m.IsPublished)
                .OrderBy(m => m.Id);
        }

        foreach (var dbEntity in query)
        {
            // The row's ModuleId, OldId and IsPublished replace whatever the parsed XML supplied.
            var module = XmlParser.Parse(dbEntity.ModuleXml);
            module.Id = dbEntity.ModuleId;
            module.OldId = dbEntity.OldId;
            module.IsPublished = dbEntity.IsPublished;

            yield return module;
        }
    }

    public long Create(LedModule module, string owner)
    {
        // The id is reset so the ID attribute written into the XML is 0.
        module.Id = 0;

        var entity = CreateDbEntity(module, owner);

        _context.Modules.Add(entity);
        _context.SaveChanges();

        // The id comes from the entity after SaveChanges and is written back into the caller's
        // module.
        module.Id = entity.ModuleId;

        return module.Id;
    }

    public void Update(LedModule module, string owner)
    {
        var entity = GetEntity(module.Id, owner);

        // A missing or published row is never edited: Create inserts a fresh row and overwrites
        // module.Id with the new id.
        if (entity != null && !entity.IsPublished)
        {
            UpdateEntity(entity, module);

            _context.SaveChanges();
        }
        else
        {
            // create instead
            Create(module, owner);
        }
    }

    public void Delete(long id, string owner)
    {
        var entity = GetEntity(id, owner);

        if (entity != null)
        {
            _context.Modules.Remove(entity);

            _context.SaveChanges();
        }
    }

    public DbEntity? GetEntity(long id, string owner)
    {
        // For example, an id of 0x10001 matches the row with Id 1. SingleOrDefault throws if
        // several rows match.
        return _context.Modules.Where(m => m.Owner == owner && m.Id == id - 0x10000)
            .SingleOrDefault();
    }

    public DbEntity? GetImportEntity(long oldId, int hash, string owner)
    {
        // If several rows share owner, old id and hash, the first one is returned.
        return _context.Modules.Where(m => m.Owner == owner && m.OldId == oldId && m.Hash == hash)
            .FirstOrDefault();
    }

    private DbEntity CreateDbEntity(LedModule module, string owner)
    {
        // Hash holds module.GetHashCode(), which is the value GetImportEntity matches on.
        var dbEntity = new DbEntity
        {
            Owner = owner,
            OldId = module.OldId,
            IsPublished = module.IsPublished,
            Hash = module.GetHashCode()
        };

        dbEntity.ModuleXml = GenerateModuleXml(module);
        return dbEntity;
    }

    private void UpdateEntity(DbEntity entity, LedModule module)
    {
        entity.Hash = module.GetHashCode();
        entity.IsPublished = module.IsPublished;
        entity.ModuleXml = GenerateModuleXml(module);
    }

    public string GenerateModuleXml(LedModule module)
    {
        var xml = new XDocument(
            new XElement("LEDModule",
                new XAttribute("ID", module.Id),
                new XAttribute("Name", module.Name),
                new XAttribute("Description", module.Description),
                new XAttribute("Type", module.Type),
                new XAttribute("LastModified", module.LastModified),
                new XAttribute("Url", module.DocUrl),
                new XAttribute("Custom", "true")
            )
        );

        foreach (var moduleProperty in module.Properties)
        {
            // The Modularity property is never written to the XML.
            if (moduleProperty.Info.Name == "Modularity")
            {
                continue;
            }

            var value = moduleProperty.Value;
            // Every property whose name starts with Physical is parsed as a Kelvin number and
            // stored in Mirek; a value that is not a number makes long.Parse throw.
            if (moduleProperty.Info.Name.StartsWith("Physical"))
            {
                // xml stores PhysicalColorTemperature in Mirek...
                value = MirekConverter.Kelvin2Mirek(long.Parse(value)).ToString();
            }

            xml.Root!.Add(
                new XElement("Property",
                    new XAttribute("PgmName", moduleProperty.Info.Name),
                    new XAttribute("SetValue", value)
                )
            );
        }

        return xml.ToString();
    }
}
