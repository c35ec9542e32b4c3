/*
 * Holds the settings for a network listener and exposes them through getter methods. A new
 * instance is cleared to no listen type, port 20002 and keep-alive on with idle 1, count 5 and
 * interval 1. setTcp switches it to TCP, and setTcpKeepAlive overrides the keep-alive timing.
 * isValid is true once a listen type other than none is set, and toString renders TCP or TLS
 * settings as a colon-separated string.
 */
using System;

namespace NORTAVIO
{
    public class ListenerParam
    {
        public const int ListenNone = 0;
        public const int ListenTcp = 1;
        public const int ListenTls = 2;

        /// <summary>
        /// Every getter reads from this field and every setter writes into it, with no range
        /// checks, so ports and timings are stored exactly as passed.
        /// </summary>
        internal Native_NORTAVIO_ListenerParam internalListenerParam;

        public ListenerParam()
        {
            clear();
        }
        
        public int listenType()
        {
            return internalListenerParam.m_listenType;
        }

        public String tcpIpAddress()
        {
            return internalListenerParam.m_tcpIpAddress;
        }

        public int tcpPort()
        {
            return internalListenerParam.m_tcpPort;
        }

        public bool isTcpKeepAlive()
        {
            return internalListenerParam.m_isTcpKeepAlive;
        }

        public int tcpKeepIdle()
        {
            return internalListenerParam.m_tcpKeepIdle;
        }

        public int tcpKeepCount()
        {
            return internalListenerParam.m_tcpKeepCount;
        }

        public int tcpKeepInterval()
        {
            return internalListenerParam.m_tcpKeepInterval;
        }



        /// <summary>
        /// The IP address is not reset here, so an address set earlier survives a clear.
        /// </summary>
        public void clear()
        {
            internalListenerParam.m_listenType = ListenNone;
            internalListenerParam.m_tcpPort = 20002;
            internalListenerParam.m_isTcpKeepAlive = true;
            internalListenerParam.m_tcpKeepIdle = 1;
            internalListenerParam.m_tcpKeepCount = 5;
            internalListenerParam.m_tcpKeepInterval = 1;
        }

        /// <summary>
        /// Only the listen type is checked, so a TCP listener on port 0 still counts as valid.
        /// </summary>
        public bool isValid()
        {
            return internalListenerParam.m_listenType != ListenNone;
        }

        public static ListenerParam createTcpListenerParam(int port, String ipAddr = "0.0.0.0", bool keepAlive = true)
        {
            ListenerParam param = new ListenerParam();
            param.setTcp(port, ipAddr, keepAlive);
            return param;
        }

        /// <summary>
        /// Keep-alive timings are left untouched here, so values from setTcpKeepAlive persist;
        /// passing false only hides them from toString.
        /// </summary>
        public void setTcp(int port, String ipAddr = "0.0.0.0", bool keepAlive = true)
        {
            internalListenerParam.m_listenType = ListenTcp;
            internalListenerParam.m_tcpPort = port;
            internalListenerParam.m_tcpIpAddress = ipAddr;
            internalListenerParam.m_isTcpKeepAlive = keepAlive;
        }

        /// <summary>
        /// This also turns keep-alive on, even if setTcp turned it off.
        /// </summary>
        public void setTcpKeepAlive(int idle, int count, int interval)
        {
            internalListenerParam.m_isTcpKeepAlive = true;
            internalListenerParam.m_tcpKeepIdle = idle;
            internalListenerParam.m_tcpKeepCount = count;
            internalListenerParam.m_tcpKeepInterval = interval;
        }

        /// <summary>
        /// With defaults after setTcp(20002) this gives
        /// "TCP:Port=20002:KeepAlive=1:KeepIdle=1:KeepCount=5:KeepInterval=1". The IP address is
        /// not included, and ListenNone or any unknown type yields an empty string.
        /// </summary>
        public String toString()
        {
            String str = "";
            switch (internalListenerParam.m_listenType)
            {
                case ListenTcp:
                    str = "TCP:Port=" + internalListenerParam.m_tcpPort.ToString() + ":KeepAlive=" + (internalListenerParam.m_isTcpKeepAlive ? "1" : "0");
                    if (internalListenerParam.m_isTcpKeepAlive)
                    {
                        str += ":KeepIdle=" + internalListenerParam.m_tcpKeepIdle.ToString() +
                                 ":KeepCount=" + internalListenerParam.m_tcpKeepCount.ToString() +
                                 ":KeepInterval=" + internalListenerParam.m_tcpKeepInterval.ToString();
                    }
                    break;

                // No setter in this class sets ListenTls; this branch formats the same fields with
                // a TLS prefix.
                case ListenTls:
                    str = "TLS:Port=" + internalListenerParam.m_tcpPort.ToString() + ":KeepAlive=" + (internalListenerParam.m_isTcpKeepAlive ? "1" : "0");
                    if (internalListenerParam.m_isTcpKeepAlive)
                    {
                        str += ":KeepIdle=" + internalListenerParam.m_tcpKeepIdle.ToString() +
                                 ":KeepCount=" + internalListenerParam.m_tcpKeepCount.ToString() +
                                 ":KeepInterval=" + internalListenerParam.m_tcpKeepInterval.ToString();
                    }
                    break;
            }
            return str;
        }

        /// <summary>
        /// Delegating keeps string conversion and the lowercase method in agreement.
        /// </summary>
        public override string ToString()
        {
            return toString();
        }
    }
}
