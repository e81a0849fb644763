/*
 * Rewrites the sales of a fiscal cheque or an FFD 1.1 correction before the cash register prints
 * it, and triggers a snapshot cleanup once it has been posted. Both "Before" handlers follow one
 * path: find the order by the task's OrderId, load keg and product data, obtain the raw sales
 * list, then process, validate and log it inside a Sentry scope, returning the same list as the
 * new sales. On failure they log, report to Sentry and rethrow with the event reference and order
 * details. The cheque and correction "After" handlers pass the posted result to
 * ClearSnapshotOnFiscalization; the other hooks are empty.
 */
namespace Get.Front.SoldaFen.Services.IikoServices.ChequeTaskProcessors
{
    using System;
    using System.Linq;
    using SoldaFen.Services.IntegrationServices.Plugins;
    using PostSharp.Patterns.Diagnostics;
    using Resto.Front.Api;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.UI;
    using Services;
    using Services.IntegrationServices.Sentry;
    using Helper;
    using Models;

    /// <inheritdoc />
    public class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// Reads DocumentNumber by reflection, so any runtime result type that exposes such a
        /// property is accepted. For example, "1523" gives docNum 1523 and the snapshot is cleared,
        /// while a null result, a missing property, "abc" or "0" all leave docNum at 0 and nothing
        /// happens. Exceptions are logged and swallowed, so this post-fiscal step never fails the
        /// caller.
        /// </summary>
        private static void ClearSnapshotOnFiscalization(Guid orderId, PostResult result)
        {
            try
            {
                var docNum = 0;
                // The null-conditional operators turn both a null result and an absent property
                // into null instead of throwing.
                var documentNumber = result?.GetType().GetProperty("DocumentNumber")?.GetValue(result);
                // The value goes through ToString and int.TryParse, so a decimal like "12.5" or a
                // number outside the int range fails to parse and is treated as 0.
                if (documentNumber != null && int.TryParse(documentNumber.ToString(), out var n))
                {
                    docNum = n;
                }

                if (docNum == 0)
                {
                    // чек не привязан к документу — ничего не делаем
                    return;
                }

                ChequeTaskHelper.ClearRawSnapshot(orderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Ошибка очистки снапшота чека для заказа {orderId}: {ex.Message}");
            }
        }

        /// <inheritdoc />
        [Log]
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            // Refund corrections return null right away and are not processed.
            if (correctionTask.DocumentType == CorrectionDocumentType.Refund)
                return null;

            // The order may not be found, and then nothing is done.
            var sourceOrder = PluginContext.Operations.TryGetOrderById(
                ((BillTask)correctionTask).OrderId);

            if (sourceOrder == null)
                return null;

            var (kegs, products) = ChequeTaskHelper.GetExternalProductData(sourceOrder);

            // Only orders that have at least one keg or product entry are processed further.
            if (!kegs.Any() && !products.Any())
                return null;
            
            // Both the Sentry scope and the helper are disposed when the block exits, including
            // when the catch rethrows.
            using (var sentry = new Sentry(sourceOrder, correctionTask, ((BillTask)correctionTask).Sales, kegs, products))
            using (var taskHelper = new ChequeTaskHelper())
            {
                // This check sits before the try, so returning null here is neither logged as an
                // error nor sent to Sentry.
                if (!ChequeTaskHelper.TryGetRawSalesForProcessing(correctionTask, kegs, products, out var salesList))
                    return null;  // На облачные касcы выбрасится "Операция была прервана, т.к. алкогольная касса непредвиденно закрылась"

                PluginContext.Log.Info($"Старт обработки позиций в чеке: {nameof(BeforeDoFfd11CorrectionOnPaymentOrderAction)}");

                try
                {
                    // ProcessSales runs first so that ValidateSalesSum and LogInfo see the list it
                    // has worked on; that same list is then returned as the cheque's sales.
                    taskHelper.ProcessSales(sentry, salesList, kegs, products, viewManager);

                    taskHelper.ValidateSalesSum(correctionTask, salesList, products, kegs);
                    taskHelper.LogInfo(kegs, products, correctionTask, salesList);

                    return new BeforeDoChequeActionResult { Sales = salesList };
                }
                catch (Exception e)
                {
                    // LogInfo also runs on failure, so the state of the lists at the moment of the
                    // error is recorded before capture.
                    taskHelper.LogInfo(kegs, products, correctionTask, salesList);
                    var refId = sentry.CaptureException(e,
                        $"{nameof(BeforeDoFfd11CorrectionOnPaymentOrderAction)} завершил работу с ошибкой.");

                    // When there is no view manager, the error text is also sent as an external
                    // warn message.
                    if (viewManager == null)
                        ExternalOperations.SendExternalMessage(
                            $"{e.Message}", 
                            ExternalOperations.MessageType.warn);
                    PluginContext.Log.Error($"[{nameof(BeforeDoFfd11CorrectionOnPaymentOrderAction)}] завершил работу с ошибкой - {e.Message}");

                    // The new exception carries the original message, the Sentry reference and the
                    // order id and number, but the original exception is not attached as the inner
                    // exception.
                    throw new Exception(
                        $"{e.Message}\nEvent: {refId}\nId: {sourceOrder.Id}\nOrder: {sourceOrder.Number}");
                }
            }
        }

        /// <inheritdoc />
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // The same order lookup as in the correction handler; a missing order ends processing
            // with null.
            var sourceOrder = PluginContext.Operations.TryGetOrderById(((BillTask)chequeTask).OrderId);

            if (sourceOrder == null)
                return null;

            // Unlike the correction handler, refunds do not stop here: after HandleRefundOrder
            // they continue down the same path as a sale.
            if (((BillTask)chequeTask).IsRefund)
            {
                ChequeTaskHelper.HandleRefundOrder(chequeTask, sourceOrder);
            }

            // Cheques that have any prepayment ids return null, but only after refund handling has
            // already run.
            if (chequeTask.PrepaymentIds.Any())
                return null;

            var (kegs, products) = ChequeTaskHelper.GetExternalProductData(sourceOrder);

            if (!kegs.Any() && !products.Any())
                return null;
            
            using (var sentry = new Sentry(sourceOrder, chequeTask, ((BillTask)chequeTask).Sales, kegs, products))
            using (var taskHelper = new ChequeTaskHelper())
            {
                if (!ChequeTaskHelper.TryGetRawSalesForProcessing(chequeTask, kegs, products, out var salesList))
                    return null; // На облачные касcы выбрасится "Операция была прервана, т.к. алкогольная касса непредвиденно закрылась"
                
                PluginContext.Log.Info($"Старт обработки позиций в чеке: {nameof(BeforeDoChequeAction)}");

                try
                {
                    // The order matches the correction handler: process, then validate sums, then
                    // log, then return the same list.
                    taskHelper.ProcessSales(sentry, salesList, kegs, products, viewManager);
                    
                    taskHelper.ValidateSalesSum(chequeTask, salesList, products, kegs);
                    taskHelper.LogInfo(kegs, products, chequeTask, salesList);

                    return new BeforeDoChequeActionResult { Sales = salesList };
                }
                catch (Exception e)
                {
                    taskHelper.LogInfo(kegs, products, chequeTask, salesList);
                    var refId = sentry.CaptureException(e,
                        $"{nameof(BeforeDoChequeAction)} завершил работу с ошибкой.");

                    if (viewManager == null)
                        ExternalOperations.SendExternalMessage(
                            $"{e.Message}",
                            ExternalOperations.MessageType.warn);
                    PluginContext.Log.Error($"[{nameof(BeforeDoChequeAction)}] завершил работу с ошибкой - {e.Message}");

                    // The rethrown message has the same layout as in the correction handler:
                    // message, event reference, order id and order number.
                    throw new Exception(
                        $"{e.Message}\nEvent: {refId}\nId: {sourceOrder.Id}\nOrder: {sourceOrder.Number}");
                }
            }
        }

        /// <inheritdoc />
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier,
            IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService,
            IViewManager viewManager)
        {
            // Cleanup for a regular cheque; it clears the snapshot only when the result has a
            // nonzero parsable document number.
            ClearSnapshotOnFiscalization(((BillTask)chequeTask).OrderId, result);
        }

        /// <inheritdoc />
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        /// <inheritdoc />
        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device,
            IViewManager viewManager)
        {
            // Cleanup for an FFD 1.1 correction, under the same document-number rule as for a
            // cheque.
            ClearSnapshotOnFiscalization(((BillTask)correctionTask).OrderId, result);
        }

        /// <inheritdoc />
        public bool IsPrimary => true;
    }
}
