/*
 * Gives each test its own HOME under a temp folder: the config.yaml written there, the plugin
 * folder holding kubectl, and podman from stubs/podman found first on PATH. With withHub it also
 * starts the hub from stubs/hub on a free loopback port and waits until that port accepts
 * connections. Start runs the built assemblies with dotnet, using this HOME and PATH, so jalvabex
 * reads the config written here. Dispose kills the hub if it is still running and deletes HOME
 * with all that the tests wrote into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Mivavia.Jalvabex.Tests
{
    /// <summary>
    /// A new user: a temp HOME holding .jalvabex/config.yaml, the kubectl stand-in in the plugin
    /// folder, stubs/podman on PATH and, if asked for, the hub stand-in on a free port of 127.0.0.1
    /// that knows the user alice with the password secret.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        /// <summary>
        /// The loop in FindRoot has no other stop, so the tests must run from somewhere below the
        /// folder that holds Jalvabex.sln.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The base folder ends in &lt;configuration&gt;/net10.0; for example,
        /// .../bin/Release/net10.0/ gives Release, so Built picks the hub and jalvabex built with
        /// the same configuration as the tests.
        /// </summary>
        private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        public readonly string Home = Directory.CreateTempSubdirectory("jalvabex-test-").FullName;
        public readonly string Work;
        public readonly string Plugins;
        private readonly Process hub;

        /// <summary>
        /// The exit code of the last jalvabex run.
        /// </summary>
        public int ExitCode { get; private set; }

        public Sandbox(bool withHub = false)
        {
            Work = Directory.CreateDirectory(Path.Combine(Home, "work")).FullName;
            Plugins = Directory.CreateDirectory(Path.Combine(Home, "plugins")).FullName;
            File.Copy(Path.Combine(Root, "stubs", "plugins", "kubectl"), Path.Combine(Plugins, "kubectl"));
            int port = FreePort();
            Directory.CreateDirectory(Path.Combine(Home, ".jalvabex"));
            // The hub address is written even when no hub is started, so a sandbox without a hub
            // points at a port nothing listens on.
            File.WriteAllText(Path.Combine(Home, ".jalvabex", "config.yaml"),
                "apiversion: mivavia/jalvabex/config/v2\nspec:\n  hub: http://127.0.0.1:" + port + "/\n  plugins: " + Plugins +
                "\n  workspace: " + Path.Combine(Home, "workspace") + "\n  logging: info\n  housekeeping: \"true\"\n");
            if (withHub)
            {
                // One user per line as name:secret; the hub reads this file through --users.
                File.WriteAllText(Path.Combine(Home, "users"), "alice:secret\n");
                hub = Start(Built("stubs/hub", "hub.dll"), Home, "--port", port.ToString(), "--data", Path.Combine(Home, "hubdata"), "--users", Path.Combine(Home, "users"));
                // The hub starts up in the background, so without this wait the first login could
                // find nothing listening yet.
                WaitForPort(port);
            }
        }

        /// <summary>
        /// Runs jalvabex in the given folder and returns all it printed.
        /// </summary>
        public string JalvabexIn(string folder, params string[] args)
        {
            using Process process = Start(Built("Mivavia.Jalvabex.Cmd", "jalvabex.dll"), folder, args);
            // Standard input is closed so that any prompt reads end of input instead of waiting.
            process.StandardInput.Close();
            // The result is all of standard output followed by all of standard error, not
            // interleaved in the order they were printed.
            string output = process.StandardOutput.ReadToEndAsync().Result + process.StandardError.ReadToEnd();
            // The limit is 120000 ms, two minutes.
            Assert.True(process.WaitForExit(120000), "jalvabex did not end");
            ExitCode = process.ExitCode;
            return output;
        }

        public string Jalvabex(params string[] args) => JalvabexIn(Work, args);

        /// <summary>
        /// Writes a file under Work (or an absolute path) and returns its full path.
        /// </summary>
        public string Write(string path, string text)
        {
            // Path.Combine returns the second path as it is when it is absolute, which is how an
            // absolute path bypasses Work.
            string full = Path.Combine(Work, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
            return full;
        }

        public string Cluster(string ns, string file) => Path.Combine(Home, ".jalvabex-cluster", ns, file);

        public string Podman(string file) => File.ReadAllText(Path.Combine(Home, ".podman-standin", file));

        public void Dispose()
        {
            if (hub != null && !hub.HasExited)
            {
                hub.Kill();
            }
            Directory.Delete(Home, true);
        }

        private Process Start(string dll, string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(dll);
            args.ToList().ForEach(start.ArgumentList.Add);
            // HOME points at the sandbox, so jalvabex reads .jalvabex/config.yaml from here and
            // never the real user's config.
            start.Environment["HOME"] = Home;
            // Prepending stubs/podman makes a call to podman find the script there first; the ":"
            // separator is the Unix form of PATH.
            start.Environment["PATH"] = Path.Combine(Root, "stubs", "podman") + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(start);
        }

        private static string Built(string project, string dll) => Path.Combine(Root, project, "bin", Configuration, "net10.0", dll);

        private static string FindRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "Jalvabex.sln")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so the hub
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // 300 attempts 100 ms apart give the hub about 30 seconds to start.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                try
                {
                    using TcpClient client = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("hub stand-in did not start");
        }
    }
}
