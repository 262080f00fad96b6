using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DalbeMex.Cli.Tests
{
    /// <summary>
    /// A real pyftpdlib server on a free loopback port over a folder, anonymous and read-only;
    /// with a certificate and key it runs ftps_server.py for explicit FTPS.
    /// </summary>
    internal sealed class FtpServer : IDisposable
    {
        private readonly Process m_process;

        public FtpServer(string rootPath, string certificatePath = null, string keyPath = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var startInfo = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true };
            var arguments = certificatePath == null
                ? new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", Port.ToString(), "-d", rootPath }
                : new[] { Path.Combine(AppContext.BaseDirectory, "ftps_server.py"), Port.ToString(), rootPath, certificatePath, keyPath };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            m_process = Process.Start(startInfo);
            // The server logs every command; reading its log keeps the pipe from filling up.
            m_process.BeginErrorReadLine();
            _WaitUntilListening();
        }

        public int Port { get; }

        public void Dispose()
        {
            m_process.Kill();
            m_process.Dispose();
        }

        private void _WaitUntilListening()
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                    {
                        return;
                    }
                }
                catch (SocketException) when (attempt < 100 && !m_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
