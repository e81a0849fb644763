// Stand-in for the host SDK: Resto.Front.Api.Data.Device(.Results, .Tasks) and Resto.Front.Api.Devices,
// written from the plug-in's callers only.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }

    public class CashRegisterChequeExtensions
    {
        internal CashRegisterChequeExtensions()
        {
        }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    /// <summary>The register's answer. The plug-in reads DocumentNumber, CashSum and Session of the runtime type by reflection.</summary>
    public class PostResult
    {
        internal PostResult()
        {
        }

        public string Message { get; internal set; }
    }

    public class BeforeDoChequeActionResult
    {
        /// <summary>When set, these lines replace the cheque's lines.</summary>
        public List<ChequeSale> Sales { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class BillTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public List<ChequeSale> Sales { get; set; }
        public bool IsRefund { get; set; }
        public decimal ResultSum { get; set; }
        public decimal RoundSum { get; set; }
    }

    public class ChequeTask : BillTask
    {
        public List<Guid> PrepaymentIds { get; set; } = new List<Guid>();
    }

    public class Ffd11CorrectionTask : ChequeTask
    {
        public CorrectionDocumentType DocumentType { get; set; }
    }

    public enum CorrectionDocumentType
    {
        Cheque,
        Refund,
        RefundCheque
    }

    public class ChequeSale
    {
        public ChequeSale(string name, string code, decimal? price, decimal? amount, string guestName, string section,
            decimal? vat, decimal? discountSum, decimal? increaseSum, decimal? sum, Guid? taxId, int? transferType)
        {
            Name = name;
            Code = code;
            Price = price;
            Amount = amount;
            GuestName = guestName;
            Section = section;
            Vat = vat;
            DiscountSum = discountSum;
            IncreaseSum = increaseSum;
            Sum = sum;
            TaxId = taxId;
            TransferType = transferType;
        }

        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        public string GuestName { get; set; }
        public string Section { get; set; }
        public decimal? Vat { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public decimal? Sum { get; set; }
        public Guid? TaxId { get; set; }
        public int? TransferType { get; set; }
        public Guid ProductId { get; set; }
        public Ffd12ChequeSaleData Ffd12 { get; set; }
        public string Comment { get; set; }
        public string Contractor { get; set; }
        public decimal? Discount { get; set; }
        public decimal? Increase { get; set; }
        public string CommodityMark { get; set; }
        public string CommodityCode { get; set; }
        public string ItemCategory { get; set; }
        public string TaricCode { get; set; }
        public string GtinCode { get; set; }
        public bool IsTaxable { get; set; }
        public object UkraineChequeSaleData { get; set; }
    }

    /// <summary>FFD 1.2 marking data of a cheque line.</summary>
    public class Ffd12ChequeSaleData
    {
        public Ffd12ChequeSaleData(string markingCode, int? status, bool? isFractionalAmount, int? amountNumerator,
            int? amountDenominator, int unit)
        {
            MarkingCode = markingCode;
            Status = status;
            IsFractionalAmount = isFractionalAmount;
            AmountNumerator = amountNumerator;
            AmountDenominator = amountDenominator;
            Unit = unit;
        }

        public string MarkingCode { get; }
        public int? Status { get; }
        public bool? IsFractionalAmount { get; }
        public int? AmountNumerator { get; }
        public int? AmountDenominator { get; }

        /// <summary>The sixth argument (the plug-in passes 41 or 0); only the stand-in's cheque print shows it.</summary>
        internal int Unit { get; }
    }
}

namespace Resto.Front.Api.Devices
{
    /// <summary>A cheque task processor: the host calls it before and after each register operation.</summary>
    public interface IChequeTaskProcessor
    {
        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device,
            CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);

        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device,
            IOperationService operationService, IViewManager viewManager);

        BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask,
            ICashRegisterInfo device, IViewManager viewManager);

        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result,
            ICashRegisterInfo device, IViewManager viewManager);

        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        bool IsPrimary { get; }
    }

    /// <summary>A printer handle, from TryGetReceiptChequePrinter.</summary>
    public interface IPrinterRef
    {
    }
}
