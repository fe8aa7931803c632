using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using nonlinear.wcfrawdatareaderservice;

namespace WcfRawDataReaderClient
{
    public class RemoteServerFaileToStartException : Exception
    {
        public RemoteServerFaileToStartException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Starts a reader server in a separate process and connects to it.
    /// </summary>
    internal static class RemoteServer
    {
        private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Starts the server at servicePath on a free loopback port, with the address, the file, the
        /// parameters in base 64 and the additional arguments on its command line. The server
        /// writes its address once it listens, and ends when its standard input closes, which the
        /// client does when it closes. Returns null when the server does not come up.
        /// </summary>
        public static RemoteSideReaderClient Start(string filename, byte[] parameters, string servicePath, string additionalCommandLineArguments)
        {
            var address = "net.tcp://127.0.0.1:" + FreePort() + "/RemoteSideReader";
            var startInfo = new ProcessStartInfo(
                servicePath,
                string.Format("\"{0}\" \"{1}\" \"{2}\" {3}", address, filename, Convert.ToBase64String(parameters ?? new byte[0]), additionalCommandLineArguments))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            Process server;
            try
            {
                server = Process.Start(startInfo);
            }
            catch (Win32Exception)
            {
                return null;
            }

            var listening = server.StandardOutput.ReadLineAsync();
            if (!listening.Wait(StartTimeout) || listening.Result != address)
            {
                try
                {
                    server.Kill();
                }
                catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
                {
                    // It has already ended.
                }
                return null;
            }

            var client = new RemoteSideReaderClient(new NetTcpBinding(SecurityMode.None), new EndpointAddress(address));
            ((ICommunicationObject)client).Closed += (sender, e) => server.StandardInput.Close();
            return client;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
