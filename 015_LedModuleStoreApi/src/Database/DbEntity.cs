using System.ComponentModel.DataAnnotations.Schema;

namespace LedModuleStoreApi.Database;

/// <summary>
/// One stored LED module: the module itself is kept as its resource XML, the columns hold what
/// the store filters on.
/// </summary>
public class DbEntity
{
    public long Id { get; set; }

    /// <summary>
    /// The Id the API hands out; it is 0x10000 above the row Id.
    /// </summary>
    [NotMapped]
    public long ModuleId => Id + 0x10000;

    /// <summary>
    /// OemId of the owner.
    /// </summary>
    public string Owner { get; set; }

    /// <summary>
    /// The module Id of an imported module as its XML file gave it.
    /// </summary>
    public long? OldId { get; set; }

    public bool IsPublished { get; set; }

    /// <summary>
    /// Content hash of the module, used to recognise a module file imported before.
    /// </summary>
    public int Hash { get; set; }

    public string ModuleXml { get; set; }
}
