/*
 * Runs the NetAPIServer build as child dotnet processes, one per Start call, each on its own
 * loopback port. Start finds a port, launches the process, waits until its output says it is
 * listening, and returns the https address. Every process is recorded so that Dispose, which xUnit
 * calls once the NetAPI collection is done, can kill them all. RegisterValidator runs once in the
 * constructor, before any test of the collection makes a request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NetAPIClientForServiceStack.Tests
{
    /// <summary>
    /// Starts stand-ins of the controller's NetAPI service (stubs/NetAPIServer) on free ports of
    /// 127.0.0.1, and stops them after the collection.
    /// </summary>
    public class NetAPIServerFixture : IDisposable
    {
        /// <summary>
        /// Every process Start has launched; Start adds to it under a lock on the list itself.
        /// </summary>
        private readonly List<Process> servers = new List<Process>();

        public NetAPIServerFixture()
        {
            NetAPIWebServiceClient.RegisterValidator();
        }

        /// <summary>
        /// Starts a stand-in with no credentials set, and gives its address.
        /// </summary>
        public Uri Start(string options = @"")
        {
            // Port 0 makes the system choose a free port, which is read back and released so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Options follow the port, so Start("--locked") runs the dll with, say, 40123
            // --locked.
            var startInfo = new ProcessStartInfo(@"dotnet", "\"" + ServerPath() + "\" " + port + " " + options)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            var listening = new ManualResetEventSlim();
            Process server = Process.Start(startInfo);
            lock (servers)
            {
                servers.Add(server);
            }
            // The handler is attached before BeginOutputReadLine starts the reads, so the
            // listening line cannot be missed.
            server.OutputDataReceived += (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains(@"Now listening"))
                {
                    listening.Set();
                }
            };
            server.BeginOutputReadLine();
            // Waits at most 60 seconds; otherwise the calling test fails with this message.
            Assert.True(listening.Wait(60000), @"The NetAPI stand-in did not start");
            return new Uri(@"https://127.0.0.1:" + port);
        }

        private static string ServerPath()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test's binary folder to the first ancestor holding a stubs folder.
            while (!Directory.Exists(Path.Combine(folder.FullName, @"stubs")))
            {
                folder = folder.Parent;
            }
            // Any configuration under bin may hold a build, so the most recently written
            // NetAPIServer.dll is used.
            return new DirectoryInfo(Path.Combine(folder.FullName, @"stubs", @"NetAPIServer", @"bin"))
                .GetFiles(@"NetAPIServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .First().FullName;
        }

        public void Dispose()
        {
            foreach (Process server in servers)
            {
                // WaitForExit after Kill makes sure each process has ended before disposal
                // returns.
                server.Kill();
                server.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Binds the fixture to every class marked [Collection("NetAPI")], so they share a single
    /// instance.
    /// </summary>
    [CollectionDefinition(@"NetAPI")]
    public class NetAPICollection : ICollectionFixture<NetAPIServerFixture>
    {
    }
}
