/*
 * Exposes whether a subdevice is to be programmed, plus its list of properties.
 */
using System.Collections.Generic;

namespace RentaVik.XmlData
{
    public interface ISubdeviceProcess
    {
        bool ToProgram { get; }
        List<DaliPropertyData> PropertiesList { get; }
    }
}
