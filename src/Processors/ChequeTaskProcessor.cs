using LormeDor.Front.Plugin.LogusDiscount;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;
using System;

namespace LormeDor.Front.Plugin.LogusDiscount.Processors
{
    /// <summary>
    /// Cheque task processor.
    /// </summary>
    public class ChequeTaskProcessor : MarshalByRefObject, IChequeTaskProcessor
    {
        /// <summary>
        /// True if the processor is primary.
        /// </summary>
        public bool IsPrimary => true;

        /// <summary>
        /// Called when device check action has been executed.
        /// </summary>
        public void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
            // Выгружаем только возвраты
            if (!chequeTask.IsRefund || !LogusPlugin.OrderCache.TryGetById(chequeTask.OrderId, out var cache) || cache == null)
                return;

            // Cancellation reuses the cached order. Setting the status changes the cached object
            // itself before it is sent.
            cache.Status = "Canc";
            LogusPlugin.ApiClient.RefundLogusOrder(cache);
            // This is logged after RefundLogusOrder returns, whether or not the send succeeded.
            PluginContext.Log.Info($"Refund order {chequeTask.OrderId} is bound to loyalty card '{cache.CardNo}', sending to loyalty as completed");
        }

        /// <summary>
        /// Job before check print.
        /// Must be executed synchronously.
        /// </summary>
        public BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            // Returning null means this processor adds nothing to the cheque before it prints.
            return null;
        }

        /// <summary>
        /// Called after the X-report.
        /// </summary>
        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            return;
        }

        /// <summary>
        /// Called after printing the Z-report and before current session is ended.
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            return;
        }


        /// <summary>
        /// Handle frontend API pay-in request.
        /// Before check printing and changes processing.
        /// Must NOT throw any exceptions.
        /// </summary>
        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            return;
        }


        /// <summary>
        /// Handle frontend API pay-out request.
        /// Before check printing.
        /// Must NOT throw any exceptions.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
            return;
        }

        /// <summary>
        /// Called before the X-report.
        /// Must not throw any exceptions.
        /// </summary>
        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            return;
        }

        /// <summary>
        /// Called before printing the Z-report and before current session is ended.
        /// </summary>
        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
            return;
        }

        /// <summary>
        /// Called after pay-in.
        /// </summary>
        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            return;
        }

        /// <summary>
        /// Called after pay-out.
        /// </summary>
        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
            return;
        }
        /// <summary>
        /// A null lease keeps this remoting object alive for as long as the host holds it, so the
        /// host's calls keep reaching it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
