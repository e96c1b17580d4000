// STAND-IN plumbing for the display: a pseudo-terminal whose slave side is given a name that
// SerialPort.GetPortNames() lists under Mono (a link such as /dev/ttyUSB90).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace VfdDisplay
{
    public sealed class Pty : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int master, slave;
        readonly Thread reader;
        volatile bool disposed;

        public string PortName { get; private set; }

        /// <summary>Bytes that the program wrote to the port, as they arrive.</summary>
        public event Action<byte[]> Received;

        public Pty(string portName)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // One descriptor of the slave stays open here, so that reading the master goes on
            // after the program closes its port.
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            File.Delete(portName);
            if (symlink(slavePath, portName) != 0)
                throw new IOException("Cannot link " + portName + ": errno " + Marshal.GetLastWin32Error());
            PortName = portName;
            reader = new Thread(Read) { IsBackground = true };
            reader.Start();
        }

        void Read()
        {
            byte[] buffer = new byte[4096];
            while (true)
            {
                long n = (long)read(master, buffer, (IntPtr)buffer.Length);
                if (n <= 0 || disposed) return;
                byte[] data = new byte[n];
                Array.Copy(buffer, data, n);
                if (Received != null) Received(data);
            }
        }

        public void Write(byte[] data)
        {
            if (!disposed) write(master, data, (IntPtr)data.Length);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            File.Delete(PortName);
            close(slave);
            close(master);
        }
    }
}
