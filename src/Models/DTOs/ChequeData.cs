/*
 * Plain carrier for one cheque line's name, price, amount, discount and increase sums, total, and
 * Ffd12 sale data.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace Get.Front.SoldaFen.Models.DTOs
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
