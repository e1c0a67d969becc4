/*
 * Keeps one past order id in a static field shared across the plugin. Guid.Empty marks it as
 * unset, which CleanPastOrderId restores.
 */
using Resto.Front.Api.Data.Orders;
using System;

namespace Resto.Front.Api.DravoRia.Helpers
{
    internal static class PartialRefundHelper
    {
        internal static Guid PastOrderId = Guid.Empty;

        internal static void CleanPastOrderId()
        {
            PastOrderId = Guid.Empty;
        }
    }
}
