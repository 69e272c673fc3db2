/*
 * Record for one order linking a loyalty card and customer to a discount id.
 */
using System;

namespace LormeDor.Front.Plugin.LogusDiscount.DTOs
{
    public class LogusCache
    {
        public string CardNo { get; set; }
        public int CustomerId { get; set; }
        public Guid DiscountId { get; set; }
    }
}
