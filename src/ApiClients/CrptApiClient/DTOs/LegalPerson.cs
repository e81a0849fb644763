using Get.Front.SoldaFen.ApiClients.Helpers.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.ApiClients.CrptApiClient.DTOs
{
    /// <summary>
    /// Hosts and LanroVelToken are excluded from JSON, so after deserialization they hold their
    /// defaults until set in code.
    /// </summary>
    public class LegalPerson
    {
        /// <summary>
        /// Хост опосредованной ккм
        /// </summary>
        [JsonProperty("ip")]
        public string Ip { get; set; }

        /// <summary>
        /// Порт опосредованной ккм
        /// </summary>
        [JsonProperty("port")]
        public string Port { get; set; }

        /// <summary>
        /// Включен ли разрешительный режим
        /// </summary>
        [JsonProperty("isPermissiveModeActive")]
        public bool IsPermissiveModeActive { get; set; }

        /// <summary>
        /// Passed to code validation when a keg code changes.
        /// </summary>
        [JsonProperty("isPermissiveModeForKegActive")]
        public bool IsPermissiveModeForKegActive { get; set; }

        /// <summary>
        /// Наименование владелеца токена
        /// </summary>
        [JsonProperty("legalPersonName")]
        public string LegalPersonName { get; set; }

        /// <summary>
        /// Null counts as changed. Otherwise a change is reported only while this instance or the
        /// other one has a permissive mode on, so switching it off counts too. With both flags off
        /// in both, every difference is ignored. Ip, Port, name, hosts and LanroVel token are never
        /// compared.
        /// </summary>
        public bool HasChangedSince(LegalPerson other)
        {
            if (other == null)
                return true;

            return (IsPermissiveModeActive || IsPermissiveModeForKegActive || other.IsPermissiveModeActive || other.IsPermissiveModeForKegActive) && (
                IsPermissiveModeActive != other.IsPermissiveModeActive ||
                IsPermissiveModeForKegActive != other.IsPermissiveModeForKegActive ||
                PermissiveMode != other.PermissiveMode ||
                CrptToken != other.CrptToken);

        }

        /// <summary>
        /// Токен маркировки ЦРПТ
        /// </summary>
        [JsonProperty("token")]
        public Guid CrptToken { get; set; } = Guid.Empty;

        /// <summary>
        /// Тип разрешительного режима
        /// </summary>
        [JsonProperty("permissiveModeType")]
        public PermissiveModeType PermissiveMode { get; set; } = PermissiveModeType.TS_PIOT;

        /// <summary>
        /// Токен сервиса LanroVel
        /// </summary>
        [JsonIgnore]
        public Guid LanroVelToken { get; set; } = Guid.Empty;

        /// <summary>
        /// CDN-площадки, используемые для проверки кодов
        /// </summary>
        [JsonIgnore]
        public List<Host> Hosts { get; set; } = new List<Host>();
    }
}
