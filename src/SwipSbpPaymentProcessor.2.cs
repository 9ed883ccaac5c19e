/*
 * Sends a POS order to an external wallet service and polls it until the guest pays, gets a
 * discount, picks cash or the wait runs out, then rewrites the order's payment items to match.
 * OnPaymentAdded and Pay push the order through the per-POS client's Update, call WaitForPay to
 * poll GetOrder once a second, and use SetType to add, resize or delete payment items in an edit
 * session. State passes between calls through the payment context's rollback data, the static Data
 * map keyed by order id, and the instance fields client and total. Pay's wallet branch relies on a
 * client and a Data entry that, in this file, only WaitForPay and OnPaymentAdded set. Refunds go
 * through ReturnPayment, which the emergency and silent cancel entry points also call.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.UI;
using SmartWallet;
using Action = System.Action;
using OrderStatus = SmartWallet.OrderStatus;

namespace Brarovo.Front.Api.SyleLor
{
	public sealed class SwipSbpPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
	{
		private const string paymentSystemKey = "SwipSBP";
		private const string paymentSystemName = "SwipSBP";
		/// <summary>
		/// Guest found by discount card in WaitForPay; when non-null it sends OnPaymentAdded and
		/// Pay into their client branches.
		/// </summary>
		private IClient client;
		/// <summary>
		/// Shown in OnPaymentAdded and passed to WaitForPay, which closes it when polling ends.
		/// </summary>
		private WaitWindow waitWindow;
		/// <summary>
		/// Order ResultSum captured just before the client is added, so total minus the later
		/// ResultSum gives the discount the client brought, e.g. 1000 - 950 = 50.
		/// </summary>
		private decimal total;
		private static readonly PluginLogger _logger = new("SwipSbpPaymentProcessor");
		/// <summary>
		/// Static, so it is shared by every processor instance; OnPaymentAdded adds the wallet
		/// order here when bonuses are written off, and Pay updates and removes it.
		/// </summary>
		public static Dictionary<Guid, Order> Data = new Dictionary<Guid, Order>();
		/// <summary>
		/// A null lease makes the remoted object live until its domain unloads instead of expiring.
		/// </summary>
		public override object InitializeLifetimeService() => null;
		public string PaymentSystemKey => paymentSystemKey;
		public string PaymentSystemName => paymentSystemName;

		/// <summary>
		/// Always throws after logging, so this payment type cannot be applied at the
		/// data-collection step.
		/// </summary>
		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			var braratroOrder = PluginContext.Operations.GetOrderById(orderId);
			_logger.SignedInfo($"Collect data. ViewManager: {viewManager}", braratroOrder, nameof(CollectData));
			throw new PaymentActionFailedException($"Нельзя применить. Выберите {Settings.Default.merchant_name}");
		}

		/// <summary>
		/// Sets Purchases to null on the passed object itself rather than on a copy, so the
		/// caller's order loses its purchase list too; used before storing rollback data.
		/// </summary>
		private Order GetMini(Order order)
		{
			order.Purchases = null;
			return order;
		}

		/// <summary>
		/// Polls the wallet order up to Settings.Default.Timeout seconds; merchantDiscount is true
		/// only when a discount card matched a client, and the result can be null if the service
		/// never answered.
		/// </summary>
		private Order WaitForPay(Order orderToPay, WaitWindow waitWindow, IPaymentDataContext context, SwipClient instance,
			out bool merchantDiscount)
		{
			merchantDiscount = false;
			Order result = null;
			try
			{
				bool cancel = false;
				// Closing the wait window sets cancel, which ends the loop on its next check.
				if (waitWindow != null)
					waitWindow.Closing += (object o, CancelEventArgs e) => cancel = true;
				_logger.SignedInfo("Fast food or customer identity, waiting... Timeout: " +
									Settings.Default.Timeout, nameof(WaitForPay));
				DateTime waitingForPaymentStartTime = DateTime.Now;
				while (DateTime.Now.Subtract(waitingForPaymentStartTime) <
						TimeSpan.FromSeconds(Settings.Default.Timeout) && !cancel)
				{
					_logger.SignedInfo("Swip OrderId " + orderToPay.Id, nameof(WaitForPay));
					result = instance.GetOrder(orderToPay.Id, true);
					// No answer yet: wait a second and poll again.
					if (result == null)
					{
						Thread.Sleep(1000);
						continue;
					}

					// A NEW order carrying a discount card returns at once once the card matches a
					// client, storing the client and a trimmed order in the context so the caller
					// can apply the client discount.
					if (!string.IsNullOrWhiteSpace(result.discountCard) && result.OrderStatus == OrderStatus.NEW)
					{
						_logger.SignedInfo("Discount card: " + result.discountCard, nameof(WaitForPay));
						IClient client =
							PluginContext.Operations.SearchClients(result.discountCard, PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER"),
								SearchType.Exact).FirstOrDefault();
						if (client != null)
						{
							_logger.SignedInfo("Guest Name: " + client.Name, nameof(WaitForPay));
							this.client = client;
							context.SetRollbackData(GetMini(result));
							merchantDiscount = true;
							return result;
						}

						_logger.SignedInfo("No client", nameof(WaitForPay));
						// No client found: an error is shown and polling carries on to the payment
						// checks below.
						PluginContext.Operations.AddErrorMessage("Не удается найти карту с номером " + orderToPay.discountCard,
							Settings.Default.merchant_name);
					}

					_logger.SignedInfo($"FiscalCheckBeforePayment {orderToPay.FiscalCheckBeforePayment}, OrderStatus {result.OrderStatus}", nameof(WaitForPay));
					// When the fiscal cheque is printed before payment, a still-NEW order is
					// returned without waiting for payment.
					if (orderToPay.FiscalCheckBeforePayment && result.OrderStatus == OrderStatus.NEW)
					{
						return result;
					}
					
					_logger.SignedInfo($"Order {result.MerchantOrderNumber} state is {result.OrderStatus}", nameof(WaitForPay));
					// Any payment or wallet discount ends polling; the caller judges the final
					// status.
					if (result != null && result.paid > 0m || result != null && result.swipDiscount > 0m)
					{
						_logger.SignedInfo("Paid >0 || discount >0", nameof(WaitForPay));
						break;
					}
					
					// The guest chose cash, so there is nothing more to wait for.
					if (result.cash)
					{
						_logger.SignedInfo("Cash!", nameof(WaitForPay));
						break;
					}
					Thread.Sleep(1000);
				}

				_logger.SignedInfo("Cancel: " + cancel, nameof(WaitForPay));
				// True only when elapsed time exceeds the timeout; a cancel or a break leaves it
				// false.
				bool flag = DateTime.Now.Subtract(waitingForPaymentStartTime) >
							TimeSpan.FromSeconds(Settings.Default.Timeout);
				_logger.SignedInfo("Timeout: " + flag, nameof(WaitForPay));
				if (flag)
				{
					_logger.SignedInfo("Timeout before fiscalization", nameof(WaitForPay));
					// On timeout the wallet order is closed with a zero sum and marked ERROR,
					// which callers turn into the cancelled message.
					instance.CloseOrder(orderToPay.Id, decimal.Zero);
					if (result != null)
						result.OrderStatus = OrderStatus.ERROR;
				}
			}
			finally
			{
				try
				{
					// WPF windows must be closed on their dispatcher thread; failures here are
					// only logged so the poll result still returns.
					System.Windows.Application.Current.Dispatcher.Invoke(delegate
					{
						waitWindow?.Close();
					});
				}
				catch (Exception ex)
				{
					_logger.SignedWarn("Error occurred while closing window", ex, nameof(WaitForPay));
				}
			}

			return result;
		}

		public void Dispose()
		{
		}

		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos,
			IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
		}

		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
			IViewManager viewManager, IPaymentDataContext context)
		{
			_logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id})", order, nameof(OnPaymentAdded));
			try
			{
				// Wallet order from the context, else from Data; num2 is the sum to charge and
				// num3 its upper bound, both starting at the wallet total.
				var rollbackData = context.GetRollbackData<Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
				decimal num2;
				decimal num3 = num2 = rollbackData.Total;
				var payments = PluginContext.Operations.GetOrderById(order.Id).Payments
					.Where(a => a.Status is PaymentStatus.Wait or PaymentStatus.Processed)
					.ToList();
				if (payments.Count() > 0)
				{
					_logger.SignedInfo($"Sum: {num2}. Payments:\r\n. {string.Join("\r\n", payments.Select(p => $"Name {p.Type.Name} Sum {p.Sum} State {p.Status}"))}", order, nameof(OnPaymentAdded));
				}
				
				// Client branch runs only when a guest was found and no bonus entry for this order
				// exists yet.
				if (client != null && !Data.ContainsKey(order.Id))
				{
					this.total = order.ResultSum;
					bool flag2 = operationService.AddClientToOrder(order, client, operationService.AuthenticateByPin(Settings.Default.Pin));
					if (flag2)
					{
						try
						{
							_logger.SignedInfo("Client '" + client.Name + "' added to order", order, nameof(OnPaymentAdded));
							// Adds and then deletes an order guest named after the client; errors
							// here are logged and ignored.
							var orderGuestItemStub = operationService.AddOrderGuest(client.Name, operationService.GetOrderById(order.Id),
								operationService.AuthenticateByPin(Settings.Default.Pin));
							operationService.DeleteOrderGuest(operationService.GetOrderById(order.Id), orderGuestItemStub, operationService.AuthenticateByPin(Settings.Default.Pin));
						}
						catch (Exception ex)
						{
							_logger.SignedError("Error", ex, nameof(OnPaymentAdded));
						}
					}
					else
					{
						_logger.SignedInfo("Client '" + client.Name + "' NOT added to order", order, nameof(OnPaymentAdded));
					}

					bool bonusWriteOff = false;
					if (Settings.Default.UseBraratroCardBonus)
					{
						// With a loyalty form, picking its first button (index 0) means write off;
						// otherwise a yes/no popup decides.
						if (rollbackData.loyaltyAction?.form != null
							? viewManager.ShowChooserPopup(rollbackData.loyaltyAction.form.title,
								new List<string> { rollbackData.loyaltyAction.form.button1, rollbackData.loyaltyAction.form.button2 }) == 0
							: viewManager.ShowYesNoPopup("Бонусы BRARATROCard",
								"Для списания бонусов зайдите в БЕЗНАЛИЧНЫЙ РАСЧЕТ - Оплата баллами.\r\n\r\n\r\nСписать баллы?"))
						{
							_logger.SignedInfo("BraratroCard bonuses write-off", order, nameof(OnPaymentAdded));
							// Bonus write-off: the charge becomes zero, the order is kept in Data
							// for Pay, and the wallet wait below is skipped.
							num2 = 0m;
							Data.Add(order.Id, rollbackData);
							bonusWriteOff = true;
						}
					}

					if (!bonusWriteOff)
					{
						var orderToCheck = PluginContext.Operations.GetOrderById(order.Id);
						var swipClientByPos = SyleLor.GetSwipClientByPos(PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name);
						// Example: total 1000 and ResultSum now 950 give discount 50, so a wallet
						// Total of 1000 becomes 950 and that is sent with Update.
						var discount = total - orderToCheck.ResultSum;
						rollbackData.Total -= discount;
						num2 = rollbackData.Total;
						rollbackData.merchantDiscount = discount;
						swipClientByPos.Update(rollbackData);
						System.Windows.Application.Current.Dispatcher.Invoke(delegate
						{
							waitWindow.Show();
							waitWindow.Activate();
						});
						bool merchantDiscount;
						rollbackData = WaitForPay(rollbackData, waitWindow, context, swipClientByPos, out merchantDiscount);
						if (Settings.Default.stopEnable)
						{
							SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser, Settings.Default.stopPassword);
						}

						// Success needs CONFIRMED with paid above zero; CONFIRMED with paid zero
						// gets the not-yet-paid message, ERROR the cancelled one, anything else
						// the check-failed one, and the outer catch shows it.
						if (rollbackData == null || rollbackData.OrderStatus != OrderStatus.CONFIRMED || (rollbackData == null || rollbackData.paid <= 0m))
						{
							if (rollbackData == null || rollbackData.OrderStatus != OrderStatus.CONFIRMED || (rollbackData == null || rollbackData.paid != 0m))
							{
								if (rollbackData == null || rollbackData.OrderStatus != OrderStatus.ERROR)
								{
									throw new PaymentActionFailedException("Ошибка при проверке заказа");
								}

								throw new PaymentActionFailedException("Заказ отменен");
							}

							throw new PaymentActionFailedException("Заказ еще не оплачен");
						}

						_logger.SignedInfo("Success", orderToCheck, nameof(OnPaymentAdded));
					}
				}

				// A wallet discount goes into its own payment item, and both sums are capped so
				// sum plus discount never exceeds ResultSum, e.g. ResultSum 1000, discount 200,
				// num2 900 becomes 800.
				if (rollbackData != null && rollbackData.swipDiscount > decimal.Zero)
				{
					operationService.CreateEditSession();
					decimal swipDiscount = rollbackData.swipDiscount;
					if (swipDiscount > 0m)
					{
						SetType(SyleLor.Discount, order.Id, swipDiscount, swipDiscount, swipDiscount, operationService);
					}

					if (num2 + swipDiscount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
					{
						num2 = PluginContext.Operations.GetOrderById(order.Id).ResultSum - swipDiscount;
					}

					if (num3 + swipDiscount > PluginContext.Operations.GetOrderById(order.Id).ResultSum)
					{
						num3 = PluginContext.Operations.GetOrderById(order.Id).ResultSum - swipDiscount;
					}
				}

				// Cash chosen: the cashier is told to take payment on the till and this payment
				// item is deleted.
				if (rollbackData.cash)
				{
					_logger.SignedInfo($"Bonuses in merchant: {Settings.Default.merchant_name} calculated for customer", order, nameof(OnPaymentAdded));
					viewManager.ShowOkPopup(
						Settings.Default.merchant_name ?? "",
						$"Бонусы в {Settings.Default.merchant_name} для покупателя рассчитаны.\r\nУточните, как он будет оплачивать - пластиковой банковской картой или наличными?\r\nПримите оплату соответствующим способом на кассе и закройте заказ, распечатав чек.");
					operationService.DeletePaymentItem(paymentItem, PluginContext.Operations.GetOrderById(order.Id),
						operationService.AuthenticateByPin("PIN_PLACEHOLDER"));
				}
				else
				{
					// Keeps the maximum at least the charged sum.
					if (num2 > num3)
					{
						num3 = num2;
					}

					_logger.SignedInfo($"ChangePaymentItemSum to {num2}", order, nameof(OnPaymentAdded));
					// For provider "SBP" the sum moves to the SyleLor.SBP item and this item is
					// zeroed, which SetType turns into a delete; otherwise the reverse.
					if (rollbackData.paymentProvider == "SBP")
					{
						SetType(SyleLor.SBP, order.Id, num2, num2, num3, operationService);
						SetType(paymentItem.Type, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
					}
					else
					{
						SetType(paymentItem.Type, order.Id, num2, num2, num3, operationService);
						SetType(SyleLor.SBP, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
					}
				}
			}
			catch (Exception ex)
			{
				PluginContext.Operations.AddErrorMessage(ex.Message, Settings.Default.merchant_name);
				_logger.SignedError("Error", ex, nameof(OnPaymentAdded));
				SetType(paymentItem.Type, order.Id, decimal.Zero, decimal.Zero, decimal.Zero, operationService);
			}
			finally
			{
				_logger.SignedInfo("OnPaymentAdded END", nameof(OnPaymentAdded));
			}
		}

		/// <summary>
		/// Sets the order's first payment item of this type to sum with min and max bounds: zero
		/// deletes it, non-zero resizes it, and a missing item is added only for non-zero sums; a
		/// null type does nothing.
		/// </summary>
		public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max,
			IOperationService operations, bool processed = false)
		{
			if (type == null)
			{
				return;
			}

			IOrder order = PluginContext.Operations.GetOrderById(orderId);
			_logger.SignedInfo($"Type: {type.Name}" + string.Format(" sum: {0}, processed: {1}", sum, (object)processed), order, nameof(SetType));
			IEditSession iEditSession = operations.CreateEditSession();
			// Matching is by type id, so only the first item of this type is touched.
			IPaymentItem iPaymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
			if (iPaymentItem != null)
			{
				if (sum == 0m)
				{
					_logger.SignedInfo($"Delete type {iPaymentItem.Type.Name}", order, nameof(SetType));
					iEditSession.DeletePaymentItem(iPaymentItem, order);
				}
				else
				{
					_logger.SignedInfo($"Change type {iPaymentItem.Type.Name} sum to {sum}", order, nameof(SetType));
					iEditSession.ChangePaymentItemSum(sum, min, max, iPaymentItem, order);
				}
				
				// Errors on the existing-item path propagate to the caller, unlike the add path
				// below, which only logs them.
				operations.SubmitChanges(iEditSession, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
				return;
			}

			if (sum == 0m) return;
			_logger.SignedInfo($"Add type {type.Name} with sum {sum}", order, nameof(SetType));
			try
			{
				var newPayment = iEditSession.AddPaymentItem(sum, null, type, order);
				iEditSession.ChangePaymentItemSum(sum, min, max, newPayment, order);
				operations.SubmitChanges(iEditSession, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
			}
			catch (Exception ex)
			{
				_logger.SignedError("Error", order, ex, nameof(SetType));
			}
		}

		/// <summary>
		/// Prints a fiscal cheque first when needed, even for a zero sum, then closes the wallet
		/// order for sum; failures leave as PaymentActionFailedException.
		/// </summary>
		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier,
			IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			_logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, nameof(Pay));
			try
			{
				if (SyleLor.NeedFiscalCheckBeforePayment(order))
				{
					SyleLor.PrintFiscalChequeBeforePaymentOrder(order, operations);
				}

				if (sum == decimal.Zero) return;
				var swipClientByPos = SyleLor.GetSwipClientByPos((object)pos != null ? pos.Name : null);
				// Client branch: the wallet order is resent with the client discount and the part
				// not paid here booked as merchantPoints, then polled again.
				if (client != null && Data.ContainsKey(order.Id))
				{
					Order rollbackData = context.GetRollbackData<Order>() ?? (Data.ContainsKey(order.Id) ? Data[order.Id] : null);
					IOrder orderToCheck = PluginContext.Operations.GetOrderById(order.Id);
					decimal discount = total - orderToCheck.ResultSum;
					rollbackData.Total -= discount;
					rollbackData.merchantDiscount = discount;
					// Example: Total 950 after discount and sum 700 give merchantPoints 250 and
					// Total 700.
					rollbackData.merchantPoints = rollbackData.Total - sum;
					rollbackData.Total = sum;
					swipClientByPos.Update(rollbackData);
					rollbackData.OrderStatus = OrderStatus.CONFIRMED;
					// GetMini clears Purchases on this same object, so the copy kept in Data has
					// none either.
					context.SetRollbackData(GetMini(rollbackData));
					if (Data.ContainsKey(order.Id))
					{
						Data[order.Id] = rollbackData;
					}

					bool merchantDiscount;
					rollbackData = WaitForPay(rollbackData, waitWindow, context, swipClientByPos, out merchantDiscount);
					if (Settings.Default.stopEnable)
					{
						SmartWalletClient.SendCall(Settings.Default.stopUrl, Settings.Default.stopUser, Settings.Default.stopPassword);
					}

					// Payment or wallet discount counts as success; the other outcomes throw the
					// same messages as OnPaymentAdded.
					if (rollbackData != null && (rollbackData.paid > 0m || rollbackData.swipDiscount > 0m))
					{
						_logger.SignedInfo("Success", order, nameof(Pay));
					}
					else if (rollbackData != null && rollbackData.OrderStatus == OrderStatus.CONFIRMED && rollbackData != null && rollbackData.paid == 0m)
					{
						throw new PaymentActionFailedException("Заказ еще не оплачен");
					}
					else if (rollbackData != null && rollbackData.OrderStatus == OrderStatus.ERROR)
					{
						throw new PaymentActionFailedException("Заказ отменен");
					}
					else
					{
						throw new PaymentActionFailedException("Ошибка при проверке заказа");
					}
					_logger.SignedInfo("Pay", order, nameof(Pay));
				}

				// Reached on success or when no client branch applies; a false result aborts the
				// payment.
				if (!swipClientByPos.CloseOrder(order.Id.ToString(), sum))
				{
					throw new PaymentActionFailedException("Не удалось закрыть заказ");
				}

				// The Data entry is dropped only after the wallet order closes.
				if (Data.ContainsKey(order.Id))
				{
					Data.Remove(order.Id);
				}
			}
			catch (PaymentActionFailedException ex)
			{
				_logger.SignedError("PaymentActionFailedException", order, ex, nameof(Pay));
				throw;
			}
			catch (Exception ex2)
			{
				_logger.SignedError("Error", order, ex2, nameof(Pay));
				throw new PaymentActionFailedException(ex2.Message);
			}
		}

		/// <summary>
		/// Refunds sum against the wallet order saved in SyleLor.Storage, and on success records
		/// the order in OrderWatcher.RefundOrders and marks the saved data CANCELED.
		/// </summary>
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier,
			IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			var order = PluginContext.Operations.TryGetOrderById(orderId.GetValueOrDefault());
			_logger.SignedInfo(
				$"PaymentTypeId: {paymentTypeId} on sum {sum}", order, nameof(ReturnPayment));

			// orderId.Value throws if no id was given; this happens outside the try, so it is not
			// wrapped.
			var swipData = SyleLor.Storage.GetData(orderId.Value);
			if (swipData == null)
			{
				throw new PaymentActionFailedException("Data not found");
			}

			var swipClient = SyleLor.GetSwipClientByPos(pos?.Name);
			try
			{
				var refunResponse = swipClient.Refund(swipData.order.Id, sum);
				_logger.SignedInfo("Swip refund result: " + refunResponse.description, order, nameof(ReturnPayment));
				// A "not yet paid" reply means nothing was charged, so the return ends without
				// error.
				if (refunResponse.description?.Contains("not yet paid") ?? false)
				{
					return;
				}

				if (refunResponse.status == "FAIL")
				{
					throw new PaymentActionFailedException(refunResponse.description);
				}

				OrderWatcher.RefundOrders.Add(orderId.GetValueOrDefault());
				swipData.status = OrderStatusEnum.CANCELED;
			}
			catch (PaymentActionFailedException ex)
			{
				// Messages containing "ApiError" are swallowed so the cancel completes on the POS
				// side.
				if (ex.Message.Contains("ApiError"))
				{
					return;
				}

				throw;
			}
			catch (Exception ex2)
			{
				_logger.SignedError("Error", order, ex2, nameof(ReturnPayment));
				if (ex2.Message.Contains("ApiError"))
				{
					return;
				}

				throw new PaymentActionFailedException(ex2.Message);
			}
		}

		/// <summary>
		/// Always refuses preliminary editing of this payment.
		/// </summary>
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
			IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
			IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context) => ReturnPayment(sum, orderId, paymentTypeId, transactionId,
			pointOfSale, cashier, printer, null, context);

		/// <summary>
		/// Always reports that silent payment is possible.
		/// </summary>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => true;

		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
			IReceiptPrinter printer, IViewManager viewManager)
		{
		}

		/// <summary>
		/// Silent payment only prints the fiscal cheque when needed; the wallet is not contacted.
		/// </summary>
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
			IReceiptPrinter printer, IPaymentDataContext context)
		{
			_logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({paymentItem.Id}) on sum {sum}", order, nameof(PaySilently));
			if (SyleLor.NeedFiscalCheckBeforePayment(order))
			{
				SyleLor.PrintFiscalChequeBeforePaymentOrder(order, PluginContext.Operations);
			}
		}

		public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
			IReceiptPrinter printer, IPaymentDataContext context) =>
			ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);

		/// <summary>
		/// Only logs the cashier; deletion is not blocked.
		/// </summary>
		public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
			IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			_logger.SignedInfo($"Cashier: {cashier.Name} (id:{cashier.Id})", order, nameof(OnPaymentDeleting));
		}
	}
}
