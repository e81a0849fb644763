/*
 * A product line, keyed by nomenclature id, with its list of marks.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class ReceiptItem
    {
        [JsonProperty("nomenclatureId")]
        public Guid Id { get; set; }
        [JsonProperty("marks")]
        public List<Mark> Marks { get; set; }
    }
}
