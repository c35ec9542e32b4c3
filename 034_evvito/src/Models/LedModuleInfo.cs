/*
 * Holds an LED module's id and name.
 */
namespace evvito.Models;

public class LedModuleInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
}
