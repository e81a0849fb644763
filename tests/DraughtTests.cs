using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Runtime.CompilerServices;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.Draft;
using Get.Front.SoldaFen.Draft.Helpers;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>Draught dishes: tap and pour volume on the order, the payment check and the keg lines of the cheque.</summary>
    [Collection("stand-in")]
    public class DraughtTests
    {
        private const string Light = "9a000000-0000-0000-0000-000000000004";
        private const string Dark = "9a000000-0000-0000-0000-000000000005";
        private const string Refused = "Не для всех позиций пива выбран кран!";
        private readonly StandInServers _servers;

        public DraughtTests(StandInServers servers)
        {
            _servers = servers;
        }

        /// <summary>The keg records of the order as the host last printed them, by dish id.</summary>
        private static Dictionary<string, JObject> Kegs(string output)
        {
            const string prefix = "    external data LanroVel_Draft = ";
            var json = output.Split('\n').Last(x => x.StartsWith(prefix)).Substring(prefix.Length);
            return JArray.Parse(json).Cast<JObject>().ToDictionary(x => (string)x["dish"]["id"]);
        }

        [Fact]
        public void DraughtOrderAsksTapAndVolumeKeepsThemAndPrintsKegLines()
        {
            var output = HostRun.Run(_servers, @"
                order
                answer 1
                add Пиво разливное Светлое
                answer 400
                add Пиво разливное Темное
                amount 1 2
                button LanroVel: Напитки на розлив
                cheque");

            Assert.Contains("[popup chooser] Выберите кран для: / Пиво разливное Светлое", output);
            Assert.Contains("-> 1 (Кран 2)", output);
            // One tap: no choice, only the volume of a dish without one.
            Assert.DoesNotContain("[popup chooser] Выберите кран для: / Пиво разливное Темное", output);
            Assert.Contains("[popup input INTEGER_NOT_NULL] Введите объем в мл / Для позиции Пиво разливное Темное", output);
            var kegs = Kegs(output);
            Assert.Equal("Кран 2", (string)kegs[Light]["taps"]["name"]);
            Assert.Equal(1.0m, (decimal)kegs[Light]["ResultVolume"]);
            Assert.Equal(2m, (decimal)kegs[Light]["Count"]);
            Assert.Equal("Кран 3", (string)kegs[Dark]["taps"]["name"]);
            Assert.Equal(0.4m, (decimal)kegs[Dark]["ResultVolume"]);
            // The button's path reaches the list window (WPF, which mono does not open).
            Assert.Contains("Пивные позиции в заказе для отображения в окне", output);
            Assert.Contains("[cheque sale #1] order #1", output);
            Assert.Contains("1. Пиво разливное Светлое: amount 0.5, price 200, sum 200, marking \"010460000000004221SVKEG00000002<GS>93A1b2\" status 1 unit 41", output);
            Assert.Contains("2. Пиво разливное Светлое: amount 0.5, price 200, sum 200, marking \"010460000000004221SVKEG00000002<GS>93A1b2\" status 1 unit 41", output);
            Assert.Contains("3. Пиво разливное Темное: amount 0.4, price 220, sum 220, marking \"010460000000005921TMKEG00000001<GS>93A1b2\" status 1 unit 41", output);
        }

        [Fact]
        public void LineWithoutTapOrWithZeroVolumeStopsPaymentAndCheque()
        {
            // Neither hard mode nor keg permissive mode: the records are derived without asking.
            _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?keg=false");
            string output;
            try
            {
                output = HostRun.Run(_servers, @"
                    order
                    add Пиво разливное Светлое
                    add Пиво разливное Темное
                    payment
                    delete 1
                    cheque", new Dictionary<string, string> { ["IsHardModeBeer"] = "False" });
            }
            finally
            {
                _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?keg=true");
            }

            Assert.DoesNotContain("[popup chooser]", output);
            Assert.Contains("[host] payment cancelled by the plug-in: " + Refused, output);
            // Only the dark line is left: its only tap is set, but its dish has no volume.
            var dark = Kegs(output).Single().Value;
            Assert.Equal("Кран 3", (string)dark["taps"]["name"]);
            Assert.Equal(0m, (decimal)dark["ResultVolume"]);
            Assert.Contains("[host] cheque cancelled by the plug-in: " + Refused, output);
            Assert.DoesNotContain("[cheque sale", output);
        }

        [Fact]
        public void PackagedGoodsVolumeCountsALitreForADishWithoutVolume()
        {
            var output = HostRun.Run(_servers, @"
                answer 2
                answer 0
                answer -1
                answer -1
                menu LanroVel: Настройки
                order
                add Пиво разливное Темное
                cheque");

            Assert.Contains("[notification LanroVel] LanroVel: Расчет объема для фасованных товаров включен", output);
            Assert.DoesNotContain("[popup input", output);
            Assert.Equal(1.0m, (decimal)Kegs(output)[Dark]["ResultVolume"]);
            Assert.Contains("1. Пиво разливное Темное: amount 1, price 220, sum 220, marking \"010460000000005921TMKEG00000001<GS>93A1b2\"", output);

            // Derived without asking (neither hard mode nor keg permissive mode): a litre for each unit.
            _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?keg=false");
            try
            {
                output = HostRun.Run(_servers, @"
                    answer 2
                    answer 0
                    answer -1
                    answer -1
                    menu LanroVel: Настройки
                    order
                    add Пиво разливное Темное 2", new Dictionary<string, string> { ["IsHardModeBeer"] = "False" });
            }
            finally
            {
                _servers.Admin($"admin/accounts/{StandInServers.TokenA}/permissive?keg=true");
            }

            Assert.Equal(2.0m, (decimal)Kegs(output)[Dark]["ResultVolume"]);
        }

        [Fact]
        public void MissingLegalPersonMeansNoPermissiveModeAndStopsPayment()
        {
            InProcess.Start(_servers);
            MissingLegalPerson();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void MissingLegalPerson()
        {
            var settings = (ApplicationSettingsBase)typeof(SoldaFenPlugin).Assembly
                .GetType("Get.Front.SoldaFen.Properties.Settings").GetProperty("Default").GetValue(null);
            var legalPersons = LanroVelHandler.LegalPersonsList;
            settings["IsHardModeBeer"] = false;
            try
            {
                LanroVelHandler.UpdateDateFromServer(null);
                LanroVelHandler.Credentials ??= PluginContext.Operations.AuthenticateByPin("1234");
                // No legal person for the first marking token (its legal-person request failed).
                LanroVelHandler.LegalPersonsList = new List<LegalPerson>();
                InProcess.Host.CreateOrder();
                InProcess.Host.AddProduct(Light, 1m);
                InProcess.Host.AddProduct(Dark, 1m);
                var order = PluginContext.Operations.GetOrderById(InProcess.Host.CurrentOrderId);

                new DraftProductHandling().Processing(order, order.Items.Cast<object>());

                order = PluginContext.Operations.GetOrderById(order.Id);
                var json = PluginContext.Operations.TryGetOrderExternalDataByKey(order, DraftHelper.ExtDataKeyForDraft);
                Assert.NotNull(json);
                var kegs = JArray.Parse(json).Cast<JObject>().ToDictionary(x => (string)x["dish"]["id"]);
                Assert.Equal(JTokenType.Null, kegs[Light]["taps"].Type);
                Assert.Equal("Кран 3", (string)kegs[Dark]["taps"]["name"]);
                var refused = Assert.Throws<OperationCanceledException>(() =>
                    DraftHelper.CheckKegsInOrder((order, PluginContext.Operations, null)));
                Assert.Equal(Refused, refused.Message);
            }
            finally
            {
                settings["IsHardModeBeer"] = true;
                LanroVelHandler.LegalPersonsList = legalPersons;
                InProcess.Host.LeaveOrder();
            }
        }
    }
}
