/*
 * Carries a product id and a commodity mark string for an online mark check.
 */
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class MarkCheckRequest
    {
        public Guid ProductId { get; set; }

        public string CommodityMark { get; set; }
    }
}
