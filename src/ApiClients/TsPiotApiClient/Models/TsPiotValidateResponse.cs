/*
 * Carries the outcome of a TsPiot validation, deriving whether the item can be sold and a message
 * from one status value.
 */
using System;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Helpers;
using Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models.Enums;

namespace Get.Front.SoldaFen.ApiClients.TsPiotApiClient.Models
{
    public record TsPiotValidateResponse
    {
        /// <summary>
        /// Only Ok and OfflineMarkOk allow the sale; every other status yields false.
        /// </summary>
        public bool CanBeSold => Status.Equals(ValidateStatus.Ok) ||
                                 Status.Equals(ValidateStatus.OfflineMarkOk);

        public ValidateStatus Status { set; get; }

        /// <summary>
        /// Recomputed from Status on each read, so it cannot be set independently.
        /// </summary>
        public string Message => Status.GetDescription();

        public decimal CorrectionPrice { set; get; }

        public string? ReqId { set; get; }

        public long ReqTimestamp { set; get; }

        public string? Inst { set; get; }

        public string? Version { set; get; }
    }
}
