/*
 * One failed Logus order request kept for resending, with its cache key.
 */
using System;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi.Helper
{
    public class RequestQueue
    {
        public string RequestUrl { get; set; }
        public DTOs.LogusOrder LogusOrder { get; set; }
        public Guid CacheKey { get; set; }
    }
}
