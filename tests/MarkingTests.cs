/*
 * Tests marked-goods handling in two ways: by running host scripts through HostRun, and by calling
 * plug-in code in the test process after InProcess.Start, such as CrptHelper.ValidateCis, the
 * LanroVel client and the plug-in's database. Results are read from the marking records the host
 * prints as the order's external data LanroVel_MarkingProducts, from the printed cheque lines, and
 * from the servers' admin/state. Code builds scanner input, Marks and ChequeLines pick the last
 * printed records or cheque out of the output, and Marking and GtinMarking give the expected
 * marking text of a cheque line. Server settings changed by a test are restored in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.DAL;
using Get.Front.SoldaFen.DAL.Implementations;
using Get.Front.SoldaFen.Marking.Helpers;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>
    /// Marked goods (jobs J12, J16-J19): lines split per unit, codes checked through TS PIoT or CRPT and attached by
    /// scanning, payment and cheque stopped while a code is missing, FFD 1.2 data per unit on the cheque.
    /// </summary>
    [Collection("stand-in")]
    public class MarkingTests
    {
        /// <summary>
        /// Zhiguli's name and GTIN must match the host's catalogue and the code store on the
        /// servers.
        /// </summary>
        private const string Zhiguli = "Пиво Жигулевское 0,5 бут.";
        private const string ZhiguliGtin = "04600000000011";
        /// <summary>
        /// Script command that presses the plug-in's marked-goods button; pressing it splits the
        /// order's marked lines into units.
        /// </summary>
        private const string Button = "button LanroVel: Маркированные товары";
        /// <summary>
        /// Refusal text the plug-in gives when payment, cheque or bill is attempted with a unit
        /// lacking a code.
        /// </summary>
        private const string NotAllScanned = "Не для всех позиций отсканирована маркировка!";
        private static readonly Guid ZhiguliId = new Guid("9a000000-0000-0000-0000-000000000001");
        private static readonly Guid BaltikaId = new Guid("9a000000-0000-0000-0000-000000000002");
        private readonly StandInServers _servers;

        public MarkingTests(StandInServers servers)
        {
            _servers = servers;
            // Start returns at once once the host exists, so each test class instance can call it.
            // It must run before the plug-in's types are first used.
            InProcess.Start(servers);
        }

        /// <summary>A code of the stand-in code store as the scanner sends it (the script form has &lt;GS&gt;).</summary>
        private static string Code(string serial, string gtin = ZhiguliGtin, bool script = true) =>
            "01" + gtin + "21" + serial + (script ? "<GS>" : "\u001d") + "93A1b2";

        /// <summary>The order's marking records (external data LanroVel_MarkingProducts) as last printed.</summary>
        private static JArray Marks(string output, int order = 1)
        {
            // Tracks the current order number from each "[order #N ..." header; the number starts
            // after the eight characters of "[order #" and ends at the next space, so "[order #12
            // New]" gives 12. Later printings overwrite earlier ones.
            JArray marks = null;
            var current = 0;
            foreach (var line in output.Split('\n').Select(x => x.TrimEnd('\r')))
            {
                if (line.StartsWith("[order #"))
                    current = int.Parse(line.Substring(8, line.IndexOf(' ', 8) - 8));
                const string key = "    external data LanroVel_MarkingProducts = ";
                if (current == order && line.StartsWith(key))
                    marks = JArray.Parse(line.Substring(key.Length));
            }

            // An empty array, not null, when the order's records never appear, so callers can take
            // Count directly.
            return marks ?? new JArray();
        }

        /// <summary>The lines of the last printed cheque of a kind ("sale" or "refund").</summary>
        private static List<string> ChequeLines(string output, string kind = "cheque sale")
        {
            // Carriage returns are trimmed so lines compare the same whatever newline the host
            // writes.
            var lines = output.Split('\n').Select(x => x.TrimEnd('\r')).ToList();
            var start = lines.FindLastIndex(x => x.StartsWith($"[{kind} #"));
            Assert.True(start >= 0, $"no {kind} cheque printed:\n{output}");
            // The cheque's lines run from the header to the first "    total" line, header and
            // total excluded.
            return lines.Skip(start + 1).TakeWhile(x => !x.StartsWith("    total")).ToList();
        }

        /// <summary>
        /// Expected marking suffix for a checked code: the code with its separator shown as
        /// &lt;GS&gt;, fixed tag values, then the record's request id and timestamp.
        /// </summary>
        private static string Marking(JToken mark) =>
            $", marking \"{((string)mark["CIS"]).Replace("\u001d", "<GS>")}###1262:030|||1263:21.11.2023|||1264:1944" +
            $"|||1265:UUID={mark["reqId"]}&Time={mark["reqTimeStamp"]}";

        /// <summary>
        /// Marking text the cheque carries when a unit has only the product's GTIN instead of a
        /// checked code.
        /// </summary>
        private const string GtinData = "###2000:" + ZhiguliGtin + "|||2108:0|||2110:2|||1023:1.0|||1262:030|||1263:26.03.2022|||1264:477|||1265:mode=horeca";
        private const string GtinMarking = ", marking \"" + GtinData + "\" status  unit 41";

        [Fact]
        public void MarkedLinesAreSplitIntoUnitsOnTheOrderAndDeliveryScreens()
        {
            // Three bottles become three unit records, each with count 1, no code, status
            // Unverified, and a printed line of 1 x 150 with its own id. The delivery's two waters
            // are split the same way when the button is pressed.
            var output = HostRun.Run(_servers, $@"
                order
                add {Zhiguli} 3
                {Button}
                leave
                delivery
                add Вода Родник 0,5 2
                {Button}");

            var marks = Marks(output);
            Assert.Equal(3, marks.Count);
            Assert.All(marks, x =>
            {
                Assert.Equal(1m, (decimal)x["Count"]);
                Assert.Equal("", (string)x["CIS"]);
                Assert.Equal((int)MarkStatus.Unverified, (int)x["markStatus"]);
                Assert.Contains($": 1 x 150 = 150 [Added] id {x["OrderItemId"]}", output);
            });
            Assert.Contains("Для отображения маркированного товара в окне найдены позиции", output);
            Assert.Contains("Вызов окна для отображения маркированных продуктов", output);
            // The delivery order is split when its button is pressed.
            Assert.Equal(2, Marks(output, 2).Count);
            Assert.Equal(2, output.Split('\n').Count(x => x.Contains(". Вода Родник 0,5: 1 x 60 = 60 [Added]")));
        }

        [Fact]
        public void ScannedCodeAddsOneUnitWithTheCheckedCode()
        {
            // The second scan of the same code is refused as already scanned, so only one unit
            // line exists.
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHVALID000001")}
                scan {Code("ZHVALID000001")}");

            var mark = Marks(output).Single();
            // The stored code holds the real separator character, not the script's <GS>.
            Assert.Equal(Code("ZHVALID000001", script: false), (string)mark["CIS"]);
            Assert.Equal((int)MarkStatus.Validated, (int)mark["markStatus"]);
            Assert.False(string.IsNullOrEmpty((string)mark["reqId"]));
            Assert.Contains($"    1. {Zhiguli}: 1 x 150 = 150 [Added] id {mark["OrderItemId"]}", output);
            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Код маркировки уже отсканирован", output);
            Assert.DoesNotContain($"    2. {Zhiguli}", output);
        }

        [Fact]
        public void TsPiotRefusesSoldBlockedAndExpiredCodes()
        {
            // Each refused code gets its own error, the host reports each barcode as not handled,
            // and no line is added.
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHSOLD0000001")}
                scan {Code("ZHBLOCK000001")}
                scan {Code("ZHEXPIRED0001")}");

            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Код маркировки уже был продан", output);
            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Код маркировки заблокирован по решению гос. органов", output);
            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Срок годности товара истек", output);
            Assert.Equal(3, output.Split('\n').Count(x => x.StartsWith("[host] barcode not handled")));
            Assert.DoesNotContain($"1. {Zhiguli}", output);
        }

        [Fact]
        public void CheckServiceNotAnsweringFallsBackToTheGtin()
        {
            // TS PIoT answers the slow code after its codesCheckTimeout.
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHSLOW0000001")}
                payment
                cheque");

            // When the check service is slow, the unit keeps the GTIN as its code with status
            // NotAvailable, and payment and cheque go ahead with GtinMarking.
            Assert.Contains("[warning PrivoRio] Модуль для работы с ТС ПИоТ не отвечает", output);
            var mark = Marks(output).Single();
            Assert.Equal(ZhiguliGtin, (string)mark["CIS"]);
            Assert.Equal((int)MarkStatus.NotAvailable, (int)mark["markStatus"]);
            Assert.Contains("[screen] payment", output);
            Assert.Equal($"    1. {Zhiguli}: amount 1, price 150, sum 150{GtinMarking}", ChequeLines(output).Single());

            // TOKEN mode: no CRPT host answers.
            var legalPerson = SoldaFenPlugin.LanroVelApiClientInstance.GetLegalPerson(Guid.Parse(StandInServers.TokenB)).Result;
            // A host list with one address that does not answer must give NotAvailable and an
            // invalid result.
            legalPerson.Hosts = new List<Host> { new Host { Url = "http://127.0.0.1:1" } };
            var (valid, response) = CrptHelper.ValidateCis(legalPerson, Code("SKVALID000001", "04600000000097", false), true);
            Assert.False(valid);
            Assert.Equal(MarkStatus.NotAvailable, response.MarkStatus);

            // A host refusing the CRPT token: the failed check is stored in its own collection, without the key.
            legalPerson.Hosts = new List<Host> { new Host { Url = _servers.BaseUrl.TrimEnd('/') } };
            // A random CRPT token is refused by the host.
            legalPerson.CrptToken = Guid.NewGuid();
            Assert.False(CrptHelper.ValidateCis(legalPerson, Code("SKVALID000001", "04600000000097", false), true).isValid);
            // The latest stored CrptResponse record shows the API key masked as *** and never
            // holds the token.
            var stored = (string)PluginDbContext.Db.GetCollection("CrptResponse").FindAll().Last()["HttpClientInfo"];
            Assert.Contains("\"X-API-KEY\":\"***\"", stored);
            Assert.DoesNotContain(legalPerson.CrptToken.ToString(), stored);
            Assert.Empty(new TsPiotResponseRepository().GetAll());
        }

        [Fact]
        public void TokenModeChecksThroughCrpt()
        {
            var juice = Code("SKVALID000001", "04600000000097");
            // The LanroVelToken setting is overridden for this run with both tokens, comma-joined.
            // The valid juice code is accepted, while the sold and expired ones are refused with
            // CRPT's messages.
            var output = HostRun.Run(_servers, $@"
                order
                scan {juice}
                scan {Code("SKSOLD0000001", "04600000000097")}
                scan {Code("SKEXPIRED0001", "04600000000097")}
                cheque",
                new Dictionary<string, string> { ["LanroVelToken"] = StandInServers.TokenA + "," + StandInServers.TokenB });

            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Код маркировки не прошел проверку в Честном знаке.", output);
            Assert.Contains("[error DocsInBox] Не удалось добавить продукт в заказ: Срок годности товара истек.", output);
            var mark = Marks(output).Single();
            Assert.Equal((int)MarkStatus.Validated, (int)mark["markStatus"]);
            // The servers log each code check; the last one for the juice code must have gone to
            // CRPT with the expected token.
            var check = JObject.Parse(_servers.Admin("admin/state", HttpMethod.Get))["codeChecks"]
                .Last(x => (string)x["code"] == juice);
            Assert.Equal("crpt", (string)check["service"]);
            Assert.Equal("c0000000-0000-0000-0000-00000000000b", (string)check["token"]);
            Assert.Equal($"    1. Сок Яблочный 0,2 марк.: amount 1, price 90, sum 90{Marking(mark)}\" status 1 unit 0",
                ChequeLines(output).Single());
        }

        [Fact]
        public void PriceAboveOrBelowTheReportedLimitIsCorrectedOnTheLine()
        {
            // What the scan window does for a line of the order: the check knows the line.
            var host = InProcess.Host;
            // Signs in with the PIN that InProcess sets in the plug-in's settings.
            LanroVelHandler.Credentials = PluginContext.Operations.AuthenticateByPin("1234");
            var legalPerson = SoldaFenPlugin.LanroVelApiClientInstance.GetLegalPerson(Guid.Parse(StandInServers.TokenA)).Result;
            host.CreateOrder();
            host.AddProduct(Zhiguli, 1);
            host.AddProduct(Zhiguli, 1);

            // Validates a code against a given order line, then reads that line's price again; it
            // returns 0 when the line is not a product item.
            decimal Check(string serial, int line)
            {
                var order = PluginContext.Operations.GetOrderById(host.CurrentOrderId);
                var lineId = host.CurrentOrderLineId(line);
                var (valid, response) = CrptHelper.ValidateCis(legalPerson, Code(serial, script: false), true, order, lineId, PluginContext.Operations);
                Assert.True(valid);
                Assert.Equal(MarkStatus.Validated, response.MarkStatus);
                return PluginContext.Operations.GetOrderById(host.CurrentOrderId).Items.Single(x => x.Id == lineId) is IOrderProductItem item
                    ? item.Price
                    : 0m;
            }

            // Both lines start at 150; the checks of these two codes set the first line to 140 and
            // the second to 160.
            Assert.Equal(140m, Check("ZHMRP14000001", 1));
            Assert.Equal(160m, Check("ZHSMP16000001", 2));
        }

        [Fact]
        public void PaymentChequeAndBillWaitForEveryUnitsCode()
        {
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHVALID000001")}
                add {Zhiguli} 1
                payment
                cheque
                delete 2
                scan {Code("ZHVALID000002")}
                payment
                leave
                add {Zhiguli} 2
                bill");

            var refused = output.IndexOf("[host] payment cancelled by the plug-in: " + NotAllScanned, StringComparison.Ordinal);
            Assert.True(refused > 0);
            Assert.Contains("[popup ok] Внимание!\n    Не для всех позиций отсканирована маркировка или код маркировки не прошёл валидацию!",
                output.Replace("\r", ""));
            Assert.Contains("[host] cheque cancelled by the plug-in: " + NotAllScanned, output);
            // The payment screen opens only after the refusal, once every unit has a code.
            Assert.True(output.IndexOf("[screen] payment", StringComparison.Ordinal) > refused);
            // A line added off the order screen reaches the bill unsplit: it is split and the bill stopped.
            Assert.Contains("[host] bill cancelled by the plug-in: В заказе имеются не разделенные позиции маркированного товара", output);
            Assert.Equal(4, Marks(output).Count);
        }

        [Fact]
        public void ChequeCarriesOneLinePerUnitWithItsMarkingData()
        {
            // One code is checked online and one offline; the offline unit's marking carries extra
            // Inst and Ver values. The refund cheque repeats both lines unchanged.
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHVALID000001")}
                scan {Code("ZHOFFLINE0001")}
                cheque
                close
                refund 1");

            var marks = Marks(output);
            var online = $"    1. {Zhiguli}: amount 1, price 150, sum 150{Marking(marks[0])}\" status 1 unit 0";
            var offline = $"    2. {Zhiguli}: amount 1, price 150, sum 150{Marking(marks[1])}&Inst=standin-1&Ver=1.0.0\" status 1 unit 0";
            Assert.True((bool)marks[1]["IsCheckedOffline"]);
            Assert.Equal(new[] { online, offline }, ChequeLines(output));
            Assert.Equal(new[] { online, offline }, ChequeLines(output, "cheque refund"));
        }

        [Fact]
        public void ChequeWithAMissingCodeIsStopped()
        {
            // Delivery orders skip the BeforeDoCheque check; the cheque task processor stops the cheque itself.
            var output = HostRun.Run(_servers, $@"
                delivery
                add {Zhiguli} 2
                {Button}
                cheque");

            Assert.Equal(2, Marks(output).Count);
            Assert.Contains($"[host] cheque cancelled by ChequeTaskProcessor: Необходимо отсканировать марку продукту \"{Zhiguli}\"!", output);
            Assert.DoesNotContain("[cheque sale", output);
            // The error names the event that the stand-in Sentry got, tagged with the order.
            var error = Regex.Match(output, @"Event: (\w+)\r?\nId: ([-0-9a-f]+)");
            var sentEvent = JObject.Parse(_servers.Admin("admin/state", HttpMethod.Get))["sentryEvents"].Single(x => (string)x["id"] == error.Groups[1].Value);
            Assert.Equal(error.Groups[2].Value, (string)sentEvent["tags"]["OrderId"]);
        }

        [Fact]
        public void WithoutPermissiveModeTheChequeCarriesTheGtin()
        {
            // With permissive mode off for this account, both units get status OnlineFNSValidated
            // and the cheque carries GtinMarking on each line.
            _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?on=false&keg=false");
            try
            {
                var output = HostRun.Run(_servers, $@"
                    order
                    add {Zhiguli} 2
                    payment
                    cheque");

                Assert.All(Marks(output), x => Assert.Equal((int)MarkStatus.OnlineFNSValidated, (int)x["markStatus"]));
                Assert.Contains("[screen] payment", output);
                Assert.Equal(new[] { 1, 2 }.Select(n => $"    {n}. {Zhiguli}: amount 1, price 150, sum 150{GtinMarking}"), ChequeLines(output));
            }
            finally
            {
                // Permissive mode and keg mode are switched back on for the tests that follow.
                _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?on=true&keg=true");
            }
        }

        [Fact]
        public void CorrectionChequeIsRewrittenLikeASaleAndARefundCorrectionIsLeft()
        {
            // The correction cheque puts the fries first and gives the marked unit its marking, as
            // a sale does. The correction refund keeps the sale's order and adds no marking.
            var output = HostRun.Run(_servers, $@"
                order
                scan {Code("ZHVALID000001")}
                add Картофель фри
                cheque
                close
                correction refund 1
                correction cheque 1");

            var marked = $"    2. {Zhiguli}: amount 1, price 150, sum 150{Marking(Marks(output)[0])}\" status 1 unit 0";
            Assert.Equal(new[] { "    1. Картофель фри: amount 1, price 150, sum 150", marked }, ChequeLines(output, "correction cheque"));
            Assert.Equal(new[] { $"    1. {Zhiguli}: amount 1, price 150, sum 150", "    2. Картофель фри: amount 1, price 150, sum 150" },
                ChequeLines(output, "correction refund"));
        }

        [Fact]
        public void GtinAutosaveIsSwitchedOnAndTheSentGtinFindsTheProduct()
        {
            // The four answers are given before the settings menu opens and are used by its popups
            // in turn; GTIN autosave must end up switched on.
            var output = HostRun.Run(_servers, @"
                answer 1
                answer 0
                answer -1
                answer -1
                menu LanroVel: Настройки");
            Assert.Contains("[notification LanroVel] LanroVel: Автосохранение GTIN включено", output);
            Assert.Contains("[popup chooser] Автосохранение GTIN на сервер / Статус: Включено", output);

            // What the scan window sends for a checked code of a product without a GTIN, then the next catalogue
            // refresh: the code's GTIN now finds the product.
            try
            {
                var baltika = Code("BAVALID000001", "04600000000028", false);
                // Saves a checked code for Baltika, which has no GTIN; the servers must log the
                // scan with Baltika's id.
                Assert.True(SoldaFenPlugin.LanroVelApiClientInstance.SaveGtinToServer(new LanroVelGtinInfo { Cis = baltika, NomenclatureId = BaltikaId }).isOk);
                Assert.Equal(BaltikaId, (Guid)JObject.Parse(_servers.Admin("admin/state", HttpMethod.Get))["gtinScans"].Last()["nomenclatureExternalId"]);
                // Refreshing the catalogue from the server must let the code's GTIN find Baltika.
                LanroVelHandler.UpdateDateFromServer(null);
                Assert.Equal(BaltikaId, MarkingHelper.FindProduct("04600000000028").Id);
            }
            finally
            {
                // Resets the servers, since the saved GTIN changed their state.
                _servers.Admin("admin/reset");
            }
        }
    }
}
