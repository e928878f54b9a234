// Part of the device stand-in: a pseudo-terminal made through the C library, its slave side in
// raw mode and linked at a /dev/ttyUSB<n> path, so that the program opens it as a serial port.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DeviceSimulator
{
    /// <summary>
    /// Unlike a real USB serial adapter, the port path is a symbolic link to the slave of a
    /// pseudo-terminal. A baud rate or other line setting the program puts on the port therefore
    /// neither limits nor alters the bytes, which pass in raw mode.
    /// </summary>
    sealed class Pty : IDisposable
    {
        [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int actions, byte[] termios);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int poll(short[] fds, uint count, int timeout);
        [DllImport("libc", SetLastError = true)] static extern int symlink(string target, string link);
        [DllImport("libc")] static extern int unlink(string path);

        const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
        readonly int master, slave;
        readonly string link;

        public Pty(string linkPath)
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
            // Kept open, so that the master stays readable while the program closes its port.
            slave = open(slaveName, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            link = linkPath;
            unlink(link);
            if (symlink(slaveName, link) != 0)
                throw new IOException("Cannot link " + link + " to " + slaveName + ": errno " + Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Waits up to timeout milliseconds for input; returns what came, or an empty array.
        /// </summary>
        public byte[] Read(int timeout)
        {
            short[] fds = { (short)(master & 0xFFFF), (short)(master >> 16), POLLIN, 0 };
            if (poll(fds, 1, timeout) <= 0)
                return new byte[0];
            byte[] buffer = new byte[4096];
            int count = (int)read(master, buffer, (IntPtr)buffer.Length);
            if (count <= 0)
                return new byte[0];
            Array.Resize(ref buffer, count);
            return buffer;
        }

        public void Write(byte[] data)
        {
            int offset = 0;
            while (offset < data.Length)
            {
                byte[] rest = new byte[data.Length - offset];
                Array.Copy(data, offset, rest, 0, rest.Length);
                int written = (int)write(master, rest, (IntPtr)rest.Length);
                if (written <= 0)
                    throw new IOException("Write to the pseudo-terminal failed: errno " + Marshal.GetLastWin32Error());
                offset += written;
            }
        }

        public void Dispose()
        {
            unlink(link);
            close(slave);
            close(master);
        }
    }
}
