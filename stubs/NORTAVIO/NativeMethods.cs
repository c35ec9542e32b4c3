// Stand-in for the NFC reader SDK's managed API (NORTAVIO): the native structures and entry points
// that 008's own files use. The SDK's native library can't be had, so the entry points run here.
using System.Runtime.InteropServices;

namespace NORTAVIO
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct Native_NORTAVIO_TraceLogParameter
    {
        public bool m_logToConsole;
        public bool m_logToFile;
        public string m_logPath;
        public bool m_logToUdp;
        public string m_logUdpAddress;
        public int m_logUdpPort;
        public bool m_logToAndroidLogCat;
        public bool m_logFeisp;
        public bool m_logFeispCommunication;
        public bool m_logFeispManager;
        public bool m_logFeispError;
        public bool m_logNortavio;
        public bool m_logNortavioTrace;
        public bool m_logNortavioError;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Native_NORTAVIO_ReaderIdentificationLayout
    {
        public uint m_layoutConfiguration;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Native_NORTAVIO_ListenerParam
    {
        public int m_listenType;
        public string m_tcpIpAddress;
        public int m_tcpPort;
        public bool m_isTcpKeepAlive;
        public int m_tcpKeepIdle;
        public int m_tcpKeepCount;
        public int m_tcpKeepInterval;
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// Turns every log output and category off and forgets the path and UDP target.
        /// </summary>
        internal static void nortavio_TraceLogParameter_clear(ref Native_NORTAVIO_TraceLogParameter param)
        {
            param = new Native_NORTAVIO_TraceLogParameter();
        }
    }
}
