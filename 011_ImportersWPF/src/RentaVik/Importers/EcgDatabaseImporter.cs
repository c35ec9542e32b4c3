using System;
using System.IO;
using System.IO.Compression;
using System.Windows;

namespace RentaVik.Importers
{
    /// <summary>
    /// This class provides utility methods for accessing the ECG dataset in a zip archive
    /// </summary>
    public static class EcgDatabaseImporter
    {
        // The name of the zip file 
        private const string EcgDataBaseFile = "SimpleDB.dat";

        /// <summary>
        /// Provides the path of the database location
        /// </summary>
        /// <returns>The path off the database</returns>
        public static string GetDatabaseLocation()
        {
            return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Tuner4TRONIC\RentaVik4\SimpleDatabase.dat"); ;
        }


        /// <summary>
        /// Check whether the ECG database is present on the system or not 
        /// </summary>
        /// <returns>The status of database presence </returns>
        public static bool IsDatabasePresent()
        {
            // This builds the same path as GetDatabaseLocation, so the two must be kept in step.
            return File.Exists(System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"Tuner4TRONIC\RentaVik4\SimpleDatabase.dat"));
        }

        /// <summary>
        /// Check whether the database is present and/or copies the database to the location
        /// </summary>
        public static void InitDatabase()
        {
            // An existing database is never overwritten, so a newer bundled copy does not replace
            // an installed one here.
            if (!IsDatabasePresent())
            {
                try
                {
                    // Copy the database to the location
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(GetDatabaseLocation()));
                    File.Copy(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", EcgDataBaseFile), GetDatabaseLocation());
                }
                catch 
                {
                    // A failed copy does not throw; later reads then fail and fall back to null or
                    // the default version.
                    MessageBox.Show("The installation was not completed correctly. Simple programming tool won't operate correctly until the database is updated or the installation fixed!", "Critical error!");
                }
            }
        }

        /// <summary>
        /// Get the current database version
        /// </summary>
        /// <returns>The version of the database</returns>
        public static string GetCurrentDatabaseVersion()
        {
            var version = GetZipDatabaseVersion(GetDatabaseLocation());
            if (version != null)
            {
                return version;
            }

            return "0.0.0.0";
        }

        /// <summary>
        /// Opens the zip archive and gets the version of the dataset
        /// </summary>
        /// <param name="fileLocation">Zip filename</param>
        /// <returns>Version of the dataset</returns>
        public static string GetZipDatabaseVersion(string fileLocation)
        {
            try
            {
                using (ZipArchive zip = ZipFile.Open(fileLocation, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry versionEntry = zip.GetEntry("VERSION");
                    if (versionEntry != null)
                    {
                        // The entry text is returned as is, including any trailing newline in the
                        // VERSION file.
                        return new StreamReader(versionEntry.Open()).ReadToEnd();
                    }
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the EcgData for specific Gtin and Firmware specification
        /// </summary>
        /// <param name="GtinOrModelID"></param>
        /// <param name="FwMajor"></param>
        /// <returns>EcgData as xml</returns>
        public static string GetEcgData(EcgDatabaseRequestType type, UInt64 GtinOrModelID, Int32 FwMajor, Int32 HwMajor)
        {
            try
            {
                using (ZipArchive zip = ZipFile.Open(EcgDatabaseImporter.GetDatabaseLocation(), ZipArchiveMode.Read))
                {
                    // A request type other than the two handled leaves the prefix empty, so the
                    // name starts with "_" and most likely finds no entry.
                    string Prefix = "";
                    switch (type)
                    {
                        case EcgDatabaseRequestType.ByGtin:
                            Prefix = "g";
                            break;
                        case EcgDatabaseRequestType.ByModelId:
                            Prefix = "m";
                            break;
                    }

                    // For example ByGtin, 4052899123456, firmware 3, hardware 1 gives
                    // "g_4052899123456_3_1.xml"; the lookup is exact and case sensitive.
                    string EntryName = string.Format("{0}_{1}_{2}_{3}.xml", Prefix, GtinOrModelID, FwMajor.ToString(), HwMajor.ToString());

                    ZipArchiveEntry itemEntry = zip.GetEntry(EntryName);
                    if (itemEntry != null)
                    {
                        return new StreamReader(itemEntry.Open()).ReadToEnd();
                    }
                    else 
                    {
                        return null;
                    }
                }
            }
            catch
            {
                // Errors opening the database and missing entries both return null, so callers
                // cannot tell them apart.
                return null;
            }
        }
    }    
}
