using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace VtxUtils
{
    /// <summary>
    /// Tells whether this is the only running instance of a program, across processes: the first
    /// instance holds a loopback port derived from the name, and a later one asks it through that
    /// port to bring its window up.
    /// </summary>
    public class SingleProgramInstance : IDisposable
    {
        private readonly int _port;
        private TcpListener _listener;

        public SingleProgramInstance(string name)
        {
            int hash = 17;
            foreach (char c in name)
            {
                hash = unchecked(hash * 31 + c);
            }
            _port = 49152 + (hash & 0x7FFFFFFF) % 16000;

            try
            {
                _listener = new TcpListener(IPAddress.Loopback, _port);
                _listener.ExclusiveAddressUse = true;
                _listener.Start();
                Thread thread = new Thread(Listen);
                thread.IsBackground = true;
                thread.Start();
            }
            catch (SocketException)
            {
                _listener = null;
            }
        }

        public bool IsSingleInstance
        {
            get { return _listener != null; }
        }

        /// <summary>
        /// Asks the instance that runs already to bring its main window to the front.
        /// </summary>
        public void RaiseOtherProcess()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, _port);
                }
            }
            catch (SocketException)
            {
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        RaiseMainWindow();
                        // The caller closes first, so that the port is not held after it.
                        client.ReceiveTimeout = 2000;
                        client.GetStream().ReadByte();
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static void RaiseMainWindow()
        {
            if (Application.OpenForms.Count == 0)
            {
                return;
            }
            Form form = Application.OpenForms[0];
            form.BeginInvoke(new MethodInvoker(delegate
            {
                if (form.WindowState == FormWindowState.Minimized)
                {
                    form.WindowState = FormWindowState.Normal;
                }
                form.Activate();
                form.BringToFront();
            }));
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }
    }
}
