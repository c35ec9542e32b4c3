/*
 * Declares loading luminaire info XML for a given LumInfoType, extracting properties from content,
 * and setting one property by id inside a byte buffer, which may yield null.
 */
using System.Xml.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using evvito.Models;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.LumInfoService;

namespace evvito.Services.LumInfoService.Contracts;

/// <summary>The public surface of <see cref="LumInfoManipulator"/> that its callers use.</summary>
public interface ILumInfoManipulator
{
    void Load(string xml, LumInfoType type);
    IEnumerable<InternalProperty> ExtractProperties(string content);
    InternalProperty? SetProperty(byte[] buffer, long id, string value);
}
