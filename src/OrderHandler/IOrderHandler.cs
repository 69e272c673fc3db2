/*
 * Contract for handling order change events: one handler for a closed order and one for manually
 * removed discounts.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;

namespace LormeDor.Front.Plugin.LogusDiscount.OrderHandler
{
    interface IOrderHandler
    {
        void HandleClosedOrder(EntityChangedEventArgs<IOrder> orderEntity);
        void HandleRemoveDiscounts(EntityChangedEventArgs<IOrder> orderEntity);
    }
}
