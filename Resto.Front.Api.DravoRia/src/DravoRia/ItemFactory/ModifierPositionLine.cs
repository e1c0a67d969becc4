/*
 * Maps each modifier item's Id to its product Id. An empty list gives an empty map, and a repeated
 * modifier Id makes Dictionary.Add throw.
 */
namespace Resto.Front.Api.DravoRia.ItemFactory
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Orders;

    public class ModifierPositionLine
    {
        internal static Dictionary<Guid, Guid> FromOrderRootItem(IReadOnlyList<IOrderModifierItem> assignedModifiers)
        {
            var positionProductIds = new Dictionary<Guid, Guid>();

            foreach (var modifier in assignedModifiers)
            {
                positionProductIds.Add(modifier.Id, modifier.Product.Id);
            }

            return positionProductIds;
        }
    }
}
