using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using TelroRel.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroRel.Tests
{
    /// <summary>
    /// The app started in the host, with its data folder in a temporary directory.
    /// </summary>
    public class Phone : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "telrorel-" + Guid.NewGuid().ToString("N"));
        public Screen Screen;
        public string Text;

        public Phone(string url = null, string token = null, bool iOS = false)
        {
            Directory.CreateDirectory(Data);
            if (token != null)
                File.WriteAllText(Path.Combine(Data, "token.txt"), token);
            Screen = new Screen(url ?? "http://127.0.0.1:" + FreePort() + "/", Data, iOS);
            Text = Screen.Output();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the commands one after another; Text holds what the last one showed.
        /// </summary>
        public string Do(params string[] commands)
        {
            foreach (var command in commands)
                Text = Screen.Execute(command);
            return Text;
        }

        public void Dispose()
        {
            Screen.Dispose();
            Directory.Delete(Data, true);
        }
    }
}
