/*
 * Reads and edits a driver's luminaire-information block, which is kept in two driver properties:
 * "inf.ver" holds the selected type as an enum property and "inf.con" holds the block content as a
 * hex string. Reading and writing decode that hex through the manipulator, after loading it with
 * the embedded LuminaireInfo.xml layout for the selected type. Two more driver properties,
 * "inf.useprogrammingdate" and "inf.generateluminaireid", back two flags that are shown in the
 * property list but stored outside the hex content; they are added to the driver when missing.
 * Errors while writing single properties become diagnostic messages instead of exceptions, so one
 * bad value does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using evvito.Models;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using LedModuleStoreRestClient;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using evvito.Controllers;
using evvito.Services.LumInfoService.Contracts;
using evvito.Services.PropertyService.Contracts;
using evvito.Services.ValidationService.Contracts;

namespace evvito.Services.LumInfoService
{
    public class LumInfoService : ILumInfoService
    {
        private readonly IPropertyService _propertyService;
        /// <summary>
        /// The manipulator holds the loaded layout between calls, so every use here is preceded by
        /// Load with the XML and the currently selected type.
        /// </summary>
        private readonly ILumInfoManipulator _lumInfoManipulator;
        private readonly IDiagnosticMessageStore _diagnosticMsgStore;
        private readonly IGeneratedPropertyService _generatePropertyService;
        private readonly ILogger<ILumInfoService> _logger;

        public LumInfoService(
            IPropertyService propertyService,
            IDiagnosticMessageStore diagnosticMsgStore,
            ILumInfoManipulator lumInfoManipulator,
            IGeneratedPropertyService generatePropertyService,
            ILogger<ILumInfoService> logger
        )
        {
            _propertyService = propertyService;
            _diagnosticMsgStore = diagnosticMsgStore;
            _lumInfoManipulator = lumInfoManipulator;
            _generatePropertyService = generatePropertyService;
            _logger = logger;
        }
        /// <summary>
        /// Select is deferred, so each element is converted, and int.Parse can throw, only when the
        /// caller enumerates the result.
        /// </summary>
        public IEnumerable<LumInfoType> GetAvailableTypes(long projectId, long driverId)
        {
            var versionProperty = GetVersionProperty(projectId, driverId);
            var elements = versionProperty.EnumValue!.AvailableValues.Select(x => EnumPropertyElementToLumInfoType(x));
            return elements;
        }

        public LumInfoType GetSelectedType(long projectId, long driverId)
        {
            var versionProperty = GetVersionProperty(projectId, driverId);
            // The label is built from the property's displayed Value and the number from
            // ProgrammingValue, so a "none" label wins before any parsing is tried.
            var type = EnumPropertyElementToLumInfoType(new EnumPropertyElement { Label = versionProperty.Value!, Value = versionProperty.ProgrammingValue! });
            return type;
        }

        /// <summary>
        /// The content property is looked up before the type is checked, and the version is set by
        /// the element's Label rather than its numeric value.
        /// </summary>
        public void SetSelectedType(long projectId, long driverId, LumInfoType type)
        {
            var versionProperty = GetVersionProperty(projectId, driverId);
            var contentProperty = GetContentProperty(projectId, driverId);
            var selectedElement = LumInfoTypeToEnumPropertyElement(versionProperty.EnumValue!.AvailableValues, type);
            if (selectedElement == null) throw new UnsupportedLumInfoTypeForDriver(projectId, driverId, type);

            _propertyService.SetProperty(versionProperty, selectedElement.Label);
            // Switching type resets the content to its default, so the hex no longer holds bytes
            // written under the previous type's layout.
            _propertyService.SetProperty(contentProperty, contentProperty.ValueMeta.Default);
        }

        /// <summary>
        /// Every public method reaches GetVersionProperty first, directly or through
        /// GetSelectedType, so a driver without "inf.ver" fails with NoLumInfoForThisDriver before
        /// any XML is read.
        /// </summary>
        public IEnumerable<Property> GetProperties(long projectId, long driverId)
        {
            var type = GetSelectedType(projectId, driverId);
            var contentProperty = GetContentProperty(projectId, driverId);
            var useDateAutoGenProperty = GetAutoGenerationProperty(projectId, driverId, "inf.useprogrammingdate");
            var generateIdAutoGenProperty = GetAutoGenerationProperty(projectId, driverId, "inf.generateluminaireid");
            var xml = GetLumInfoXml();
            _lumInfoManipulator.Load(xml, type);
            var properties = _lumInfoManipulator.ExtractProperties(contentProperty.Value!);
            // The two flag values come from the separate driver properties, not from the hex
            // content, and overwrite whatever the extraction put there.
            AssignLumInfoPropertyValue(properties, GetLumInfoTypeName(type, "UseProgrammingDate"), useDateAutoGenProperty.ProgrammingValue);
            AssignLumInfoPropertyValue(properties, GetLumInfoTypeName(type, "GenerateLuminaireId"), generateIdAutoGenProperty.ProgrammingValue);
            return properties;
        }

        /// <summary>
        /// For example, a type whose numeric value is 2 and the name "GenerateLuminaireId" give
        /// "LuminaireInfo-1:GenerateLuminaireId".
        /// </summary>
        private string GetLumInfoTypeName(LumInfoType lumInfoType, string name)
        {
            // The enum starts with none, so type2 is 3 and its layout LuminaireInfo-2.
            return $"LuminaireInfo-{(int)lumInfoType - 1}:{name}";
        }

        private InternalProperty GetAutoGenerationProperty(long projectId, long driverId, string propertyName)
        {
            var autogenerationProperty = _propertyService.SearchProperty(projectId, driverId, propertyName);
            if (autogenerationProperty == null) // si la propiedad no existe la añade a la memoria del driver para poder usarla
            {
                var autoGenerationProperties = _generatePropertyService.GetAutoGenerationLumInfoProperties();
                autogenerationProperty = autoGenerationProperties.SingleOrDefault(p => p.Info.Name == propertyName);
                // The whole generated list is added to the driver, not only the property that was
                // asked for.
                _propertyService.AddDriverProperties(projectId, driverId, autoGenerationProperties);
            }
            var useDateAutoGenProperty = autogenerationProperty ?? new InternalProperty { ProgrammingValue = "0" }; // si no existe asegurar que siempre pueda devolver cero
            return useDateAutoGenProperty;
        }

        /// <summary>
        /// Sets ProgrammingValue on the one property with that exact name; no match leaves the list
        /// unchanged, and two matches make SingleOrDefault throw.
        /// </summary>
        private static void AssignLumInfoPropertyValue(
            IEnumerable<InternalProperty> properties,
            string propertyName,
            string? value
        )
        {
            var lumInfoProperty = properties.SingleOrDefault(p => p.Info.Name == propertyName);
            if (lumInfoProperty != null)
            {
                lumInfoProperty.ProgrammingValue = value;
            }

        }

        /// <summary>
        /// Decodes the hex content into a byte buffer, writes each incoming property into it,
        /// encodes it back and saves it, then stores the two flags in their own driver properties.
        /// </summary>
        public void UpdateProperties(long projectId, long driverId, IEnumerable<Property> properties)
        {
            var type = GetSelectedType(projectId, driverId);
            var contentProperty = GetContentProperty(projectId, driverId);
            var xml = GetLumInfoXml();
            _lumInfoManipulator.Load(xml, type);
            var hexaValue = contentProperty.Value!;
            var buffer = LumInfoManipulator.HexStringToByteArray(hexaValue);

            // UpdateProperty turns its own errors into diagnostics, so the loop always reaches the
            // end and the buffer is saved with every write that succeeded.
            foreach (Property property in properties)
            {
                UpdateProperty(buffer, property, projectId, driverId);
            }

            var hexString = LumInfoManipulator.ByteArray2HexString(buffer);
            contentProperty.Value = hexString;
            _propertyService.SetProperty(contentProperty, contentProperty.Value!);

            // Names are matched with the selected type's prefix, so a flag sent under another
            // type's name is not stored; a duplicate name makes SingleOrDefault throw.
            var useDateProperty = properties.SingleOrDefault(p => p.Info.Name == GetLumInfoTypeName(type, "UseProgrammingDate"));
            if (useDateProperty != null)
            {
                var useDateAutoGenProperty = GetAutoGenerationProperty(projectId, driverId, "inf.useprogrammingdate");
                _propertyService.SetProperty(useDateAutoGenProperty, useDateProperty.Value!);
            }

            var generateIdProperty = properties.SingleOrDefault(p => p.Info.Name == GetLumInfoTypeName(type, "GenerateLuminaireId"));
            if (generateIdProperty != null)
            {
                var generateIdAutoGenProperty = GetAutoGenerationProperty(projectId, driverId, "inf.generateluminaireid");
                _propertyService.SetProperty(generateIdAutoGenProperty, generateIdProperty.Value!);
            }
        }

        /// <summary>
        /// The missing-property exception is thrown and caught inside the same try, so both a null
        /// result and a throw from the manipulator end as a diagnostic.
        /// </summary>
        private void UpdateProperty(byte[] buffer, Property property, long projectId, long driverId)
        {
            try
            {
                // A null result means the layout has no property with this id.
                var existingProperty = _lumInfoManipulator.SetProperty(buffer, property.Id, property.Value);
                if (existingProperty == null)
                {
                    throw new LumInfoPropertyDoesNotExistException(projectId, driverId, property.Id);
                }
                DiagnoseIfValuePrecisionHasBeenLost(existingProperty, property.Value!);
            }
            catch (LumInfoPropertyDoesNotExistException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new LumInfoPropertyDoesNotExistDiagnosticMsg(property.Id));
            }
            catch (ArgumentNullException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new LumInfoInvalidPropertyValueDiagnosticMsg(property.Id));
            }
            catch (FormatException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new LumInfoInvalidPropertyValueDiagnosticMsg(property.Id));
            }
            catch (OverflowException)
            {
                _diagnosticMsgStore.PostDiagnosticMessage(new LumInfoInvalidPropertyValueDiagnosticMsg(property.Id));
            }
            catch (Exception ex)
            {
                // Catch clauses run in order, so only exceptions that are not of the three
                // value-parsing kinds are logged and reported as unexpected.
                _logger.LogError(ex, "LumInfo SetProperty unexpected exception");
                _diagnosticMsgStore.PostDiagnosticMessage(new LumInfoUnexpectedErrorDiagnosticMsg(property.Id));
            }

        }

        /// <summary>
        /// The check compares the value read back after writing with the user's text, e.g. sending
        /// "1.25" where the buffer can only hold "1.2" posts a lost-precision message with both
        /// values.
        /// </summary>
        private void DiagnoseIfValuePrecisionHasBeenLost(InternalProperty existingProperty, string userValue)
        {
            // este método lanza un diagnóstico si el valor que se ha escrito en el buffer no coincide
            // con el valor que ha enviado el cliente. Si el cliente ha pedido apagar la propiedad
            // se lanza el diagnóstico de propiedad apagada; en otro caso, el de pérdida de precisión.

            var existingValue = existingProperty.Value!.ToString();
            // This is plain string equality, so "1.0" against "1" also counts as a mismatch.
            if (existingValue != userValue)
            {
                if (userValue == existingProperty.ValueMeta.Off)
                {
                    var diagnosticMsg = new LumInfoPropertyTurnedOffDiagnosticMsg(existingProperty.Id);
                    _diagnosticMsgStore.PostDiagnosticMessage(diagnosticMsg);
                    return;
                }

                var lumInfoLostInformationDiagnosticMsg = new LumInfoLostPrecisionDiagnosticMsg(existingProperty.Id, userValue, existingValue);
                _diagnosticMsgStore.PostDiagnosticMessage(lumInfoLostInformationDiagnosticMsg);

            }
        }
        /// <summary>
        /// The embedded layout is read again on every call and is not cached.
        /// </summary>
        private string GetLumInfoXml()
        {
            string xmlContent;
            var myAssembly = Assembly.GetAssembly(typeof(LumInfoService));
            // Disposing the reader at the end of the using block also closes this resource stream.
            Stream stream = myAssembly!.GetManifestResourceStream("evvito.Resources.LuminaireInfo.xml")!;
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                xmlContent = reader.ReadToEnd();
            }
            return xmlContent;
        }
        /// <summary>
        /// The "none" label is checked case-insensitively before parsing, so its Value is never
        /// parsed; any other Value must be an integer string.
        /// </summary>
        private LumInfoType EnumPropertyElementToLumInfoType(EnumPropertyElement element)
        {
            if (string.Compare(element.Label, "none", ignoreCase: true) == 0) return LumInfoType.none;
            return (LumInfoType)int.Parse(element.Value);
        }
        /// <summary>
        /// For none, Single throws unless exactly one element is labelled "none"; for any other
        /// type a null result means the driver does not offer it, and SetSelectedType turns that
        /// into UnsupportedLumInfoTypeForDriver.
        /// </summary>
        private EnumPropertyElement? LumInfoTypeToEnumPropertyElement(IEnumerable<EnumPropertyElement> elements, LumInfoType type)
        {
            if (type== LumInfoType.none)
                return elements.Single(x => string.Compare(x.Label, "none", ignoreCase: true) == 0);
            // Matching is on the exact decimal text, so a type with value 3 matches "3" but not
            // "03".
            return elements.SingleOrDefault(x => x.Value == ((long)type).ToString());
        }
        /// <summary>
        /// Unlike GetVersionProperty, this returns null when "inf.con" is absent instead of
        /// throwing.
        /// </summary>
        private InternalProperty? GetContentProperty(long projectId, long driverId)
        {
            return _propertyService.SearchProperty(projectId, driverId, "inf.con");
        }

        private InternalProperty GetVersionProperty(long projectId, long driverId)
        {
            var versionProperty = _propertyService.SearchProperty(projectId, driverId, "inf.ver");
            if (versionProperty == null) throw new NoLumInfoForThisDriver(projectId, driverId);
            return versionProperty;
        }
    }
}
