using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LiteDB;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>The start-up jobs and the settings menu, through the plug-in as the example host creates it.</summary>
    [Collection("stand-in")]
    public class StartupTests
    {
        /// <summary>
        /// The notification the plug-in prints once it has started successfully.
        /// </summary>
        private const string Started = "[notification LanroVel] LanroVel(акцизные марки): Плагин успешно запущен.";
        /// <summary>
        /// A host action that opens the plug-in's settings menu. The scripts below write their
        /// answer lines ahead of it as the picks for the choosers it opens.
        /// </summary>
        private const string Settings = "menu LanroVel: Настройки";
        private readonly StandInServers _servers;

        public StartupTests(StandInServers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// A marking token that is not a Guid and an empty alcohol token each switch off their own
        /// feature, but the plug-in still starts. So the cheque task processor is not registered
        /// and the marked-goods menu is not shown.
        /// </summary>
        [Fact]
        public void TokensThatAreNoGuidsTurnTheFeaturesOff()
        {
            var output = HostRun.Run(_servers, "",
                new Dictionary<string, string> { ["LanroVelToken"] = "не-токен", ["LanroVelHardAlcoToken"] = "" });

            Assert.Contains("[error PrivoRio] Значение [не-токен] не является Guid токеном! Функционал маркировки будет отключен.", output);
            Assert.Contains("[error PrivoRio] Значение [] не является Guid токеном! Функционал ЕГАИС будет отключен.", output);
            Assert.Contains(Started, output);
            Assert.DoesNotContain("cheque task processor registered", output);
            Assert.DoesNotContain("LanroVel: Маркированные товары", output);
        }

        /// <summary>
        /// A PIN that matches no user makes start-up fail, and the plug-in then asks the host to
        /// shut it down.
        /// </summary>
        [Fact]
        public void PinOfNoUserStopsThePlugin()
        {
            var output = HostRun.Run(_servers, "", new Dictionary<string, string> { ["IikoUserPIN"] = "9999" });

            Assert.Contains("LanroVel(акцизные марки): не удалось запустить плагин.", output);
            Assert.Contains("[host] the plug-in asked the host to shut it down", output);
            Assert.DoesNotContain(Started, output);
        }

        [Fact]
        public void ServiceAppIsDownloadedAndInstalledOnceInTheBackground()
        {
            using var first = new HostRun(_servers);
            // The install runs in the background, so the test waits for the temp-file message
            // before Finish closes the input and stops the host.
            Assert.True(first.WaitFor("Временный файл установщика удалён: ", System.TimeSpan.FromSeconds(60)), first.Output);
            var output = first.Finish();
            Assert.Contains($"ServiceAppInstallHelper | Загрузка установщика ServiceApp из {_servers.BaseUrl}updates/app/windows-service-app/ServiceApp-win-Setup.exe в ", output);
            Assert.Contains("ServiceAppInstallHelper | Установщик завершил работу с кодом 0", output);
            // Takes the installer path printed after the message, so the test can check that the
            // file is gone.
            var installer = Regex.Match(output, "Временный файл установщика удалён: (.+)").Groups[1].Value.Trim();
            Assert.False(File.Exists(installer));

            // This run reuses the first run's home, so the app is already installed. This run does
            // not own the home and does not delete it.
            using var second = new HostRun(_servers, home: first.Home);
            Assert.True(second.WaitFor("ServiceAppInstallHelper | ServiceApp уже установлен. Установка не требуется.", System.TimeSpan.FromSeconds(60)), second.Output);
            Assert.DoesNotContain("Загрузка установщика", second.Finish());
        }

        [Fact]
        public void DatabaseMovesToItsNewPlaceAndTokenFileIsWritten()
        {
            using var first = new HostRun(_servers);
            // The first run leaves the database at the legacy FrontHost path. The next start moves
            // it and writes the token info file under PrivoRio.
            first.Finish();
            var config = Path.Combine(first.Home, ".config");
            var legacy = Path.Combine(config, "FrontHost", "Storage", "pluginDB.db");
            Assert.True(File.Exists(legacy));

            HostRun.Run(_servers, "", home: first.Home);

            Assert.False(File.Exists(legacy));
            Assert.True(File.Exists(Path.Combine(config, "PrivoRio", "Entity", "pluginDB.db")));
            var tokenInfo = JObject.Parse(File.ReadAllText(Path.Combine(config, "PrivoRio", "TokenInfo", "7e000000-0000-0000-0000-000000000001.json")));
            Assert.Equal(StandInServers.TokenA, (string)tokenInfo["Token"][0]);
            Assert.Equal("1.0.0.0", (string)tokenInfo["currentVersion"]);
        }

        [Fact]
        public void ShiftChangeIsStoredAndKeepsTheTerminalSwitches()
        {
            using var run = new HostRun(_servers);
            run.Finish(@"
                answer 2
                answer 0
                answer -1
                answer -1
                " + Settings + @"
                session close
                session open");
            // The database is still at the legacy path because it moves only on the next start.
            // The host has exited, so the file can be opened.
            using (var db = new LiteDatabase(Path.Combine(run.Home, ".config", "FrontHost", "Storage", "pluginDB.db")))
                Assert.Equal("2", db.GetCollection("TerminalsData").FindAll().Single()["ShiftNumber"].AsString);

            // The second start in the same home must still show the switch set in the first run as
            // on.
            var output = HostRun.Run(_servers, @"
                answer 2
                answer -1
                answer -1
                " + Settings, home: run.Home);

            Assert.Contains("[popup chooser] Расчет объема для фасованных товаров / Статус: Включен", output);
        }

        [Fact]
        public void EditedOrderIsTrackedByScreen()
        {
            var output = HostRun.Run(_servers, @"
                order
                leave");

            // In a line such as "[order #1 New] id X, ...", splitting on spaces gives X, at index
            // 4, and the trailing comma is trimmed off.
            var orderId = output.Split('\n').First(x => x.StartsWith("[order #1 New] id ")).Split(' ')[4].TrimEnd(',');
            Assert.Contains("Id редактируемого заказа = " + orderId, output);
            // Leaving the order screen resets the tracked id to the empty Guid.
            Assert.Contains("Id редактируемого заказа = 00000000-0000-0000-0000-000000000000", output);
        }

        [Fact]
        public void SettingsMenuShowsPluginInformationAndTsPiot()
        {
            var output = HostRun.Run(_servers, @"
                answer 0
                answer 3
                answer -1
                " + Settings);

            Assert.Contains("Токен маркировки: " + StandInServers.TokenA, output);
            Assert.Contains("Кол-во маркированной продукции: 3", output);
            Assert.Contains("Кол-во ЕГАИС продукции: 2", output);
            Assert.Contains("Идентификатор ТС Пиот: TSPIOT-STANDIN-0001", output);
        }
    }
}
