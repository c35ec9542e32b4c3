/*
 * A simple name and value pair; ToString renders e.g. "Gain Value=5".
 */
namespace evvito.Models;

public class NamedProperty
{
    public string Name { get; set; }

    public string Value { get; set; }

    public NamedProperty(string name, string value)
    {
        Name = name;
        Value = value;
    }

    public override string ToString()
    {
        return $"{Name} Value={Value}";
    }
}
