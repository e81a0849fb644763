/*
 * Represents one bottled beer order line and its scanned mark. It adds a product id and the mark
 * to the keg record, and it can be built straight from an order item.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class BottleBeerExternalDataObject : KegExternalBeerData
    {
        [Newtonsoft.Json.JsonProperty("CIS")]
        public string Cis { get; set; }
        [Newtonsoft.Json.JsonProperty("id")]
        public System.Guid ProductId { get; set; }


        /// <summary>
        /// Public and parameterless, so Newtonsoft.Json can create an instance before it fills the
        /// properties.
        /// </summary>
        public BottleBeerExternalDataObject()
        {
        }

        /// <summary>
        /// Copies the ids, amount and name from the order item and stores the mark. Processing
        /// starts as false.
        /// </summary>
        public BottleBeerExternalDataObject(IOrderProductItem item, string mark)
        {
            OrderItemId = item.Id;
            ProductId = item.Product.Id;
            Count = item.Amount;
            ProductName = item.Product.Name;
            Processing = false;
            Cis = mark;
        }

        public void AddOrUpdateMark(string stamp)
        {
            Cis = stamp;
        }
    }
}
