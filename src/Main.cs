/*
 * Sets up the Logus discount plugin for the iiko front. On start it logs the settings read from
 * app.config, authorizes against the Logus server and checks a persisted map from Logus tier codes
 * to iiko discount type ids, shutting the plugin down if any of these steps fails. When every
 * check passes it registers a cheque task processor, an order-screen button that reads a card and
 * applies the mapped discount, and two order-change subscriptions routed to the order handler.
 * Per-order card data lives in the static OrdersInfo dictionary, which the button, the
 * subscription filters and the handlers share. Requests queued in earlier runs are put back into
 * the send queue last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using LormeDor.Front.Plugin.LogusDiscount.CardReader;
using LormeDor.Front.Plugin.LogusDiscount.OrderHandler;
using LormeDor.Front.Plugin.LogusDiscount.Processors;
using LormeDor.Front.Plugin.LogusDiscount.WebApi;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.Helper;
using Common.Cache;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace LormeDor.Front.Plugin.LogusDiscount
{
    /// <summary>
    /// Represents configuration loaded from app.config file of plugin
    /// </summary>
    public class PluginConfiguration
    {
        /// <summary>
        /// The backing fields are static, so each new PluginConfiguration overwrites the values
        /// seen through every instance; the one instance used is built in LogusPlugin's static
        /// field.
        /// </summary>
        private static string _logusUserName { get; set; }
        private static string _logusPasswd { get; set; }
        private static string _logusServerUrl { get; set; }
        private static string _logusPosCode { get; set; }
        private static string _marketSource { get; set; }
        private static string _marketSegment { get; set; }
        private static string _marketTrackCode { get; set; }
        private static string _marketGeoCode { get; set; }
        private static string _marketOpenCode { get; set; }

        public string LogusUserName { get { return _logusUserName; } }
        public string LogusPasswd { get { return _logusPasswd; } }
        public string LogusServerUrl { get { return _logusServerUrl; } }
        public string LogusPosCode { get { return _logusPosCode; } }
        public string MarketSource { get { return _marketSource; } }
        public string MarketSegment { get { return _marketSegment; } }
        public string MarketTrackCode { get { return _marketTrackCode; } }
        public string MarketGeoCode { get { return _marketGeoCode; } }
        public string MarketOpenCode { get { return _marketOpenCode; } }

        /// <summary>
        /// A key missing from AppSettings yields null, and ApiClient's URL concatenation then
        /// treats the base as empty text.
        /// </summary>
        public PluginConfiguration()
        {
            _logusUserName = System.Configuration.ConfigurationManager.AppSettings["logusUserName"];
            _logusPasswd = System.Configuration.ConfigurationManager.AppSettings["logusPasswd"];
            _logusServerUrl = System.Configuration.ConfigurationManager.AppSettings["logusServerUrl"];
            _logusPosCode = System.Configuration.ConfigurationManager.AppSettings["logusPosCode"];
            _marketSource = System.Configuration.ConfigurationManager.AppSettings["marketSource"];
            _marketSegment = System.Configuration.ConfigurationManager.AppSettings["marketSegment"];
            _marketTrackCode = System.Configuration.ConfigurationManager.AppSettings["marketTrackCode"];
            _marketGeoCode = System.Configuration.ConfigurationManager.AppSettings["marketGeoCode"];
            _marketOpenCode = System.Configuration.ConfigurationManager.AppSettings["marketOpenCode"];
        }
    }

    /// <summary>
    /// Plugin entry point.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class LogusPlugin : IFrontPlugin
    {
        /// <summary>
        /// Static initializers run in textual order, so this must stay above ApiClient, whose URL
        /// fields read PluginConfiguration.LogusServerUrl while it is being constructed; moved
        /// below, that read would see null.
        /// </summary>
        public static readonly PluginConfiguration PluginConfiguration = new PluginConfiguration();

        /// <summary>
        /// Keyed by order id. An entry means a Logus card discount was applied to that order
        /// through the button, and both OrderChanged filters require an entry.
        /// </summary>
        public static readonly Dictionary<Guid, DTOs.LogusCache> OrdersInfo = new Dictionary<Guid, DTOs.LogusCache>();

        public static readonly ApiClient ApiClient = new ApiClient();

        // Очередь на отправку запросов
        public static readonly ApiRequestQueue ApiRequestQueue = new ApiRequestQueue();

        // Кэш для скиток (пары IIKO скидка - Logus идентификатор скидки)
        public static readonly SerializableCache<string, Guid> DiscountConfigurations = new SerializableCache<string, Guid>(PluginContext.Integration.GetDataStorageDirectoryPath() + "\\discountConfigurations.json");

        /// <summary>
        /// Backed by a file in the plugin's data storage directory, like the discount map and queue
        /// caches around it.
        /// </summary>
        public static readonly SerializableCache<Guid, WebApi.DTOs.LogusOrder> OrderCache = new SerializableCache<Guid, WebApi.DTOs.LogusOrder>(PluginContext.Integration.GetDataStorageDirectoryPath() + "\\orderCache.json");

        // Кэш для очереди на отправку
        public static readonly SerializableCache<Guid, RequestQueue> QueueCache = new SerializableCache<Guid, RequestQueue>(PluginContext.Integration.GetDataStorageDirectoryPath() + "\\queueCache.json");

        /// <summary>
        /// Builds a run of count tab characters for indenting multi-line log output; a count of 0
        /// gives an empty string.
        /// </summary>
        private string GetTabForString(int count)
        {
            return new string('\t', count);
        }

        private readonly ICardReader _cardReader = new CardReader.CardReader();
        private readonly IOrderHandler _orderHandler = new OrderHandler.OrderHandler();

        /// <summary>
        /// The steps run in order, and each failure calls ShutdownPlugin and returns, so no
        /// processor, button or subscription is registered without a token and a complete discount
        /// map.
        /// </summary>
        public LogusPlugin ()
        {
            InnerForeachConfigurations();

            if (ApiClient.AcquireToken())
            {
                PluginContext.Log.Info(GetTabForString(1) + "Logus Status:\n" +
                $"{GetTabForString(11)}Server connection: OK\n" +
                $"{GetTabForString(11)}Authorize result: OK");
            }
            else
            {
                ShutdownPlugin("Плагин был отключен.");
                return;
            }

            // On a first run with no entries, one sample entry mapped to Guid.Empty is stored, and
            // the active iiko discount ids and Logus tier codes are logged so the map can be
            // filled in; the check below stops a later start while that entry is unchanged.
            if (DiscountConfigurations.Count() == 0)
            {
                DiscountConfigurations.AddOrUpdate("Ключ скидки", Guid.Empty);
                InnerPrintAvalibleIikoDiscounts();
                InnerPrintAvalibleLogusDiscounts();
                ShutdownPlugin("Плагин был отключен. Заполните файл конфигурации скидок.");
                return;
            }

            // An entry still holding Guid.Empty blocks startup; at run time
            // InnerTryGetDiscountTypeById also rejects Guid.Empty.
            if (DiscountConfigurations.Items.Any(g => g.Equals(Guid.Empty)))
            {
                InnerPrintAvalibleIikoDiscounts();
                InnerPrintAvalibleLogusDiscounts();
                ShutdownPlugin("Плагин был отключен. Заполните корректно файл конфигурации скидок.");
                return;
            }
            _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));
            // The callback tuple carries the order, the operation service and the view manager,
            // reordered here to match the button handler's parameters.
            _subscriptions.Add(PluginContext.Operations.AddButtonToOrderEditScreen("Logus Discount",
                                            (op) => InnerLogusDiscountButton(op.Item3, op.Item1, op.Item2)));
            // Closed orders that received a Logus card discount go to HandleClosedOrder.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged
                                            .Where(o => o.Entity.Status == OrderStatus.Closed && 
                                                        OrdersInfo.ContainsKey(o.Entity.Id))
                                            .Subscribe(_orderHandler.HandleClosedOrder));
            // Fires for orders still in New status whose recorded Logus discount no longer appears
            // among the order's discounts, as decided by InnerCheckOrderDiscounts.
            _subscriptions.Add(PluginContext.Notifications.OrderChanged
                                            .Where(o => o.Entity.Status == OrderStatus.New && 
                                                        OrdersInfo.ContainsKey(o.Entity.Id) &&
                                                        InnerCheckOrderDiscounts(o.Entity.Discounts, o.Entity.Id))
                                            .Subscribe(_orderHandler.HandleRemoveDiscounts));

            // Requests that failed in earlier sessions are put back into the in-memory send queue,
            // after authorization has succeeded.
            if (QueueCache != null && QueueCache.Count() > 0)
            {
                foreach(var cache in QueueCache.Items)
                {
                    ApiRequestQueue.Enqueue(cache);
                }
            }
        }

        /// <summary>
        /// Returns true only when the order has an OrdersInfo entry and none of its discounts
        /// matches the recorded discount type, compared either by instance or by Id; an unknown
        /// order gives false.
        /// </summary>
        private bool InnerCheckOrderDiscounts(IReadOnlyList<IDiscountItem> discounts, Guid orderId)
        {
            if(!OrdersInfo.TryGetValue(orderId, out var logusOrder))
            {
                return false;
            }

            var oldDiscountType = PluginContext.Operations.GetDiscountTypeById(logusOrder.DiscountId);

            return !discounts.Any(d => d.DiscountType.Equals(oldDiscountType) || 
                                       d.DiscountType.Id.Equals(oldDiscountType.Id));
        }

        private void InnerForeachConfigurations()
        {
            PluginContext.Log.Info($"{GetTabForString(1)}Plugin configurations:");
            foreach (var info in typeof(PluginConfiguration).GetProperties())
            {
                // The password value is masked. Every other public property of PluginConfiguration
                // is logged with its value through reflection, so a newly added property is logged
                // without further changes.
                var value = info.Name == nameof(PluginConfiguration.LogusPasswd) ? "******" : info.GetValue(PluginConfiguration);
                PluginContext.Log.Info($"{GetTabForString(2)}{info.Name}: {value}");
            }
        }

        /// <summary>
        /// Reads the card, looks it up in Logus, maps the card's tier code to an iiko discount id,
        /// resolves the discount type, replaces any earlier Logus discount on the order, submits,
        /// and only then records the card in OrdersInfo. Any exception is shown in an error popup
        /// and logged.
        /// </summary>
        private void InnerLogusDiscountButton(IViewManager vm, IOrder order, IOperationService os)
        {
            try
            {
                var cardNo = _cardReader.ReadLogusCard(vm);
                // A null result from the reader is reported as an invalid scan, while an empty
                // string ends the handler with no message.
                if (cardNo == null)
                {
                    throw new Exception("Просканирован не валидный номер карты.");
                }
                else if (string.IsNullOrEmpty(cardNo))
                {
                    return;
                }

                var cardInstance = ApiClient.GetCardInstance(cardNo);

                if(cardInstance == null)
                {
                    throw new Exception($"Не удалось получить карту в системе. Карта - '{cardNo}'");
                }

                // With a card number, GetCardInstance returns a result only when Count is 1 and
                // every CardInfo entry has a CustomerId, which CustomerId.Value below relies on.
                var cardInfo = cardInstance.CardInfo.FirstOrDefault();

                // The tier code is the lookup key in the discount map; a tier code missing from
                // the map stops here with an error popup.
                if(!DiscountConfigurations.TryGetById(cardInfo.CurrentTierCode, out Guid discountId))
                {
                    throw new Exception($"Не удалось получить скидку '{cardInfo.CurrentTierCode}' из конфигурации.");
                }

                if(!InnerTryGetDiscountTypeById(discountId, out var discountType))
                {
                    throw new Exception($"Не удалось получить скидку '{cardInfo.CurrentTierCode}' из iikoFront.");
                }

                var editSession = os.CreateEditSession();

                // At most one Logus discount is kept per order: the earlier entry is removed and
                // its discount, matched by type instance or Id, is deleted in the same edit
                // session as the new one is added. If submission then throws, the removed entry is
                // not restored.
                if (OrdersInfo.ContainsKey(order.Id))
                {
                    OrdersInfo.TryGetValue(order.Id, out DTOs.LogusCache oldLogusCache);
                    OrdersInfo.Remove(order.Id);

                    var oldDiscountType = PluginContext.Operations.GetDiscountTypeById(oldLogusCache.DiscountId);
                    var oldDiscount = order.Discounts.Where(d => d.DiscountType.Equals(oldDiscountType) ||
                                                                    d.DiscountType.Id.Equals(oldDiscountType.Id))
                                                     .FirstOrDefault();

                    if (oldDiscount != null)
                    {
                        editSession.DeleteDiscount(oldDiscount, order);
                    }
                }

                editSession.AddDiscount(discountType, order);
                // The delete and add are applied in one submit, under credentials obtained by PIN
                // authentication.
                os.SubmitChanges(os.AuthenticateByPin("PIN_PLACEHOLDER"), editSession);
                vm.ShowOkPopup("Logus Discount", $"Скидка '{discountType.Name}' была успешно применена");

                // Added only after the submit and the success popup; the key is free because any
                // earlier entry for this order was removed above.
                OrdersInfo.Add(order.Id, new DTOs.LogusCache()
                {
                    CardNo = cardNo,
                    CustomerId = cardInfo.CustomerId.Value,
                    DiscountId = discountId,
                });
            }
            catch (Exception ex)
            {
                vm.ShowErrorPopup(ex.Message);
                PluginContext.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Logs the name and id of each active iiko discount type, the ids that go into the
        /// discount map.
        /// </summary>
        private void InnerPrintAvalibleIikoDiscounts()
        {
            var dicountTypes = PluginContext.Operations.GetDiscountTypes().Where(d => d.IsActive == true);
            PluginContext.Log.Info("Avalible IIKO discounts:");
            foreach(var dicountType in dicountTypes)
            {
                PluginContext.Log.Info($"{dicountType.Name} - {dicountType.Id}");
            }
        }

        /// <summary>
        /// Uses its own ApiClient and calls GetCardInstance without a card number, fetching the
        /// unfiltered card list; each distinct non-empty tier code found in it is logged.
        /// </summary>
        private void InnerPrintAvalibleLogusDiscounts()
        {
            var api = new ApiClient();
            var cardInstances = api.GetCardInstance();

            if (cardInstances != null)
            {
                var logusCurrentTierCodes = cardInstances.CardInfo.Where(d => !string.IsNullOrEmpty(d.CurrentTierCode))
                                                         .Select(d => d.CurrentTierCode)
                                                         .Distinct();

                PluginContext.Log.Info("Avalible Logus discounts:");
                foreach (var currentTierCode in logusCurrentTierCodes)
                {
                    PluginContext.Log.Info($"CurrentTierCode: {currentTierCode}");
                }
            }
            else
            {
                PluginContext.Log.Warn("Filed to find avalible Logus discounts!!!");
            }
        }

        /// <summary>
        /// Guid.Empty returns false before any lookup; otherwise the result is whether
        /// TryGetDiscountTypeById found a type.
        /// </summary>
        private bool InnerTryGetDiscountTypeById(Guid id, out IDiscountType discountType)
        {
            discountType = null;
            if (id.Equals(Guid.Empty))
            {
                return false;
            }

            discountType = PluginContext.Operations.TryGetDiscountTypeById(id);

            if (discountType == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows the reason as an error message in the front UI, then shuts the plugin down; the
        /// constructor returns right after each call.
        /// </summary>
        public static void ShutdownPlugin(string reason)
        {
            PluginContext.Operations.AddErrorMessage(reason, "Logus Discount");
            PluginContext.Shutdown();
        }

        /// <summary>
        /// Do not remove!
        /// </summary>
        public void Dispose()
        {
            // Disposing the composite releases every registered subscription; a RemotingException
            // during disposal is ignored and the loop retries while any remain.
            while (_subscriptions.Any())
            {
                try
                {
                    _subscriptions.Dispose();
                }
                catch (System.Runtime.Remoting.RemotingException)
                {
                }
            }
            PluginContext.Log.Info("Plugin stopped successfully.");
        }

        /// <summary>
        /// Collects every registration made in the constructor so Dispose can release them
        /// together.
        /// </summary>
        [NotNull]
        private readonly System.Reactive.Disposables.CompositeDisposable _subscriptions =
            new System.Reactive.Disposables.CompositeDisposable();
    }
}
