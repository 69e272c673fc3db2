/*
 * Runs each test in a separate application domain made by FrontHost.CreatePluginDomain, with
 * PluginContext.Host replaced by an InMemoryHost. It also offers helpers for temporary data
 * folders and a sample order. Output is static, and statics exist per application domain, so it
 * holds the text of the domain the test runs in and must be read inside the test body. Parallel
 * tests are off for the assembly because tests share the fixed port 5080.
 */
using System;
using System.IO;
using LormeDor.Front.Plugin.LogusDiscount.DTOs;
using LormeDor.Front.Plugin.LogusDiscount.WebApi.DTOs;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogusDiscount.Tests
{
    /// <summary>
    /// Runs a test in an application domain set up as the host program sets up the plug-in's: fresh
    /// statics, the plug-in's settings file, and an in-memory host on a new data folder.
    /// </summary>
    [Serializable]
    public class PluginDomain
    {
        private readonly Action _test;

        private PluginDomain(Action test)
        {
            _test = test;
        }

        public static StringWriter Output { get; private set; }

        public static void Run(Action test)
        {
            // DoCallBack runs Start in the created domain by sending this instance, test included,
            // across to it, which is why the class is Serializable.
            FrontHost.CreatePluginDomain().DoCallBack(new PluginDomain(test).Start);
        }

        public static string NewDataFolder()
        {
            // Format N gives 32 hex digits with no hyphens, so each call gets its own new folder
            // under the temp path.
            var folder = Path.Combine(Path.GetTempPath(), "logus-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A closed order with a service between two products, and payments of every kind and status.
        /// </summary>
        public static LogusOrder SampleOrder()
        {
            // Item sums are 630, 100 and 150, with ResultSum and not Cost being what LogusOrder
            // uses. Of the payments, only 300, 430 and 150 survive; the deleted payment, the eaten
            // payment and the zero-sum payment are dropped.
            var order = new Order
            {
                Waiter = new Named { Name = "Anna" },
                OrderType = new Named { Name = "Dine in" },
                CloseTime = DateTime.Now,
                Items =
                {
                    new ProductItem { Product = new Product { Name = "Borsch", Number = "101", Category = new Named { Name = "Soups" } }, Amount = 2, Cost = 700, ResultSum = 630 },
                    new ServiceItem { Service = new Product { Name = "Table service", Number = "900" }, Cost = 100, ResultSum = 100 },
                    new ProductItem { Product = new Product { Name = "Lemonade", Number = "305" }, Amount = 0.5m, Cost = 150, ResultSum = 150 },
                },
                Payments =
                {
                    new PaymentItem { Type = new PaymentType { Name = "Cash", Kind = PaymentTypeKind.Cash }, Sum = 300 },
                    new PaymentItem { Type = new PaymentType { Name = "Visa", Kind = PaymentTypeKind.Card }, Sum = 430 },
                    new PaymentItem { Type = new PaymentType { Name = "Gift", Kind = PaymentTypeKind.Unknown }, Sum = 150 },
                    new PaymentItem { Type = new PaymentType { Name = "Visa", Kind = PaymentTypeKind.Card }, Sum = 880, Status = PaymentStatus.Deleted },
                    new PaymentItem { Type = new PaymentType { Name = "Bonus", Kind = PaymentTypeKind.Unknown }, Sum = 50, Status = PaymentStatus.Eaten },
                    new PaymentItem { Type = new PaymentType { Name = "Cash", Kind = PaymentTypeKind.Cash }, Sum = 0 },
                }
            };
            // The LogusCache supplies card 1001 and customer 501, which the sent order then
            // carries.
            return new LogusOrder(new LogusCache { CardNo = "1001", CustomerId = 501 }, order);
        }

        private void Start()
        {
            Output = new StringWriter();
            // Every test gets its own host folder and no console input, and the host's output is
            // collected in Output.
            PluginContext.Host = new InMemoryHost(NewDataFolder(), TextReader.Null, Output);
            try
            {
                _test();
            }
            catch (Exception e)
            {
                // xunit's exceptions cannot leave the domain.
                throw new Exception(e.ToString());
            }
        }
    }
}
