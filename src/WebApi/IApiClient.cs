/*
 * Operations the plugin needs from the loyalty web API: getting a token, looking up a card,
 * creating and refunding orders, and resending a queued request.
 */
using LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.Helper;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi
{
    interface IApiClient
    {
        bool AcquireToken();
        CardInstance GetCardInstance(string cardNo);
        void CreateLogusOrder(LogusOrder logusOrder);
        void RefundLogusOrder(LogusOrder logusOrder);
        bool ResendQueueRequest(RequestQueue requestQueue);
    }
}
