/*
 * Finishes the wallet side of orders once the front closes them, and supplies the QR and cheque
 * pieces that the wallet payment flow prints or reads. CheckClosedOrder works from the stored
 * per-order wallet data under a per-order lock. Based on the stored status, the manual flag and
 * the wallet's own view of the order, it closes, reverses or confirms the order and writes the
 * result back into the stored data, which its finally step saves and syncs. PrintBillCheque
 * creates the wallet order while a bill prints and returns a QR or paid footer, and
 * PrintFiscalChequeBeforePaymentOrder covers sections that fiscalize before payment. PrintCashQr,
 * ReadQr and ReadNumberQr print or register the QR tied to a point of sale; ReadQr needs the WPF
 * dispatcher that InitializeUiDispatcher starts and ShutdownUiDispatcher stops.
 */
using System.Collections.Concurrent;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.Data.Cheques;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.View;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Organization.Sections;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.UI;
using SmartWallet;
using System;
using System.Threading;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Controls;
using System.Timers;
using System.Windows;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Logger;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin
    {
        /// <summary>
        /// Runs the close-time reconciliation for one order. Callers that already classified the
        /// recovered split payment pass it in as observed; otherwise it is worked out here. Every
        /// exception raised inside the try, including the refusals thrown for unconfirmed outcomes,
        /// is logged and swallowed, so callers never see a failure and the order keeps its stored
        /// status for a later pass.
        /// </summary>
        private void CheckClosedOrder(Guid orderId, RecoveredSplitPayment? observed = null)
        {
            var recovered = observed ?? ObserveRecoveredClosedOrder(orderId);
            // Orders settled only by the native payment, and orders whose prepayment was detached
            // at check-in, need no wallet close, so they leave before the lock is taken.
            if (recovered == RecoveredSplitPayment.NativeOnly || CheckinPrepaymentDetach.IsDetached(orderId))
                return;
            // The per-order lock keeps two closes of the same order from interleaving their reads
            // and writes of the stored data; it is released when the using block ends, after the
            // finally step has saved.
            using (var orderLock = OrderLocks.Enter(orderId))
            {
            // Runs inside the lock so the readiness check and the close see the same stored state.
            CheckinRebindGuard.EnsureReady(orderId, "closed-order");
            _logger.SignedInfo($"CheckOrder {orderId}", "CheckClosedOrder");
            try
            {
                if (Brarovo.Front.Api.SyleLor.Properties.Settings.Default.RegisterPaymentSystem)
                {
                    // Stored wallet data selects the newer branch; when it is missing, only a log
                    // line is written and control falls through to the SendAllPayments path below.
                    var storage_data = Storage.GetData(orderId);
                    if (storage_data != null)
                    {
                        // A loyalty recalculation whose outcome was never confirmed blocks the
                        // close entirely, because repeating it could charge twice; the exception
                        // is caught below, so the order is left untouched for support.
                        if (storage_data.loyalty_outcome_unknown)
                            throw new InvalidOperationException("SelnoRen: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                        _logger.SignedInfo("Storage data found. New branch", "CheckClosedOrder");
                        var order = PluginContext.Operations.GetOrderById(orderId);
                        ValidateAdditionChild(order, storage_data);
                        string pos = storage_data.pos;
                        // The client is picked by the point of sale recorded with the wallet data,
                        // so a multi-merchant terminal talks to the merchant that owns this order.
                        var selnorenClient = GetSwipClientByPos(pos);

                        _logger.SignedInfo("Storage data order status: " + storage_data.status.ToString(), "CheckClosedOrder");

                        // Anonymous wallet orders have nothing to settle remotely; marking them
                        // PAID is enough, and the finally step persists that status.
                        if (storage_data.anonimous)
                        {
                            _logger.SignedInfo("Set PAID status for anonymous selnoren order", order, "CheckClosedOrder");
                            storage_data.status = OrderStatusEnum.PAID;
                            return;
                        }

                        // Already settled orders. A recorded close acknowledgement means the
                        // wallet confirmed the close, so nothing is resent. A PAID order without
                        // one is closed again with the wallet's paid amount, but only for
                        // non-manual orders in sections that do not fiscalize before payment.
                        if (storage_data.status == OrderStatusEnum.PAID ||
                            storage_data.status == OrderStatusEnum.CANCELED)
                        {
                            if (storage_data.close_ack_utc.HasValue)
                                return;
                            if (storage_data.status == OrderStatusEnum.PAID &&
                                !NeedFiscalCheckBeforePayment(order) && !storage_data.manual)
                            {
                                var result = selnorenClient.GetOrder(storage_data.order.Id, true);
                                if (FinalOperations.Close(selnorenClient, storage_data.order.Id, result.paid))
                                    storage_data.status = OrderStatusEnum.PAID;
                            }
                        }
                        else
                        {
                            // Cash orders with no loyalty part are left to the front alone.
                            if (CheckinExternalNet.OrdinaryCashWithoutLoyalty(storage_data, order))
                                return;
                            // Manual orders are confirmed to the wallet by amount rather than
                            // looked up there.
                            if (storage_data.manual)
                            {
                                // A prebill child order closed through its own path ends the work
                                // here.
                                if (TryClosePrebillChild(order, storage_data)) return;
                                ValidateSingleCheckinDiscount(order, "before-close");
                                // The close is refused while an earlier attempt has an unknown
                                // outcome. It is also refused while a split preparation is
                                // pending, unless the recovered payment is a verified sibling both
                                // as passed in and as re-observed now, and the stored object is
                                // still the same instance as the financial data. Any disagreement
                                // between these views means the amount cannot be trusted, so no
                                // automatic retry is made.
                                if (storage_data.close_outcome_unknown ||
                                    (storage_data.split_preparation_pending &&
                                     (recovered != RecoveredSplitPayment.VerifiedSibling ||
                                      ObserveRecoveredSplitPayment(orderId, PluginContext.Operations, null, order, false, true, false) != RecoveredSplitPayment.VerifiedSibling ||
                                      !ReferenceEquals(storage_data, Storage.GetFinancialData(orderId)))))
                                    throw new InvalidOperationException("SelnoRen: требуется сверка незавершённой операции; автоматический повтор закрытия запрещён.");
                                ValidateWaiterPositionalDiscount(order, "before-close");
                                // Discount payments already on the front order are summed and
                                // passed to the amount rule with the realized total and the manual
                                // response total, or null when there was no manual response.
                                var backendDiscount = order.Payments.Where(p => p.Type.Id == Discount.Id).Sum(p => p.Sum);
                                decimal requested = RecoveryPaymentRules.FinalAmount(RealizedTotal(order), backendDiscount,
                                    storage_data.manual_response == null ? new decimal?() : storage_data.manual_response.total);
                                // The unknown-outcome flag and a fresh request id are saved and
                                // synced before the wallet call. If ConfirmPosClosed throws or the
                                // process stops, the flag survives, and the next pass hits the
                                // refusal above instead of confirming a second time.
                                storage_data.close_outcome_unknown = true;
                                storage_data.close_request_id = Guid.NewGuid().ToString("N");
                                Storage.SaveAndSync(orderId);
                                SmartWalletClient.ConfirmPosClosed(storage_data.pos, storage_data.order.Id, requested,
                                    storage_data.close_request_id, false);
                                // These fields are set only after ConfirmPosClosed returns, so a
                                // stored acknowledgement time means the wallet accepted the close;
                                // the finally step saves them.
                                storage_data.close_confirmed_amount = requested;
                                storage_data.close_ack_utc = DateTime.UtcNow;
                                storage_data.status = OrderStatusEnum.PAID;
                                storage_data.close_outcome_unknown = false;
                            }
                            else
                            {
                                // Non-manual orders are closed according to what the wallet
                                // currently reports for the order.
                                var result = selnorenClient.GetOrder(storage_data.order.Id, true);
                                _logger.SignedInfo("Get order:" + JsonConvert.SerializeObject(result), "CheckClosedOrder");
                                bool is_paid_card = false;
                                // Non-cash wallet orders: the outcome depends on which front
                                // payment types are present and on the wallet's status for the
                                // order.
                                if (!result.cash && !storage_data.manual)
                                {
                                    var payments = order.Payments.Select(x => x.Type.Name).ToArray();
                                    _logger.SignedInfo("Payments: " + String.Join(", ", payments), order, "CheckClosedOrder");

                                    // A bonus or SBP payment line on the front order means the
                                    // wallet payment is part of this close. SBP is compared
                                    // through a null-conditional, so when no SBP type is set up,
                                    // that half of the test is false.
                                    if (order.Payments.FirstOrDefault(a => a.Type.Id == Bonus.Id)
                                            != null ||
                                        order.Payments.FirstOrDefault(a => a.Type.Id == SBP?.Id)
                                            != null)
                                    {
                                        // In sections that fiscalize before payment, the order is
                                        // closed only once the wallet itself reports it paid, and
                                        // then only through the full-payment check.
                                        if (NeedFiscalCheckBeforePayment(order))
                                        {
                                            if (result.OrderStatus == SmartWallet.OrderStatus.Paid)
                                            {
                                                SetPaidStatusToStorageIfOrderWasPaid(orderId, storage_data, selnorenClient, result);
                                            }
                                        }
                                        else
                                        {
                                            if (storage_data.manual)
                                            {
                                                _logger.SignedInfo("Close manual order in selnoren", order, "CheckClosedOrder");
                                                FinalOperations.MarkClosed(selnorenClient, result.Total, storage_data.order.Id, out var err);
                                                if (string.IsNullOrEmpty(err))
                                                    storage_data.status = OrderStatusEnum.PAID;
                                            }
                                            else
                                            {
                                                if (FinalOperations.Close(selnorenClient, storage_data.order.Id,
                                                        result.paid))
                                                    storage_data.status = OrderStatusEnum.PAID;
                                            }
                                        }
                                    }
                                    else if (result.OrderStatus == SmartWallet.OrderStatus.Rejected)
                                    {
                                        if (FinalOperations.Close(selnorenClient, storage_data.order.Id,
                                                result.paid))
                                            storage_data.status = OrderStatusEnum.CANCELED;
                                    }
                                    else if (result.OrderStatus == SmartWallet.OrderStatus.Paid)
                                    {
                                        SetPaidStatusToStorageIfOrderWasPaid(orderId, storage_data, selnorenClient, result);
                                    }
                                    else
                                    {
                                        if (FinalOperations.Reverse(selnorenClient, storage_data.order.Id))
                                            storage_data.status = OrderStatusEnum.CANCELED;
                                    }
                                }
                                else
                                {
                                    _logger.SignedInfo(
                                        $"Closing cash order. SelnorenDiscount: {result.swipDiscount}, Total: {result.Total}, TotalOriginal: {result.TotalOriginal}, Paid: {result.paid}",
                                        order, "CheckClosedOrder");

                                    // A wallet discount that never reached the front as a discount
                                    // payment means the till charged without it, so the wallet
                                    // order is closed with amount 0 and stored as CANCELED rather
                                    // than PAID.
                                    if (result.swipDiscount > 0)
                                    {
                                        if (order.Payments.FirstOrDefault(a => a.Type.Id == Discount.Id)
                                            == null)
                                        {
                                            _logger.SignedInfo("CANCELED cash order", order, "CheckClosedOrder");
                                            FinalOperations.Close(selnorenClient, storage_data.order.Id.ToString(), 0);
                                            storage_data.status = OrderStatusEnum.CANCELED;

                                            return;
                                        }
                                    }

                                    _logger.SignedInfo("CLOSE cash order", order, "CheckClosedOrder");
                                    // Manual orders are marked closed at the wallet's own total,
                                    // and success is judged only by an empty error string.
                                    if (storage_data.manual)
                                    {
                                        FinalOperations.MarkClosed(selnorenClient, result.Total, storage_data.order.Id, out var err);
                                        if (string.IsNullOrEmpty(err))
                                            storage_data.status = OrderStatusEnum.PAID;
                                    }
                                    else
                                    {
                                        // The close amount comes from the front result sum, the
                                        // summed front discount payments and the wallet total,
                                        // combined by the recovery rule; the status becomes PAID
                                        // only when Close reports success.
                                        decimal backendDiscount = order.Payments.Where(p => p.Type.Id == Discount.Id).Sum(p => p.Sum);
                                        decimal requestedAmount = RecoveryPaymentRules.FinalAmount(
                                            order.ResultSum, backendDiscount, result.Total);
                                        if (FinalOperations.Close(selnorenClient, storage_data.order.Id, requestedAmount))
                                            storage_data.status = OrderStatusEnum.PAID;
                                    }
                                }
                            }
                        }

                        // The newer branch never continues into the SendAllPayments path, even
                        // when nothing was closed.
                        return;
                    }

                    else
                    {
                        _logger.SignedInfo("Storage data not found. Old branch", "CheckClosedOrder");
                    }
                }

                if (Brarovo.Front.Api.SyleLor.Properties.Settings.Default.SendAllPayments)
                {
                    // Builds a wallet order model from the front order and its cashier. The
                    // payment method is Card when any front payment has card kind, and Cash
                    // otherwise, including for an order with no payments.
                    var swipOrderModel = SmartWalletClient.CreateSwipOrderModel(orderId,
                        PluginContext.Operations.GetOrderById(orderId)?.Cashier, false);
                    if (PluginContext.Operations.GetOrderById(orderId).Payments.FirstOrDefault(
                            a => a.Type.Kind == PaymentTypeKind.Card) != null)
                    {
                        swipOrderModel.PaymentMethod = PaymentMethod.Card;
                    }
                    else
                    {
                        swipOrderModel.PaymentMethod = PaymentMethod.Cash;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "CheckClosedOrder");
            }
            finally
            {
                _logger.SignedInfo($"Order (id: {orderId}) END", "CheckClosedOrder");
                // Data is saved and synced on every exit, including the early returns and
                // swallowed exceptions above, but only when financial data exists for the order.
                if (Storage.GetFinancialData(orderId) != null)
                    Storage.SaveAndSync(orderId);
            }
            }
        }

        /// <summary>
        /// Deletes each payment item of the order using the default credentials. Each deletion
        /// passes a freshly fetched order, while the items come from the order read at the start.
        /// </summary>
        private void ClearPaymentItemsFromOrder(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            _logger.SignedInfo($"Order (id:{orderId}). Clear all payment items", "ClearPaymentItemsFromOrder");

            foreach (var paymentItem in order.Payments)
            {
                PluginContext.Operations.DeletePaymentItem(paymentItem,
                    PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.GetDefaultCredentials());
            }
        }

        /// <summary>
        /// Closes and marks PAID only when the wallet's paid amount equals its total exactly. A
        /// wallet order with 950 paid of 1000 keeps its stored status, and a failed Close also
        /// leaves it unchanged.
        /// </summary>
        private static void SetPaidStatusToStorageIfOrderWasPaid(Guid orderId, SwipData storage_data,
            SwipClient selnorenClient,
            SmartWallet.Order data)
        {
            if (data.paid == data.Total)
                if (FinalOperations.Close(selnorenClient, storage_data.order.Id, data.paid))
                    storage_data.status = OrderStatusEnum.PAID;
        }

        /// <summary>
        /// Prints a slip with the stored QR for a point of sale. With multi-merchant mode on, the
        /// cashier picks the point first, and closing the chooser cancels the print; otherwise the
        /// null name selects the default QR. Errors are only logged.
        /// </summary>
        public void PrintCashQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {
                string? pos_name = null;
                if (Brarovo.Front.Api.SyleLor.Properties.Settings.Default.use_multimerchants)
                {
                    var points = PluginContext.Operations.GetHostTerminalPointsOfSale();

                    var chosen_pos = view.ShowChooserPopup("Выберите точку продажи", points.ToList(), a => a.Name, null,
                        ButtonWidth.Huge);
                    if (chosen_pos == null)
                        return;

                    pos_name = chosen_pos?.Name;
                }

                var url = SmartWalletClient.GetQrForPos(pos_name);

                _logger.SignedInfo("Printing qr: " + url, "PrintCashQr");

                // The slip is printer markup: a centred prompt and a qrcode element whose size and
                // error-correction level come from settings.
                var receiptSlip = new ReceiptSlip()
                {
                    Doc = new XElement("doc",
                        new XElement("center",
                            "Считайте данный QR код для получения заказа"),
                        new XElement("qrcode",
                            url, new XAttribute("size", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.qrSize),
                            new XAttribute("correction",
                                Brarovo.Front.Api.SyleLor.Properties.Settings.Default.qrCorrection))
                    )
                };

                printer.Print(receiptSlip);
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "PrintCashQr");
            }
        }

        /// <summary>
        /// Registers a new QR for a point of sale by reading it in a card window, with the same
        /// point-of-sale choice as PrintCashQr.
        /// </summary>
        public void ReadQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {
                string? pos_name = null;
                if (Brarovo.Front.Api.SyleLor.Properties.Settings.Default.use_multimerchants)
                {
                    var points = PluginContext.Operations.GetHostTerminalPointsOfSale();

                    var chosen_pos = view.ShowChooserPopup("Выберите точку продажи", points.ToList(), a => a.Name, null,
                        ButtonWidth.Huge);
                    if (chosen_pos == null)
                        return;

                    pos_name = chosen_pos?.Name;
                }

                // The current QR is logged first, so the replaced value stays in the log.
                _logger.SignedInfo("Qrs for pos " + pos_name + " before: " + SmartWalletClient.GetQrForPos(pos_name),
                    "ReadQr");

                view.ChangeProgressBarMessage("Пожалуйста, подождите");
                string? answer = SmartWalletClient.GetQrForPos(pos_name);
                // Invoke is synchronous, so answer holds the window's result before the code below
                // runs. The call needs Application.Current, which InitializeUiDispatcher provides.
                // An empty track keeps the QR already stored, so closing the window without
                // reading re-registers the old value.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        CardWindow cardWindow = new CardWindow();
                        cardWindow.ShowDialog();
                        answer = String.IsNullOrEmpty(cardWindow.Track)
                            ? SmartWalletClient.GetQrForPos(pos_name)
                            : cardWindow.Track;
                    }
                    catch (Exception e)
                    {
                        _logger.SignedError("Error", e, "ReadQr");
                    }
                }));

                _logger.SignedInfo($"Answer is '{answer}'", "ReadQr");

                view.ChangeProgressBarMessage("QR код прочитан");

                // The new QR is stored and the settings saved before the wallet client is updated,
                // so the client and the notification both read back the saved value.
                if (answer != null)
                    SmartWalletClient.SetQR(answer, pos_name);
                Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Save();

                _logger.SignedInfo("Qrs for pos " + pos_name + ": " + SmartWalletClient.GetQrForPos(pos_name), "ReadQr");
                GetSwipClientByPos(pos_name).UpdateQr(SmartWalletClient.GetQrForPos(pos_name));
                PluginContext.Operations.AddNotificationMessage(
                    "QR " + SmartWalletClient.GetQrForPos(pos_name) + " успешно зарегистрирован.",
                    Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "ReadQr");
            }
        }

        /// <summary>
        /// Registers a QR typed in as a numeric code instead of scanned.
        /// </summary>
        public void ReadNumberQr(IViewManager view, IReceiptPrinter printer)
        {
            try
            {
                string? pos_name = null;
                if (Brarovo.Front.Api.SyleLor.Properties.Settings.Default.use_multimerchants)
                {
                    var points = PluginContext.Operations.GetHostTerminalPointsOfSale();

                    var chosen_pos = view.ShowChooserPopup("Выберите точку продажи", points.ToList(), a => a.Name, null,
                        ButtonWidth.Huge);
                    if (chosen_pos == null)
                        return;

                    pos_name = chosen_pos?.Name;
                }

                _logger.SignedInfo("Qrs for pos " + pos_name + " before: " + SmartWalletClient.GetQrForPos(pos_name),
                    "ReadNumberQr");

                // Ввод кода
                var number = view.ShowInputDialog("Введите числовой код",
                    InputDialogTypes.Card) as NumberInputDialogResult;
                // A cancelled dialog, or a result that is not a numeric one, yields null; the
                // exception is caught below, so nothing is stored.
                if (number == null)
                {
                    throw new Exception("Не введен код");
                }

                _logger.SignedInfo($"Code is '{number.Number}'", "ReadNumberQr");

                _logger.SignedInfo(
                    "Qr is " + Brarovo.Front.Api.SyleLor.Properties.Settings.Default.QRCodePrefix + number.Number,
                    "ReadNumberQr");

                view.ChangeProgressBarMessage("QR код прочитан");

                // The stored QR is the QRCodePrefix setting followed directly by the typed digits,
                // with no separator.
                if (number != null)
                    SmartWalletClient.SetQR(
                        Brarovo.Front.Api.SyleLor.Properties.Settings.Default.QRCodePrefix + number.Number, pos_name);
                Brarovo.Front.Api.SyleLor.Properties.Settings.Default.Save();


                _logger.SignedInfo("Qrs for pos " + pos_name + ": " + SmartWalletClient.GetQrForPos(pos_name),
                    "ReadNumberQr");
                GetSwipClientByPos(pos_name).UpdateQr(SmartWalletClient.GetQrForPos(pos_name));
                PluginContext.Operations.AddNotificationMessage(
                    "QR " + SmartWalletClient.GetQrForPos(pos_name) + " успешно зарегистрирован.",
                    Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex, "ReadNumberQr");
            }
        }

        /// <summary>
        /// Reads the fiscal-before-payment flag from the section of the order's first table; for an
        /// order without tables, First throws.
        /// </summary>
        public static bool NeedFiscalCheckBeforePayment(IOrder order)
        {
            return order.Tables.First().RestaurantSection.FiscalChequeBeforePaymentEnabled;
        }

        /// <summary>
        /// Fiscalizes an order before payment unless that is already done. The wallet data check
        /// runs after printing, so a missing record leaves the fiscal cheque printed but fails the
        /// operation. Any failure is logged, shown to the cashier in Russian, and rethrown so the
        /// caller stops the payment.
        /// </summary>
        public static void PrintFiscalChequeBeforePaymentOrder(IOrder order, IOperationService operationService)
        {
            _logger.SignedInfo($"IsFiscalized: {order.IsFiscalizedBeforePayment}", order, "PrintFiscalChequeBeforePaymentOrder");
            if (order.IsFiscalizedBeforePayment)
                return;

            try
            {
                operationService.PrintFiscalChequeBeforePaymentOrder(order, false,
                    operationService.GetDefaultCredentials(), null);
                if (Storage.GetData(order.Id) == null)
                    throw new PaymentActionFailedException("Данные заказа SelnoRen не найдены. Обратитесь в поддержку.", false);
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "PrintFiscalChequeBeforePaymentOrder");
                PluginContext.Operations.AddErrorMessage(UiErrors.ToRussian(e.Message), "Плагин " + Brarovo.Front.Api.SyleLor.Properties.Settings.Default.merchant_name);
                throw;
            }
        }

        /// <summary>
        /// Builds the extra footer for a bill cheque, creating the wallet order as a side effect.
        /// It returns null for no footer: printing is off, a foreign discount blocks it, the order
        /// is a delivery or waiter order, creation failed, or an exception occurred, which is
        /// logged instead of propagated.
        /// </summary>
        private ChequeExtensions? PrintBillCheque(Guid orderId)
        {
            try
            {
                if (!Brarovo.Front.Api.SyleLor.Properties.Settings.Default.PrintPrecheck)
                {
                    _logger.SignedInfo($"Skip print precheck by setting {nameof(Brarovo.Front.Api.SyleLor.Properties.Settings.Default.PrintPrecheck)} = {Brarovo.Front.Api.SyleLor.Properties.Settings.Default.PrintPrecheck}", "PrintBillCheque");
                    return null;
                }

                var order = PluginContext.Operations.GetOrderById(orderId);
                // A discount of another type counts only above 1, so a discount of 1 or less does
                // not block the QR; the block applies only when block_external_discount is on.
                if (order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Name != Brarovo.Front.Api.SyleLor.Properties.Settings.Default.discount_type && x.DiscountSum > 1) &&
                    Brarovo.Front.Api.SyleLor.Properties.Settings.Default.block_external_discount)
                {
                    _logger.SignedInfo("Skip print precheque. There is discount in order", order, "PrintBillCheque");
                    return null;
                }

                _logger.SignedInfo($"Print precheck for order {orderId}", "PrintBillCheque");

                var error = (string)null;
                var paid = false;

                if (order is IDeliveryOrder)
                {
                    _logger.SignedInfo($"Skip print precheque. It's delivery order", order, "PrintBillCheque");
                    return null;
                }

                // Storage is read before CreateOrder, so this is the record left by any earlier
                // bill for the order.
                var storage_data = Storage.GetData(order.Id);

                // Orders flagged braratro_waiter get no wallet footer.
                if (storage_data != null && storage_data.braratro_waiter)
                {
                    return null;
                }

                var qr = SmartWalletClient.CreateOrder(orderId, order.Cashier, out error, out paid, out _, "", true, false);
                _logger.SignedInfo($"Qr: " + qr + ", paid: " + paid.ToString(), order, "PrintBillCheque");

                // For non-fast-food orders that already had wallet data, the earlier wallet order
                // is entered as rejected with the current time and handed to background waiting as
                // a problem entry.
                if (!order.IsFastFoodOrder && storage_data is not null)
                {
                    _logger.SignedInfo($"Selnoren data. OrderId: {storage_data.orderId}", order, "PrintBillCheque");
                    _orders[storage_data.orderId] = (DateTime.UtcNow, SmartWallet.OrderStatus.Rejected, false);
                    BackgroundWaiting.RememberProblem(storage_data.orderId);
                }

                // An unpaid order with a QR gets the pay text and QR in its footer, and the QR is
                // recorded with WalletQrAutoClose as prepared for this order.
                if (qr != null && !paid)
                {
                    Brarovo.Front.Api.SyleLor.Host.WalletTable.WalletQrAutoClose.MarkPrepared(order, qr);
                    var a = new ChequeExtensions
                    {
                        AfterFooter = new XElement("center",
                            Brarovo.Front.Api.SyleLor.Properties.Settings.Default.SwipPayText,
                            new XElement("center",
                                new XElement("qrcode",
                                    qr, new XAttribute("size", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.qrSize),
                                    new XAttribute("correction",
                                        Brarovo.Front.Api.SyleLor.Properties.Settings.Default.qrCorrection)))
                        )
                    };
                    _logger.SignedInfo("Printing: " + JsonConvert.SerializeObject(a), order, "PrintBillCheque");
                    return a;
                }

                // An order the wallet reports as already paid gets only the paid text; with
                // neither a QR nor a payment, the error from CreateOrder is logged.
                if (paid)
                {
                    return new ChequeExtensions()
                    {
                        AfterFooter = new XElement("center", Brarovo.Front.Api.SyleLor.Properties.Settings.Default.SwipPaidText)
                    };
                }
                else
                {
                    _logger.SignedInfo("Error: " + error, order, "PrintBillCheque");
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e, "PrintBillCheque");
                return null;
            }
        }

        /// <summary>
        /// Makes sure a WPF Application exists for windows such as the one ReadQr opens. If the
        /// host already has one, nothing happens. Otherwise a dedicated STA thread is started, as
        /// WPF requires, and the caller blocks until that Application raises Startup, so
        /// Application.Current is set on return.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                Thread uiThread = new Thread(() =>
                {
                    // Explicit shutdown keeps the dispatcher alive while no window is open;
                    // without it, closing the first dialog would end the loop.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    // The handler removes itself after signalling, so it is declared first as a
                    // null local that it can then refer to.
                    startupHandler = (_, __) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });

                uiThread.SetApartmentState(ApartmentState.STA);

                uiThread.Start();

                // The UI thread calls Set from inside Run, so the event is still undisposed when
                // it is signalled; the using block disposes it only after this wait returns.
                uiThreadStartedSignal.WaitOne();
            }
        }
        
        /// <summary>
        /// Stops the dispatcher loop so Run returns and the UI thread ends, then waits for that
        /// thread. Application.Current must exist, and the method must not run on the UI thread,
        /// which would then wait on itself.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            Application.Current.Dispatcher.InvokeShutdown();
            Application.Current.Dispatcher.Thread.Join();
        }
        
    }
}
