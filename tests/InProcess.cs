// Test harness: the plug-in's own code in the test process, behind the stand-in host filled from the example's data,
// with the plug-in's settings pointed at the stand-in servers.
using System;
using System.Configuration;
using System.IO;
using FrontHostStandIn;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Tests
{
    public static class InProcess
    {
        private static FrontHost _host;

        /// <summary>The stand-in host behind PluginContext, once started.</summary>
        public static FrontHost Host => _host;

        /// <summary>
        /// Must run before the plug-in's types are first touched (their static fields read the settings and the host),
        /// in a method of its own.
        /// </summary>
        public static void Start(StandInServers servers)
        {
            if (_host != null)
                return;

            var home = Path.Combine(Path.GetTempPath(), "soldafen-inprocess-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            // Mono reads the settings from the entry program's config, not from the test assembly's, so they are set here.
            var settings = (ApplicationSettingsBase)typeof(SoldaFenPlugin).Assembly
                .GetType("Get.Front.SoldaFen.Properties.Settings").GetProperty("Default").GetValue(null);
            settings["XLanroVelBeerUrl"] = servers.BaseUrl + "api/integration/marking/v1/";
            settings["LanroVelBaseUrl"] = servers.BaseUrl + "api/integration/egais/v2/";
            settings["CrptBaseUrl"] = servers.BaseUrl + "api/v4/true-api/";
            settings["ConfigsBaseUrl"] = servers.BaseUrl + "iiko/configs/";
            settings["SentryDsn"] = servers.BaseUrl.Replace("//", "//SENTRY_PUBLIC_KEY@") + "2";
            settings["LanroVelToken"] = StandInServers.TokenA;
            settings["LanroVelHardAlcoToken"] = StandInServers.EgaisToken;
            settings["IikoUserPIN"] = "1234";

            var data = JsonConvert.DeserializeObject<HostData>(
                File.ReadAllText(Path.Combine(StandInServers.Root, "examples", "Host", "host-data.json")));
            _host = new FrontHost(data, Path.Combine(home, "storage"), TextWriter.Null);
        }
    }
}
