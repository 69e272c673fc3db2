// Stand-in for the POS front-office program that loads the Logus plug-in: it loads the plug-in in an
// application domain of its own, with the plug-in's own settings file, sets up the in-memory host of the
// plug-in API with the orders and discount types of frontdata.json, creates LogusPlugin as the POS does,
// and lets the person at the console act as the cashier with typed commands.
using System;
using System.IO;
using System.Linq;
using LormeDor.Front.Plugin.LogusDiscount;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Stubs
{
    public class FrontHost : MarshalByRefObject
    {
        public static void Main(string[] args)
        {
            Run(args.Length > 0 ? args[0] : "data", Console.In, Console.Out);
        }

        /// <summary>
        /// The plug-in runs in an application domain of its own that reads the plug-in's settings file.
        /// </summary>
        public static AppDomain CreatePluginDomain()
        {
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            return AppDomain.CreateDomain("LogusDiscount", null, new AppDomainSetup
            {
                ApplicationBase = folder,
                ConfigurationFile = Path.Combine(folder, typeof(LogusPlugin).Assembly.GetName().Name + ".dll.config")
            });
        }

        public static void Run(string dataFolder, TextReader input, TextWriter output)
        {
            // The domain is not unloaded: Mono may crash in the next domain after an unload.
            var domain = CreatePluginDomain();
            var host = (FrontHost)domain.CreateInstanceAndUnwrap(typeof(FrontHost).Assembly.FullName, typeof(FrontHost).FullName);
            host.Session(Path.GetFullPath(dataFolder), input, output);
        }

        public void Session(string dataFolder, TextReader input, TextWriter output)
        {
            Directory.CreateDirectory(dataFolder);
            var host = new InMemoryHost(dataFolder, input, output);
            var settings = new JsonSerializerSettings
            {
                Converters =
                {
                    new As<INamed, Named>(), new As<IOrderType, Named>(), new As<IUser, Named>(), new As<IProduct, Product>(),
                    new As<IPaymentType, PaymentType>(), new As<IPaymentItem, PaymentItem>(), new ItemConverter()
                }
            };
            JsonConvert.PopulateObject(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "frontdata.json")), host, settings);
            PluginContext.Host = host;

            var plugin = new LogusPlugin();
            PrintRegistrations(host, "started");
            string line;
            while (!host.ShutdownRequested && (line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                try
                {
                    Execute(host, line.Trim().Split(' '));
                }
                catch (Exception e)
                {
                    host.Print("host", e.Message);
                }
            }
            plugin.Dispose();
            PrintRegistrations(host, "disposed");
        }

        private static void PrintRegistrations(InMemoryHost host, string state)
        {
            host.Print("host", $"plug-in {state}; registered: {host.Buttons.Count} buttons, " +
                             $"{host.ChequeTaskProcessors.Count} cheque task processors, order subscriptions: {host.HasOrderSubscriptions}");
        }

        private static void Execute(InMemoryHost host, string[] command)
        {
            if (command[0] == string.Empty)
            {
                return;
            }
            var order = host.Orders.FirstOrDefault(o => command.Length > 1 && o.Number.ToString() == command[1]);
            if (order == null)
            {
                host.Print("host", "commands: show N, button N, remove N, close N, refund N, quit; orders: " +
                                 string.Join(", ", host.Orders.Select(o => o.Number)));
                return;
            }
            switch (command[0])
            {
                case "show":
                    host.Print("host", $"order {order.Number} ({order.Id}): {order.Status}; discounts: " +
                                     string.Join(", ", order.Discounts.Select(d => d.DiscountType.Name)));
                    break;
                case "button":
                    host.Buttons["Logus Discount"](Tuple.Create<IOrder, IOperationService, IViewManager>(order, host, host));
                    break;
                case "remove":
                    order.Discounts.Clear();
                    host.ChangeOrder(order);
                    break;
                case "close":
                    order.Status = OrderStatus.Closed;
                    order.BillTime = order.CloseTime = DateTime.Now;
                    host.ChangeOrder(order);
                    break;
                case "refund":
                    var chequeTask = new ChequeTask { IsRefund = true, OrderId = order.Id };
                    foreach (var processor in host.ChequeTaskProcessors.ToList())
                    {
                        // A POS prints the cheque between these two calls. Here nothing is
                        // printed, the device is null and the result is an empty PostResult, so
                        // each registered processor gets both calls back to back.
                        processor.BeforeDoCheckAction(chequeTask, null, new CashRegisterChequeExtensions(), host);
                        processor.AfterDoCheckAction(chequeTask, new PostResult(), null, host);
                    }
                    break;
                default:
                    host.Print("host", $"unknown command '{command[0]}'");
                    break;
            }
        }

        private class As<TInterface, TClass> : CustomCreationConverter<TInterface> where TClass : TInterface, new()
        {
            public override TInterface Create(Type objectType) => new TClass();

            public override bool CanConvert(Type objectType) => objectType == typeof(TInterface);
        }

        /// <summary>
        /// An order line with "Service" is a service item, any other a product item.
        /// </summary>
        private class ItemConverter : As<IOrderItem, ProductItem>
        {
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var item = JObject.Load(reader);
                return item.ToObject(item["Service"] != null ? typeof(ServiceItem) : typeof(ProductItem), serializer);
            }
        }
    }
}
