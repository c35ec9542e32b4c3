/*
 * Resolves the data directory once at construction and exposes fixed paths inside it for the
 * database, the XML, feature and picture folders, the version file and the zip archives. Per-file
 * lookups lowercase the requested name and resolve it beneath the matching folder, rejecting any
 * name that resolves outside that folder.
 */
using System;
using System.IO;
using DDStoreApi.Services.Contracts;

namespace DDStoreApi.Services
{
    public class DataLocationService : IDataLocationService
    {
        public string GetDatabaseName { get; }
        public string GetXmlDirectory { get; }
        public string GetFeaDirectory { get; }
        public string GetPicDirectory { get; }
        public string GetFamilyFileName { get; }
        public string GeDbVersionFileName { get; }
        public string GetSimpleDbName { get; }
        public string GetUpdateDbName { get; }

        public DataLocationService()
        {
            // Candidates are tried in order: /data/, a data folder beside the application's base
            // directory, one inside it, then one under the current directory; the first that
            // exists wins. If none exists, dataDir stays null and the first Path.Combine below
            // throws, so construction fails.
            string dataDir = LocateDataDir("/data/");
            var localPath = AppDomain.CurrentDomain.BaseDirectory;
            // A trailing separator is removed so Directory.GetParent returns the real parent
            // rather than the same folder.
            if (Path.EndsInDirectorySeparator(localPath))
            {
                localPath = localPath.Remove(localPath.Length - 1);
            }
            if (dataDir == null)
            {
                dataDir = LocateDataDir(Path.Combine(Directory.GetParent(localPath).FullName, "data/"));
            }
            if (dataDir == null)
            {
                dataDir = LocateDataDir(Path.Combine(localPath, "data/"));
            }
            if (dataDir == null)
            {
                dataDir = LocateDataDir(Path.Combine(Environment.CurrentDirectory, "data/"));
            }
            GetDatabaseName = Path.Combine(dataDir, "ddstoredatabase.db");
            GetXmlDirectory = Path.Combine(dataDir, "xml/");
            GetFeaDirectory = Path.Combine(dataDir, "fea/");
            GetPicDirectory = Path.Combine(dataDir, "pic/");
            GetFamilyFileName = Path.Combine(dataDir, "devices.xml");
            GeDbVersionFileName = Path.Combine(dataDir, "VERSION");
            GetSimpleDbName = Path.Combine(dataDir, "simpledb.zip");
            GetUpdateDbName = Path.Combine(dataDir, "updatedb.zip");
        }

        private string LocateDataDir(string dataDir)
        {
            if (!Directory.Exists(dataDir))
            {
                return null;
            }
            return dataDir;
        }

        public string GetFullXmlFilePath(string xmlFileName)
        {
            // Names ending in .fea, in any case, go to the fea folder and all others to the xml
            // folder; because the name is lowercased, stored files must use lowercase names.
            if (xmlFileName.EndsWith(".fea", StringComparison.OrdinalIgnoreCase))
            {
                return CombineWithinDirectory(GetFeaDirectory, xmlFileName.ToLowerInvariant());
            }
            else
            {
                return CombineWithinDirectory(GetXmlDirectory, xmlFileName.ToLowerInvariant());
            }
        }

        public string GetFullPicFilePath(string picFileName)
        {
            return CombineWithinDirectory(GetPicDirectory, picFileName.ToLowerInvariant());
        }

        private static string CombineWithinDirectory(string baseDirectory, string fileName)
        {
            var basePath = Path.GetFullPath(baseDirectory);
            if (!Path.EndsInDirectorySeparator(basePath))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            // Because basePath ends in a separator, a sibling such as /data/xml2/a.xml is not
            // taken as inside /data/xml/; for ../a.xml the full path becomes /data/a.xml and the
            // check throws. A rooted fileName replaces basePath in Path.Combine and fails the same
            // way.
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("File name refers to a location outside of the data directory.");
            }
            return fullPath;
        }
    }
}
