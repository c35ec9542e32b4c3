using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using evvito.Models;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ProductionFileService.PropertyMappings.Utils;
using evvito.Services.PropertyService;

namespace evvito.Services.PropertyService.Contracts;

/// <summary>The public surface of <see cref="EnumListService"/> that its callers use.</summary>
public interface IEnumListService
{
    IList<EnumPropertyElement> GetEnumValuesList(string name);
}
