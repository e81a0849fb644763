/*
 * Hooks into cash-register cheque events to check hard-alcohol products before a sale or a cheque
 * correction, and after printing to report the order with its fiscal document number, or to undo
 * that report on refunds. Before-hooks look the order up and pass it to
 * ChequeTaskHelper.CheckHardAlcoProduct. After-hooks read DocumentNumber, CashSum and Session from
 * the PostResult by reflection and call FiscalizeHardAlcoOrder only when a non-zero document
 * number was parsed. Prepayment cheques are skipped in both phases, and orders passed to
 * fiscalization are kept in the static FiscalizedHardAlcoOrders list shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Front.SoldaFen.Services.IikoServices.Helper;
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using CorrectionDocumentType = Resto.Front.Api.Data.Device.Tasks.CorrectionDocumentType;

namespace Get.Front.SoldaFen.Services.IikoServices.ChequeTaskProcessors
{
    /// <summary>
    /// The PostSharp Log aspect adds diagnostic logging around the members of this class.
    /// </summary>
    [Log]
    public class ChequeTaskProcessorEgais : IChequeTaskProcessor
    {
        /// <summary>
        /// Filled by both after-hooks right after a successful FiscalizeHardAlcoOrder call, and
        /// emptied only by correction refunds. It is a List, so an order fiscalized twice appears
        /// twice and a single Remove drops just one entry.
        /// </summary>
        public static List<Guid> FiscalizedHardAlcoOrders= new List<Guid>();

        /// <summary>
        /// No-op; cash in and out, reports and session opening get no alcohol handling here.
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier,
            IViewManager viewManager)
        {
        }

        /* Продажа и Возврат */
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Added before the early returns, so prepayment and refund cheques are recorded in
            // ProcessedOrderId too.
            SoldaFenPlugin.ProcessedOrderId.Add(chequeTask.OrderId);
            // Every path returns null, so this hook supplies no result of its own; its only
            // effects are the ProcessedOrderId entry and the product check.
            if (chequeTask.PrepaymentIds.Any())
                return null;
            if (chequeTask.IsRefund)
                return null;

            // When the order cannot be found, the check is skipped silently.
            var order = PluginContext.Operations.GetOrderById(chequeTask.OrderId);
            if (order != null)
                ChequeTaskHelper.CheckHardAlcoProduct(order, viewManager);
            return null;
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /* Коррекция (для payment-document) */
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask
            , ICashRegisterInfo device, IViewManager viewManager)
        {
            // Only plain cheque corrections are checked; refund corrections and other types fall
            // through to null.
            if (correctionTask.DocumentType == CorrectionDocumentType.Cheque)
            {
                var order = PluginContext.Operations.GetOrderById(correctionTask.OrderId);
                if (order != null)
                    ChequeTaskHelper.CheckHardAlcoProduct(order, viewManager);
            }

            return null;
        }

        /// <summary>
        /// Runs after the device has processed a sale or refund cheque; its outcome is only logged
        /// or shown as an error message, never returned.
        /// </summary>
        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
            try
            {
                if (chequeTask.PrepaymentIds.Any())
                    return;
                if (chequeTask.IsRefund)
                {
                    // A refund reverses the hard-alcohol report but leaves
                    // FiscalizedHardAlcoOrders untouched, unlike the correction refund below.
                    ChequeTaskHelper.RefundHardAlcoOrder(chequeTask.OrderId);
                    return;
                }

                // The concrete result type is inspected by name, so a result type without one of
                // these properties yields null and that value stays 0.
                var resultType = result.GetType();
                var documentNumberProperty = resultType.GetProperty("DocumentNumber");
                var cashSumProperty = resultType.GetProperty("CashSum");
                var sessionProperty = resultType.GetProperty("Session");

                var documentNumber = documentNumberProperty?.GetValue(result);
                var cashSum = cashSumProperty?.GetValue(result);
                var session = sessionProperty?.GetValue(result);

                var documentNumberRnk = 0;
                var sessionRnk = 0;
                decimal cashSumDc = 0;

                // Each value goes through ToString and TryParse. A DocumentNumber of 1534 becomes
                // 1534, while a missing or non-numeric value leaves 0, and decimal ToString and
                // TryParse both use the current culture.
                if (documentNumber != null && int.TryParse(documentNumber.ToString(), out var documentNumberRnkParsed))
                    documentNumberRnk = documentNumberRnkParsed;

                if (session != null && int.TryParse(session.ToString(), out var sessionRnkParsed))
                    sessionRnk = sessionRnkParsed;

                if (cashSum != null && decimal.TryParse(cashSum.ToString(), out var cashSumDcParsed))
                    cashSumDc = cashSumDcParsed;

                // CashSum and Session are parsed only for this log line and are not used
                // afterwards.
                PluginContext.Log.Info(
                    $"Message: {result.Message} " +
                    $"OrderId: {chequeTask.OrderId} " +
                    $"OrderNumber: {chequeTask.OrderNumber} " +
                    $"CashSum: {cashSumDc} " +
                    $"Session: {sessionRnk} " +
                    $"DocumentNumber: {documentNumberRnk}");

                // Zero means no usable document number was obtained. The order is then neither
                // fiscalized nor recorded, and the operator sees an error message under the
                // "DocsInBocs" key.
                if (documentNumberRnk.Equals(0))
                {
                    PluginContext.Log.Error($"Не удалось получить номер фискального документа для заказа " +
                                       $"№{chequeTask.OrderNumber}({chequeTask.OrderId})." +
                                       $" Фискальный чек ЕГАИС не будет отправлен.");

                    PluginContext.Operations.AddErrorMessage(@"Не удалось получить номер фискального документа для заказа " +
                                                       $@"№{chequeTask.OrderNumber}" +
                                                       $@" Фискальный чек ЕГАИС не будет отправлен.", "DocsInBocs");

                    return;
                }


                // The list is updated only after the helper returns, so if fiscalization throws,
                // the order stays unrecorded and the catch below logs it.
                ChequeTaskHelper.FiscalizeHardAlcoOrder(chequeTask.OrderId, documentNumberRnk, operationService);
                FiscalizedHardAlcoOrders.Add(chequeTask.OrderId);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($@"Ошибка обработки фискального чека по заказу " +
                                   $@"№{chequeTask.OrderNumber}({chequeTask.OrderId}). " +
                                   $@"ExMessage: {exception.Message}");
            }
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Handles corrections made on a payment document. Refund corrections reverse the report,
        /// cheque corrections repeat the sale path of AfterDoChequeAction, and any other type is
        /// only warned about.
        /// </summary>
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device,
            IViewManager viewManager)
        {
            try
            {
                switch (correctionTask.DocumentType)
                {
                    //Для возвратов фискализации в iiko не происходит, при этом
                    // в OFD фискальный чек отправится, поэтому отправим сами
                    case CorrectionDocumentType.RefundCheque:
                    {
                        // Removing an id that is not in the list does nothing, so a refund of an
                        // unrecorded order is harmless here.
                        ChequeTaskHelper.RefundHardAlcoOrder(correctionTask.OrderId);
                        FiscalizedHardAlcoOrders.Remove(correctionTask.OrderId);
                    }
                        break;
                    case CorrectionDocumentType.Cheque:
                    {
                        // This return leaves the whole method, not just the switch.
                        if (correctionTask.PrepaymentIds.Any())
                            return;

                        var resultType = result.GetType();
                        var documentNumberProperty = resultType.GetProperty("DocumentNumber");
                        var cashSumProperty = resultType.GetProperty("CashSum");
                        var sessionProperty = resultType.GetProperty("Session");

                        var documentNumber = documentNumberProperty?.GetValue(result);
                        var cashSum = cashSumProperty?.GetValue(result);
                        var session = sessionProperty?.GetValue(result);

                        var documentNumberRnk = 0;
                        var sessionRnk = 0;
                        decimal cashSumDc = 0;

                        if (documentNumber != null && int.TryParse(documentNumber.ToString(), out var documentNumberRnkParsed))
                            documentNumberRnk = documentNumberRnkParsed;

                        if (session != null && int.TryParse(session.ToString(), out var sessionRnkParsed))
                            sessionRnk = sessionRnkParsed;

                        if (cashSum != null && decimal.TryParse(cashSum.ToString(), out var cashSumDcParsed))
                            cashSumDc = cashSumDcParsed;

                        PluginContext.Log.Info(
                            $"Message: {result.Message} " +
                            $"OrderId: {correctionTask.OrderId} " +
                            $"OrderNumber: {correctionTask.OrderNumber} " +
                            $"CashSum: {cashSumDc} " +
                            $"Session: {sessionRnk} " +
                            $"DocumentNumber: {documentNumberRnk}");

                        // The same zero-number rule as in AfterDoChequeAction applies here.
                        if (documentNumberRnk.Equals(0))
                        {
                            PluginContext.Log.Error($"Не удалось получить номер фискального документа для заказа " +
                                               $"№{correctionTask.OrderNumber}({correctionTask.OrderId})." +
                                               $" Фискальный чек ЕГАИС не будет отправлен.");

                            PluginContext.Operations.AddErrorMessage(@"Не удалось получить номер фискального документа для заказа " +
                                                               $@"№{correctionTask.OrderNumber}" +
                                                               $@" Фискальный чек ЕГАИС не будет отправлен.", "DocsInBocs");

                            return;
                        }


                        // The operation service is passed as null here, whereas the sale path
                        // passes the one it received.
                        ChequeTaskHelper.FiscalizeHardAlcoOrder(correctionTask.OrderId, documentNumberRnk, null);
                        FiscalizedHardAlcoOrders.Add(correctionTask.OrderId);
                    }
                        break;
                    // Any other correction document type is logged as a warning and otherwise
                    // ignored.
                    default:
                        PluginContext.Log.Warn($"Неожиданный тип документа {correctionTask.DocumentType}");
                        break;
                }
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error($"Ошибка обработки фискального чека коррекции по заказу " +
                                   $"№{correctionTask.OrderNumber}({correctionTask.OrderId}). " +
                                   $"ExMessage: {exception.Message}");
            }
        }

        /// <summary>
        /// A fixed true value; this processor always reports itself as primary.
        /// </summary>
        public bool IsPrimary => true;
    }
}
