/*
 * Launches a fixed set of local services from a base directory and watches them. The constructor
 * resolves their paths against that directory, places the log in the user's Documents folder,
 * turns logging on only if a marker file exists, and throws FileNotFoundException if a mandatory
 * target is missing. Start opens the shared log writer, starts every service, waits, and then
 * checks their health. The first failed check stops everything. Stop kills all processes and
 * closes the writer. GetVersion reads single lines from version files under the base directory.
 */
using System;
using System.IO;

namespace onprem_runner
{
    public class ServiceRunner
    {
        private string _basePath;
        private string _logFile;
        private bool _logEnabled;
        private StreamWriter _logStream;

        public string GetUrl()
        {
            return _base_url;
        }

        /// <summary>
        /// Each service listens on its own local port. The first four entries are mandatory; an
        /// executable given as a bare name, such as dotnet, is left unresolved by
        /// ResolveAbsolutePath.
        /// </summary>
        Service[] _services = new Service[]
                {
                    new Service("dotnet", "evvito\\evvito.dll", " --server.urls=http://localhost:5001/ onprem=True", true),
                    new Service("dotnet", "ddstoreapi\\DDStoreApi.dll", " --server.urls=http://localhost:5002/ onprem=True", true),
                    new Service("dotnet", "ledmodulestoreapi\\LedModuleStoreApi.dll", " --urls=http://localhost:5003/ onprem=True", true),
                    new Service("ddf2ffconverter\\python.exe", "ddf2ffconverter\\ddf2ffconverter\\application.py", " localhost 5005", true),
                    new Service("dotnet", "t4ttranslation\\EldeLix.dll", " --urls=http://localhost:5006/ onprem=True", false),
                    new Service("t4tfe\\t4tfe-local.exe", "", "", false),
                };

        /// <summary>
        /// Address of the first service in the list, returned by GetUrl.
        /// </summary>
        private string _base_url = "http://localhost:5001";

        public ServiceRunner(string basePath = null)
        {
            _basePath = basePath;
            if (String.IsNullOrWhiteSpace(_basePath))
                _basePath = AppDomain.CurrentDomain.BaseDirectory;

            // Must run before validate_path, because the existence checks need absolute paths and
            // would otherwise resolve against the current directory.
            ResolveAbsolutePath(_basePath, _services);
            _logFile = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + "\\famonprem.log";
            _logEnabled = EnableLogging(_basePath);
            validate_path();
        }

        private void ResolveAbsolutePath(string basePath, Service[] services)
        {
            for (int i = 0; i < services.Length; i++)
            {
                // Only an executable containing a backslash is treated as relative to the base
                // path; a bare name stays unchanged.
                if (services[i].Executable.Contains("\\"))
                    services[i].Executable = Path.Combine(basePath, services[i].Executable);
                if (!String.IsNullOrWhiteSpace(services[i].DllOrScript))
                    services[i].DllOrScript = Path.Combine(basePath, services[i].DllOrScript);
            }
        }

        public string GetVersion(string versionType)
        {
            // Matching ignores case, so "FopDetails" reads the second line of VERSION; unknown
            // keys fall back to the first line of that file.
            switch (versionType.ToLower())
            {
                case "ddstore": return GetVersion(Path.Combine(_basePath, "data\\VERSION"), 0);
                case "famonprem": return GetVersion(Path.Combine(_basePath, "VERSION"), 0);
                case "fopdetails": return GetVersion(Path.Combine(_basePath, "VERSION"), 1);
                default: return GetVersion(Path.Combine(_basePath, "VERSION"), 0);
            }
        }

        private string GetVersion(string versionFileName, int lineNo)
        {
            try
            {
                string[] version = File.ReadAllLines(versionFileName);
                // A missing file and a file with too few lines both end in the fallback text.
                return version[lineNo];
            }
            catch
            {
                return "Version not found";
            }
        }

        public bool ServiceStatus()
        {
            try
            {
                // The first failing service stops all of them, healthy ones included.
                foreach (Service s in _services)
                {
                    if (!s.CheckProcess())
                    {
                        Stop();
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Never returns false: a failure is reported only by the exception, whose message shows an
        /// empty path for services checked by their executable.
        /// </summary>
        private bool validate_path()
        {
            foreach (Service s in _services)
            {
                if (!s.ValidatePath())
                    throw new FileNotFoundException("Error: Missing dll or script: " + s.DllOrScript );
            }
            return true;
        }

        public bool Start()
        {
            if (_logEnabled)
                _logStream = new StreamWriter(_logFile);

            foreach (Service s in _services)
            {
                s.StartProcess(_logStream);
            }
            //Let all the services start
            System.Threading.Thread.Sleep(5000);
            return ServiceStatus();
        }

        public bool Stop()
        {
            try
            {
                bool result = true;

                foreach (Service s in _services)
                {
                    // KillProcess is evaluated first so every service is still killed after an
                    // earlier failure.
                    result = s.KillProcess() && result;
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // The stream is closed after the kills; output that still arrives from a killed
                // process is dropped by its handler.
                if (_logEnabled)
                {
                    _logStream?.Close();
                    _logStream = null;
                }
            }
        }

        private bool EnableLogging(string basePath)
        {
            // The marker path is built by plain concatenation, so basePath must end with a
            // directory separator.
            return File.Exists(basePath + "enable.log");
        }
    }
}
