/*
 * One alcohol order line with identity, product id, price and quantity. Code is never written to
 * JSON.
 */
using System;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class HardAlcoItem
    {
        [JsonProperty("identity")]
        public Guid Id { get; set; }
        [JsonProperty("nomenclatureId")]
        public Guid ProductId { get; set; }
        [JsonIgnore]
        public string Code { get; set; }
        [JsonProperty("price")]
        public decimal Price { get; set; }
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Two items are equal when Id, ProductId and Quantity match. Price and Code are ignored,
        /// so two lines that differ only in price, 100 versus 120, compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is HardAlcoItem other)
            {
                return other.Id.Equals(Id) && other.ProductId.Equals(ProductId) && other.Quantity == Quantity;
            }
            return false;
        }
    }
}
