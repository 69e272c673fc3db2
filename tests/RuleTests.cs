/*
 * Checks rules that need no server: how SerializableCache round-trips through its file, how
 * LogusOrder shapes items, payments and fixed fields from a host order, and how CardReader turns
 * each kind of console answer into a card number. Only the LogusOrder test runs in PluginDomain;
 * the other two build their objects directly.
 */
using System;
using System.IO;
using System.Linq;
using Common.Cache;
using Resto.Front.Api;
using Xunit;

namespace LogusDiscount.Tests
{
    public class RuleTests
    {
        [Fact]
        public void SerializableCacheKeepsWhatWasWrittenAndForgetsWhatWasDeleted()
        {
            var file = Path.Combine(PluginDomain.NewDataFolder(), "cache.json");
            var cache = new SerializableCache<Guid, string>(file);
            var kept = Guid.NewGuid();
            var deleted = Guid.NewGuid();
            cache.AddOrUpdate(kept, "first");
            cache.AddOrUpdate(kept, "kept");
            cache.AddOrUpdate(deleted, "deleted");
            cache.Delete(deleted);

            // A second cache on the same file sees only what is stored there, so each overwrite
            // and delete must already be on disk when its call returns.
            var reread = new SerializableCache<Guid, string>(file);

            Assert.True(reread.TryGetById(kept, out var value));
            Assert.Equal("kept", value);
            Assert.False(reread.TryGetById(deleted, out _));
            Assert.Equal(new[] { "kept" }, reread.Items);
            // Spaces and line breaks are stripped so that only the JSON content is compared: one
            // key holding the latest value.
            Assert.Equal($"{{\"{kept}\":\"kept\"}}", File.ReadAllText(file).Replace(" ", "").Replace("\r", "").Replace("\n", ""));
        }

        [Fact]
        public void LogusOrderListsProductsBeforeServicesAndSendsOnlyRealPayments() => PluginDomain.Run(() =>
        {
            var order = PluginDomain.SampleOrder();

            // Products come first in their own order, then services. Code is the category name
            // when the product has one and the product number otherwise, and Amount is ResultSum,
            // so Borsch gives 630 although it cost 700.
            Assert.Equal(new[] { "Borsch", "Lemonade", "Table service" }, order.Items.Select(i => i.Name));
            Assert.Equal(new[] { "Soups", "305", "900" }, order.Items.Select(i => i.Code));
            Assert.Equal(new[] { 630m, 150m, 100m }, order.Items.Select(i => i.Amount));
            // Cash stays Cash, Card becomes CC and Unknown becomes Other; the deleted, eaten and
            // zero-sum payments are left out.
            Assert.Equal(new[] { "Cash", "CC", "Other" }, order.Payments.Select(p => p.Type));
            Assert.Equal(new[] { 300m, 430m, 150m }, order.Payments.Select(p => p.Amount));
            Assert.Equal("Anna", order.ExtraFields.Single(f => f.Name == "waiter").Value);
            Assert.Equal(("1001", 501, "Dine in", "Compl"), (order.CardNo, order.CustomerId, order.Type, order.Status));
            Assert.Equal(("REST01", "POS", "RESTAURANT", "LOYALTY", "LOCAL", "WALKIN"),
                (order.PosCode, order.MarketSource, order.MarketSegment, order.MarketTrackCode, order.MarketGeoCode, order.MarketOpenCode));
        });

        [Fact]
        public void CardReaderTakesTheNumberFromEveryKindOfAnswer()
        {
            var answers = new StringReader("barcode 1001\nnumber 1002\ntext 1003\ncard 1004\n\n");
            var viewManager = new InMemoryHost(null, answers, TextWriter.Null);
            var reader = new LormeDor.Front.Plugin.LogusDiscount.CardReader.CardReader();

            // Each call reads one answer line, so five calls take all five lines, and the last,
            // empty line gives an empty string instead of an error.
            var numbers = Enumerable.Range(0, 5).Select(_ => reader.ReadLogusCard(viewManager));

            Assert.Equal(new[] { "1001", "1002", "1003", "1004", string.Empty }, numbers);
        }
    }
}
