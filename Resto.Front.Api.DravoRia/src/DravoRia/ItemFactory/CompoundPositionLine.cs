/*
 * Builds a map from each order-item Id in a compound item to its product Id. Common modifiers go
 * in first, then the primary component and its modifiers, then the secondary component and its
 * modifiers when one exists. Dictionary.Add throws ArgumentException if the same item Id appears
 * in more than one of these groups.
 */
namespace Resto.Front.Api.DravoRia.ItemFactory
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Orders;

    public class CompoundPositionLine
    {
        internal static Dictionary<Guid, Guid> FromOrderRootItem(IOrderCompoundItem compoundItem)
        {
            var productPrimery = compoundItem.PrimaryComponent;

            var productSecondary = compoundItem.SecondaryComponent;

            var positionProductIds = new Dictionary<Guid, Guid>();

            if (compoundItem.CommonModifiers.Count > 0)
            {
                foreach (var commonModifier in ModifierPositionLine.FromOrderRootItem(compoundItem.CommonModifiers))
                {
                    positionProductIds.Add(commonModifier.Key, commonModifier.Value);
                }
            }

            positionProductIds.Add(productPrimery.Id, productPrimery.Product.Id);

            foreach (var modifier in ModifierPositionLine.FromOrderRootItem(productPrimery.Modifiers))
            {
                positionProductIds.Add(modifier.Key, modifier.Value);
            }

            // A compound item without a secondary component yields only the common modifiers and
            // the primary part.
            if (productSecondary != null)
            {
                positionProductIds.Add(productSecondary.Id, productSecondary.Product.Id);

                foreach (var modifier in ModifierPositionLine.FromOrderRootItem(productSecondary.Modifiers))
                {
                    positionProductIds.Add(modifier.Key, modifier.Value);
                }
            }

            return positionProductIds;
        }
    }
}
