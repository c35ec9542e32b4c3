/*
 * Supplies the data an about pane shows: visibility, application and component versions,
 * operating-system and .NET details, the current user, and paths to bundled RTF documents. The
 * constructor fixes the four document paths, hides the pane and stores itself in the static
 * instance. It then starts a background fetch whose result reaches bindings later through
 * PropertyChanged. Most other values are computed again on every getter call, from the entry
 * assembly, the registry, the environment or the importers. ShowAboutPane, HideAboutPane and the
 * close command only toggle IsAboutPaneVisible.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Reflection;
using System.IO;
using System.Windows;
using RentaVik.Importers;
using RentaVik.CommonHw;
using System.Threading.Tasks;
using System.Net.Http;
using Microsoft.Win32;

namespace RentaVik.CommonWpf.Views
{
    public class AboutPaneVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently created view model.
        /// </summary>
        public static AboutPaneVM instance;

        private bool _IsAboutPaneVisible;
        private string _CloudComponentsVersion;
        private ICommand _CloseAboutCommand;

        private bool _IsDebugTextVisible;

        private string _eulaFilePath;
        private string _thirdPartyFilePath;
        private string _privatePolicFilePath;
        private string _releaseNoteFilePath;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing while no handler is attached, so the setters can run in the constructor
        /// before any binding exists.
        /// </summary>
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        public bool IsAboutPaneVisible
        {
            get { return _IsAboutPaneVisible; }
            set { _IsAboutPaneVisible = value; OnPropertyChanged("IsAboutPaneVisible"); }
        }
        public string CloudComponentsVersion
        {
            get { return _CloudComponentsVersion; }
            set { _CloudComponentsVersion = value; OnPropertyChanged("CloudComponentsVersion"); }
        }

        /// <summary>
        /// The document paths are computed first so their getters have values from the start.
        /// CloudComponentsVersion shows "..." until the background request in GetCloudComponents
        /// replaces it.
        /// </summary>
        public AboutPaneVM()
        {
            EulaView();
            ThirdPartyView();
            PrivatePolicyView();
            ReleaseNoteView();

            IsAboutPaneVisible = false;
            instance = this;

            CloudComponentsVersion = "...";

            GetCloudComponents();
        }

        /// <summary>
        /// For debugging only...
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void showDebugText()
        {
            // Because of the Conditional attribute, calls to this method are removed unless DEBUG
            // is defined, so in other builds it never sets IsDebugTextVisible.
            IsDebugTextVisible = true;
        }

        public void ShowAboutPane()
        {
            IsAboutPaneVisible = true;
        }
        /// <summary>
        /// Runs the HTTP request on a task so the constructor does not wait for it. On a 200
        /// response, the body with every double quote removed becomes CloudComponentsVersion; a
        /// body of "4.2" in quotes becomes 4.2. Any other status, or an exception inside the task,
        /// leaves the placeholder in place.
        /// </summary>
        public void GetCloudComponents()
        {
            Task task = new Task(() =>
            {
                HttpClient client = new HttpClient();
                // Result blocks the task's thread, not the caller's, until the response arrives.
                HttpResponseMessage resp = client.GetAsync("https://www.vendor.example/ddstore/api/v1/version/db").Result;
                if (resp != null && resp.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    string vers = resp.Content.ReadAsStringAsync().Result;
                    CloudComponentsVersion = vers.Replace("\"", "");
                }
            });
            task.Start();
        }
        public void HideAboutPane()
        {
            IsAboutPaneVisible = false;
        }
        // close command to hide the about pane
        public ICommand CloseAboutCommand
        {
            get
            {
                // Created on first read and reused afterwards; the setter can replace it.
                if (_CloseAboutCommand == null)
                {
                    _CloseAboutCommand = new EasyCommand(o => { HideAboutPane(); });
                }
                return _CloseAboutCommand;
            }
            set { _CloseAboutCommand = value; }
        }
        public string SoftwareVersion
        {
            get 
            {
                // main Versions string property. Returns the version number of the entry assembly.
                return Assembly.GetEntryAssembly().GetName().Version.ToString();        
            }
        }        
        public string HomepageLink
        {
            get { return "https://www.vendor.example/product"; }
        }
        /// <summary>
        /// Takes the text of the first AssemblyCopyrightAttribute on the entry assembly. Returns an
        /// empty string when there is no entry assembly or no such attribute.
        /// </summary>
        public string SoftwareCopyright
        {
            get
            {
                string copyRight = string.Empty;
                Assembly currentAssembly = Assembly.GetEntryAssembly();
                if (currentAssembly != null)
                {
                    var cpAttribute = currentAssembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                    if (cpAttribute != null && cpAttribute.Length > 0)
                        copyRight = ((AssemblyCopyrightAttribute)cpAttribute[0]).Copyright;
                }
                return copyRight;
            }
        }
        /// <summary>
        /// Asks InterfaceUtil on every read; nothing is cached.
        /// </summary>
        public string ObidDllVersion
        {
            get
            {
                return InterfaceUtil.GetObidDllVersion();
            }
        }

        /// <summary>
        /// A non-empty ProductName in the registry takes priority. Otherwise the name is derived
        /// from the platform and the version numbers in Environment.OSVersion.
        /// </summary>
        private string getOSInfo()
        {
            //Get Operating system information.
            string productName = (string)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion", "ProductName", null) ?? "");
            if (productName.Length > 0)
            {
                return productName;
            }

            OperatingSystem os = Environment.OSVersion;
            Version vs = os.Version;

            string operatingSystem = "";

            // In the Win32Windows family the minor number tells the releases apart; for example,
            // minor 90 maps to "Me".
            if (os.Platform == PlatformID.Win32Windows)
            {
                switch (vs.Minor)
                {
                    case 0:
                        operatingSystem = "95";
                        break;
                    case 10:
                        if (vs.Revision.ToString() == "2222A")
                            operatingSystem = "98SE";
                        else
                            operatingSystem = "98";
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                    default:
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // In the NT family the major number selects the release, and for majors 5 and 6
                // the minor refines it. For example, 6.1 gives "7", and any minor above 2 under
                // major 6 falls to "8.1". An unknown major leaves the string empty.
                switch (vs.Major)
                {
                    case 3:
                        operatingSystem = "NT 3.51";
                        break;
                    case 4:
                        operatingSystem = "NT 4.0";
                        break;
                    case 5:
                        if (vs.Minor == 0)
                            operatingSystem = "2000";
                        else
                            operatingSystem = "XP";
                        break;
                    case 6:
                        if (vs.Minor == 0)
                            operatingSystem = "Vista";
                        else if (vs.Minor == 1)
                            operatingSystem = "7";
                        else if (vs.Minor == 2)
                            operatingSystem = "8";
                        else
                            operatingSystem = "8.1";
                        break;
                    //Windows 10 has major version 10 
                    case 10:
                        operatingSystem = "10";
                        break;
                    default:
                        break;
                }
            }
            //Make sure we actually got something in our OS check
            //We don't want to just return " Service Pack 2"
            //That information is useless without the OS version.
            if (operatingSystem != "")
            {
                //Got something.  Let's prepend "Windows" and get more info.
                operatingSystem = "Windows " + operatingSystem;
                //See if there's a Service Pack installed.
                if (os.ServicePack != "")
                {
                    //Append it to the OS name.  i.e. "Windows XP Service Pack 3"
                    operatingSystem += " " + os.ServicePack;
                }
            }
            // Empty when neither the registry nor the version mapping matched. For example,
            // version 5.1 with service pack text "Service Pack 3" gives "Windows XP Service Pack
            // 3".
            return operatingSystem;
        }

        /// <summary>
        /// Builds major.minor.build.releaseId from the registry when the build, the ReleaseId and a
        /// positive major number are all present; major 10, minor 0, build 19045 and ReleaseId 2009
        /// give "10.0.19045.2009". Otherwise it returns Environment.OSVersion.Version as text.
        /// </summary>
        private string GetWindowsVersion()
        {
            // A missing major value becomes 0, which forces the fallback below. The minor value
            // goes through ToString, so its stored type does not matter, and a missing one becomes
            // "0".
            int majorVersion = (int)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", null) ?? default(int));
            string minorVersion = (Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMinorVersionNumber", null) ?? "0").ToString();
            string build = (string)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuild", null) ?? "");
            string releaseId = (string)(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows NT\\CurrentVersion", "ReleaseId", null) ?? "");
            if (build.Length > 0 && releaseId.Length > 0 && majorVersion > 0)
            {
                return $"{majorVersion}.{minorVersion}.{build}.{releaseId}";
            }
            return $"{Environment.OSVersion.Version.ToString()}";
        }

        public static string GetAllInstalledDotNetVersions()
        {
            string releaseValue = string.Empty;
            string subkeyName = string.Empty;
            string versionsList = string.Empty;
            // A failure outside the loop returns whatever was collected up to that point.
            try
            {
                //e.g: "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full";
                const string subkey = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
                var ndpKey = Registry.LocalMachine.OpenSubKey(subkey);

                if (ndpKey == null)
                    return string.Empty;
                else
                {
                    var subkeyList = ndpKey.GetSubKeyNames();
                    foreach (var s in subkeyList)
                    {
                        // An error while reading one subkey skips only that entry, and the loop
                        // goes on with the next one.
                        try
                        {
                            subkeyName = s;
                            var key = Registry.LocalMachine.OpenSubKey(subkey + "\\" + s);

                            if (key != null)
                            {
                                // Reset for each subkey so an earlier Version value does not carry
                                // over. Appending a null GetValue result adds nothing, which
                                // leaves the length at 0.
                                releaseValue = string.Empty;
                                releaseValue += key.GetValue("Version");

                                if (releaseValue.Length > 0)
                                    subkeyName = releaseValue;

                            }

                            // Removes every lowercase v in the text, not only a leading one.
                            subkeyName = subkeyName.Replace("v", string.Empty);

                            if (versionsList.Length > 0)
                                versionsList += ", ";
                            versionsList += subkeyName;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return versionsList;
        }

        /// <summary>
        /// Combines the readable name, the build string and the bitness into the form "name (
        /// build, 64-Bit )".
        /// </summary>
        public string WindowsVersion
        {
            get
            {

                var Bitnes = (Environment.Is64BitOperatingSystem) ? "64-Bit" : "32-Bit";
                var build_info = GetWindowsVersion();
                var system_ver = getOSInfo();

                return $"{system_ver} ( {build_info}, {Bitnes} )";
            }
        }

        public string InstalledDotNet
        {
            get
            {
                return GetAllInstalledDotNetVersions(); 
            }
        }

        public string User
        {
            get
            {
                // Formats the value as the user name followed by the domain in parentheses.
                return string.Format("{0} ({1})", Environment.UserName, Environment.UserDomainName);
            }
        }
        public string GitVersion
        {
            get 
            {
                // Produces "version (timestamp)" from the BuildInformation.BuildInfo values.
                return BuildInformation.BuildInfo.GitVersion + " (" + BuildInformation.BuildInfo.BuildTimestamp + ")"; 
            }
        }


        public bool IsDebugTextVisible
        {
            get { return _IsDebugTextVisible; }
            set { _IsDebugTextVisible = value; OnPropertyChanged("IsDebugTextVisible"); }
        }
        /// <summary>
        /// Read through the importer on every access.
        /// </summary>
        public string SimpleProgrammingToolDatabaseVersion
        {
            get
            {
                return EcgDatabaseImporter.GetCurrentDatabaseVersion();
            }
        }
        /// <summary>
        /// Each read creates a new ServiceRunner on the on-prem data folder plus a trailing
        /// backslash and asks it for the FamOnPrem version. The DdStore and Fop getters below do
        /// the same with their own keys.
        /// </summary>
        public string FamilyProgrammingDatabaseVersion
        {
            get
            {
                var runner = new onprem_runner.ServiceRunner(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder + "\\");
                return runner.GetVersion("FamOnPrem");
            }
        }
        public string DdStoreDatabaseVersion
        {
            get
            {
                var runner = new onprem_runner.ServiceRunner(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder + "\\");
                return runner.GetVersion("DDStore");
            }
        }
        public string FopDatabaseVersion
        {
            get
            {
                var runner = new onprem_runner.ServiceRunner(OnPremDatabaseImporter.OnPremDatabaseProgDataFolder + "\\");
                return runner.GetVersion("FopDetails");
            }
        }


        /// <summary>
        /// When the base directory ends with a separator, GetDirectoryName only drops that
        /// separator, so the path becomes base\Doc\file. ThirdPartyView, PrivatePolicyView and
        /// ReleaseNoteView follow the same steps with other file names.
        /// </summary>
        private void EulaView()
        {
            string docDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            docDir = Path.Combine(docDir, "Doc");
            _eulaFilePath = Path.Combine(docDir, "SYROVIO EULA English.rtf");
        }
        /// <summary>
        /// The setter ignores the assigned value, so a binding that writes back cannot change the
        /// path fixed in the constructor. The three path properties below behave the same way.
        /// </summary>
        public string EULAFilePath
        {
            get
            {
                return _eulaFilePath;
            }

            set
            {

            }
        }

        private void ThirdPartyView()
        {
            string docDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            docDir = Path.Combine(docDir, "Doc");
            _thirdPartyFilePath = Path.Combine(docDir, "OSS English.rtf");
        }
        public string ThirdPartyFilePath
        {
            get
            {
                return _thirdPartyFilePath;
            }

            set
            {

            }
        }

        private void PrivatePolicyView()
        {
            string docDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            docDir = Path.Combine(docDir, "Doc");
            _privatePolicFilePath = Path.Combine(docDir, "SYROVIO Data Privacy Policy.rtf");
        }
        public string PrivatePolicyFilePath
        {
            get
            {
                return _privatePolicFilePath;
            }

            set
            {

            }
        }

        private void ReleaseNoteView()
        {
            string docDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            docDir = Path.Combine(docDir, "Doc");
            _releaseNoteFilePath = Path.Combine(docDir, "Release Notes.rtf");
        }
        public string ReleaseNoteFilePath
        {
            get
            {
                return _releaseNoteFilePath;
            }

            set
            {

            }
        }           
    }
}
