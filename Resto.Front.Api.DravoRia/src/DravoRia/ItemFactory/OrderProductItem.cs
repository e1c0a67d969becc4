/*
 * Maps a product order item's Id to its product Id, then adds the same mapping for each assigned
 * modifier through ModifierPositionLine. A modifier whose Id equals the item's own Id would make
 * Add throw.
 */
namespace Resto.Front.Api.DravoRia.ItemFactory
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Orders;

    public class OrderProductItem
    {
        internal static Dictionary<Guid, Guid> FromOrderRootItem(IOrderProductItem productItem)
        {
            var positionProductIds = new Dictionary<Guid, Guid>
            {
                { productItem.Id, productItem.Product.Id },
            };

            foreach (var modifier in ModifierPositionLine.FromOrderRootItem(productItem.AssignedModifiers))
            {
                positionProductIds.Add(modifier.Key, modifier.Value);
            }

            return positionProductIds;
        }
    }
}
