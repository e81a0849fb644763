/*
 * Holds one cheque line's name, price, amount, discount and increase sums, total and the
 * Ffd12ChequeSaleData attached to that line.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;

namespace Get.Front.SoldaFen.Services.IikoServices.Models
{
    public class ChequeData
    {
        public string Name { get; set; }

        public decimal Price { get; set; }

        public decimal Amount { get; set; }

        public decimal DiscountSum { get; set; }

        public decimal IncreaseSum { get; set; }

        public decimal Sum { get; set; }

        public Ffd12ChequeSaleData Ffd12 { get; set; }
    }
}
