/*
 * Wraps HTTP calls to the Logus server: token authorization, card lookup, and posting or refunding
 * orders, each made synchronously by blocking on the async HttpClient calls. Every card or order
 * call first requests a fresh token, which is kept in _apiToken and sent as a Bearer header. An
 * order post that fails is added both to the shared ApiRequestQueue and to the persistent
 * QueueCache under a new Guid, and ResendQueueRequest replays such an entry without queuing it
 * again. All URLs are built from LogusServerUrl in the plugin configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.Helper;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.LogusDiscount.WebApi
{
    public class ApiClient : IApiClient
    {
        private string _apiToken { get; set; }
        /// <summary>
        /// One HttpClient per ApiClient instance, with a 30-second timeout; LogusPlugin holds a
        /// shared instance, and InnerPrintAvalibleLogusDiscounts creates another.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// Paths are appended directly, so LogusServerUrl must end with a slash: a base "srv/"
        /// gives "srv/api/auth/token", while "srv" gives "srvapi/auth/token".
        /// </summary>
        private readonly string _tokenUrl = LogusPlugin.PluginConfiguration.LogusServerUrl + "api/auth/token";
        /// <summary>
        /// Ends in "?" so a card query can be appended; with no card number, the bare URL requests
        /// cards without a filter.
        /// </summary>
        private readonly string _cardInstanceUrl = LogusPlugin.PluginConfiguration.LogusServerUrl + "api/cards?";
        private readonly string _createLogusOrderUrl = LogusPlugin.PluginConfiguration.LogusServerUrl + "api/orders";

        public ApiClient()
        {
            _client = new HttpClient
            {
                Timeout = new TimeSpan(0, 0, 30)
            };
            // Disables Expect: 100-continue, so request bodies go out with the headers instead of
            // waiting for an interim reply.
            _client.DefaultRequestHeaders.ExpectContinue = false;
            _client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LormeDor.Front.Plugin.LogusDiscount", ""));
        }

        /// <summary>
        /// True only when the server answered 200 with a non-empty access token, which then
        /// replaces _apiToken.
        /// </summary>
        public bool AcquireToken()
        {
            return InnerAcquireToken();
        }

        /// <summary>
        /// A null or empty cardNo requests the unfiltered card list; with a number, null means no
        /// token, no single matching card, a missing CustomerId, or a request error.
        /// </summary>
        public CardInstance GetCardInstance(string cardNo = null)
        {
            return InnerGetCardInstance(cardNo);
        }

        public void CreateLogusOrder(LogusOrder logusOrder)
        {
            InnerCreateLogusOrderRequest(logusOrder, _createLogusOrderUrl);
        }

        /// <summary>
        /// The refund posts the same order body to a URL built from the order's PosCode and
        /// ExternalId instead of api/orders; a failure is queued with that URL, so a resend targets
        /// it too.
        /// </summary>
        public void RefundLogusOrder(LogusOrder logusOrder)
        {
            InnerCreateLogusOrderRequest(logusOrder, $"{LogusPlugin.PluginConfiguration.LogusServerUrl}api/point-of-sales/{logusOrder.PosCode}/orders/eid/{logusOrder.ExternalId}", true);
        }

        /// <summary>
        /// needCache is false so that a failed resend does not add a second queue entry for the
        /// same request.
        /// </summary>
        public bool ResendQueueRequest(RequestQueue requestQueue)
        {
            return InnerCreateLogusOrderRequest(requestQueue.LogusOrder, requestQueue.RequestUrl, false);
        }

        private bool InnerAcquireToken()
        {
            // Created before the try so the catch block can log it even when serialization throws.
            var content = new StringContent("");

            try
            {
                content = new StringContent(JsonConvert.SerializeObject(new Dictionary<string, string>
                {
                    { "username", LogusPlugin.PluginConfiguration.LogusUserName },
                    { "password", LogusPlugin.PluginConfiguration.LogusPasswd }
                }));
                content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                var taskResult = _client.PostAsync(_tokenUrl, content).Result;
                var jsonResult = taskResult.Content.ReadAsStringAsync().Result;

                // On 200 the body is parsed as an Authorize object. A blank Access value counts as
                // failure and leaves the previous _apiToken unchanged, and a non-200 status falls
                // through to return false.
                if (taskResult.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var apiToken = JsonConvert.DeserializeObject<DTOs.Authorize>(jsonResult);

                    if (string.IsNullOrWhiteSpace(apiToken.Access))
                    {
                        PluginContext.Log.Error($"Got empty TRN token: {jsonResult}");
                        return false;
                    }
                    else
                    {
                        _apiToken = apiToken.Access;
                        return true;
                    }
                }
                else
                {
                    PluginContext.Log.Error($"Failed requesting Logus Authorize:\n URI - {_tokenUrl}\n Content - {content}" +
                    $"\nStatusCode - {taskResult.StatusCode}\nResponse - {jsonResult}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error, requesting Logus Authorize:\n URI - {_tokenUrl}\n Content - {content}" +
                    $"\nMessage - {ex.Message}\nStackTrace - ", ex);
            }

            return false;
        }

        private CardInstance InnerGetCardInstance(string cardNo = null)
        {
            try
            {
                if (!string.IsNullOrEmpty(cardNo))
                {
                    PluginContext.Log.Info($"Searching for card with № '{cardNo}'");
                }

                // A failed authorization returns null, the same result as a card that was not
                // found.
                if (!AcquireToken())
                {
                    return null;
                }

                var httpRequestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(_cardInstanceUrl + (string.IsNullOrEmpty(cardNo) ? "" : $"card_no={cardNo}&limit=1"))
                };
                httpRequestMessage.Headers.Add("Authorization", $"Bearer {_apiToken}");

                var taskResult = _client.SendAsync(httpRequestMessage).Result;
                var jsonResult = taskResult.Content.ReadAsStringAsync().Result;

                if (taskResult.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var cardInstance = JsonConvert.DeserializeObject<CardInstance>(jsonResult);

                    // With a card number the result must hold exactly one card: Count 0 logs an
                    // empty result and Count 2 logs more than one, and both return null. Without a
                    // number any count passes, though a single-card result is still checked below.
                    if (cardInstance.Count == 0 && !string.IsNullOrEmpty(cardNo))
                    {
                        PluginContext.Log.Error($"Got empty card result: {jsonResult}");
                        return null;
                    }
                    else if(cardInstance.Count != 1 && !string.IsNullOrEmpty(cardNo))
                    {
                        PluginContext.Log.Error($"Got result more than 1 card: {jsonResult}");
                        return null;
                    }
                    else if(cardInstance.Count == 1)
                    {
                        // Any card without a CustomerId makes the lookup return null, since the
                        // button handler reads CustomerId.Value.
                        if(cardInstance.CardInfo.Any(c => !c.CustomerId.HasValue))
                        {
                            return null;
                        }
                    }

                    if (!string.IsNullOrEmpty(cardNo))
                    {
                        PluginContext.Log.Info($"The card was successfully found");
                    }
                    return cardInstance;
                }
                else
                {
                    PluginContext.Log.Error($"Failed requesting Logus Card Instance:\n URI - {_cardInstanceUrl}card_no={cardNo}&limit=1\n Content - {cardNo}" +
                        $"\nStatusCode - {taskResult.StatusCode}\nResponse - {jsonResult}");
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error, requesting Logus Card Instance:\n URI - {_cardInstanceUrl}card_no={cardNo}&limit=1\n Content - {cardNo}" +
                    $"\nMessage - {ex.Message}\nStackTrace - ", ex);
            }

            return null;
        }

        /// <summary>
        /// Returns true only on HTTP 200. On a non-200 status, a failed token acquisition or an
        /// exception, the request is queued when needCache is true.
        /// </summary>
        private bool InnerCreateLogusOrderRequest(LogusOrder logusOrder, string requestUrl, bool needCache = true)
        {
            try
            {
                PluginContext.Log.Info($"Send order with card №'{logusOrder.CardNo}'");

                // Throwing sends a token failure through the catch block, so the request is queued
                // like any other failed send.
                if (!AcquireToken())
                {
                    throw new Exception("Failed to acquire Logus token.");
                }

                var content = JsonConvert.SerializeObject(logusOrder);
                // ContentLength is the UTF-8 byte count, matching StringContent's default UTF-8
                // encoding; a Cyrillic letter counts as two bytes here, not one character.
                var contentBytes = System.Text.Encoding.UTF8.GetBytes(content);

                var httpRequestMessage = new HttpRequestMessage
                {
                    Method = HttpMethod.Post,
                    RequestUri = new Uri(requestUrl),
                    Content = new StringContent(content)
                    {
                        Headers =
                        {
                            ContentType = new MediaTypeHeaderValue("application/json-patch+json"),
                            ContentLength = contentBytes.Length
                        }
                    }
                };

                httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", $"{_apiToken}");
                httpRequestMessage.Headers.Add("Accept", "text/json");
                // Sets Host to the authority of the target URL, which is the host plus any
                // explicit port.
                httpRequestMessage.Headers.Add("Host", new Uri(requestUrl).Authority);

                var taskResult = _client.SendAsync(httpRequestMessage).Result;
                var jsonResult = taskResult.Content.ReadAsStringAsync().Result;

                // Only 200 counts as success. Any other status, including other 2xx codes, is
                // logged, reported in the UI and queued when needCache is true.
                if (taskResult.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    PluginContext.Log.Info($"Content - {content}");
                    PluginContext.Log.Error($"Send order with card №'{logusOrder.CardNo}' status - OK");
                    PluginContext.Operations.AddNotificationMessage("Информация о заказе успешно отправлена.", "Logus", TimeSpan.FromSeconds(10));
                    return true;
                }
                else
                {
                    PluginContext.Log.Error($"Failed requesting Logus create order:\n URI - {_createLogusOrderUrl}\n Content - {content}" +
                    $"\nStatusCode - {taskResult.StatusCode}\nResponse - {jsonResult}");
                    PluginContext.Operations.AddErrorMessage("Информация о заказе не была успешно отправлена и будет добавлена в очередь запросов.", "Logus", TimeSpan.FromSeconds(10));
                    if (needCache)
                    {
                        InnerAddRequestToQueueCache(requestUrl, logusOrder);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"Got error, requesting Logus create order:\n URI - {_createLogusOrderUrl}\n Content - {JsonConvert.SerializeObject(logusOrder)}" +
                    $"\nMessage - {ex.Message}\n", ex);
                PluginContext.Operations.AddErrorMessage("Информация о заказе не была успешно отправлена и будет добавлена в очередь запросов.", "Logus", TimeSpan.FromSeconds(10));
                if (needCache)
                {
                    InnerAddRequestToQueueCache(requestUrl, logusOrder);
                }
            }

            return false;
        }

        /// <summary>
        /// The same Guid becomes the queue entry's CacheKey and the QueueCache key, linking the
        /// in-memory entry to the persisted one; the LogusPlugin constructor re-enqueues QueueCache
        /// entries at the next start.
        /// </summary>
        private void InnerAddRequestToQueueCache(string requestUrl, LogusOrder logusOrder)
        {
            Guid key = Guid.NewGuid();

            var cache = new RequestQueue
            {
                RequestUrl = requestUrl,
                LogusOrder = logusOrder,
                CacheKey = key
            };

            LogusPlugin.ApiRequestQueue.Enqueue(cache);
            LogusPlugin.QueueCache.AddOrUpdate(key, cache);
        }
    }
}
