// Test harness: starts the stand-in servers (stubs/Servers) once for the test run and runs the example host
// (examples/Host) under mono with a run config and a script of host actions, as the README's start command does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInServers>
    {
    }

    public sealed class StandInServers : IDisposable
    {
        public const string TokenA = "aaaaaaaa-0000-0000-0000-000000000001";
        public const string TokenB = "bbbbbbbb-0000-0000-0000-000000000002";
        public const string TokenC = "cccccccc-0000-0000-0000-000000000003";
        public const string EgaisToken = "eeeeeeee-0000-0000-0000-000000000001";

        private readonly Process _servers;

        public StandInServers()
        {
            Port = FreePort();
            // The plug-in calls TS PIoT at the fixed localhost:51401; where another stand-in already serves it there
            // (a second test run on this machine), that one answers.
            var tsPiotPort = PortIsFree(51401) ? 51401 : 0;
            _servers = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(Root, "stubs", "Servers", "bin", Configuration, "net10.0", "Servers.dll")}\" --port {Port} --tspiot-port {tsPiotPort}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            var ready = _servers.StandardOutput.ReadLineAsync();
            if (!ready.Wait(TimeSpan.FromSeconds(60)) || ready.Result != "ready")
                throw new InvalidOperationException("The stand-in servers did not start");
        }

        public int Port { get; }

        public string BaseUrl => $"http://127.0.0.1:{Port}/";

        public static string Root { get; } = FindRoot();

        public static string Configuration =>
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent?.Name ?? "Debug";

        /// <summary>Calls an admin endpoint of the stand-in servers (e.g. "admin/accounts/{token}/permissive?on=false").</summary>
        public string Admin(string path, HttpMethod method = null)
        {
            using var client = new HttpClient();
            var response = client.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Post, BaseUrl + path)).Result;
            return response.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            try
            {
                _servers.StandardInput.Close();
                if (!_servers.WaitForExit(10000))
                    _servers.Kill();
            }
            catch (InvalidOperationException)
            {
                // already gone
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Get.Front.SoldaFen.sln")))
                dir = dir.Parent;
            return dir?.FullName ?? throw new InvalidOperationException("Repository root not found");
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool PortIsFree(int port)
        {
            try
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listener.Stop();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// One run of the example host under mono: its own HOME (so its own plug-in database, logs and data storage),
    /// the example's run config pointed at the stand-in servers with the given settings changed, and host actions
    /// written to its stdin.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        private readonly Process _host;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly bool _ownHome;

        public HostRun(StandInServers servers, IDictionary<string, string> settings = null, string home = null)
        {
            _ownHome = home == null;
            Home = home ?? Path.Combine(Path.GetTempPath(), "soldafen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            var hostDir = Path.Combine(StandInServers.Root, "examples", "Host", "bin", StandInServers.Configuration, "net48");
            var config = XDocument.Load(Path.Combine(hostDir, "host.config"));
            foreach (var setting in config.Descendants("setting"))
            {
                var value = setting.Element("value");
                value.Value = settings != null && settings.TryGetValue((string)setting.Attribute("name"), out var changed)
                    ? changed
                    : value.Value.Replace("127.0.0.1:5080", "127.0.0.1:" + servers.Port);
            }

            var configFile = Path.Combine(Home, "run.config");
            config.Save(configFile);

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(hostDir, "Host.exe")}\" --config \"{configFile}\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _host = new Process { StartInfo = start };
            _host.OutputDataReceived += (_, e) => Append(e.Data);
            _host.ErrorDataReceived += (_, e) => Append(e.Data);
            _host.Start();
            _host.StandardInput.AutoFlush = true;
            _host.BeginOutputReadLine();
            _host.BeginErrorReadLine();
        }

        public string Home { get; }

        public string Output
        {
            get
            {
                lock (_output)
                    return _output.ToString();
            }
        }

        /// <summary>Runs one example-host script to its end and returns everything the host printed.</summary>
        public static string Run(StandInServers servers, string script, IDictionary<string, string> settings = null, string home = null)
        {
            using var run = new HostRun(servers, settings, home);
            return run.Finish(script);
        }

        /// <summary>Writes host actions, one a line.</summary>
        public void Send(string actions)
        {
            foreach (var line in actions.Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0))
                _host.StandardInput.WriteLine(line);
        }

        /// <summary>Waits until the output holds the text, counting from the given output length.</summary>
        public bool WaitFor(string text, TimeSpan timeout, int from = 0)
        {
            var until = DateTime.Now + timeout;
            while (DateTime.Now < until)
            {
                if (Output.IndexOf(text, Math.Min(from, Output.Length), StringComparison.Ordinal) >= 0)
                    return true;
                if (_host.HasExited)
                    break;
                Thread.Sleep(200);
            }

            return Output.IndexOf(text, Math.Min(from, Output.Length), StringComparison.Ordinal) >= 0;
        }

        /// <summary>Writes the last actions, ends the input and waits for the host to stop.</summary>
        public string Finish(string actions = "", int timeoutSeconds = 300)
        {
            Send(actions);
            _host.StandardInput.Close();
            if (!_host.WaitForExit(timeoutSeconds * 1000))
            {
                _host.Kill();
                throw new TimeoutException("The host did not stop:\n" + Output);
            }

            _host.WaitForExit();
            return Output;
        }

        public void Dispose()
        {
            if (!_host.HasExited)
                _host.Kill();
            if (_ownHome)
                Directory.Delete(Home, true);
        }

        private void Append(string line)
        {
            if (line == null)
                return;
            lock (_output)
                _output.AppendLine(line);
        }
    }
}
