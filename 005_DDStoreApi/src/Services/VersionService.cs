/*
 * Reports the API version from the executing assembly and the database version from the data
 * folder's VERSION file; both are read once at construction and cached. Clients pass their own
 * version to learn whether the server's database is newer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using DDStoreApi.Services.Contracts;

namespace DDStoreApi.Services
{
    public class VersionService : IVersionService
    {
        private IDataLocationService _dataLocationService;

        private string _dbVersion;
        private string _apiVersion;

        public VersionService(IDataLocationService dataLocationService)
        {
            _dataLocationService = dataLocationService;
            // Because the file is read here, a missing VERSION file makes construction throw.
            _dbVersion = ReadDbVersion();
            _apiVersion = ReadApiVersion();
        }

        private string ReadApiVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private string ReadDbVersion()
        {
            var version = System.IO.File.ReadAllText(_dataLocationService.GeDbVersionFileName);
            return version.Trim();
        }

        public string GetApiVersion()
        {
            return _apiVersion;
        }

        public string GetDatabaseVersion()
        {
            return _dbVersion;
        }

        public bool IsDbVersionHigher(string version)
        {
            return IsDbVersionHigher(version, _dbVersion);
        }

        public static bool IsDbVersionHigher(string clientVersionStr, string internalVersionStr)
        {
            // A client that sends no version is treated as needing the database.
            if (string.IsNullOrEmpty(clientVersionStr)) {
                return true;
            }

            // remove everything that is not desired for Version.
            clientVersionStr = Regex.Replace(clientVersionStr, @"[^0-9.]", "");
            // Only digits and dots survive, e.g. v1.2-beta becomes 1.2; System.Version then needs
            // at least major.minor, so a bare 5 or an empty result throws.
            var clientVersion = new Version(clientVersionStr);

            // remove everything that is not desired for Version.
            internalVersionStr = Regex.Replace(internalVersionStr, @"[^0-9.]", "");
            var internalVersion = new Version(internalVersionStr);

            // The comparison is numeric per component, so 1.10 counts as higher than 1.9.
            return (internalVersion > clientVersion);
        }
    }
}
