// Stand-in for the POS host behind the plug-in API (Resto.Front.Api): keeps orders and discount types in
// memory, applies edit sessions, publishes order changes, keeps the plug-in's button and cheque task
// processor, and writes the log, messages and popups to a TextWriter. The card dialog reads its answer
// from a TextReader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class InMemoryHost : ILog, IOperationService, INotificationService, IIntegrationService, IViewManager
    {
        private readonly string _dataFolder;
        private readonly TextReader _input;
        private readonly TextWriter _output;
        private readonly Subject<EntityChangedEventArgs<IOrder>> _orderChanged = new Subject<EntityChangedEventArgs<IOrder>>();

        public InMemoryHost(string dataFolder, TextReader input, TextWriter output)
        {
            _dataFolder = dataFolder;
            _input = input;
            _output = TextWriter.Synchronized(output);
        }

        public List<Order> Orders { get; set; } = new List<Order>();
        public List<DiscountType> DiscountTypes { get; set; } = new List<DiscountType>();
        public Dictionary<string, Action<Tuple<IOrder, IOperationService, IViewManager>>> Buttons { get; } =
            new Dictionary<string, Action<Tuple<IOrder, IOperationService, IViewManager>>>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public bool ShutdownRequested { get; private set; }

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => _orderChanged;
        public bool HasOrderSubscriptions => _orderChanged.HasObservers;

        public string GetDataStorageDirectoryPath() => _dataFolder;

        public void Info(string message) => Print("log INFO", message);
        public void Warn(string message) => Print("log WARN", message);
        public void Error(string message) => Print("log ERROR", message);
        public void Error(string message, Exception exception) => Print("log ERROR", $"{message} ({exception.GetType().Name}: {exception.Message})");

        public void Shutdown()
        {
            ShutdownRequested = true;
            Print("host", "the plug-in asked to be stopped");
        }

        public void ChangeOrder(Order order) => _orderChanged.OnNext(new EntityChangedEventArgs<IOrder>(order));

        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;

        public IDiscountType GetDiscountTypeById(Guid id) =>
            TryGetDiscountTypeById(id) ?? throw new KeyNotFoundException($"Discount type {id} not found.");

        public IDiscountType TryGetDiscountTypeById(Guid id) => DiscountTypes.FirstOrDefault(d => d.Id == id);

        public IEditSession CreateEditSession() => new EditSession();

        /// <summary>
        /// Any PIN, even an empty one, gives credentials in this stub, while a POS authenticates
        /// the user by the PIN.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            // The credentials are not checked in this stub. Every queued change is applied in the
            // order it was queued, and then each changed order is published once.
            var session = (EditSession)editSession;
            foreach (var change in session.Changes)
            {
                change();
            }
            foreach (var order in session.Orders.Distinct())
            {
                ChangeOrder(order);
            }
        }

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            ChequeTaskProcessors.Add(processor);
            return Disposable.Create(() => ChequeTaskProcessors.Remove(processor));
        }

        public IDisposable AddButtonToOrderEditScreen(string caption, Action<Tuple<IOrder, IOperationService, IViewManager>> callback)
        {
            Buttons.Add(caption, callback);
            return Disposable.Create(() => Buttons.Remove(caption));
        }

        public void AddErrorMessage(string message, string title) => Print("error message", $"{title}: {message}");
        /// <summary>
        /// The timeout is ignored in this stub, as it is in the next overload: the message is only
        /// printed, not shown for that time.
        /// </summary>
        public void AddErrorMessage(string message, string title, TimeSpan timeout) => AddErrorMessage(message, title);
        public void AddNotificationMessage(string message, string title, TimeSpan timeout) => Print("notification", $"{title}: {message}");

        public void ShowOkPopup(string title, string message) => Print("popup", $"{title}: {message}");
        public void ShowErrorPopup(string message) => Print("error popup", message);

        /// <summary>
        /// The answer is one line: "barcode N", "number N", "text T" or "card TRACK2"; anything else cancels.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string message, ExtendedInputDialogSettings settings)
        {
            // The settings are ignored in this stub, so every answer kind is accepted whatever
            // they enable. The dialog is one line read from the TextReader, not a screen.
            Print("dialog", $"{title}: {message} (barcode N / number N / text T / card TRACK2; empty line cancels)");
            var answer = (_input.ReadLine() ?? string.Empty).Trim().Split(new[] { ' ' }, 2);
            var value = answer.Length > 1 ? answer[1].Trim() : string.Empty;
            switch (answer[0])
            {
                case "barcode": return new BarcodeInputDialogResult { Barcode = value };
                case "number": return new NumberInputDialogResult { Number = long.Parse(value) };
                case "text": return new StringInputDialogResult { Result = value };
                case "card": return new CardInputDialogResult { Track2 = value };
                default: return null;
            }
        }

        public void Print(string kind, string message) => _output.WriteLine($"[{kind}] {message}");

        private class Credentials : ICredentials
        {
        }

        private class EditSession : IEditSession
        {
            public List<Action> Changes { get; } = new List<Action>();
            public List<Order> Orders { get; } = new List<Order>();

            public void AddDiscount(IDiscountType discountType, IOrder order) =>
                Change(order, o => o.Discounts.Add(new DiscountItem { DiscountType = discountType }));

            public void DeleteDiscount(IDiscountItem discountItem, IOrder order) =>
                Change(order, o => o.Discounts.Remove(discountItem));

            private void Change(IOrder order, Action<Order> change)
            {
                var target = (Order)order;
                Orders.Add(target);
                Changes.Add(() => change(target));
            }
        }
    }
}
