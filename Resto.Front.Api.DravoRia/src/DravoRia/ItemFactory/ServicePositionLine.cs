/*
 * Maps a service item's Id to a newly generated Guid rather than to a product Id, so the value
 * differs on every call.
 */
namespace Resto.Front.Api.DravoRia.ItemFactory
{
    using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Data.Orders;

    public class ServicePositionLine
    {
        internal static Dictionary<Guid, Guid> FromOrderRootItem(IOrderServiceItem serviceItem)
        {
            return new Dictionary<Guid, Guid>
            {
                { serviceItem.Id, Guid.NewGuid() },
            };
        }
    }
}
