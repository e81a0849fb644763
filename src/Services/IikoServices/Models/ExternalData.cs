/*
 * Defines JSON-serialized models for products, cheques and terminals. ExternalProductData carries
 * request metadata and order-item fields, and is built only through its keg and marking
 * subclasses. The marking constructors copy an order product item and let the legal person's
 * permissive mode choose the codes and mark status. Clone makes a fresh, unprocessed copy. The
 * other classes hold a cheque posting result, order lifecycle times, a scan result and a
 * terminal's shift snapshot read from SoldaFenPlugin.
 */
using Get.Front.SoldaFen.ApiClients.LanroVelApiClient.DTOs;
using Get.Front.SoldaFen.Services.IikoServices.Enums;
using Newtonsoft.Json;
using PostSharp.Extensibility;
using Resto.Front.Api.Attributes.JetBrains;
using System;

namespace Get.Front.SoldaFen.Services.IikoServices.Models
{
    public class ExternalProductData
    {
        [JsonProperty("reqId")]
        public string ReqId { get; set; } = string.Empty;

        [JsonProperty("reqTimeStamp")]
        public long ReqTimeStamp { get; set; } = long.MinValue;

        [JsonProperty("inst")]
        public string Inst { get; set; } = string.Empty;

        [JsonProperty("version")]
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Protected, so the base type cannot be created on its own; keg and marking objects build
        /// it through their public constructors.
        /// </summary>
        protected ExternalProductData()
        {
        }
        public Guid OrderItemId { get; set; }

        public decimal Count { get; set; }

        public string ProductName { get; set; }

        public bool Processing { get; set; }

        [JsonProperty("IsCheckedOffline")]
        public bool IsCheckedOffline { get; set; }
    }

    public class KegExternalDataObject : ExternalProductData
    {
        [JsonProperty("dish")]
        public Dish Dish {  get; set; }

        [JsonProperty("taps")]
        public Taps Taps { get; set; }

        /// <summary>
        /// Keg items start as Validated, while marking items start as NotAvailable.
        /// </summary>
        [JsonProperty("markStatus")]
        public MarkStatus MarkStatus { get; set; } = MarkStatus.Validated;

        /// <summary>
        /// Serialized as ResultVolume; FirstVolume below has no JsonProperty and keeps its own
        /// name.
        /// </summary>
        [JsonProperty("ResultVolume")]
        public decimal Volume { get; set; }

        public decimal FirstVolume { get; set; }

        public KegExternalDataObject()
        {
        }
    }

    public class MarkingProductExternalDataObject : ExternalProductData, ICloneable
    {
        [JsonProperty("markStatus")]
        public MarkStatus MarkStatus { get; set; } = MarkStatus.NotAvailable;
        public MarkingProductExternalDataObject()
        {
        }

        /// <summary>
        /// Copies the id, product id, amount and name from the order item and clears Processing; a
        /// null item or item.Product throws NullReferenceException.
        /// </summary>
        public MarkingProductExternalDataObject(Resto.Front.Api.Data.Orders.IOrderProductItem item, MarkingProduct markingProduct, Guid token, ApiClients.CrptApiClient.DTOs.LegalPerson legalPerson)
        {
            OrderItemId = item.Id;
            ProductId = item.Product.Id;
            Count = item.Amount;
            ProductName = item.Product.Name;
            Processing = false;

            // In permissive mode both codes are emptied, so IsNullMarkingCode returns true;
            // otherwise both take markingProduct's Gtin, or null when markingProduct is null.
            if (legalPerson is not null && legalPerson.IsPermissiveModeActive)
            {
                Cis = string.Empty;
                Gtin = string.Empty;
            }
            else
            {
                Cis = markingProduct?.Gtin;
                Gtin = markingProduct?.Gtin;
            }

            Token = token;

            // Only an active permissive mode yields Unverified; a null legal person or permissive
            // mode off both give OnlineFNSValidated.
            MarkStatus = legalPerson is null ? MarkStatus.OnlineFNSValidated : (legalPerson.IsPermissiveModeActive ? MarkStatus.Unverified : MarkStatus.OnlineFNSValidated);
        }

        /// <summary>
        /// Works like the constructor above, but the given cis fills both codes whatever the mode,
        /// and the caller's status is used only when permissive mode is active; for example, status
        /// NotAvailable with permissive mode off still becomes OnlineFNSValidated.
        /// </summary>
        public MarkingProductExternalDataObject(Resto.Front.Api.Data.Orders.IOrderProductItem item, Guid token, ApiClients.CrptApiClient.DTOs.LegalPerson legalPerson, string cis, MarkStatus status)
        {
            OrderItemId = item.Id;
            ProductId = item.Product.Id;
            Count = item.Amount;
            ProductName = item.Product.Name;
            Processing = false;

            Cis = cis;
            Gtin = cis;

            Token = token;

            MarkStatus = legalPerson is null ? MarkStatus.OnlineFNSValidated : (legalPerson.IsPermissiveModeActive ? status : MarkStatus.OnlineFNSValidated);
        }

        [JsonProperty("CIS")]
        public string Cis { get; set; }

        [JsonProperty("id")]
        public Guid ProductId { get; set; }

        [JsonProperty("gtin")]
        public string Gtin { get; set; }

        [JsonProperty("token")]
        public Guid Token { get; set; }

        /// <summary>
        /// True only when both codes are null or empty; an empty Cis with a non-empty Gtin still
        /// counts as having a code.
        /// </summary>
        public bool IsNullMarkingCode() => string.IsNullOrEmpty(Cis) && string.IsNullOrEmpty(Gtin);

        /// <summary>
        /// Returns a new object with Processing reset to false and null codes replaced by empty
        /// strings. ReqId, ReqTimeStamp, Inst, Version and IsCheckedOffline are not copied, so the
        /// clone keeps their defaults: empty strings, long.MinValue and false.
        /// </summary>
        public object Clone()
        {
            return new MarkingProductExternalDataObject
            {
                OrderItemId = OrderItemId,
                ProductId = ProductId,
                Count = Count,
                ProductName = ProductName,
                Processing = false,
                Cis = Cis ?? string.Empty,
                Gtin = Gtin ?? string.Empty,
                Token = Token,
                MarkStatus = MarkStatus,
            };
        }
    }

    /// <summary>
    /// Times are kept as the strings received; the JSON key hasCorrectiveDocuments maps to
    /// FactCreateCorrectiveDocuments.
    /// </summary>
    public class OrderLifecycleInfo
    {
        [JsonProperty("fiscalizationDatetime")]
        public string FiscalizationDateTime { get; set; }

        [JsonProperty("realCloseOrderDateTime")]
        public string RealCloseOrderDateTime { get; set; }

        [JsonProperty("hasCorrectiveDocuments")]
        public bool FactCreateCorrectiveDocuments { get; set; }
    }

    /// <summary>
    /// Nullable members stay null when their key is missing, but DocumentNumber becomes 0. Members
    /// typed object keep whatever Json.NET produces for that value, such as a JToken for nested
    /// JSON.
    /// </summary>
    public class PostChequeResult
    {
        [JsonProperty("CashSum")]
        public double? CashSum { get; set; }

        [JsonProperty("TotalIncomeSum")]
        public double? TotalIncomeSum { get; set; }

        [JsonProperty("Session")]
        public int? Session { get; set; }

        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("DocumentNumber")]
        public int DocumentNumber { get; set; }

        [JsonProperty("SaleNumber")]
        public int? SaleNumber { get; set; }

        [JsonProperty("BillNumber")]
        public int? BillNumber { get; set; }

        [JsonProperty("DailyVatTotalizers")]
        public object DailyVatTotalizers { get; set; }

        [JsonProperty("ChequeVatTotalizers")]
        public object ChequeVatTotalizers { get; set; }

        [JsonProperty("RtcDateTime")]
        public string RtcDateTime { get; set; }

        [JsonProperty("DocumentSign")]
        public object DocumentSign { get; set; }

        [JsonProperty("FnSerialNumber")]
        public object FnSerialNumber { get; set; }

        [JsonProperty("NearPaperEnd")]
        public object NearPaperEnd { get; set; }

        [JsonProperty("Success")]
        public bool? Success { get; set; }

        [JsonProperty("Message")]
        public string Message { get; set; }
    }

    public class ScanResult
    {
        public string OriginalCode { get; set; }

        public string Gtin { get; set; }

        public bool IsMarkCode { get; set; }
    }

    public class TerminalData
    {
        /// <summary>
        /// Shift fields stay null here; only the Guid constructor reads them from SoldaFenPlugin.
        /// </summary>
        public TerminalData()
        {
        }

        /// <summary>
        /// Reads the plugin's static state once; a main cash desk takes the main-desk session
        /// number and open date, and any other terminal takes the cafe session's.
        /// </summary>
        public TerminalData(Guid terminalId) 
        {
            TerminalId = terminalId;
            ShiftNumber = SoldaFenPlugin.IsMainCashDesk ? SoldaFenPlugin.CurrentCafeSessionMainDeskNumber : SoldaFenPlugin.CurrentCafeSessionNumber;
            ShiftOpenDate = SoldaFenPlugin.IsMainCashDesk ? SoldaFenPlugin.CurrentCafeSessionMainDeskOpenDate : SoldaFenPlugin.CurrentCafeSessionOpenDate;
            // The terminal's switches are kept as they are, so a new shift does not reset them.
            AutosaveGtinEnabled = SoldaFenPlugin.AutosaveGtinEnabled;
            WorkWithPackagesEnabled = SoldaFenPlugin.WorkWithPackagesEnabled;
        }

        /// <summary>
        /// JSON keys here are camelCase, such as terminal and shiftNumber, unlike the PascalCase
        /// keys of PostChequeResult.
        /// </summary>
        [JsonProperty("terminal")]
        public Guid TerminalId { get; set; }

        [JsonProperty("shiftNumber")]
        public string ShiftNumber { get; set; }

        [JsonProperty("shiftOpenDate")]
        public string ShiftOpenDate { get; set; }

        [JsonProperty("autosaveGtinEnabled")]
        public bool AutosaveGtinEnabled { get; set; }

        [JsonProperty("workWithPackagesEnabled")]
        public bool WorkWithPackagesEnabled { get; set; }
    }
}
