/*
 * Hooks into the front's cheque-task processing only to note orders: of all its callbacks, only
 * BeforeDoCheckAction does anything, adding the task's OrderId to the shared
 * SoldaFenPlugin.ProcessedOrderId. IsPrimary reports true.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Get.Front.SoldaFen.Models.ChequeTaskProcessors
{
    public class ChequeTaskProcessorEGAIS : IChequeTaskProcessor
    {
        /// <summary>
        /// The pay-in, pay-out, X and Z report callbacks and all After callbacks are left empty.
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// The id is added before any check of the task's type or content, and the method returns
        /// null without an action result.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Every cheque task is recorded, refunds included.
            SoldaFenPlugin.ProcessedOrderId.Add(chequeTask.OrderId);
            return null;
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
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
        
        /// <summary>
        /// A constant; nothing in the class changes it.
        /// </summary>
        public bool IsPrimary => true;
    }
}
