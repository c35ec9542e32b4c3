/*
 * Lower and upper bounds of a property value, kept as strings.
 */
namespace LedModuleStoreRestClient.Models;

public class ValueMetaInfo
{
    public string Min { get; set; }
    public string Max { get; set; }
}
