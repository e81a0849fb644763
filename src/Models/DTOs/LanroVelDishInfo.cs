/*
 * Identifies a dish only by its id.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelDishInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
    }
}
