/*
 * Installs a newer local device database from a zip update archive into a data folder under the
 * machine-wide application data directory. ProcessUpdateArchive drives the flow in three steps.
 * GetZipDatabaseVersion accepts the archive only if it holds both a root VERSION entry and
 * devices.xml. GetCurrentDatabaseVersion reads the installed VERSION file, and RunExtraction
 * overwrites the data folder only when the archive's version compares higher. The archive's
 * VERSION entry is extracted to the same path GetCurrentDatabaseVersion reads, so a successful
 * extraction is what records the new installed version for the next check. Failures come back as
 * null, -2 or a DbUpdateResult rather than as exceptions.
 */
using System;
using System.Linq;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;

namespace RentaVik.Importers
{
    /// <summary>
    /// Import or update a local database, using an update file provided by the maker or a distributor
    /// </summary>
    public static class OnPremDatabaseImporter
    {
        /// <summary>
        /// Common folder under ProgramData that Tuner4TOOL and Tuner4Tronic use to share local databases contents. Also use as a default folder for import/export.
        /// </summary>
        private const string OnPremCommonRelativeFolder = "Tuner4tronic4";

        #region Properties

        /// <summary>
        /// Absolute path to the common folder that Tuner4TOOL and Tuner4Tronic use to share local databases contents.
        /// </summary>
        public static string OnPremDatabaseProgDataFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), OnPremCommonRelativeFolder); } }
        /// <summary>
        /// Absolute path to the folder where the current local database files are stored.
        /// </summary>
        public static string OnPremDatabaseUpdateFolder { get { return Path.Combine(OnPremDatabaseProgDataFolder, "data"); } }
        /// <summary>
        /// Absolute path to the file containing the version number of the current local database.
        /// </summary>
        public static string OnPremDatabaseVersionFile { get { return Path.Combine(OnPremDatabaseUpdateFolder, "VERSION"); } }

        /// <summary>
        /// Absolute path to the temporary file used to update the local database.
        /// </summary>
        public static string GetOnPremTempFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Tuner4TRONIC\RentaVik4\OnPremTemp.dat"); } }

        #endregion

        /// <summary>
        /// Extract the version number to be applied to the local database from the file located at the provided path.
        /// It also checks that the devices.xml file is present in the archive.
        /// </summary>
        /// <param name="fileLocation">Absolute path to the file that the utility should test.</param>
        /// <returns>String with the version number, or NULL if not found.</returns>
        public static string GetZipDatabaseVersion(string fileLocation)
        {
            // Any failure opening the file (missing, locked, not a zip) lands in the catch and
            // yields null, the same result as a valid archive that lacks an entry, so callers
            // cannot tell these cases apart.
            try
            {
                using (ZipArchive archive = ZipFile.Open(fileLocation, ZipArchiveMode.Read))
                {
                    // GetEntry matches the full entry path with a case-sensitive comparison, so
                    // devices.xml and VERSION must sit at the archive root under exactly these
                    // names; a copy inside a subfolder does not count.
                    ZipArchiveEntry devicesxml = archive.GetEntry("devices.xml");
                    ZipArchiveEntry versionFile = archive.GetEntry("VERSION");

                    // The text is returned unparsed, whitespace included; turning it into a
                    // Version happens in ProcessUpdateArchive.
                    if (versionFile != null && devicesxml != null)
                        return new StreamReader(versionFile.Open()).ReadToEnd();
                    else
                        return null;
                }
            }
            catch
            { return null; }
        }

        /// <summary>
        /// Reads the version of the currently installed local database.
        /// </summary>
        /// <returns>The installed version, or "0.0.0.0" if none is installed.</returns>
        public static string GetCurrentDatabaseVersion()
        {
            // No VERSION file means nothing is installed yet; the default returned below makes an
            // archive version such as 1.0 compare higher, so it gets installed.
            if (File.Exists(OnPremDatabaseVersionFile))
            {
                // Returned as raw text; this file is written by RunExtraction when it extracts the
                // archive's own VERSION entry into the data folder.
                return File.ReadAllText(OnPremDatabaseVersionFile);
            }
            else
            {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Replaces the current local file with the one provided by the update file.
        /// </summary>
        public static int RunExtraction(string fname)
        {
            try
            {
                using (ZipArchive archive = ZipFile.Open(fname, ZipArchiveMode.Read))
                {
                    // Resolving the base once to its full form lets every entry path be compared
                    // against the same canonical prefix.
                    string baseFolder = Path.GetFullPath(OnPremDatabaseUpdateFolder);
                    // Ending the prefix with a separator stops a sibling folder from passing the
                    // check: for base ...\data, an entry resolving to ...\data2\x does not start
                    // with ...\data\ and is rejected.
                    string basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;

                    // Entries are written one at a time in archive order, so an exception part-way
                    // returns -2 with the earlier files already replaced.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Path.GetFullPath collapses any .. segments in the entry name, so for an
                        // entry ../VERSION the result lies in the parent of the data folder, the
                        // check below throws, and the whole extraction returns -2.
                        string destinationPath = Path.GetFullPath(Path.Combine(baseFolder, entry.FullName));
                        if (!destinationPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Archive entry lies outside the database folder: " + entry.FullName);

                        // Entries may name nested paths such as sub/a.xml, so each entry's own
                        // folder is created on demand rather than only the base folder.
                        string actualFolder = Path.GetDirectoryName(destinationPath);

                        if (!Directory.Exists(actualFolder))
                        {
                            Directory.CreateDirectory(actualFolder);
                        }

                        // Directory entries have an empty Name (their FullName ends in a slash),
                        // so for them only the folder above is created; file entries overwrite any
                        // existing copy.
                        if (!string.IsNullOrEmpty(entry.Name))
                            entry.ExtractToFile(destinationPath, true);
                    }
                }
                // 0 is the only success code; ProcessUpdateArchive maps every other value to
                // DbUpdateResult.Error.
                return 0;
            }
            catch
            { return -2; }
        }

        /// <summary>
        /// Try to extract from the provided update file the "VERSION" file and compare it with the local database version.
        /// If the version provided is more recent than the current one installed, replace the obsolete files with the ones on the update archive.
        /// </summary>
        public static DbUpdateResult ProcessUpdateArchive(string fname, out string errorMessage)
        {
            // Assigned first because an out parameter must be set on every path; it stays empty
            // unless the catch below runs.
            errorMessage = "";
            try
            {
                // A null here covers an unreadable file as well as a missing VERSION or
                // devices.xml, all reported as FileError. The archive is opened a second time just
                // below to read the version again.
                if (GetZipDatabaseVersion(fname) != null)
                {
                    // new Version throws on text it cannot parse, for example an empty VERSION
                    // file; the catch below turns that into DbUpdateResult.Exception.
                    var actualVersion = new Version(GetCurrentDatabaseVersion());
                    // Version compares component by component as numbers, so 1.2.10 is newer than
                    // 1.2.9; an equal or lower version returns AlreadyUptoDate without touching
                    // any file.
                    if (new Version(GetZipDatabaseVersion(fname)) > actualVersion)
                    {
                        if (RunExtraction(fname) == 0)
                            return DbUpdateResult.Successful;
                        else
                            return DbUpdateResult.Error;
                    }
                    else
                        return DbUpdateResult.AlreadyUptoDate;
                }
                else
                    return DbUpdateResult.FileError;
            }
            catch (Exception ex)
            {
                // An Exception occurred while processing the update file! Forward the exception message via an argument...
                errorMessage = "Exception while opening the update file. Exception:" + ex.ToString();
                // The message carries the whole exception text, stack trace included, because
                // ToString is used rather than Message.
                return DbUpdateResult.Exception;
            }
        }
    }

    /// <summary>
    /// Enumerate indicating what is the update status provided by: <see cref="OnPremDatabaseImporter.ProcessUpdateArchive(string, out string)"/>
    /// </summary>
    public enum DbUpdateResult
    {
        /// <summary>
        /// No action performed.
        /// </summary>
        Unknown,
        /// <summary>
        /// No update was required, as the version in the update archive is the same or an earlier version than the one already installed.
        /// </summary>
        AlreadyUptoDate,
        /// <summary>
        /// The update was successful.
        /// </summary>
        Successful,
        /// <summary>
        /// An error happened while updating the files.
        /// </summary>
        Error,
        /// <summary>
        /// An exception occurred while processing the update file, for example an unreadable version number.
        /// </summary>
        Exception,
        /// <summary>
        /// The provided file could not be read as an update archive or lacks the version or devices file.
        /// </summary>
        FileError,
        /// <summary>
        /// The update archive belongs to another product family.
        /// </summary>
        OtherFamily,
        /// <summary>
        /// Only a part of the update archive could be imported.
        /// </summary>
        UpdateSucessPartialImported,
        /// <summary>
        /// The update archive holds more than one candidate file.
        /// </summary>
        MultipleFilesError,
        /// <summary>
        /// The online service holds a newer database and handed it over.
        /// </summary>
        UpdateAvailable,

        // Names the callers in 026, 032 and 035 use (the last ones as DatabaseUpdateResult).
        NotUpdated = AlreadyUptoDate,
        /// <summary>
        /// Each alias shares the value of the member it names, so a switch can carry only one label
        /// per value, and ToString on such a value may return any of the equal names.
        /// </summary>
        UpToDate = AlreadyUptoDate,
        AlreadyUpToDate = AlreadyUptoDate,
        Updated = Successful,
        UpdateSucessAllImported = Successful,
        WriteError = Error,
        UpdateFail = Error,
        UpdateError = Error,
        FileCorrupted = Exception,
        FileDoesntExist = FileError,
        NoFileError = FileError,
        Available = UpdateAvailable,
        UpdateFetched = UpdateAvailable,
        /// <summary>
        /// Updated and UpdateSucessAllImported equal Successful, while UpdatedSuccess and OK equal
        /// UpdateAvailable, so these two groups never compare equal to each other.
        /// </summary>
        UpdatedSuccess = UpdateAvailable,
        OK = UpdateAvailable
    };
}
