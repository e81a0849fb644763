/*
 * Extends the order product external data with marking fields serialized to JSON: CIS, product id,
 * GTIN, mark status, request id, timestamp and token. The constructor fills these fields from an
 * order item, an optional marking product and an optional legal person. AddOrUpdateMark replaces
 * the CIS. ValidatingMarkingProduct copies the CIS and status from another object and derives the
 * GTIN from that CIS. Clone builds a new object.
 */
using System;
using Get.Front.SoldaFen.Models.Helpers;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Get.Front.SoldaFen.Models.DTOs
{
    public class MarkingProductExternalDataObject : ExternalProductData
    {
        [JsonProperty("CIS")]
        public string Cis { get; set; }
        [JsonProperty("id")]
        public Guid ProductId { get; set; }
        [JsonProperty("gtin")]
        public string Gtin { get; set; }
        [JsonProperty("markStatus")]
        public MarkStatus MarkStatus { get; set; } = MarkStatus.notAvailable;
        [JsonProperty("reqId")]
        public string ReqId { get; set; } = string.Empty;
        [JsonProperty("reqTimeStamp")]
        public long ReqTimeStamp { get; set; } = long.MinValue;
        [JsonProperty("token")]
        public Guid Token { get; set; }


        public MarkingProductExternalDataObject()
        { }


        /// <summary>
        /// Both Cis and Gtin start from the marking product's GTIN, or from an empty string when no
        /// marking product is given.
        /// </summary>
        public MarkingProductExternalDataObject(IOrderProductItem item, MarkingProduct markingProduct, Guid token, LegalPerson legalPerson)
        {
            OrderItemId = item.Id;
            ProductId = item.Product.Id;
            Count = item.Amount;
            ProductName = item.Product.Name;
            Processing = false;
            Cis = markingProduct?.Gtin ?? string.Empty;
            Gtin = markingProduct?.Gtin ?? string.Empty;
            Token = token;
            // Only a legal person with permissive mode active gives permissiveMode; a null legal
            // person or an inactive mode gives noInformation.
            MarkStatus = legalPerson == null ? MarkStatus.noInformation :
                    legalPerson.IsPermissiveModeActive ? MarkStatus.permissiveMode : MarkStatus.noInformation;
        }

        public void AddOrUpdateMark(string stamp)
        {
            Cis = stamp;
        }

        public void ValidatingMarkingProduct(MarkingProductExternalDataObject item)
        {
            Cis = item.Cis;
            // Takes 14 characters starting at index 2, so "AB12345678901234XYZ" gives
            // "12345678901234"; a CIS shorter than 16 characters throws
            // ArgumentOutOfRangeException.
            Gtin = item.Cis.Substring(2, 14);
            MarkStatus = item.MarkStatus;
        }

        public object Clone()
        {
            // Processing is reset to false and Cis is set from Gtin; ReqId and ReqTimeStamp keep
            // their defaults.
            return new MarkingProductExternalDataObject
            {
                OrderItemId = OrderItemId,
                ProductId = ProductId,
                Count = Count,
                ProductName = ProductName,
                Processing = false,
                Cis = Gtin ?? string.Empty,
                Gtin = Gtin ?? string.Empty,
                Token = Token,
                MarkStatus = MarkStatus
            };
        }
    }
}
