/*
 * Check run before a cheque is printed that blocks a bill whose prepayments already cover the full
 * order sum. It receives the order, payment items, operation service and view manager as one
 * tuple. It throws OperationCanceledException to stop the cheque unless the order still needs
 * delivery prepayment processing.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.TalnotixDriverPlugin.TalnotixCashRegister;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.DravoRia.Resourses;
using Resto.Front.Api.UI;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.DravoRia.TalnotixChequeTaskProcessors
{
    internal static class TalnotixBeforeDoCheque
    {
        public static void OnBeforeDoCheque((IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager) data)
        {
            PluginContext.Log.StartMethod();

            var needsDeliveryPrepaymentProcessing = TalnotixCashRegister.NeedsDeliveryPrepaymentProcessing(data.Item1);
            var payment = data.Item2.FirstOrDefault();
            // True when there is no payment item at all, or when the first one is neither storned
            // nor deleted.
            var isAlreadyPaid = payment is not { Status: PaymentStatus.Storned or PaymentStatus.Deleted };

            if (data.Item1.WasPrepaid && data.Item1.Status == OrderStatus.Bill && isAlreadyPaid)
            {
                var prepaymentSum = data.Item1.Payments
                    .Where(p => p.IsPrepay)
                    .Sum(p => p.Sum);

                // Example: FullSum 50 with prepayments of 30 and 20 sums to 50, so the cheque is
                // cancelled. A single prepayment of 30 lets it continue.
                if (data.Item1.FullSum == prepaymentSum && !needsDeliveryPrepaymentProcessing)
                    throw new System.OperationCanceledException(Resource.PrepaymentAmountEqualsTotalMessage);
            }
            PluginContext.Log.FinishMethod();
        }
    }
}
