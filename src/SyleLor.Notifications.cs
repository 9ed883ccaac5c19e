/*
 * Handles host order notifications and the plug-in's HTTP interface. OnNext passes closed, deleted
 * and bill-cancelled order ids to localRecovery under the keys "closed", "deleted" and "canceled".
 * Three background loops consume _closedOrders, _deletedOrders and _canceledOrders and report each
 * id back through localRecovery.Finish with a flag that is false only when handling threw. The
 * same OnNext presses QuickPayment automatically for fast-food orders paid entirely with the
 * plug-in's payment types. Server_ProcessRequest answers check-in, loyalty-balance and
 * payment-limit requests by order id, binding a customer by phone or wallet id and reapplying the
 * wallet discount through CheckinAndApplyDiscount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor
    {
        /// <summary>
        /// Error and completion signals from the observed host streams are ignored; the
        /// subscriptions stay until Dispose releases them.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Starts the consumer for closed orders. Ids are handled one at a time in arrival order by
        /// CheckClosedOrder, which also takes monitor_lock_object. A running StateCallback tick
        /// therefore delays every queued closed order.
        /// </summary>
        private void HandleClosedOrders()
        {
            PluginRuntime.Run(token =>
            {
                // GetConsumingEnumerable blocks until an id arrives. Cancelling the token ends the
                // enumeration with OperationCanceledException, which ends the loop.
                foreach (var orderId in _closedOrders.GetConsumingEnumerable(token))
                {
                    // Passed to Finish: true when CheckClosedOrder returned normally, false when
                    // it threw. The finally block reports every id exactly once.
                    var ordinary = true;
                    try
                    {
                        CheckClosedOrder(orderId);
                    }
                    catch (Exception ex)
                    {
                        ordinary = false;
                        _logger.SignedError($"Error on order: {orderId}", ex);
                    }
                    finally
                    {
                        localRecovery.Finish("closed", orderId, ordinary);
                    }
                }
            }, null);
        }

        /// <summary>
        /// Receives every host order change, but only the Changed event type is handled. All work
        /// is inside try, so an exception is logged and never reaches the host's notification
        /// stream.
        /// </summary>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            try
            {
                if (value.EventType == EntityEventType.Changed)
                {
                    if (value.Entity.Status == OrderStatus.Closed)
                    {
                        _logger.SignedInfo("Order closed", value.Entity, "OrderChanged.OnNext");
                        // The id is not queued here. localRecovery receives it under the "closed"
                        // key, the same key HandleClosedOrders reports back with.
                        localRecovery.Observe("closed", value.Entity.Id);
                    }

                    if (value.Entity.Status == OrderStatus.Deleted)
                    {
                        _logger.SignedInfo("Order deleted", value.Entity, "OrderChanged.OnNext");
                        // HandleDeletedOrder records every id it takes in _handledDeletedOrders,
                        // so later Deleted notifications for that order are not observed again.
                        // The bag is replaced when the cafe session closes.
                        if (!_handledDeletedOrders.Contains(value.Entity.Id))
                        {
                            localRecovery.Observe("deleted", value.Entity.Id);
                        }
                    }
                    // Only fast-food orders that already have payments qualify, and every payment
                    // must be of the bonus, SBP or discount type collected in _swipTypeGuids.
                    if (Properties.Settings.Default.auto_click_enable)
                    {
                        if (value.Entity.IsFastFoodOrder && value.Entity.Payments.Any())
                        {
                            if (value.Entity.Payments.All(a => _swipTypeGuids.Contains(a.Type.Id)))
                            {
                                var order = value.Entity as IOrder;
                                _logger.SignedInfo("Order auto click for fastfood", order, "OrderChanged.OnNext");
                                // First case: the section needs a fiscal cheque before payment,
                                // the order is not fiscalized yet, and an autoFiscalOrders entry
                                // exists. The entry is removed after one QuickPayment, so later
                                // change events do not click again for it.
                                if(NeedFiscalCheckBeforePayment(order) && !order.IsFiscalizedBeforePayment)
                                {
                                    if (autoFiscalOrders.TryGetValue(order.Id, out bool refund))
                                    {
                                        _logger.SignedInfo("Fiscalize on autofiscal order", order, "OrderChanged.OnNext");
                                        clicker.QuickPayment();
                                        autoFiscalOrders.TryRemove(order.Id, out refund);
                                    }
                                }

                                // A billed, unfiscalized fiscal-before-payment order gets
                                // QuickPayment on each change event while those conditions hold;
                                // no entry is consumed. Orders without that requirement instead
                                // need a true autoPayOrders entry, which is removed after the
                                // click.
                                if (NeedFiscalCheckBeforePayment(order))
                                {
                                    if(!order.IsFiscalizedBeforePayment && order.Status == OrderStatus.Bill)
                                    {
                                        _logger.SignedInfo("Fiscalize billed order", order, "OrderChanged.OnNext");
                                        clicker.QuickPayment();
                                    }
                                }
                                else
                                {
                                    // TryGetValue leaves do_auto_payment false when there is no
                                    // entry, so an order never registered in autoPayOrders is left
                                    // alone.
                                    autoPayOrders.TryGetValue(order.Id, out var do_auto_payment);
                                    if (do_auto_payment)
                                    {
                                        _logger.SignedWarn("QuickPayment for auto pay order", order, "OrderChanged.OnNext");
                                        clicker.QuickPayment();
                                        autoPayOrders.TryRemove(order.Id, out do_auto_payment);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Consumer for deleted orders. A paid or fiscalized host order has its wallet order
        /// deleted and its record kept as CANCELED. Otherwise the wallet order is closed with a
        /// zero sum and the record removed.
        /// </summary>
        private void HandleDeletedOrder()
        {
            PluginRuntime.Run(token =>
            {
                foreach (var orderId in _deletedOrders.GetConsumingEnumerable(token))
                {
                    var ordinary = true;
                    try
                    {
                        // Recorded before any check, so OnNext stops observing Deleted events for
                        // this order whichever branch follows.
                        _handledDeletedOrders.Add(orderId);
                        // OrderStorned adds ids here when it refunds, so a storned-then-deleted
                        // order is not settled twice. Each continue inside try still runs the
                        // finally, so Finish is called for skipped ids too.
                        if (OrderWatcher.RefundOrders.Contains(orderId))
                        {
                            _logger.SignedInfo($"Order (id:{orderId}) was refunded");
                            continue;
                        }
                        var data = Storage.GetData(orderId);
                        if (data == null)
                        {
                            _logger.SignedInfo($"Order (id:{orderId}). Swip data is empty for order");
                            continue;
                        }

                        // A cash record means the guest paid outside the wallet, so the wallet
                        // order is left as it is.
                        if (data.order.cash)
                        {
                            _logger.SignedInfo($"Order (id:{orderId}). Swip data order is cashed");
                            continue;
                        }

                        var client = GetSwipClientByPos(data.pos);
                        var deletedOrder = PluginContext.Operations.GetOrderById(orderId);
                        _logger.SignedInfo($"Order has FiscalChequeNumbers: {deletedOrder.FiscalChequeNumbers.Any()}", deletedOrder);
                        // The delete path is taken when the section has no fiscal-before-payment
                        // rule, or has it and the order has at least one fiscal cheque number. An
                        // anonymous record needs no service call; otherwise DeleteOrder must
                        // return true. Example: a fiscal-before-payment order with no cheque
                        // numbers goes to the else branch and is closed with zero.
                        if ((NeedFiscalCheckBeforePayment(deletedOrder) && deletedOrder.FiscalChequeNumbers.Any() || !NeedFiscalCheckBeforePayment(deletedOrder))
                            && (data.anonimous || client.DeleteOrder(data.order.Id)))
                        {
                            _logger.SignedInfo("Delete order with SwipOrderId " + data.order.Id + "." + (data.anonimous ? " ANONYMOUS" : ""), deletedOrder);
                            // The record is kept as CANCELED rather than removed. StateCallback,
                            // which only takes NEW and PAID_NOT_CLOSED records, ignores it, and
                            // OrderStorned returns early for it.
                            data.status = OrderStatusEnum.CANCELED;
                            Storage.Save(data.orderId);
                        }
                        else
                        {
                            _logger.SignedInfo("Order was not fiscalized", deletedOrder);
                            // An anonymous record has no order on the service side, so only the
                            // stored record is dropped.
                            if (!data.anonimous)
                            {
                                client.CloseOrder(data.order.Id, 0);
                            }
                            Storage.RemoveData(data.orderId);
                            Storage.Save();
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ordinary = false;
                        _logger.SignedError("Error", ex);
                    }
                    finally
                    {
                        localRecovery.Finish("deleted", orderId, ordinary);
                    }
                }
            }, null);
        }

        /// <summary>
        /// Consumer for bill cancellations. When a record exists and the order is not deleted, it
        /// warns the cashier, closes the wallet order with zero and drops the record.
        /// </summary>
        private void HandleCanceledOrder()
        {
            PluginRuntime.Run(token =>
            {
                foreach (var orderId in _canceledOrders.GetConsumingEnumerable(token))
                {
                    var ordinary = true;
                    try
                    {
                        _logger.SignedInfo($"Order: {orderId}");

                        var storageOrder = Storage.GetData(orderId);
                        if (storageOrder != null)
                        {
                            // The order is read after a 100 ms pause. If it is Deleted by then,
                            // this loop leaves the record to the deleted-order loop.
                            Thread.Sleep(100);
                            var braratro_order = PluginContext.Operations.GetOrderById(orderId);
                            var client = GetSwipClientByPos(storageOrder.pos);
                            if(braratro_order.Status != OrderStatus.Deleted)
                            {
                                // The warning tells the cashier that printing a new precheck
                                // cancels the first one and that the guest must get the new one.
                                PluginContext.Operations.AddWarningMessage("Печать нового пречека отменяет первый распечатанный пречек. Обязательно отдайте гостю новый пречек и иначе заказ в braratro не закроется. ", Properties.Settings.Default.merchant_name);
                                if (!storageOrder.anonimous)
                                {
                                    client.CloseOrder(storageOrder.order.Id, 0);
                                }
                                Storage.RemoveData(orderId);
                                Storage.Save();

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ordinary = false;
                        _logger.SignedError("Error", ex);
                    }
                    finally
                    {
                        localRecovery.Finish("canceled", orderId, ordinary);
                    }
                }
            }, null);
        }

        public void OnNext(IScreen value)
        {
            screen = value;
            // Leaving the pay screen clears editingOrderId, so the pollers no longer treat that
            // order as being edited. The stored screen is what StateCallback,
            // FastfoodTimerCallback, HandleBlockingOrders and BeforeProceedOrderPayment test for
            // IOrderPayScreen.
            if (!(value is IOrderPayScreen)) editingOrderId = null;
        }

        public void OnNext((IOrder, IUser) value)
        {
            // Subscribed to OrderBillCancelled. Only the order id is used, and it goes to
            // localRecovery under the "canceled" key that HandleCanceledOrder reports back with.
            localRecovery.Observe("canceled", value.Item1.Id);
        }

        /// <summary>
        /// Serves requests from the plug-in's HttpServer. Only POST, GET and DELETE with a path
        /// starting "orders" do work; any other method or path gets 204 with no body. Any
        /// exception, a malformed Guid included, is answered with 500 and the exception message.
        /// </summary>
        private void Server_ProcessRequest(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                PluginContext.Log.Info("Request: " + request.HttpMethod + " " + request.RawUrl);
                if (request.HttpMethod == "POST" || request.HttpMethod == "GET" || request.HttpMethod == "DELETE")
                {
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        // Trim drops leading and trailing slashes, so "/orders/{id}/loyalty/"
                        // still gives three parts. A query string stays in the last part, so
                        // "loyalty?x=1" falls to the default branch and gets 400.
                        var path = request.RawUrl.Trim('/');
                        var body = reader.ReadToEnd();
                        PluginContext.Log.Info("Path: " + path);
                        PluginContext.Log.Info(body);
                        if (path.StartsWith("orders"))
                        {
                            var parts = path.Split('/');
                            // Exactly three parts are required: "orders/{id}" and
                            // "orders/{id}/a/b" both get 400.
                            if (parts.Length != 3)
                            {
                                SendAnswer(response, 400, new { message = "Неизвестная команда" });
                                return;
                            }
                            var orderId = Guid.Parse(parts[1]);
                            var action = parts[2];
                            PluginContext.Log.Info("Action: " + action + " orderId: " + orderId.ToString());

                            switch (action)
                            {
                                case "checkin":
                                    {
                                        // GET or DELETE on checkin unbinds the customer.
                                        // CheckinClient removes the record and the client from the
                                        // host order, then answers 204.
                                        if (request.HttpMethod != "POST")
                                        {
                                            CheckinClient(request.HttpMethod, response, body, orderId, true);
                                            return;
                                        }

                                        // A leading '+' is stripped. A body without Value leaves
                                        // value null, StartsWith then throws, and the request ends
                                        // with 500.
                                        var value = JsonConvert.DeserializeObject<CheckinRequest>(body).Value?.TrimStart('+');
                                        var storageData = Storage.GetData(orderId);
                                        // An earlier manual binding is dropped first: its record
                                        // is removed and its wallet order closed with zero, so the
                                        // new identifier starts fresh.
                                        if (storageData != null && storageData.manual_response != null)
                                        {
                                            Storage.RemoveData(orderId);
                                            SmartWalletClient.Instance.CloseOrder(storageData.manual_response.id, 0);
                                            storageData = null;
                                        }
                                        string walletId = null;
                                        string phone = null;
                                        // Same rule as CheckinClient. Eleven characters starting
                                        // with 7 or 8 is a phone, e.g. "79001234567". Anything
                                        // else, e.g. "12345" or a ten-digit number, is a wallet
                                        // id.
                                        if ((value.StartsWith("7") || value.StartsWith("8")) && value.Length == 11)
                                        {
                                            phone = value;
                                        }
                                        else
                                        {
                                            walletId = value;
                                        }
                                        if (storageData != null)
                                        {
                                            storageData.phone = phone;
                                            storageData.wallet_id = walletId;
                                        }
                                        else
                                        {
                                            // The new record is read back from Storage, so
                                            // storageData is the stored instance. This branch does
                                            // not call BindCustomer; loyalty and paymentLimits do
                                            // that through CheckinAndApplyDiscount.
                                            Storage.AddData(new SwipData { phone = phone, wallet_id = walletId, orderId = orderId }, true);
                                            storageData = Storage.GetData(orderId);
                                        }
                                        Helper.AddOrReplaceStorageData(orderId, storageData.manual_response, walletId, phone, null, PluginContext.Operations);
                                        SendAnswer(response, 204, null);
                                        return;
                                    }
                                // Returns the bonus balance. When full_sum differs from the
                                // current FullSum, a manual binding is dropped so check-in
                                // recalculates for the new sum. The saved phone or wallet id is
                                // reused either way.
                                case "loyalty":
                                    {
                                        PluginContext.Log.Info("#####LOYALTY " + orderId.ToString());
                                        var storageData = Storage.GetData(orderId);
                                        var order = PluginContext.Operations.GetOrderById(orderId);
                                        if (storageData != null && storageData.full_sum != order.FullSum)
                                        {
                                            PluginContext.Log.Info("Order was changed");
                                            if (storageData.manual_response != null)
                                            {
                                                Storage.RemoveData(orderId);
                                                SmartWalletClient.Instance.CloseOrder(storageData.manual_response.id, 0);
                                            }
                                        }
                                        var phone = storageData?.phone;
                                        var walletId = storageData?.wallet_id;
                                        // Check-in and the discount always run again here, even
                                        // for an unchanged sum. full_sum is then stored so the
                                        // next request can detect a change.
                                        storageData = CheckinAndApplyDiscount(response, orderId, phone, walletId, false);
                                        storageData.full_sum = order.FullSum;
                                        // The balance is availablePoints from the binding's point
                                        // calculation and is null in the JSON when there is no
                                        // binding response. The balance id is a new Guid on every
                                        // request.
                                        SendAnswer(response, 200, new
                                        {
                                            errors = new string[0],
                                            balances = new List<object>
                                            {
                                                new { id = Guid.NewGuid(), name = "Бонусы", balance = storageData.manual_response?.pointCalcResult?.availablePoints }
                                            }
                                        });
                                        return;
                                    }
                                // Returns how many points may pay the order. Unlike loyalty,
                                // check-in is repeated only when the order sum changed.
                                case "paymentLimits":
                                    {
                                        PluginContext.Log.Info("#####PAYMENT_LIMIT " + orderId.ToString());
                                        var storageData = Storage.GetData(orderId);
                                        var order = PluginContext.Operations.GetOrderById(orderId);
                                        var phone = storageData?.phone;
                                        var walletId = storageData?.wallet_id;
                                        if (storageData != null && storageData.full_sum != order.FullSum)
                                        {
                                            PluginContext.Log.Info("Order was changed on payments limits");
                                            if (storageData.manual_response != null)
                                            {
                                                Storage.RemoveData(orderId);
                                                SmartWalletClient.Instance.CloseOrder(storageData.manual_response.id, 0);
                                            }
                                            storageData = CheckinAndApplyDiscount(response, orderId, phone, walletId, false);
                                            storageData.full_sum = order.FullSum;
                                        }
                                        // With block_external_discount on, any applied discount of
                                        // another type above 1 makes the answer 204 with no limit.
                                        // A discount of the configured type, or of at most 1, does
                                        // not block.
                                        if (order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Name != Properties.Settings.Default.discount_type && x.DiscountSum > 1) && Properties.Settings.Default.block_external_discount)
                                        {
                                            SendAnswer(response, 204, null);
                                            return;
                                        }
                                        // A split child maps to its parent in SplittedChildOrders.
                                        // Guid.Empty appears only in the log line.
                                        var parentId = SplittedChildOrders.ContainsKey(order.Id) ? SplittedChildOrders[order.Id] : Guid.Empty;
                                        PluginContext.Log.Info("We have identifiers " + phone + ", " + walletId + ", storage_data is " + JsonConvert.SerializeObject(storageData) + ", parent order is " + parentId.ToString());
                                        // A split child with no record of its own borrows the
                                        // parent's phone or wallet id and checks in under the
                                        // child's id.
                                        if (storageData == null && SplittedChildOrders.ContainsKey(order.Id))
                                        {
                                            PluginContext.Log.Info("Get storage for parent order " + order.ParentOrderId.ToString());
                                            storageData = Storage.GetData(SplittedChildOrders[order.Id]);
                                            phone = storageData?.phone;
                                            walletId = storageData?.wallet_id;
                                            PluginContext.Log.Info("We have identifiers " + phone + ", " + walletId + " from parent");
                                            PluginContext.Log.Info("CheckinAndApplyDiscount");
                                            storageData = CheckinAndApplyDiscount(response, orderId, phone, walletId, false);
                                        }
                                        if (storageData == null)
                                        {
                                            SendAnswer(response, 204, null);
                                        }
                                        else
                                        {
                                            // A missing binding or point result counts as a limit
                                            // of 0.
                                            var availablePoints = storageData.manual_response?.pointCalcResult?.availablePoints ?? 0;
                                            SendAnswer(response, 200, new { limit = availablePoints });
                                        }
                                        return;
                                    }
                                default:
                                    SendAnswer(response, 400, new { message = "Неизвестная команда" });
                                    return;
                            }
                        }
                        // Any path outside "orders" is acknowledged with 204.
                        SendAnswer(response, 204, null);
                        return;
                    }
                }
                SendAnswer(response, 204, null);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
                SendAnswer(response, 500, new { message = ex.Message });
            }
        }

        /// <summary>
        /// Re-runs customer check-in for an order and reapplies the wallet discount. The discount
        /// of the configured type is removed first, so the order is re-evaluated without it. When
        /// both identifiers are present, the phone is used. response may be null because SendAnswer
        /// does nothing without one. The result is whatever Storage holds for the order after
        /// check-in.
        /// </summary>
        private SwipData CheckinAndApplyDiscount(HttpListenerResponse response, Guid orderId, string phone, string wallet_id, bool throw_exception = false, IOperationService os = null, bool checkinModifierQuantity = false, bool positional = false)
        {
            os = os ?? PluginContext.Operations;
            var order = os.GetOrderById(orderId);
            PluginContext.Log.Info("Order status: " + order.Status.ToString());
            // ClearDiscount rereads the order and leaves Bill and Closed orders unchanged, so a
            // billed order keeps its discount at this step.
            ClearDiscount(os, order);
            // A re-check-in keeps the positional waiter mode of the session it replaces.
            if (positional) EnsureWaiterPositionalOrigin(orderId);
            CheckinClient("POST", response, JsonConvert.SerializeObject(new { Value = phone ?? wallet_id }), orderId, false, os, checkinModifierQuantity);
            var storageData = Storage.GetData(orderId);
            SetDiscount(orderId, throw_exception, os, storageData);
            return storageData;
        }
    }
}
