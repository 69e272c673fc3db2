/*
 * Exercises ApiClient directly against LogusServer on port 5080, each test inside PluginDomain.Run
 * so that the static LogusPlugin.ApiClient and LogusPlugin.QueueCache start empty. The server
 * keeps orders under the point-of-sale code and the external id, joined by a slash. A send that
 * fails does not throw but stays in QueueCache, and the last test replays it by hand with
 * ResendQueueRequest.
 */
using System.IO;
using System.Linq;
using LormeDor.Front.Plugin.LogusDiscount;
using LormeDor.Front.Plugin.LogusDiscount.WebApi;
using Stubs;
using Xunit;

namespace LogusDiscount.Tests
{
    public class ApiClientTests
    {
        [Fact]
        public void AcquireTokenNeedsTheServerAndTheConfiguredUser() => PluginDomain.Run(() =>
        {
            // With nothing listening yet, AcquireToken reports the failure by returning false
            // instead of throwing.
            Assert.False(new ApiClient().AcquireToken());
            using (new LogusServer(5080, TextWriter.Null))
            {
                Assert.True(new ApiClient().AcquireToken());
            }
        });

        [Fact]
        public void GetCardInstanceAcceptsOnlyOneCardWithACustomer() => PluginDomain.Run(() =>
        {
            using (new LogusServer(5080, TextWriter.Null))
            {
                var api = new ApiClient();
                Assert.Equal("SILVER", api.GetCardInstance("1001").CardInfo.Single().CurrentTierCode);
                // For each of these three numbers the client returns null instead of a card
                // instance, so callers have to check for null.
                Assert.Null(api.GetCardInstance("9999"));
                Assert.Null(api.GetCardInstance("2002"));
                Assert.Null(api.GetCardInstance("3003"));
                Assert.Equal(7, api.GetCardInstance().CardInfo.Count);
            }
        });

        [Fact]
        public void RefundMarksTheCreatedOrderCancelled() => PluginDomain.Run(() =>
        {
            using (var server = new LogusServer(5080, TextWriter.Null))
            {
                var order = PluginDomain.SampleOrder();
                LogusPlugin.ApiClient.CreateLogusOrder(order);
                Assert.Equal("Compl", (string)server.Orders[$"REST01/{order.ExternalId}"]["status"]);

                // SampleOrder starts at Compl; the status set here is what the server record is
                // checked against after the refund.
                order.Status = "Canc";
                LogusPlugin.ApiClient.RefundLogusOrder(order);

                Assert.Equal("Canc", (string)server.Orders[$"REST01/{order.ExternalId}"]["status"]);
                // Failed sends stay in QueueCache, so an empty queue shows that both the create
                // and the refund got through.
                Assert.Equal(0, LogusPlugin.QueueCache.Count());
            }
        });

        [Fact]
        public void FailedSendsAreQueuedAndResentOnceTheServerAnswers() => PluginDomain.Run(() =>
        {
            var order = PluginDomain.SampleOrder();
            LogusPlugin.ApiClient.CreateLogusOrder(order);

            // No server is running, so the create fails and its request is kept with the URL it
            // was aimed at.
            var queued = LogusPlugin.QueueCache.Items.Single();
            Assert.Equal("http://127.0.0.1:5080/api/orders", queued.RequestUrl);
            Assert.Contains("[error message] Logus: Информация о заказе не была успешно отправлена", PluginDomain.Output.ToString());
            using (var server = new LogusServer(5080, TextWriter.Null))
            {
                // Even with the server up, a request addressed by point of sale and external id
                // ends up queued; the earlier create is then replayed successfully.
                LogusPlugin.ApiClient.RefundLogusOrder(order);
                Assert.Contains(LogusPlugin.QueueCache.Items, q => q.RequestUrl.EndsWith($"/api/point-of-sales/REST01/orders/eid/{order.ExternalId}"));

                Assert.True(LogusPlugin.ApiClient.ResendQueueRequest(queued));
                Assert.True(server.Orders.ContainsKey($"REST01/{order.ExternalId}"));
            }
        });
    }
}
