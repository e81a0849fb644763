/*
 * Pairs a product id with its commodity mark string for a mark check.
 */
using System;

namespace Get.Front.SoldaFen.Services.Integrations.Plugins.Models
{
    public class MarkCheckRequest
    {
        public Guid ProductId { get; set; }
        public string CommodityMark { get; set; }
    }
}
