using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>
    /// The "MarkingOperations" external operations (J27) and the messages to other plug-ins (J28), called through the
    /// host as another plug-in would.
    /// </summary>
    [Collection("stand-in")]
    public class ExternalOperationsTests
    {
        private const string Beer = "9a000000-0000-0000-0000-000000000001";
        private const string Juice = "9a000000-0000-0000-0000-000000000009";
        private const string BeerValid = "010460000000001121ZHVALID000001<GS>93A1b2";
        private const string BeerSold = "010460000000001121ZHSOLD0000001<GS>93A1b2";
        private const string JuiceValid = "010460000000009721SKVALID000001<GS>93A1b2";
        private const string Call = "call MarkingOperations ";
        private readonly StandInServers _servers;

        public ExternalOperationsTests(StandInServers servers)
        {
            _servers = servers;
        }

        /// <summary>Accounts A (TS PIoT) and B (CRPT).</summary>
        private string Run(string script) =>
            HostRun.Run(_servers, script,
                new Dictionary<string, string> { ["LanroVelToken"] = StandInServers.TokenA + "," + StandInServers.TokenB });

        private static string Check(string product, string code) =>
            Call + "OnlineCheck {\"ProductId\":\"" + product + "\",\"CommodityMark\":\"" + code + "\"}";

        private static List<string> Answers(string output, string operation) =>
            output.Split('\n').Where(x => x.StartsWith($"[external MarkingOperations/{operation}] -> "))
                .Select(x => x.Substring(x.IndexOf("-> ") + 3).Trim()).ToList();

        private static List<string> ReqIds(string output) =>
            Answers(output, "OnlineCheck").Select(x => Regex.Match(x, @"ReqId\\"":\\""([^\\]+)").Groups[1].Value).ToList();

        [Fact]
        public void OtherPluginChecksAttachesAndReadsCodesThatThenReachTheCheque()
        {
            var output = Run(@"
                order
                add Пиво Жигулевское 0,5 бут.
                add Сок Яблочный 0,2 марк.
                add Картофель фри
                " + Call + "IsProductMarked " + Beer + @"
                " + Call + @"IsProductMarked 9a000000-0000-0000-0000-000000000008
                " + Check(Beer, BeerValid) + @"
                " + Call + "SetOrderItemMarkingCode {order}|{line 1}|" + BeerValid + @"|{reqId}
                " + Check(Juice, JuiceValid) + @"
                " + Call + "SetOrderItemMarkingCode {order}|{line 2}|" + JuiceValid + @"|{reqId}
                " + Call + @"GetOrderItemMarkingCode {order}|{line 1}
                " + Call + @"GetOrderItemMarkingCode {order}|{line 2}
                show
                cheque");

            Assert.Equal(new[] { "true", "false" }, Answers(output, "IsProductMarked"));
            Assert.Equal(2, Answers(output, "OnlineCheck").Count(x => x.Contains("CodeCheckStatus\\\":0")));
            Assert.Equal(new[] { "true", "true" }, Answers(output, "SetOrderItemMarkingCode"));
            Assert.Equal(new[] { "\"" + BeerValid.Replace("<GS>", "\\u001d") + "\"", "\"" + JuiceValid.Replace("<GS>", "\\u001d") + "\"" },
                Answers(output, "GetOrderItemMarkingCode"));
            // The attached record carries the account's LanroVel token, as the plug-in's own records do.
            var extData = output.Split('\n').Last(x => x.Contains("external data LanroVel_MarkingProducts"));
            Assert.Contains("\"token\":\"" + StandInServers.TokenA + "\"", extData);
            Assert.Contains("\"token\":\"" + StandInServers.TokenB + "\"", extData);
            Assert.DoesNotContain("c0000000-", extData);
            var reqIds = ReqIds(output);
            Assert.Contains($"marking \"{BeerValid}###1262:030|||1263:21.11.2023|||1264:1944|||1265:UUID={reqIds[0]}&Time=", output);
            Assert.Contains($"marking \"{JuiceValid}###1262:030|||1263:21.11.2023|||1264:1944|||1265:UUID={reqIds[1]}&Time=", output);
        }

        [Fact]
        public void FailedChequeFromAnotherDeviceIsSentToTheHostsOwnOperation()
        {
            var output = Run(@"
                listen ExampleHost
                order
                add Пиво Жигулевское 0,5 бут.
                remote cheque");

            Assert.Contains("[message to ExampleHost from Get.Front.SoldaFen] {\"Type\":\"warn\",\"Message\":\"Не для всех позиций отсканирована маркировка!\"}", output);
            Assert.Contains("[host] cheque cancelled by the plug-in: Не для всех позиций отсканирована маркировка!", output);
            Assert.DoesNotContain("[cheque sale", output);
        }

        [Fact]
        public void CodeIsAttachedOnlyUnderThePassedCheckOfItsReqId()
        {
            var output = Run(@"
                order
                add Пиво Жигулевское 0,5 бут.
                add Картофель фри
                " + Call + @"GetOrderItemMarkingCode {order}|{line 1}
                " + Call + @"GetOrderItemMarkingCode {order}|{line 2}
                " + Check(Beer, BeerSold) + @"
                " + Call + "SetOrderItemMarkingCode {order}|{line 1}|" + BeerSold + @"|{reqId}
                " + Check(Beer, BeerValid) + @"
                " + Call + "SetOrderItemMarkingCode {order}|{line 1}|" + BeerValid + @"|00000000-0000-0000-0000-000000000000
                " + Call + @"GetOrderItemMarkingCode {order}|{line 1}
                show");

            // A marked line without a code and a plain line both answer null.
            Assert.Equal(new[] { "null", "null", "null" }, Answers(output, "GetOrderItemMarkingCode"));
            Assert.Contains("CodeCheckStatus\\\":4", Answers(output, "OnlineCheck")[0]);
            // Refused by the check, then an unknown reqId: neither attaches.
            Assert.Equal(new[] { "false", "false" }, Answers(output, "SetOrderItemMarkingCode"));
            Assert.DoesNotContain(output.Split('\n'), x => x.Contains("external data LanroVel_MarkingProducts") && x.Contains("ZHSOLD"));
        }
    }
}
