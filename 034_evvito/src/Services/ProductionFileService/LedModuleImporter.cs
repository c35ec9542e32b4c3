using System;
using System.Text;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using evvito.Utils;

namespace evvito.Services.ProductionFileService
{
    public class LedModuleImporter
    {
        /**
         * Check if there is a custom module in the ldt. 
         * If there is, import it and send back the led module id to be used later
         * @param moduleXml The module xml data
         * @param logger logger needed for logging.
         * @returns The led module id if it was imported, or 0.
         */
        public static long Import(XElement moduleXml, ILogger logger, ILedModuleStoreClient ledModuleStoreClient)
        {
            // 0 means no module was imported or none was present.
            if (moduleXml == null)
            {
                return 0;
            }

            var moduleId = ExtractModuleId(moduleXml);
            if(moduleId == 0)
            {
                return 0;
            }

            // Ids 10 to 31999 are used as they are; custom ids are uploaded and the store's new id
            // is returned.
            if(!IsSyrovioModule(moduleId))
            {
                moduleId = ImportAsCustomModule(moduleXml, logger, ledModuleStoreClient);
            }

            return moduleId;
        }

        private static bool IsSyrovioModule(long moduleId)
        {
            // ModuleIds not from SYROVIO, are above this range and will uploaded in the following code
            if(moduleId >= 10 && moduleId < 32000)
            {
                // Module 15 is 11 (Not in module store)
                return true;
            }

            return false;
        }

        private static long ImportAsCustomModule(XElement moduleXml, ILogger logger, ILedModuleStoreClient ledModuleStoreClient)
        {
            try
            {
                long newIid = 0;
                string txt = moduleXml.ToString();
                // The upload result replaces the id; a failed upload returns 0 rather than
                // throwing.
                newIid = ledModuleStoreClient.Api.ModulesApi.ImportLedModule(Encoding.UTF8.GetBytes(txt), "moduleId.xml", null);

                return newIid;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to import led module");
                return 0;
            }
        }

        private static long ExtractModuleId(XElement moduleXml)
        { 
           var idStr = moduleXml.Attribute("ID")?.Value;
            if (string.IsNullOrWhiteSpace(idStr))
            {
                return 0;
            }

            var customStr = moduleXml.Attribute("Custom")?.Value.Trim().ToLower();

            // Throws on a non-numeric ID.
            var newId = long.Parse(idStr);
            if (customStr == "true")
            {
                // Custom modules get bit 0x8000 set, so ID 5 becomes 32773 and always falls
                // outside the 10 to 31999 range.
                newId |= 0x8000;
            }

            // Id 15 is mapped to 11.
            if(newId == 15)
            {
                newId = 11;
            }

            return newId;
        }
    }
}
