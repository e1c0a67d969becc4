/*
 * Order lookups used when building a refund. One fetches an order with a fallback id. Another asks
 * the cashier for a receipt number and date, picks a past order and checks that the returned items
 * fit it. The last maps a live order's items to product ids. GetOrderNumber runs its dialogs in
 * sequence and stops the payment by throwing PaymentActionCancelledException on any cancel, empty
 * search or mismatch.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.DravoRia.ItemFactory;
using Resto.Front.Api.DravoRia.Models;
using Resto.Front.Api.DravoRia.Resourses;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.DravoRia.Helpers
{
    internal static class OrderHelpers
    {
        /// <summary>
        /// The fallback is tried only when the first id finds nothing. Null is returned if neither
        /// id finds an order or no fallback is given.
        /// </summary>
        internal static IOrder GetOrder(Guid orderId, Guid? pastOrderId = null)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null && pastOrderId != null)
                order = PluginContext.Operations.TryGetOrderById(pastOrderId.Value);

            return order;
        }
        
        internal static string GetOrderNumber(List<ChequeSale> sales, IViewManager viewManager)
        {
            PluginContext.Log.StartMethod();

            // A dismissed dialog returns null, which cancels the refund, so later steps run only
            // after a number is entered.
            var result = (NumberInputDialogResult)viewManager.ShowInputDialog(Resource.EnterReceiptNumber, InputDialogTypes.Number)
                         ?? throw new PaymentActionCancelledException(Resource.ReturnCancelled);
            var documentNum = result.Number;

            // Dates after today cannot be picked, and the time part is dropped before the search.
            var date = viewManager.ShowCalendarPopup(DateTime.Now, Resource.SelectDate, DateTime.MinValue, DateTime.Now)
                       ?? throw new PaymentActionCancelledException(Resource.ReturnCancelled);
            
            var pastOrders = PluginContext.Operations.GetPastOrders(documentNum, date.Date);
            if (pastOrders.Count == 0)
            {
                var errorMessage = string.Format(Resource.OrderNotFound, documentNum);
                throw new PaymentActionCancelledException(errorMessage);
            }

            // Orders are listed by close time in the same order as pastOrders, so the chosen index
            // points to the same entry in the validator.
            var pastOrderDisplay = pastOrders
                .Select(x => x.CloseTime.ToString())
                .ToList();
            var elementIndex = viewManager.ShowChooserPopup(Resource.SelectOrder, pastOrderDisplay);

            var isCompatible = OrderItemValidator.CheckOrderReturnCompatibility(sales,
                                                                                documentNum, 
                                                                                pastOrders,
                                                                                elementIndex,
                                                                                out var message);
            if (!isCompatible)
                throw new PaymentActionCancelledException(message);

            PluginContext.Log.FinishMethod("documentNum is", documentNum);
            
            return documentNum.ToString();
        }

        /// <summary>
        /// Deleted items are skipped. Each remaining item adds the key/value pairs its factory
        /// returns to one map. A key already present makes Add throw, and an item type other than
        /// compound, service or product throws NotSupportedException.
        /// </summary>
        internal static Dictionary<Guid, Guid> GetOrderProductsByItems(IOrder order)
        {
            // A null order yields an empty map rather than an exception.
            if (order == null)
                return new Dictionary<Guid, Guid>();

            var productIdsByItemId = new Dictionary<Guid, Guid>();
            
            foreach (var orderItem in order.Items.Where(item => !item.Deleted))
            {
                var result = orderItem switch
                {
                    IOrderCompoundItem compoundItem => CompoundPositionLine.FromOrderRootItem(compoundItem),
                    IOrderServiceItem serviceItem => ServicePositionLine.FromOrderRootItem(serviceItem),
                    IOrderProductItem productItem => OrderProductItem.FromOrderRootItem(productItem),
                    _ => throw new NotSupportedException(orderItem.GetType().Name + " not supported."),
                };

                foreach (var pair in result)
                    productIdsByItemId.Add(pair.Key, pair.Value);
            }

            return productIdsByItemId;
        }
    }
}
