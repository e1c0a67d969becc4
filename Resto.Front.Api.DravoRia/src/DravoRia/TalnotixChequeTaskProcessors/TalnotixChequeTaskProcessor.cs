/*
 * Hooks into the cash-register cheque workflow as a non-primary processor, and its only active
 * step runs before a cheque is printed. For a refund bill it copies the past order id from the
 * cheque extensions into PartialRefundHelper, a static slot that other code can read afterwards.
 * The session, pay-in, pay-out, report and after-cheque hooks do nothing, and the correction hook
 * returns null.
 */
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.DravoRia.Helpers;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.DravoRia.TalnotixChequeTaskProcessors
{
    internal sealed class TalnotixChequeTaskProcessor : IChequeTaskProcessor
    {
        public bool IsPrimary => false;

        /// <summary>
        /// Expects chequeTask to be a BillTask, because any other ChequeTask makes the cast throw
        /// InvalidCastException. The result it returns is a default instance with nothing set on
        /// it.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            BillTask billTask = (BillTask)chequeTask;

            if (billTask.IsRefund)
            {
                // If the bill is not a refund or carries no past order id,
                // PartialRefundHelper.PastOrderId keeps whatever value an earlier refund stored
                // there.
                if (chequeExtensions.PastOrderId != null)
                    PartialRefundHelper.PastOrderId = chequeExtensions.PastOrderId.Value;
            }

            return new BeforeDoChequeActionResult();
        }

        #region OnChangedSessionState

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager) { }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager) { }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager) { }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager) { }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager) { }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager) { }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager) { }

        /// <summary>
        /// Returns null rather than a result object, unlike BeforeDoChequeAction.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            return null;
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager) { }
        #endregion
    }
}
