using System;

namespace evvito.Services.ProductionFileService
{
    public class PfXmlVersion
    {
        public string XmlVersion => _version.ToString();

        public void SetVersion(int version)
        {
            // The version only ever goes up, from a starting value of 4, so lower requests are
            // ignored.
            if (version > _version)
            {
                _version = version;
            }
        }

        // ProjectConfiguration: SW-487: Version 3, ProjectConfiguration included in file data. New xml version.
        // Driver: SW-797, Version 4, Previously no ProjectConfiguration was included, and thus no format data. Still only one version of file used by driver.
        private int _version = 4;
    }
}
