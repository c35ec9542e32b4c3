// Part of the serial device stand-ins (stubs/combox, stubs/calvarix; not the devices themselves):
// a Linux pseudo-terminal in raw mode whose slave is linked as ./COMn, so that the project's
// `new SerialPort("COMn")` opens it as if it were the device's port.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SerialStubs
{
    internal sealed class PseudoTerminal : IDisposable
    {
        const int O_RDWR = 2, O_NOCTTY = 0x100, TCSANOW = 0, POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, nint len);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint nfds, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);

        readonly int master, slave;
        readonly object writeLock = new object();

        /// <summary>The link that the clients open (./COMn for a bare port name).</summary>
        public string LinkPath { get; }

        public PseudoTerminal(string portName)
        {
            LinkPath = Path.GetFullPath(portName);
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("posix_openpt failed, errno " + Marshal.GetLastWin32Error());
            var name = new byte[128];
            if (ptsname_r(master, name, name.Length) != 0)
                throw new IOException("ptsname_r failed, errno " + Marshal.GetLastWin32Error());
            string slavePath = System.Text.Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));

            // The slave stays open here too, so a client closing the port does not hang up the
            // master, and it is put in raw mode (no echo, no line editing, no CR/LF mapping).
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            if (slave < 0)
                throw new IOException("open " + slavePath + " failed, errno " + Marshal.GetLastWin32Error());
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, TCSANOW, termios);

            if (new FileInfo(LinkPath).LinkTarget != null)
                File.Delete(LinkPath);      // a link left by an emulator that was killed
            try
            {
                File.CreateSymbolicLink(LinkPath, slavePath);
            }
            catch
            {
                close(slave);
                close(master);
                throw;
            }
        }

        /// <summary>Reads what the client sent; 0 when nothing came within timeoutMs.</summary>
        public int Read(byte[] buffer, int timeoutMs)
        {
            var pfd = new PollFd { fd = master, events = POLLIN };
            if (poll(ref pfd, 1, timeoutMs) <= 0 || (pfd.revents & POLLIN) == 0)
                return 0;
            var n = read(master, buffer, buffer.Length);
            return n > 0 ? (int)n : 0;
        }

        public void Write(byte[] data)
        {
            lock (writeLock)
                write(master, data, data.Length);
        }

        public void Dispose()
        {
            try { File.Delete(LinkPath); } catch (IOException) { }
            close(slave);
            close(master);
        }
    }
}
