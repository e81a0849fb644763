using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>
    /// The sync the plug-in runs at start-up and on its timer (LanroVelHandler.UpdateDateFromServer): products (J6),
    /// code rules (J7), legal persons with permissive mode and the external operations (J8).
    /// </summary>
    [Collection("stand-in")]
    public class CatalogueSyncTests
    {
        private const string NoSerial = "Отсканирован код без серийного номера (только 01 и GTIN). Отсканируйте код маркировки полностью.";
        private const string Registered = "[host] external operation registered: MarkingOperations/OnlineCheck";
        private const string Unregistered = "[host] external operation unregistered: MarkingOperations/OnlineCheck";
        private const string NextRun = "Следующий опрос через";
        private const string Info = @"
                answer 0
                answer -1
                menu LanroVel: Настройки";

        private readonly StandInServers _servers;

        public CatalogueSyncTests(StandInServers servers)
        {
            _servers = servers;
        }

        [Fact]
        public void StartRegistersProcessorsAndFillsTheThreeProductLists()
        {
            var output = HostRun.Run(_servers, "",
                new Dictionary<string, string> { ["LanroVelToken"] = StandInServers.TokenA + "," + StandInServers.TokenB });

            Assert.Contains("[notification LanroVel] LanroVel(акцизные марки): Плагин успешно запущен.", output);
            Assert.Contains("[host] cheque task processor registered: ChequeTaskProcessorEgais", output);
            Assert.Contains("[host] cheque task processor registered: ChequeTaskProcessor", output);
            Assert.Contains("[host] button added to the order edit screen: LanroVel: Маркированные товары", output);
            Assert.Contains("IsMainCashDesk[True]", output);

            // The plug-in logs the product data it holds after each run.
            var data = JObject.Parse(Regex.Match(output, @"\(LanroVelHandler\.UpdateDateFromServer:\d+\): (\{.*\})").Groups[1].Value);
            Assert.Equal(new[] { "1:" + StandInServers.TokenA, "2:" + StandInServers.TokenA, "3:" + StandInServers.TokenA, "9:" + StandInServers.TokenB },
                data["MarkingProducts"].Select(x => ((string)x["id"]).Substring(35) + ":" + x["Token"]).OrderBy(x => x));
            var light = data["KegsBeer"].Single(x => (string)x["dish"]["id"] == "9a000000-0000-0000-0000-000000000004");
            Assert.Equal(0.5m, (decimal)light["dish"]["volume"]);
            Assert.Equal("010460000000004221SVKEG00000002\u001d93A1b2", (string)light["taps"][1]["Keg"]["cis"]);
            Assert.Equal(2, data["KegsBeer"].Count());
            Assert.Equal(new[] { "6", "7" }, data["LanroVelDishes"].Select(x => ((string)x["id"]).Substring(35)).OrderBy(x => x));
        }

        [Fact]
        public void StartReadsTheRulesFromTheServedFile()
        {
            var output = HostRun.Run(_servers, @"
                order
                scan 0104600000000011");

            // Rule 5 is only in the served file; the built-in rules do not know such a code.
            Assert.Contains("[error DocsInBox] " + NoSerial, output);
        }

        [Fact]
        public void TokenModeRanksTheCrptHostsAndAPersonWithPermissiveModeRegistersTheOperations()
        {
            var checks = State()["codeChecks"].Count();
            var output = HostRun.Run(_servers,
                @"call MarkingOperations OnlineCheck {""ProductId"":""9a000000-0000-0000-0000-000000000009"",""CommodityMark"":""010460000000009721SKVALID000001<GS>93A1b2""}",
                new Dictionary<string, string> { ["LanroVelToken"] = StandInServers.TokenB + "," + StandInServers.TokenC });

            Assert.Contains("CrptApiClient | Результат выполнения запроса GET (cdn/health/check) - OK / Status: 200", output);
            Assert.Single(Regex.Matches(output, @"\[warning LanroVelPlugin\] С 1 июля 2026 года").Cast<Match>());
            // B has permissive mode on, C has it off: the operations are there.
            Assert.Contains(Registered, output);
            Assert.Contains(@"[external MarkingOperations/OnlineCheck] -> ""{\""ReqId\"":", output);
            // The code was checked on the host that cdn/info listed, with B's CRPT token.
            var check = State()["codeChecks"].Skip(checks).Single();
            Assert.StartsWith("010460000000009721SKVALID000001", (string)check["code"]);
            Assert.Equal("crpt", (string)check["service"]);
            Assert.Equal("c0000000-0000-0000-0000-00000000000b", (string)check["token"]);
        }

        [Fact]
        public void UnknownTokenLeavesTheMarkingListsEmptyAndShowsWhy()
        {
            const string unknown = "dddddddd-0000-0000-0000-000000000009";
            var output = HostRun.Run(_servers, Info, new Dictionary<string, string> { ["LanroVelToken"] = unknown });

            Assert.Contains("[error LanroVel Plugin] Не удалось получить доступ к ЦРПТ при помощи токена: " + unknown, output);
            Assert.Contains("Неправильный LanroVelToken в конфиге плагина", output);
            Assert.Contains("[error LanroVel Plugin] Не удалось получить пиво с сервера. Плагин в оффлайн режиме", output);
            Assert.DoesNotContain(Registered, output);
            Assert.Contains("Разрешительный режим: Выключен", output);
            Assert.Contains("Кол-во маркированной продукции: 0", output);
            Assert.Contains("Кол-во разливной продукции: 0", output);
            // The EGAIS token is another one.
            Assert.Contains("Кол-во ЕГАИС продукции: 2", output);
        }

        [Fact]
        public void ServerThatDoesNotAnswerKeepsTheBuiltInRulesAndStartsEmpty()
        {
            var closed = "http://127.0.0.1:" + ClosedPort() + "/";
            var output = HostRun.Run(_servers, @"
                order
                scan 0104600000000011" + Info,
                new Dictionary<string, string>
                {
                    ["XLanroVelBeerUrl"] = closed + "api/integration/marking/v1/",
                    ["LanroVelBaseUrl"] = closed + "api/integration/egais/v2/",
                    ["CrptBaseUrl"] = closed + "api/v4/true-api/",
                    ["ConfigsBaseUrl"] = closed + "iiko/configs/"
                });

            Assert.Contains("[notification LanroVel] LanroVel(акцизные марки): Плагин успешно запущен.", output);
            Assert.Contains("[error LanroVel Plugin] Крепкий алкоголь: ", output);
            Assert.Contains("Файл markingCodeVerification.json не удалось загрузить. Данные параметры будут сконфигурированы по умолчанию.", output);
            Assert.Contains("[error DocsInBox] Код маркировки не распознан", output);
            Assert.Contains("[error LanroVel Plugin] Не удалось получить доступ к ЦРПТ при помощи токена: " + StandInServers.TokenA, output);
            Assert.DoesNotContain(Registered, output);
            Assert.Contains("Кол-во маркированной продукции: 0", output);
            Assert.Contains("Кол-во разливной продукции: 0", output);
            Assert.Contains("Кол-во ЕГАИС продукции: 0", output);
        }

        /// <summary>The one test that waits for the timer: two runs 30 s apart (CheckPeriodInSec -120 is raised to 30).</summary>
        [Fact]
        public void PermissiveModeSwitchedOffOnTheServerReleasesTheOperationsAtTheNextRun()
        {
            try
            {
                using var run = new HostRun(_servers, new Dictionary<string, string>
                {
                    ["LanroVelToken"] = StandInServers.TokenA + "," + StandInServers.TokenB, ["CheckPeriodInSec"] = "-120"
                });
                Assert.True(run.WaitFor("[host] plug-in started", TimeSpan.FromSeconds(120)), run.Output);
                Assert.Contains(Registered, run.Output);

                // A (TS PIoT) off, B (TOKEN) still on.
                _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?on=false&keg=false");
                var first = NextTimerRun(run);
                Assert.Contains(@"""isPermissiveModeActive"":false,""isPermissiveModeForKegActive"":false,""legalPersonName"":""ООО \""Пивной двор\"" (A)""", first);
                Assert.DoesNotContain(Unregistered, first);
                // B's CDN hosts are younger than six hours and B has not changed: no new cdn/info.
                Assert.DoesNotContain("GET (cdn/info)", first);

                _servers.Admin($"admin/accounts/{StandInServers.TokenB}/permissive?on=false&keg=false");
                Assert.Contains(Unregistered, NextTimerRun(run));
                run.Finish();
            }
            finally
            {
                _servers.Admin("admin/reset");
            }
        }

        private JObject State() => JObject.Parse(_servers.Admin("admin/state", HttpMethod.Get));

        private static string NextTimerRun(HostRun run)
        {
            var from = run.Output.Length;
            Assert.True(run.WaitFor(NextRun, TimeSpan.FromSeconds(90), from), run.Output);
            return run.Output.Substring(from);
        }

        private static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
