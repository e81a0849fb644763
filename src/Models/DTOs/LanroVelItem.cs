/*
 * Carries one order position as JSON: dish, mark code, price and quantity under lowercase names.
 * It is built either from an order product item or by copying another item with new amounts.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Get.Front.SoldaFen.Annotations;
using Get.Front.SoldaFen.Models.WPF;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class LanroVelItem 
    {
        [JsonProperty("dish")]
        public LanroVelDishInfo Dish { get; set; }

        [JsonProperty("markInfo")]
        public string MarkInfo { get; set; }

        [JsonProperty("price")]
        public decimal Price { get; set; }

        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        public LanroVelItem()
        {
        }

        /// <summary>
        /// Keeps the source's dish and mark, but price and quantity come from sum and volume.
        /// </summary>
        public LanroVelItem(LanroVelItem lanroVelItem, decimal sum, decimal volume)
        {
            Dish = lanroVelItem.Dish;
            MarkInfo = lanroVelItem.MarkInfo;
            Price = sum;
            Quantity = volume;
        }

        public LanroVelItem(IOrderProductItem orderProductItem, LanroVelDishInfo lanroVelProduct)
        {
            Dish = lanroVelProduct;
            // MarkInfo stays null here until a mark is attached later.
            Price = orderProductItem.ResultSum;
            Quantity = orderProductItem.Amount;
        }
    }
}
