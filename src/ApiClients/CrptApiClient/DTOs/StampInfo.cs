using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    /// <summary>
    /// One entry of the codes list in a codes/check response. Fields missing from the JSON keep
    /// their CLR defaults. A false flag or a zero count can therefore mean absent as well as
    /// negative. A missing expiry date becomes DateTime.MinValue, while the production date stays
    /// the raw string sent.
    /// </summary>
    public class StampInfo
    {
        /// <summary>
        /// Код маркировки
        /// </summary>
        [JsonProperty("cis")]
        public string Cis { get; set; }

        /// <summary>
        /// Является ли код подлинным
        /// </summary>
        [JsonProperty("valid")]
        public bool IsValid { get; set; }

        /// <summary>
        /// Печатное представление кода
        /// </summary>
        [JsonProperty("printView")]
        public string PrintView { get; set; }

        /// <summary>
        /// GTIN кода
        /// </summary>
        [JsonProperty("gtin")]
        public string Gtin { get; set; }

        /// <summary>
        /// Групповой идентификатор
        /// </summary>
        [JsonProperty("groupIds")]
        public List<int> GroupIds { get; set; }
        
        /// <summary>
        /// Верифицирован ли код
        /// </summary>
        [JsonProperty("verified")]
        public bool IsVerified { get; set; }

        /// <summary>
        /// Найден ли код в локальном справочнике Платформы
        /// </summary>
        [JsonProperty("found")]
        public bool IsFound { get; set; }

        /// <summary>
        /// Можно ли реализовать код в обороте
        /// </summary>
        [JsonProperty("realizable")]
        public bool IsRealizable { get; set; }

        /// <summary>
        /// Выбыл ли код из оборота
        /// </summary>
        [JsonProperty("utilised")]
        public bool IsUtilised{ get; set; }

        [JsonProperty("isBlocked")]
        public bool IsBlocked { get; set; }

        /// <summary>
        /// Срок годности
        /// </summary>
        [JsonProperty("expireDate")]
        public DateTime ExpireDate { get; set; }

        /// <summary>
        /// Дата производства
        /// </summary>
        [JsonProperty("productionDate")]
        public string ProductionDate { get; set; }

        /// <summary>
        /// Код ошибки обработки кода маркировки
        /// </summary>
        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }

        /// <summary>
        /// Признак обязательного применения национальной системы маркировки товаров «Честный ЗНАК»» для режима обработки кода маркировки
        /// </summary>
        [JsonProperty("isTracking")]
        public bool IsTracking { get; set; }
        
        /// <summary>
        /// Выведен ли код маркировки из оборота в результате продажи
        /// </summary>
        [JsonProperty("sold")]
        public bool IsSold { get; set; }

        /// <summary>
        /// Тип упаковки
        /// </summary>
        [JsonProperty("packageType")]
        public string PackageType { get; set; }

        /// <summary>
        /// ИНН производителя
        /// </summary>
        [JsonProperty("producerInn")]
        public string ProducerInn { get; set; }

        [JsonProperty("grayZone")]
        public bool IsGrayZone { get; set; }

        /// <summary>
        /// Количество проданных единиц товара из упаковки
        /// </summary>
        [JsonProperty("soldUnitCount")]
        public int SoldUnitCount { get; set; }

        /// <summary>
        /// Количество единиц товара в упаковке
        /// </summary>
        [JsonProperty("innerUnitCount")]
        public int InnerUnitCount { get; set; }
    }
}
