using System;

namespace Resto.Front.Api.DravoRia.Helpers
{
    internal static class PartialRefundHelper
    {
        /// <summary>
        /// Set only when a refund cheque names an earlier order; never cleared here, so a later
        /// refund without one keeps the previous id.
        /// </summary>
        public static Guid? PastOrderId { get; set; }
    }
}
