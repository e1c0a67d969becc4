using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.DravoRia.Extensions;
using Resto.Front.Api.DravoRia.Models;
using Resto.Front.Api.DravoRia.Resourses;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.DravoRia.Helpers
{
    internal static class OrderItemValidator
    {
        /// <summary>
        /// Returns true when every returned dish, grouped by name, exists in the chosen past order
        /// and its summed amount does not exceed the amount there; otherwise returns false and
        /// sets error.
        /// </summary>
        internal static bool CheckOrderReturnCompatibility(List<ChequeSale> sales,
                                                           int documentNum,
                                                           IReadOnlyCollection<PastOrder> pastOrders,
                                                           int elementIndex,
                                                           out string error)
        {
            PluginContext.Log.StartMethod();
            
            error = string.Empty;
            
            // ElementAt throws if the chosen index is outside pastOrders.
            // Totals are summed over the chosen past order only, not the others with the same
            // number and date.
            var pastDishesTotal = pastOrders.ElementAt(elementIndex)
                .Items
                .GroupBy(item => item.Product.Name)
                .Select(group => new DishItem
                {
                    Name = group.Key,
                    TotalAmount = group.Sum(item => item.Amount)
                })
                .OrderBy(x => x.Name);

            foreach (var returnDish in sales
                .GroupBy(item => item.Name)
                .Select(group => new DishItem
                {
                    Name = group.Key,
                    TotalAmount = group.Sum(item => item.Amount.GetValueOrDefault())
                })
                .OrderBy(x => x.Name))
            {
                var pastDish = pastDishesTotal
                    .FirstOrDefault(pastDish => pastDish.Name == returnDish.Name);

                // Names are matched exactly, so a renamed product does not match its past sales.
                if (pastDish == null)
                {
                    error = $"{Resource.ReturnIsNotPosible}{documentNum}." +
                            $"{Resource.OrderReturnIncompatibility} - {returnDish.Name} {Resource.NotFoundInPastOrders}";
                    PluginContext.Log.DebugError($"Finished:: Return dish {returnDish.Name} not found in past orders.");
                    return false;
                }

                if (returnDish.TotalAmount > pastDish.TotalAmount)
                {
                    error = $"{Resource.ReturnIsNotPosible}{documentNum}." +
                            $"{Resource.OrderReturnIncompatibility} - {returnDish.Name} {Resource.ExceedsAllowedAmount}";
                    PluginContext.Log.DebugError($"Finished:: Return dish {returnDish.Name} exceeds allowed amount.");
                    return false;
                }
            }
            
            PluginContext.Log.StartMethod("result is", true);
            
            return true;
        }
    }
}
