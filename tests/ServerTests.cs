using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.Helpers;
using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Xunit;

namespace Get.Front.SoldaFen.Tests
{
    /// <summary>Each stand-in server answers the plug-in's own clients from its data and from what was posted before.</summary>
    [Collection("stand-in")]
    public class ServerTests
    {
        private const string Zhiguli = "010460000000001121ZHVALID000001\u001d93A1b2";
        private readonly StandInServers _servers;

        public ServerTests(StandInServers servers)
        {
            _servers = servers;
            InProcess.Start(servers);
        }

        [Fact]
        public void MarkingApiLearnsTheScannedGtin()
        {
            var client = SoldaFenPlugin.LanroVelApiClientInstance;
            var token = StandInServers.TokenA;
            try
            {
                Assert.True(client.GetLegalPerson(Guid.Parse(token)).Result.IsPermissiveModeActive);
                var baltika = new Guid("9a000000-0000-0000-0000-000000000002");
                Assert.Equal("", client.GetMarkingProducts("dishes?includeWithoutGtin=true", HttpMethod.Get, token).Result.Single(x => x.Id == baltika).Gtin);

                Assert.True(client.SaveGtinToServer(new LanroVelGtinInfo { Cis = "010460000000002821BAVALID000001\u001d93A1b2", NomenclatureId = baltika }).isOk);

                Assert.Equal("04600000000028", client.GetMarkingProducts("dishes?includeWithoutGtin=true", HttpMethod.Get, token).Result.Single(x => x.Id == baltika).Gtin);
                Assert.Equal(2, client.GetKegsBeer("dishes/beer/draft", HttpMethod.Get, token).Result.Count);
                Assert.Contains("без серийного номера", client.GetPluginConfigurations("markingCodeVerification.json").fileData);
            }
            finally
            {
                _servers.Admin("admin/reset");
            }
        }

        [Fact]
        public void EgaisApiFinalizesOnlyWhatItKept()
        {
            var client = SoldaFenPlugin.LanroVelApiClientInstance;
            var order = Guid.NewGuid().ToString();
            var item = new HardAlcoItem { Id = Guid.NewGuid(), ProductId = new Guid("9a000000-0000-0000-0000-000000000006"), Price = 800, Quantity = 1 };
            Assert.Contains(client.GetProducts().dishes, x => x.Id == item.ProductId);

            Assert.True(client.ChangeHardAlcoItem(new HardAlcoOrderItem { HardAlcoItem = item }, item.Id.ToString(), order, 0, HttpMethod.Put).isOk);
            var changed = new HardAlcoItem { Id = item.Id, ProductId = item.ProductId, Price = 1600, Quantity = 2 };
            var refused = client.FinalizeHardAlcoOrder(new HardAlcoOrderItems { HardAlcoItems = new List<HardAlcoItem> { changed } }, order, 0);
            Assert.False(refused.isOk);
            Assert.Contains("unblockingModeEnabled", refused.message);

            Assert.True(client.FinalizeHardAlcoOrder(new HardAlcoOrderItems { HardAlcoItems = new List<HardAlcoItem> { item } }, order, 0).isOk);
            var receipt = client.FiscalizeHardAlcoOrder(new HardAlcoOrderReceipt { Receipt = new Receipt { Identity = order, Number = "7", Type = "SALE" } }, order, 0);
            Assert.False(string.IsNullOrEmpty(receipt.Url));
            Assert.True(client.CloseHardAlcoOrder(order).isOk);
        }

        [Fact]
        public void TsPiotChecksCodesFromItsStore()
        {
            var legalPerson = new LegalPerson { CrptToken = new Guid("c0000000-0000-0000-0000-00000000000a"), PermissiveMode = PermissiveModeType.TS_PIOT };
            Assert.Equal(1800, SoldaFenPlugin.TsPiotApiClientInstance.GetInfoAsync().Timeout);

            var (valid, response) = CrptHelper.ValidateCis(legalPerson, Zhiguli, true);
            Assert.True(valid);
            Assert.False(string.IsNullOrEmpty(response.ReqId));

            var (sold, soldResponse) = CrptHelper.ValidateCis(legalPerson, "010460000000001121ZHSOLD0000001\u001d93A1b2", true);
            Assert.False(sold);
            Assert.Equal(ValidateStatus.MarkSold, soldResponse.GetResponse<TsPiotValidateResponse>().Status);
        }

        [Fact]
        public void CrptChecksCodesOnTheHostsItListed()
        {
            var crptToken = new Guid("c0000000-0000-0000-0000-00000000000b");
            var legalPerson = new LegalPerson
            {
                CrptToken = crptToken, PermissiveMode = PermissiveModeType.TOKEN,
                Hosts = SoldaFenPlugin.CrptApiClientInstance.GetCdnPlatforms(crptToken).Hosts
            };
            Assert.Equal(_servers.BaseUrl.TrimEnd('/'), legalPerson.Hosts.Single().Url);

            Assert.True(CrptHelper.ValidateCis(legalPerson, "010460000000009721SKVALID000001\u001d93A1b2", true).isValid);
            var (sold, response) = CrptHelper.ValidateCis(legalPerson, "010460000000009721SKSOLD0000001\u001d93A1b2", true);
            Assert.False(sold);
            Assert.Equal(MarkStatus.Forbidden, response.MarkStatus);
        }
    }
}
