/*
 * Plain data row for the item list window: an order item id, display text, mark status and count.
 */
namespace Get.Front.SoldaFen.Models.WPF
{
    using System;

    using Get.Front.SoldaFen.Models.Helpers;

    public class ItemToView
    {
        public Guid ItemId { get; set; }

        public string Name { get; set; }

        public MarkStatus ItemStatus { get; set; }

        public int Count { get; set; }
    }
}
