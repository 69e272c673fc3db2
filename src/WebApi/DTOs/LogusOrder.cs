/*
 * Turns a front-end order into a JSON document. LogusOrder takes the card number and customer id
 * from a LogusCache and copies order times and plugin configuration values. It builds Items from
 * product and service lines and Payments from the order's payment items. Every converting
 * constructor catches and logs its own exceptions, so a failure leaves a partly filled object
 * instead of propagating. The private parameterless constructors let Newtonsoft rebuild the same
 * types from JSON without an order.
 */
using LormeDor.Front.Plugin.LogusDiscount.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs
{
    /// <summary>
    /// Name/value pair sent in extra_fields; LogusOrder fills a single waiter entry.
    /// </summary>
    public class ExtraField
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// One order line. Date falls back from close time to bill time to open time. The modified
    /// dates fall back from close time to bill time to the current clock.
    /// </summary>
    public class Item
    {
        [JsonProperty("external_id")]
        public string ExternalId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("date_created")]
        public DateTime DateCreated { get; set; }
        [JsonProperty("date_modified")]
        public DateTime DateModified { get; set; }
        [JsonProperty("ext_date_created")]
        public DateTime ExtDateCreated { get; set; }
        [JsonProperty("ext_date_modified")]
        public DateTime ExtDateModified { get; set; }
        [JsonProperty("date")]
        public DateTime Date { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("amount")]
        public decimal Amount { get; set; }
        [JsonProperty("amount_before_discount")]
        public decimal AmountBeforeDiscount { get; set; }
        [JsonProperty("quantity")]
        public decimal Quantity { get; set; }

        /// <summary>
        /// Lets Newtonsoft create an Item from JSON without an order.
        /// </summary>
        [JsonConstructor]
        private Item() { }

        /// <summary>
        /// Maps a product line: Quantity is the line amount, Amount is ResultSum and
        /// AmountBeforeDiscount is Cost. If any access throws, the fields set so far stay and the
        /// rest keep their defaults.
        /// </summary>
        public Item(IOrder order, IOrderProductItem item)
        {
            try
            {
                // Category name wins over product number; a product with no category and no number
                // sends an empty code.
                Code = item.Product.Category?.Name ?? item.Product.Number ?? string.Empty;
                Name = item.Product.Name ?? string.Empty;
                Quantity = item.Amount;
                Amount = item.ResultSum;
                AmountBeforeDiscount = item.Cost;

                ExternalId = item.Id.ToString() ?? string.Empty;

                // Example: an order billed but not closed gets Date = BillTime and DateModified =
                // BillTime. An order that is only opened gets Date = OpenTime but DateModified =
                // the current time.
                Date = order.CloseTime ?? order.BillTime ?? order.OpenTime;
                DateCreated = order.OpenTime;
                DateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                ExtDateCreated = order.OpenTime;
                ExtDateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Maps a service line the same way as a product line, reading from Service, with quantity
        /// fixed at 1.
        /// </summary>
        public Item(IOrder order, IOrderServiceItem item)
        {
            try
            {
                Code = item.Service.Category?.Name ?? item.Service.Number ?? string.Empty;
                Name = item.Service.Name ?? string.Empty;
                Quantity = 1;
                Amount = item.ResultSum;
                AmountBeforeDiscount = item.Cost;

                ExternalId = item.Id.ToString() ?? string.Empty;

                Date = order.CloseTime ?? order.BillTime ?? order.OpenTime;
                DateCreated = order.OpenTime;
                DateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                ExtDateCreated = order.OpenTime;
                ExtDateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }
    }

    /// <summary>
    /// One payment of the order. It uses the same date fallbacks as Item and a type code mapped
    /// from the payment kind.
    /// </summary>
    public class Payment
    {
        [JsonProperty("external_id")]
        public string ExternalId { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("date_created")]
        public DateTime DateCreated { get; set; }
        [JsonProperty("date_modified")]
        public DateTime DateModified { get; set; }
        [JsonProperty("ext_date_created")]
        public DateTime ExtDateCreated { get; set; }
        [JsonProperty("ext_date_modified")]
        public DateTime ExtDateModified { get; set; }
        [JsonProperty("date")]
        public DateTime Date { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("amount")]
        public decimal Amount { get; set; }

        [JsonConstructor]
        private Payment() { }

        /// <summary>
        /// Copies id, type name and sum. A throw before Amount is set leaves Amount at 0, which
        /// InnerBuildPayments then filters out.
        /// </summary>
        public Payment(IOrder order, IPaymentItem paymentItem)
        {
            try
            {
                ExternalId = paymentItem.Id.ToString() ?? string.Empty;
                Name = paymentItem.Type.Name ?? string.Empty;
                Amount = paymentItem.Sum;

                DateCreated = order.OpenTime;
                DateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                ExtDateCreated = order.OpenTime;
                ExtDateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                Date = order.CloseTime ?? order.BillTime ?? order.OpenTime;

                Type = InnerGetPaymentType(paymentItem.Type.Kind) ?? string.Empty;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Cash maps to "Cash" and Card to "CC"; Unknown or any other kind maps to "Other".
        /// </summary>
        private static string InnerGetPaymentType(PaymentTypeKind kind)
        {
            switch (kind)
            {
                case PaymentTypeKind.Cash: { return "Cash"; }
                case PaymentTypeKind.Card: { return "CC"; }
                case PaymentTypeKind.Unknown: { return "Other"; }
                default: { return "Other"; }
            }
        }
    }

    /// <summary>
    /// Order document serialized to JSON. Properties with internal setters, such as Status, can be
    /// changed by other code in this assembly but not by outside callers.
    /// </summary>
    public class LogusOrder
    {
        #region Logus required field

        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("date_start")]
        public DateTime DateStart { get; set; }
        [JsonProperty("date_end")]
        public DateTime DateEnd { get; set; }
        [JsonProperty("card_no")]
        public string CardNo { get; set; }
        [JsonProperty("pos_code")]
        public string PosCode { get; set; }

        #endregion

        [JsonProperty("external_id")]
        public string ExternalId { get; set; }
        [JsonProperty("ext_date_created")]
        public DateTime ExtDateCreated { get; set; }
        [JsonProperty("ext_date_modified")]
        public DateTime ExtDateModified { get; set; }
        [JsonProperty("items")]
        public List<Item> Items { get; set; }
        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }
        [JsonProperty("extra_fields")]
        public List<ExtraField> ExtraFields { get; set; }
        /// <summary>
        /// Set to "Compl" by the order constructor; the internal setter lets other code in the
        /// assembly overwrite it later.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; internal set; }
        [JsonProperty("customer_id")]
        public int CustomerId { get; internal set; }
        [JsonProperty("market_source")]
        public string MarketSource { get; internal set; }
        [JsonProperty("market_segment")]
        public string MarketSegment { get; internal set; }
        [JsonProperty("market_track_code")]
        public string MarketTrackCode { get; internal set; }
        [JsonProperty("market_geo_code")]
        public string MarketGeoCode { get; internal set; }
        [JsonProperty("market_open_code")]
        public string MarketOpenCode { get; internal set; }

        [JsonConstructor]
        private LogusOrder() { }

        /// <summary>
        /// Builds the document from a cached card binding and an order. The order id fills both
        /// Name and ExternalId. A throw stops filling at that step, so later fields such as PosCode
        /// or Status stay null.
        /// </summary>
        public LogusOrder(LogusCache logusCache, IOrder order)
        {
            try
            {
                Name = order.Id.ToString() ?? string.Empty;
                CardNo = logusCache.CardNo ?? string.Empty;
                CustomerId = logusCache.CustomerId;
                ExtDateCreated = order.OpenTime;
                // DateStart is always the open time. DateEnd and ExtDateModified fall back from
                // close time to bill time to the current clock for an order still open.
                ExtDateModified = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                DateStart = order.OpenTime;
                DateEnd = order.CloseTime ?? order.BillTime ?? DateTime.Now;
                ExternalId = order.Id.ToString() ?? string.Empty;

                Items = InnerBuildOrderItem(order) ?? new List<Item>();
                // A null order.Payments would throw and be caught below.
                Payments = InnerBuildPayments(order, order.Payments).ToList();
                PosCode = LogusPlugin.PluginConfiguration.LogusPosCode ?? string.Empty;
                // Sends exactly one extra field: the waiter name, or an empty value when the order
                // has no waiter.
                ExtraFields = new List<ExtraField> { new ExtraField { Name = "waiter", Value = order.Waiter?.Name ?? string.Empty } };

                MarketSource = LogusPlugin.PluginConfiguration.MarketSource ?? string.Empty;
                MarketGeoCode = LogusPlugin.PluginConfiguration.MarketGeoCode ?? string.Empty;
                MarketOpenCode = LogusPlugin.PluginConfiguration.MarketOpenCode ?? string.Empty;
                MarketSegment = LogusPlugin.PluginConfiguration.MarketSegment ?? string.Empty;
                MarketTrackCode = LogusPlugin.PluginConfiguration.MarketTrackCode ?? string.Empty;

                // New documents always start as completed. Type then comes from the order type
                // name, or is empty when the order has none.
                Status = "Compl";
                Type = order.OrderType?.Name ?? string.Empty;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// Lazy query: filtering and Payment construction run only when the caller materializes it,
        /// which the constructor does inside its try block.
        /// </summary>
        private IEnumerable<Payment> InnerBuildPayments(IOrder order, IReadOnlyList<IPaymentItem> payments)
        {
            // Skips null, eaten and deleted payments, converts the rest, then drops any whose
            // Amount is not above 0. Example: payments of 500, 0 and a deleted 300 yield one
            // Payment of 500.
            return payments.Where(payment => payment != null && payment.Status != PaymentStatus.Eaten && payment.Status != PaymentStatus.Deleted)
                           .Select(payment => new Payment(order, payment))
                           .Where(payment => payment.Amount > 0);
        }

        /// <summary>
        /// Returns product lines first, then service lines, each group in order.Items order. Lines
        /// of any other kind are skipped. An item whose conversion failed is still included with
        /// partial fields.
        /// </summary>
        private List<Item> InnerBuildOrderItem(IOrder order)
        {
            var orderProductItems = order.Items.OfType<IOrderProductItem>().ToList();
            var orderServiceItems = order.Items.OfType<IOrderServiceItem>().ToList();

            var items = new List<Item>();

            items.AddRange(orderProductItems.Select(i => new Item(order, i)));
            items.AddRange(orderServiceItems.Select(i => new Item(order, i)));

            return items;
        }
    }
}
