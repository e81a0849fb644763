/*
 * Base fields shared by order-item external data entries; the protected constructor means
 * instances are made through derived types such as KegExternalDataObject.
 */
using System;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ExternalProductData
    {
        protected ExternalProductData()
        {
        }

        public Guid OrderItemId { get; set; }

        public decimal Count { get; set; }

        public string ProductName { get; set; }

        public bool Processing { get; set; } = false;
    }
}
