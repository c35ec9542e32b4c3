namespace NORTAVIO
{
    /// <summary>
    /// Class step by step the log parameters. Invoke API NORTAVIO activateTraceLog().
    /// Please retain the instance referenced in API-NORTAVIO as long as tracing is to be active.
    /// This object must not be changed during tracing.
    /// </summary>
    public class TraceLogParameter
    {
        /// <summary>
        /// Member containing the Log parameters.
        /// </summary>
        internal Native_NORTAVIO_TraceLogParameter internalTraceLogParameter;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public TraceLogParameter()
        {
            // Starts from the state the native clear sets rather than the zeroed field.
            clear();
        }

        /// <summary>
        /// Enable Logging to the console(stdio)
        /// </summary>
        public void setLogToConsole()
        {
            // Only clear() turns this back off.
            internalTraceLogParameter.m_logToConsole = true;
        }

        /// <summary>
        /// Enable logging to a file.
        /// </summary>
        /// <param name="path">Target could be the name of a file or an absolute file path.
        /// Please provide full read and write access for the path.
        /// It is possible to use a prefix to address the id of a thread. The name will be
        /// "prefix.id". The prefix could also be an absolute path. The parameter file
        /// needs to provide access for the path too (i.e. android: "data/data/com.example.logging/log-file.txt",
        /// with "com.example.logging" as application id)
        /// </param>
        public void setLogToFile(string path)
        {
            // A null or empty path turns file logging off, yet the path is still stored.
            internalTraceLogParameter.m_logToFile = (false == string.IsNullOrEmpty(path));
            internalTraceLogParameter.m_logPath = path;
        }

        /// <summary>
        /// Enable logging to a remote UDP port.
        /// </summary>
        /// <param name="ipAddress">Remote IP address, broadcast or multicast addresses can also be used</param>
        /// <param name="port">Remote port number (UDP).</param>
        public void setLogToUdp(string ipAddress, int port)
        {
            // UDP logging is on only for a non-empty address and a port from 1 to 65535, so port 0
            // or 70000 leaves it off; address and port are stored either way.
            internalTraceLogParameter.m_logToUdp = (false == string.IsNullOrEmpty(ipAddress)) && (port > 0) && (port <= 65535);
            internalTraceLogParameter.m_logUdpAddress = ipAddress;
            internalTraceLogParameter.m_logUdpPort = port;
        }
        /// <summary>
        /// Enable logging to the android logcat by native Android API calls (Only Android API 24 or newer)
        /// </summary>
        public void setLogToAndroidLogCat()
        {
            internalTraceLogParameter.m_logToAndroidLogCat = true;
        }


        /// <summary>
        /// Log NORTAVIO API and Scan Engine
        /// </summary>
        /// <param name="communication">true = Log packet communications, false = Do not Log packet communication</param>
        /// <param name="manager">true = Log of control commands, false = Do not log of control commands</param>
        /// <param name="error">true = Log plausibility checks, false false = Do not log plausibility checks</param>
        public void setLogFeisp(bool communication, bool manager, bool error)
        {
            // The FEISP category is switched on even when all three flags are false.
            internalTraceLogParameter.m_logFeisp = true;
            internalTraceLogParameter.m_logFeispCommunication = communication;
            internalTraceLogParameter.m_logFeispManager = manager;
            internalTraceLogParameter.m_logFeispError = error;
        }

        /// <summary>
        /// Log parameter for NORTAVIO API and Scan Engine 
        /// </summary>
        /// <param name="trace">true = activate log function, false = deactivate log function</param>
        /// <param name="error">true = Log of active error states, false = Do not log active error states</param>
        public void setLogNortavio(bool trace, bool error)
        {
            // The NORTAVIO category is switched on even when trace and error are both false.
            internalTraceLogParameter.m_logNortavio = true;
            internalTraceLogParameter.m_logNortavioTrace = trace;
            internalTraceLogParameter.m_logNortavioError = error;
        }

        /// <summary>
        /// Clear all parameters.
        /// </summary>
        public void clear()
        {
            // The structure is passed by ref so the native call resets it in place, turning off
            // every output and category.
            NativeMethods.nortavio_TraceLogParameter_clear(ref internalTraceLogParameter);
        }
    }

}
