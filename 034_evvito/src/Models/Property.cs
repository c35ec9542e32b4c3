using System.ComponentModel.DataAnnotations.Schema;

namespace evvito.Models;

/// <summary>
/// A property as the API shows and takes it. Instanced properties carry the instance as a
/// "_n" suffix of their name (ast.la_0).
/// </summary>
public class Property
{
    public long Id { get; set; }
    public DisplayInfo Info { get; set; }
    [NotMapped]
    public virtual string Value { get; set; }
    [NotMapped]
    public virtual ValueMetaInfo ValueMeta { get; set; }

    public string GetNonInstanceName()
    {
        var idx = Info.Name.LastIndexOf('_');
        return idx > 0 && int.TryParse(Info.Name.Substring(idx + 1), out _) ? Info.Name.Substring(0, idx) : Info.Name;
    }

    public int GetInstanceIndex()
    {
        var idx = Info.Name.LastIndexOf('_');
        return idx > 0 && int.TryParse(Info.Name.Substring(idx + 1), out var index) ? index : 0;
    }
}
