/*
 * Base record for a beer order line, made up of the order item id, count, product name and a
 * processing flag.
 */
using System;
using System.Net.NetworkInformation;
using Get.Front.SoldaFen.Models.DTOs;
using Newtonsoft.Json;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class KegExternalBeerData
    {
        /// <summary>
        /// Protected, so instances come only from derived types.
        /// </summary>
        protected KegExternalBeerData()
        {
        }

        public Guid OrderItemId { get; set; }

        public decimal Count { get; set; }

        public string ProductName { get; set; }

        public bool Processing { get; set; }
    }

}
