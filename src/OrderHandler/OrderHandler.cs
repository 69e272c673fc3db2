/*
 * Reacts to order events through the plugin-wide OrdersInfo map, which is keyed by order id and
 * holds loyalty card data. When an order closes, its entry is taken out and combined with the
 * order into a LogusOrder. That order is sent through the shared API client and then stored in
 * OrderCache. When discounts are removed, the entry is simply dropped. Errors while closing are
 * logged and not rethrown.
 */
using System;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs;

namespace LormeDor.Front.Plugin.LogusDiscount.OrderHandler
{
    public class OrderHandler : IOrderHandler
    {
        public void HandleClosedOrder(EntityChangedEventArgs<IOrder> orderEntity)
        {
            try
            {
                if (!LogusPlugin.OrdersInfo.TryGetValue(orderEntity.Entity.Id, out var cache))
                {
                    throw new Exception("Current order in OrdersInfo not found.");
                }

                PluginContext.Log.Info("Order information is generated for sending to loyalty Logus");
                // The entry is removed before sending, so a failed API call still leaves no entry
                // for this order.
                LogusPlugin.OrdersInfo.Remove(orderEntity.Entity.Id);

                var logusOrder = new LogusOrder(cache, orderEntity.Entity);

                LogusPlugin.ApiClient.CreateLogusOrder(logusOrder);
                // This runs only if CreateLogusOrder returns without throwing.
                LogusPlugin.OrderCache.AddOrUpdate(orderEntity.Entity.Id, logusOrder);

                PluginContext.Log.Info($"Order {orderEntity.Entity.Id} is bound to loyalty card '{cache.CardNo}', sending to loyalty as completed");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        public void HandleRemoveDiscounts(EntityChangedEventArgs<IOrder> orderEntity)
        {
            PluginContext.Log.Info($"Manual removal of the Logus discount from the order has been performed.");
            // Orders without an entry are ignored, and both log lines are written either way.
            if (LogusPlugin.OrdersInfo.TryGetValue(orderEntity.Entity.Id, out var cache))
            {
                LogusPlugin.OrdersInfo.Remove(orderEntity.Entity.Id);
            }
            PluginContext.Log.Info($"Removed cache information about discounts from the plugin.");
        }
    }
}
