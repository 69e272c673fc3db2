/*
 * Drives the whole plug-in through FrontHost.Run while LogusServer answers on port 5080. A Cashier
 * feeds the console lines, and everything the host and the plug-in print is gathered into one
 * string. Sessions that share a folder also share its JSON files, which is how tests cross a
 * restart: orderCache.json carries tracked orders to a later refund, and queueCache.json carries
 * failed sends to a later start. Actions placed among the steps run at that point in the input, so
 * a test can stop the server between two commands or wait before the input ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Stubs;
using Xunit;

namespace LogusDiscount.Tests
{
    /// <summary>
    /// Each job as a person runs it: the host program with the plug-in, and the Logus stand-in.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The asserts on order 1 show that the host gives the first order this external id.
        /// </summary>
        private const string Order1 = "0de70000-0000-4000-8000-000000000001";

        /// <summary>
        /// Maps the tier codes SILVER, GOLD and PLATINUM to discount ids and leaves BRONZE out, so
        /// a BRONZE card fails with the mapping error.
        /// </summary>
        private static string MappedFolder(string platinum = "5f0d6a1e-0009-4c2a-9a5e-000000000009")
        {
            var folder = PluginDomain.NewDataFolder();
            File.WriteAllText(Path.Combine(folder, "discountConfigurations.json"),
                "{ \"SILVER\": \"5f0d6a1e-0001-4c2a-9a5e-000000000001\", \"GOLD\": \"5f0d6a1e-0002-4c2a-9a5e-000000000002\", " +
                $"\"PLATINUM\": \"{platinum}\" }}");
            return folder;
        }

        /// <summary>
        /// Steps are the lines typed at the host's console, or actions of the test between them.
        /// </summary>
        private static string Session(string folder, params object[] steps)
        {
            var output = new StringWriter();
            FrontHost.Run(folder, new Cashier(steps), output);
            return output.ToString();
        }

        /// <summary>
        /// Polls every 200 ms and returns when the condition holds or the time runs out; it never
        /// throws, so a timeout only shows up in the asserts that follow.
        /// </summary>
        private static void WaitFor(Func<bool> condition, int seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds)
            {
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void StartRegistersThePluginAndStopDisposesIt()
        {
            using (new LogusServer(5080, TextWriter.Null))
            {
                var output = Session(MappedFolder());

                // The exact count of nine fails if any tab-indented INFO line is added to or
                // dropped from the start-up log.
                Assert.Equal(9, output.Split('\n').Count(l => l.StartsWith("[log INFO] \t\t")));
                Assert.Contains("LogusServerUrl: http://127.0.0.1:5080/", output);
                Assert.DoesNotContain("front-secret", output);
                Assert.Contains("Authorize result: OK", output);
                Assert.Contains("[host] plug-in started; registered: 1 buttons, 1 cheque task processors, order subscriptions: True", output);
                Assert.Contains("[host] plug-in disposed; registered: 0 buttons, 0 cheque task processors, order subscriptions: False", output);
                Assert.Contains("Plugin stopped successfully.", output);
                Assert.DoesNotContain("asked to be stopped", output);
            }
        }

        [Fact]
        public void StartStopsWithoutLogusOrWithoutAFilledMapping()
        {
            // With no server, start-up reports the plug-in as switched off and asks the host to
            // stop it.
            var down = Session(MappedFolder());
            Assert.Contains("[error message] Logus Discount: Плагин был отключен.", down);
            Assert.Contains("asked to be stopped", down);

            using (new LogusServer(5080, TextWriter.Null))
            {
                var folder = PluginDomain.NewDataFolder();
                // A fresh folder has no discount mapping, so the plug-in writes a template file,
                // lists the discounts it could map and registers no button.
                var empty = Session(folder);
                Assert.Contains("Заполните файл конфигурации скидок.", empty);
                Assert.Contains("Logus Gold 10% - 5f0d6a1e-0002-4c2a-9a5e-000000000002", empty);
                Assert.DoesNotContain("Staff 50%", empty);
                Assert.Contains("CurrentTierCode: BRONZE", empty);
                Assert.Contains("registered: 0 buttons", empty);
                Assert.Contains("\"Ключ скидки\": \"00000000-0000-0000-0000-000000000000\"",
                    File.ReadAllText(Path.Combine(folder, "discountConfigurations.json")));

                // The same folder again: the mapping file now exists but still holds what the
                // first session wrote, which draws a different message.
                var placeholder = Session(folder);
                Assert.Contains("Заполните корректно файл конфигурации скидок.", placeholder);
                Assert.Contains("CurrentTierCode: SILVER", placeholder);
                Assert.Contains("Logus Silver 5% - 5f0d6a1e-0001-4c2a-9a5e-000000000001", placeholder);
            }
        }

        [Fact]
        public void ButtonPutsTheCardsDiscountOnTheOrder()
        {
            using (new LogusServer(5080, TextWriter.Null))
            {
                // The number after each command picks the order. Order 1 gets two cards in turn.
                // Order 2 gets an empty answer and three cards that each fail, so its final show
                // lists no discounts.
                var output = Session(MappedFolder(),
                    "button 1", "barcode 1001", "show 1", "button 1", "card 1002", "show 1",
                    "button 2", "", "button 2", "text 9999", "button 2", "number 1004", "button 2", "number 1003", "show 2");

                Assert.Contains("[popup] Logus Discount: Скидка 'Logus Silver 5%' была успешно применена", output);
                Assert.Contains($"[host] order 1 ({Order1}): New; discounts: Logus Silver 5%", output);
                // The line ends right after Gold, which proves that the Gold discount replaced
                // Silver instead of being listed beside it.
                Assert.Contains($"[host] order 1 ({Order1}): New; discounts: Logus Gold 10%\n", output.Replace("\r", ""));
                Assert.Contains("[error popup] Не удалось получить карту в системе. Карта - '9999'", output);
                Assert.Contains("[error popup] Не удалось получить скидку 'BRONZE' из конфигурации.", output);
                Assert.Contains("[error popup] Не удалось получить скидку 'PLATINUM' из iikoFront.", output);
                Assert.Contains("New; discounts: \n", output.Replace("\r", ""));
            }
        }

        [Fact]
        public void ClosingATrackedOrderSendsIt()
        {
            var received = new StringWriter();
            using (var server = new LogusServer(5080, received))
            {
                var folder = MappedFolder();
                // Close is the only step after the discount is applied, so the POST the server
                // logs comes from closing the order.
                Session(folder, "button 1", "number 1001", "close 1");

                Assert.Contains("POST http://127.0.0.1:5080/api/orders", received.ToString());

                var sent = server.Orders[$"REST01/{Order1}"];
                // The card number and customer id match card 1001's lookup, the same values
                // SampleOrder uses.
                Assert.Equal(("Compl", "1001", 501), ((string)sent["status"], (string)sent["card_no"], (int)sent["customer_id"]));
                Assert.Equal(3, sent["items"].Count());
                // The closed order is also written to orderCache.json in the folder, and a later
                // session on that folder can read it.
                Assert.Contains(Order1, File.ReadAllText(Path.Combine(folder, "orderCache.json")));
            }
        }

        [Fact]
        public void RemovedDiscountMeansClosingSendsNothing()
        {
            using (var server = new LogusServer(5080, TextWriter.Null))
            {
                // The discount is taken off before closing, and the closed order is then not sent
                // at all.
                var output = Session(MappedFolder(), "button 1", "number 1001", "remove 1", "close 1");

                Assert.Contains("Manual removal of the Logus discount from the order has been performed.", output);
                Assert.False(server.Orders.ContainsKey($"REST01/{Order1}"));
            }
        }

        [Fact]
        public void RefundAfterARestartSendsTheOrderCancelled()
        {
            using (var server = new LogusServer(5080, TextWriter.Null))
            {
                var folder = MappedFolder();
                Session(folder, "button 1", "number 1002", "close 1");
                // The second session knows the order only through orderCache.json in the shared
                // folder, yet its refund must neither log a null reference nor lose the card
                // number.
                var output = Session(folder, "refund 1");

                Assert.DoesNotContain("[log ERROR] Object reference", output);
                Assert.Equal(("Canc", "1002"), ((string)server.Orders[$"REST01/{Order1}"]["status"], (string)server.Orders[$"REST01/{Order1}"]["card_no"]));
            }
        }

        [Fact]
        public void FailedSendIsSavedAndResentAfterTheNextStart()
        {
            var folder = MappedFolder();
            var queueFile = Path.Combine(folder, "queueCache.json");
            var server = new LogusServer(5080, TextWriter.Null);
            // The Action stops the server after the discount is applied but before close, so the
            // send fails and is saved to queueCache.json.
            var output = Session(folder, "button 1", "number 1001", (Action)server.Dispose, "close 1");

            Assert.Contains("[error message] Logus: Информация о заказе не была успешно отправлена", output);
            Assert.Contains(Order1, File.ReadAllText(queueFile));

            // Assigning to the same variable matters: the lambda below captures server itself, so
            // it sees this new instance and not the disposed one.
            using (server = new LogusServer(5080, TextWriter.Null))
            {
                // The only step waits up to 100 seconds for the plug-in to resend the saved order
                // on its own after start; then the input ends.
                Session(folder, (Action)(() => WaitFor(() => server.Orders.Count > 0 && !File.ReadAllText(queueFile).Contains(Order1), 100)));

                Assert.Equal("Compl", (string)server.Orders[$"REST01/{Order1}"]["status"]);
                Assert.DoesNotContain(Order1, File.ReadAllText(queueFile));
            }
        }

        private class Cashier : TextReader
        {
            /// <summary>
            /// Holds only strings and Actions, in the order given; any other object would fail the
            /// cast in ReadLine.
            /// </summary>
            private readonly Queue<object> _steps;

            public Cashier(object[] steps)
            {
                _steps = new Queue<object>(steps);
            }

            public override string ReadLine()
            {
                // Actions run one after another until the next string is found; null is
                // TextReader's end-of-input value and ends the session.
                while (_steps.Count > 0)
                {
                    var step = _steps.Dequeue();
                    if (step is string line)
                    {
                        return line;
                    }
                    ((Action)step)();
                }
                return null;
            }
        }
    }
}
