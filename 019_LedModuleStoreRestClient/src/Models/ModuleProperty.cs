/*
 * One module property value with its display info and value range metadata.
 */
namespace LedModuleStoreRestClient.Models;

public class ModuleProperty
{
    public long Id { get; set; }
    public string Value { get; set; }
    public DisplayInfo Info { get; set; }
    public ValueMetaInfo ValueMeta { get; set; }
}
