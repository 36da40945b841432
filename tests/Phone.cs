using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using TelroRel.Host;
using TelroRel.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroRel.Tests
{
    /// <summary>
    /// The app started in the host, with its data folder in a temporary directory, against the
    /// portal started on a free port (or against nothing).
    /// </summary>
    public class Phone : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "telrorel-" + Guid.NewGuid().ToString("N"));
        public Portal Portal;
        public TcpListener Other;
        public Screen Screen;
        public string Text;
        public string Reports = "";

        public Phone(bool server = false, string token = null, bool iOS = false)
        {
            Directory.CreateDirectory(Data);
            if (token != null)
                File.WriteAllText(Path.Combine(Data, "token.txt"), token);
            Portal = new Portal(FreePort()) { Log = line => Reports += line + "\n" };
            if (server)
                Portal.Start();
            Screen = new Screen(Portal.Url, Data, iOS);
            Text = Screen.Output();
        }

        /// <summary>
        /// Ends the app and starts it again on the same data folder.
        /// </summary>
        public Phone Restart(bool iOS = false)
        {
            Screen.Dispose();
            Screen = new Screen(Portal.Url, Data, iOS);
            Text = Screen.Output();
            return this;
        }

        /// <summary>
        /// Logs in as anna; the member's start page shows.
        /// </summary>
        public Phone Login()
        {
            Do("type 1 anna", "type 2 verein", "tap 3");
            return this;
        }

        public Phone Back()
        {
            Do("back");
            return this;
        }

        /// <summary>
        /// Taps the element whose line on the screen holds text.
        /// </summary>
        public string Tap(string text)
        {
            return Do("tap " + Number(text));
        }

        public string Number(string text)
        {
            var match = Regex.Match(Text, @"\[(\d+)\] [^\n]*" + Regex.Escape(text));
            Assert.True(match.Success, "nicht auf dem Schirm: " + text + "\n" + Text);
            return match.Groups[1].Value;
        }

        /// <summary>
        /// Waits for what runs beside the main thread (icon downloads).
        /// </summary>
        public static bool Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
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
        /// Stops the portal and answers every request on its port with reply, a raw HTTP answer;
        /// with null, connections are taken and never answered.
        /// </summary>
        public Phone Answer(string reply)
        {
            Portal.Dispose();
            Other = new TcpListener(IPAddress.Loopback, new Uri(Portal.Url).Port);
            Other.Start();
            if (reply != null)
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                            using (var client = Other.AcceptTcpClient())
                            {
                                client.GetStream().Read(new byte[8192], 0, 8192);
                                client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes(reply));
                            }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            return this;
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
            Portal.Dispose();
            Other?.Stop();
            Directory.Delete(Data, true);
        }
    }
}
