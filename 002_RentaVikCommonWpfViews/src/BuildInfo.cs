using System;
using System.IO;
using System.Reflection;

namespace BuildInformation
{
    /// <summary>
    /// Where and when this build was made: the git commit that the SDK appends to the informational
    /// version ("1.0.0+&lt;commit&gt;"), and the time the assembly was written.
    /// </summary>
    public static class BuildInfo
    {
        private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;

        public static string GitVersion
        {
            get
            {
                string version = Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
                int plus = version.IndexOf('+');
                return plus < 0 ? version : version.Substring(plus + 1);
            }
        }

        public static string BuildTimestamp => File.GetLastWriteTime(Assembly.Location).ToString("yyyy-MM-dd HH:mm:ss");
    }
}
