/*
 * Name, display label and unit describing one module property.
 */
namespace LedModuleStoreRestClient.Models;

public class DisplayInfo
{
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Unit { get; set; }
}
