/*
 * Polls, on a timer, the orders that wait on the SmartWallet side, and settles any that have
 * closed, vanished or stalled past a threshold. It also drops tracked orders on demand, edits
 * payment items, and loads or stores the QR code for each point of sale. The timer path runs
 * through BackgroundWaiting permits, which decide per key whether work may run now. It also runs
 * through LegacyOrderCoordinator.Poll handles, which gate access to each order and yield null when
 * the order cannot be taken. Tracked orders live in _orders, keyed by order id, and their stored
 * SmartWallet data lives in Storage. _orders is read and pruned by both the timer callback and
 * ClearOrders. QR values are kept in Settings.Default, either in qr or in the comma-separated qrs
 * list of name|qr pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.UI;

using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Host;


namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        /// <summary>
        /// Timer body that works in three passes: advance due guards, run due cleanups, then scan
        /// every tracked order under timeoutCallbackSync. In the scan, each order gets its own
        /// permit, a preflight and a fresh read. Orders that are closed, have no stored data, or
        /// are settled at the threshold are collected and removed from polling at the end.
        /// </summary>
        private void TimeoutCallback(object q)
        {
            // When BackgroundWaiting reports no problem work due, the whole tick is skipped,
            // including guards and cleanups.
            if (!BackgroundWaiting.ProblemWorkDue())
            {
                return;
            }

            _logger.SignedInfo("Check timeout status", "TimeoutCallback");

            // No work runs while every cafe session is closed.
            if (PluginContext.Operations.IsAllCafeSessionsClosed())
            {
                return;
            }

            // Guards and cleanups are driven before the order scan, each through its own permit,
            // so a due key is handled even if its order is skipped below.
            foreach (string guardKey in BackgroundWaiting.DueGuardKeys())
            {
                TryAdvanceBackgroundGuard(guardKey);
            }

            foreach (string cleanupKey in BackgroundWaiting.DueCleanupKeys())
            {
                TryRunProblemCleanup(cleanupKey);
            }

            // Keys to drop are collected first and removed only after the scan, still under the
            // lock.
            var _orderIds = new List<Guid>();

            lock (timeoutCallbackSync)
            {
                foreach (var _date in _orders)
                {
                    // A null read permit means this order may not be worked on in this tick, and
                    // the order simply stays tracked.
                    using (BackgroundWaiting.ReadPermit permit =
                        BackgroundWaiting.TryProblem(_date.Key))
                    {
                        if (permit == null)
                        {
                            continue;
                        }

                        try
                        {
                            // The preflight handle is only probed and disposed at once. A null
                            // handle marks the guard not ready so it can be retried through
                            // TryAdvanceBackgroundGuard.
                            using (IDisposable preflight = LegacyOrderCoordinator.Poll(_date.Key))
                            {
                                if (preflight == null)
                                {
                                    BackgroundWaiting.GuardNotReady(permit);
                                    continue;
                                }
                            }

                            if (!BackgroundWaiting.Admit(permit))
                            {
                                continue;
                            }

                            var key = _date.Key;
                            // The stored record and the front order are read here without the
                            // coordinator handle held. They are read again at 111 once the handle
                            // is taken.
                            var guidOrder = Storage.GetData(key);

                            var _order = PluginContext.Operations.TryGetOrderById(key);

                            // The remote order is read only for an open order with stored data.
                            // swipAvailable records whether that read happened, and the later
                            // check relies on it, so swipOrder is never used when it was not read.
                            SmartWallet.SwipClient swipClient = null;
                            SmartWallet.Order swipOrder = null;
                            bool swipAvailable = false;
                            if (guidOrder != null && _order != null &&
                                _order.Status != OrderStatus.Closed &&
                                _order.Status != OrderStatus.Deleted)
                            {
                                swipClient = GetSwipClientByPos(guidOrder.pos);
                                swipOrder = BackgroundWaiting.ReadOrder(
                                    permit, swipClient, guidOrder.order.Id, true);
                                swipAvailable = true;
                            }

                            // Second handle, held for the rest of this order's work. A null handle
                            // leaves the order tracked for the next tick.
                            using (IDisposable poll = LegacyOrderCoordinator.Poll(_date.Key))
                            {
                                if (poll == null)
                                {
                                    continue;
                                }

                                _logger.SignedInfo(String.Format("Check statuses for order: {0}", _date.Key), "TimeoutCallback");

                                // Re-read under the handle, because the order or its stored record
                                // may have changed since the read above.
                                _order = PluginContext.Operations.TryGetOrderById(key);
                                guidOrder = Storage.GetData(key);

                                // Order gone, closed or deleted: its stored record is settled and
                                // the key is always dropped from polling.
                                if (_order == null || _order.Status == OrderStatus.Closed || _order.Status == OrderStatus.Deleted)
                                {
                                    _logger.SignedInfo("Order was closed or deleted!", _order, "TimeoutCallback");
                                    // The record stays PAID only when a close acknowledgement
                                    // exists with a confirmed amount above zero. For example, PAID
                                    // with a confirmed amount of 0 falls through and becomes
                                    // CANCELED.
                                    if (guidOrder != null && guidOrder.status == OrderStatusEnum.PAID
                                        && guidOrder.close_ack_utc.HasValue
                                        && guidOrder.close_confirmed_amount.GetValueOrDefault() > 0)
                                    {
                                        _logger.SignedInfo("Close confirmed; record kept PAID", _order, "TimeoutCallback");
                                    }
                                    else if (guidOrder != null)
                                    {
                                        guidOrder.status = OrderStatusEnum.CANCELED;
                                        Storage.Save();
                                    }
                                    _orderIds.Add(key);
                                }
                                else
                                {
                                    _logger.SignedInfo("Swip order: " + (JsonConvert.SerializeObject(guidOrder) ?? "<NULL>"), _order, "TimeoutCallback");

                                    // Without stored data there is nothing to compare against the
                                    // remote order, so polling stops for this key.
                                    if (guidOrder == null)
                                    {
                                        _orderIds.Add(key);
                                        continue;
                                    }

                                    var _swipClient = swipClient ?? GetSwipClientByPos(guidOrder.pos);
                                    // The order is skipped when the remote read did not happen or
                                    // BackgroundWaiting does not accept the current stored record.
                                    // In both cases it stays tracked.
                                    if (!swipAvailable
                                        || !BackgroundWaiting.Accepts(
                                            permit, guidOrder, _swipClient))
                                    {
                                        continue;
                                    }

                                    var _swipOrder = swipOrder;

                                    _logger.SignedInfo(String.Format("Swip order state changed: {0} -> {1}", _date.Value.Item2, _swipOrder.OrderStatus), _order, "TimeoutCallback");

                                    // Item1 holds the time the tracked status was recorded, Item2
                                    // that status and Item3 whether the order is fiscalized. The
                                    // threshold counts only while the remote status is unchanged.
                                    // For example, with a threshold of 5 minutes and an unchanged
                                    // status recorded 6 minutes ago, 6 ≥ 5 and the order is
                                    // settled.
                                    if (_date.Value.Item2 == _swipOrder.OrderStatus && DateTime.UtcNow - _date.Value.Item1 >= _problemThreshold)
                                    {
                                        _logger.SignedInfo(String.Format("ProblemThreshold reached: {0}", DateTime.UtcNow - _date.Value.Item1 >= _problemThreshold), _order, "TimeoutCallback");

                                        _logger.SignedInfo(String.Format("Order is fiscalized: {0}", _date.Value.Item3), _order, "TimeoutCallback");

                                        if (_date.Value.Item3)
                                        {
                                            // Only payments whose type is in _swipTypeGuids
                                            // are handed to the cleanup. A null key means nothing was
                                            // scheduled, so the order is not dropped from polling.
                                            string cleanupKey = BackgroundWaiting.ScheduleCleanup(
                                                permit, guidOrder, _swipClient,
                                                _order.Payments.Where(payment => _swipTypeGuids.Contains(payment.Type.Id)).Select(payment => payment.Id));
                                            if (cleanupKey == null)
                                            {
                                                continue;
                                            }
                                            // The freshly scheduled cleanup runs at once through
                                            // the same path used for due cleanup keys.
                                            TryRunProblemCleanup(cleanupKey);
                                        }
                                        else
                                        {
                                            // For an order not yet fiscalized, the problem must be
                                            // finished under this permit's key before anything is
                                            // closed. If that fails, the order stays tracked.
                                            if (!BackgroundWaiting.FinishProblem(
                                                    key, "FreshStatusAtProblemThreshold", permit.Key))
                                            {
                                                continue;
                                            }
                                            _logger.SignedInfo("Timeout before fiscalization", _order, "TimeoutCallback");

                                            // The remote order is closed with amount 0, and the
                                            // local record is removed and saved.
                                            FinalOperations.Close(_swipClient, guidOrder.order.Id, 0);

                                            Storage.RemoveData(_order.Id);
                                            Storage.Save();
                                        }

                                        // Reached after a cleanup was scheduled or the
                                        // unfiscalized order was closed, so the order leaves
                                        // polling either way.
                                        _orderIds.Add(key);
                                    }
                                    else if (_swipOrder.OrderStatus == SmartWallet.OrderStatus.CLOSED)
                                    {
                                        // A remote CLOSED status ends tracking whatever
                                        // FinishProblem returns. A status that changed to
                                        // something else keeps the order tracked.
                                        BackgroundWaiting.FinishProblem(
                                            key, "OrderClosed", permit.Key);
                                        _orderIds.Add(key);
                                    }
                                }
                            }
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // A locked order shows the operator a warning that the order must be
                            // left before a payment can be added. The order stays tracked and is
                            // tried again on a later tick.
                            PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты " + Settings.Default.merchant_name + " необходимо выйти из режима заказа", Settings.Default.merchant_name);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged per order, so one bad order does not
                            // stop the scan of the rest.
                            _logger.SignedError("Error", ex, "TimeoutCallback");
                        }
                    }
                }

                // Removal happens here, after the enumeration of _orders has finished.
                foreach (var _id in _orderIds)
                {
                    _logger.SignedInfo(String.Format("Excluding closed order {0} from polling", _id), "TimeoutCallback");
                    _orders.TryRemove(_id, out _);
                }
            }
        }

        /// <summary>
        /// Marks a background guard ready once its coordinator handle can be obtained for
        /// permit.Data. The handle is released at once, and the permit is disposed on every path.
        /// </summary>
        private void TryAdvanceBackgroundGuard(string key)
        {
            using (BackgroundWaiting.GuardPermit permit = BackgroundWaiting.TryGuard(key))
            {
                // No permit means the guard is not available to this caller now.
                if (permit == null)
                {
                    return;
                }
                try
                {
                    using (IDisposable existence = LegacyOrderCoordinator.Poll(permit.Data))
                    {
                        if (existence != null)
                        {
                            permit.Ready = true;
                        }
                    }
                }
                catch
                {
                    // A failed preflight leaves the guard not ready.
                }
            }
        }

        /// <summary>
        /// Deletes the payment items listed in a cleanup proof from a fiscalized order, then asks
        /// the operator to take the payment again. The order handle is held throughout and the
        /// checkin-prepayment detach is published while the deletion runs.
        /// </summary>
        private void TryRunProblemCleanup(string key)
        {
            using (BackgroundWaiting.CleanupPermit permit =
                BackgroundWaiting.TryCleanup(key))
            {
                if (permit == null)
                {
                    // A null permit means the cleanup is not available to run now.
                    return;
                }
                try
                {
                    using (IDisposable write = LegacyOrderCoordinator.Poll(
                               permit.Proof.NativeId))
                    {
                        if (write == null)
                        {
                            // Without the order handle the cleanup is neither done nor completed.
                            return;
                        }
                        var order = PluginContext.Operations.TryGetOrderById(
                            permit.Proof.NativeId);
                        // Nothing is deleted when the order is gone, closed or deleted, or not
                        // fiscalized before payment. The same holds when the stored record is no
                        // longer the one the permit was issued for. The cleanup is still marked
                        // complete in those cases.
                        if (order == null
                            || order.Status == OrderStatus.Closed
                            || order.Status == OrderStatus.Deleted
                            || !order.IsFiscalizedBeforePayment
                            || Storage.GetData(permit.Proof.NativeId) != permit.Data)
                        {
                            BackgroundWaiting.CleanupComplete(permit);
                            return;
                        }

                        using (CheckinPrepaymentDetach.Publish(permit.Proof.NativeId))
                        {
                            // Checked again after publishing the detach. If the record changed in
                            // between, the method returns without deleting and without completing
                            // the cleanup.
                            if (Storage.GetData(permit.Proof.NativeId) != permit.Data)
                            {
                                return;
                            }
                            IEditSession editSession = PluginContext.Operations.CreateEditSession();
                            foreach (IPaymentItem payment in order.Payments)
                            {
                                // Only payments whose ids were captured in the proof are removed,
                                // so payments added later stay on the order.
                                if (permit.Proof.PaymentIds.Contains(payment.Id))
                                {
                                    editSession.DeletePaymentItem(payment, order);
                                    _logger.SignedInfo(
                                        "Payment item " + payment.Type.Name + " deleted",
                                        order, "TimeoutCallback");
                                }
                            }
                            // Changes are submitted only when at least one payment was deleted.
                            if (editSession.HasChanges)
                            {
                                PluginContext.Operations.SubmitChanges(
                                    editSession,
                                    PluginContext.Operations.GetDefaultCredentials());
                            }
                            PluginContext.Operations.AddErrorMessage(
                                "Необходимо повторно оформить оплату",
                                Settings.Default.merchant_name);
                            _logger.SignedError(
                                "Repeat payment. Fiscalization timeout expired",
                                order, "TimeoutCallback");
                            // Completion is recorded only after the deletion and the operator
                            // messages.
                            BackgroundWaiting.CleanupComplete(permit);
                        }
                    }
                }
                catch (EntityAlreadyInUseException)
                {
                    // A locked order produces the same warning as in the timer scan, and the
                    // cleanup is not completed.
                    PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты " + Settings.Default.merchant_name + " необходимо выйти из режима заказа", Settings.Default.merchant_name);
                }
                catch (Exception ex)
                {
                    _logger.SignedError("Error", ex, "TimeoutCallback");
                }
            }
        }

        /// <summary>
        /// Stops tracking every order in _orders. Each order's stored record is removed after its
        /// remote order is closed with amount 0 for records that are not anonymous. Storage is
        /// saved once, after all orders are handled.
        /// </summary>
        private void ClearOrders()
        {
            if (!_orders.Any())
            {
                return;
            }

            var _orderIds = new List<Guid>();

            foreach (var _orderId in _orders)
            {
                using (IDisposable poll = LegacyOrderCoordinator.Poll(_orderId.Key))
                {
                // An order whose handle cannot be taken stays both tracked and stored.
                if (poll == null)
                {
                    continue;
                }

                var _order = PluginContext.Operations.TryGetOrderById(_orderId.Key);
                var storedData = Storage.GetData(_orderId.Key);

                // Tracked keys without stored data are only dropped from polling.
                if (storedData == null)
                {
                    _orderIds.Add(_orderId.Key);
                    continue;
                }

                // _order may be null here; it is used only for logging.
                _logger.SignedInfo(String.Format("Order is fiscalized: {0}", _orderId.Value.Item3), _order, "ClearOrders");

                if (storedData.anonimous == false)
                {
                    FinalOperations.Close(GetSwipClientByPos(storedData.pos), storedData.order.Id, 0);
                }

                Storage.RemoveData(_orderId.Key);
                _orderIds.Add(_orderId.Key);
                }
            }

            Storage.Save();

            foreach (var _orderId in _orderIds)
            {
                _orders.TryRemove(_orderId, out _);
            }
        }

        /// <summary>
        /// Sets the sum of the order's payment item of the given type, matched by the first item
        /// with the same type id. With an existing item, a sum of 0 deletes it and any other sum
        /// changes it within min and max. Without one, a non-zero sum adds an item and then applies
        /// the same bounds. A sum of 0 with no item changes nothing. A null type only logs and
        /// returns.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            // The order is read through PluginContext.Operations, while the edit session and
            // submit use the operations argument.
            var _order = PluginContext.Operations.GetOrderById(orderId);

            _logger.SignedInfo(String.Format("Type: {0} with sum: {1}", type?.Name ?? "<NULL>", sum), _order, "SetType");

            if (type == null)
            {
                return;
            }

            var _orderEditSession = operations.CreateEditSession();
            var existPaymentItem = _order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

            _logger.SignedInfo("ExistPaymentItem: " + existPaymentItem?.Type.Name, _order, "SetType");

            if (existPaymentItem != null)
            {
                if (sum == 0)
                {
                    _logger.SignedInfo("Delete PaymentType " + existPaymentItem.Type.Name, _order, "SetType");
                    _orderEditSession.DeletePaymentItem(existPaymentItem, _order);
                }
                else
                {
                    _logger.SignedInfo(String.Format("Change PaymentType {0} sum to {1}", existPaymentItem.Type.Name, sum), _order, "SetType");
                    _orderEditSession.ChangePaymentItemSum(sum, min, max, existPaymentItem, _order);
                }
                operations.SubmitChanges(_orderEditSession, operations.GetDefaultCredentials());
            }
            else
            {
                if (sum != 0)
                {
                    _logger.SignedInfo(String.Format("Add PaymentType {0} with sum {1}", type.Name, sum), _order, "SetType");
                    var existPayment = _orderEditSession.AddPaymentItem(sum, null, type, _order);
                    _orderEditSession.ChangePaymentItemSum(sum, min, max, existPayment, _order);
                    operations.SubmitChanges(_orderEditSession, operations.GetDefaultCredentials());
                }
            }
        }

        /// <summary>
        /// Refreshes the QR code from the SmartWallet service and falls back to the stored value
        /// when the service returns none. A fresh code is saved to settings. When no QR is left for
        /// a point of sale, a warning asks for the QR code to be rebound.
        /// </summary>
        public static void CheckQr()
        {
            if (Settings.Default.use_multimerchants)
            {
                // In multi-merchant mode each host point of sale is handled by its name, and its
                // QR is kept in the qrs list.
                foreach (var pos in PluginContext.Operations.GetHostTerminalPointsOfSale())
                {
                    var swipClient = GetSwipClientByPos(pos.Name);

                    if (swipClient == null)
                    {
                        // A point of sale without client settings shuts the plugin down with its
                        // name, and break skips the rest of the points of sale.
                        PluginContext.Shutdown("Нет настроек для точки оплаты: " + pos.Name);
                        break;
                    }

                    var qr = swipClient.GetQr();

                    if (qr != null)
                    {
                        SmartWalletClient.SetQR(qr, pos.Name);
                        // SetQrToSettings only changes the in-memory setting; the next line
                        // persists it.
                        SetQrToSettings(qr, pos.Name);
                        Settings.Default.Save();
                        _logger.SignedInfo("Get qr: " + qr, "CheckQr");
                    }
                    else
                    {
                        _logger.SignedInfo("Qr not found", "CheckQr");
                        qr = GetQrFromSettings(pos.Name);
                        SmartWalletClient.SetQR(qr, pos.Name);
                    }

                    if (String.IsNullOrEmpty(SmartWalletClient.GetQrForPos(pos.Name)))
                    {
                        _logger.SignedWarn("QR binding required for merchant: " + swipClient.merchant_store);
                        PluginContext.Operations.AddWarningMessage("" + Settings.Default.merchant_name + ": Необходимо выполнить перепривязку QR кода", Settings.Default.merchant_name);
                    }
                }
                return;
            }

            // Single-merchant mode keeps one QR, stored under a null point-of-sale name and in
            // Settings.Default.qr.
            var _qr = SmartWalletClient.Instance.GetQr();

            if (_qr != null)
            {
                SmartWalletClient.SetQR(_qr, null);
                Settings.Default.qr = _qr;
                Settings.Default.Save();
                _logger.SignedInfo("Get qr: " + _qr, "CheckQr");
            }
            else
            {
                SmartWalletClient.SetQR(Settings.Default.qr, null);
            }

            if (String.IsNullOrEmpty(SmartWalletClient.GetQrForPos(null)))
            {
                PluginContext.Operations.AddWarningMessage("" + Settings.Default.merchant_name + ": Необходимо выполнить перепривязку QR кода", Settings.Default.merchant_name);
            }
        }

        /// <summary>
        /// qrs holds comma-separated name|qr pairs, and the first pair whose name matches exactly
        /// wins. For example, qrs "A|x1,B|y2" with name "B" returns "y2". An unknown name returns
        /// null.
        /// </summary>
        private static string GetQrFromSettings(string name)
        {
            _logger.SignedInfo("Try load qr from config, qrs parameter: " + Settings.Default.qrs, "GetQrFromSettings");
            var qrs = Settings.Default.qrs.Split(',').ToList();

            for (int i = 0; i < qrs.Count; i++)
            {
                var qr = qrs[i];

                if (qr.Split('|')[0] == name)
                {
                    return qr.Split('|')[1];
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces the QR of the first pair with this name, or appends a new pair, then joins the
        /// list back with commas. For example, "A|x1" with name "B" and qr "z" becomes "A|x1,B|z".
        /// Settings are not saved here.
        /// </summary>
        private static void SetQrToSettings(string qr, string name)
        {
            var qrs = Settings.Default.qrs.Split(',').ToList();

            for (int i = 0; i < qrs.Count; i++)
            {
                if (qrs[i].Split('|')[0] == name)
                {
                    qrs[i] = name + '|' + qr;
                    Settings.Default.qrs = qrs.Aggregate((a, b) => a + ',' + b);
                    return;
                }
            }

            qrs.Add(name + '|' + qr);
            Settings.Default.qrs = qrs.Aggregate((a, b) => a + ',' + b);
        }

        /// <summary>
        /// Lets the operator pick a client from a search with an empty query, then pick one of the
        /// orders with status New by its number. The chosen client is added to the chosen order. A
        /// negative index from either chooser ends the flow without changes, and any failure is
        /// only logged.
        /// </summary>
        private void AddClient(IViewManager v, IReceiptPrinter rp)
        {
            try
            {
                var clients = PluginContext.Operations.SearchClients(
                    "",
                    PluginContext.Operations.GetDefaultCredentials(),
                    searchType: SearchType.ByAnyOccurenceAndSearchNoEmailAndNNMode,
                    clientFields: ClientFields.AllSearchClientFields);

                var ind = v.ShowChooserPopup(
                    "Выберите клиента", clients.Select(a => a.Name).ToList()
                );
                if (ind >= 0)
                {
                    var client = clients[ind];

                    var orders = PluginContext.Operations.GetOrders().Where(a => a.Status == OrderStatus.New).ToList();

                    var indOr = v.ShowChooserPopup("Выберите заказ", orders.Select(a => a.Number.ToString()).ToList());

                    if (indOr >= 0)
                    {
                        var order = orders[indOr];

                        PluginContext.Operations.AddClientToOrder(order, client, PluginContext.Operations.GetDefaultCredentials());
                    }
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "AddClient");
            }
        }

        private void Owatcher_OnPaymentTypeDeleted(object sender, EventArgs<IOrder> o)
        {

        }
    }
}
