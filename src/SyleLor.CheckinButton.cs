/*
 * Runs the check-in button flow for an order and manages the plugin's own discount on it.
 * SwipCheckinButton first walks a chain of recovery and exit handlers, any of which may end the
 * click early. If none does, it takes the order lock, re-reads the order, cancels an open bill and
 * clears the plugin discount. It then calls wallet check-in and withdraw through
 * SelnorenPaymentProcessor. The stored SwipData from that exchange decides which discount path
 * runs before the state is saved and synced, while SetDiscount and ClearDiscount re-read the order
 * and wrap each native edit in RequireOrdinarySplitNativeEffect checks.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.SyleLor.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
#pragma warning disable CS1591

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
		/// <summary>
		/// ctx carries the order, the operation service used for edits and credentials, and the
		/// view manager used for popups. Each early return inside the try still runs the finally,
		/// so a reservation from UnifiedPrepaymentReset.BeginFresh is released on every path.
		/// </summary>
		private void SwipCheckinButton(ValueTuple<IOrder, IOperationService, IViewManager> ctx)
		{
			// A using declaration scoped to the whole method, so it is disposed on return and on
			// exception alike.
			using var entryObserver = OrdinaryCheckinReentry.Observe(ctx.Item1.Id);
			// These stay null until their Begin calls run; the catch blocks reach them through ?.,
			// so a failure before they are set skips their Note, Fail or Abandon steps.
			FailedCheckinAttempt attempt = null;
			CheckinPrepaymentDetach.Entry prepaidInputBoundary = null;
			IDisposable prepaidResetReservation = null;
			try
			{
				var order = ctx.Item1;
				// Checked before any guard or reservation is taken, and again after the order lock
				// with a freshly read order, since the order can change between the two reads.
				if (TryHandleFiscalizedCheckin(order, ctx.Item2, ctx.Item3, false))
				{
					return;
				}
				// The result says whether rebind state already existed; if not, EnsureReady is
				// called later under the order lock. The out intent feeds the split recovery and
				// customer rebind handlers.
				bool existingCheckinRebindState =
					CheckinRebindGuard.BeforeEntry(
						order.Id,
						"checkin-entry",
						out var checkinRebindIntent);
				// A non-null reservation switches off the reentry, detach, failed-attempt recovery
				// and customer rebind exits below, and also FailedCheckinAttempt tracking.
				prepaidResetReservation = UnifiedPrepaymentReset.BeginFresh(
					order,
					ctx.Item2);
				if (OfferAdditionExit(
					order,
					ctx.Item2,
					ctx.Item3,
					false))
				{
					return;
				}

				if (CheckinExternalNet.TryOfferNativeMismatchExit(
					order,
					ctx.Item2,
					ctx.Item3))
				{
					return;
				}

				if (TryRecoveredSplitCheckin(
					order,
					ctx.Item2,
					ctx.Item3,
					checkinRebindIntent,
					true))
				{
					return;
				}
				if (OfferOrdinarySplitExit(
					order,
					ctx.Item2,
					ctx.Item3))
				{
					return;
				}

				if (prepaidResetReservation == null &&
					OrdinaryCheckinReentry.TryExecute(
						this,
						order,
						ctx.Item2,
						ctx.Item3))
				{
					return;
				}
				if (prepaidResetReservation == null &&
					CheckinPrepaymentDetach.TryExit(
						order,
						ctx.Item2,
						ctx.Item3))
				{
					return;
				}

				// When this boundary is non-null, recoverBeforeSwip is forced to false, and its
				// Note receives each wallet phase alongside attempt.
				prepaidInputBoundary = CheckinPrepaymentDetach.Begin(
					order,
					ctx.Item2);
				if (prepaidResetReservation == null &&
					FailedCheckinAttempt.Recover(
						order,
						ctx.Item2,
						ctx.Item3,
						true))
				{
					return;
				}
				if (prepaidResetReservation == null &&
					CheckinCustomerRebind.TryExecute(
						this,
						order,
						ctx.Item2,
						ctx.Item3,
						checkinRebindIntent,
						true))
				{
					return;
				}

				// Held to the end of the method, so all remaining reads, edits and wallet calls
				// run under this order's lock.
				using var entryLock =
					OrderLocks.Enter(order.Id);
				if (!existingCheckinRebindState)
				{
					CheckinRebindGuard.EnsureReady(
						order.Id,
						"checkin-entry");
				}
				var latestOrder =
					PluginContext.Operations.GetOrderById(order.Id);
				if (TryHandleFiscalizedCheckin(
					latestOrder,
					ctx.Item2,
					ctx.Item3,
					false))
				{
					return;
				}
				if (TryRestoreSingleCheckinDiscount(
					latestOrder,
					ctx.Item2))
				{
					return;
				}
				// The out flag reports whether raw stored data existed for the order; that flag
				// later blocks the initial-create retry.
				CheckinReset.EnsureAllowed(
					Storage.GetDataWithRawPresence(
						order.Id,
						out bool existingSwipState));
				var checkinSnapshot =
					PluginContext.Operations.GetOrderById(order.Id);
				EnsureLoyaltyEntryAllowed(
					checkinSnapshot,
					explicitCheckin: true);
				// Initial-create retry is used only with no prepaid boundary, no stored state, and
				// the wallet client allowing it. A changed point from cancelling the prebill then
				// turns it off: boundary null, no state, retry allowed, but
				// CancelPrebillBeforeChange true gives false.
				bool recoverBeforeSwip =
					prepaidInputBoundary == null &&
					!existingSwipState &&
					SmartWalletClient.CanRetryInitialCheckinCreate(
						checkinSnapshot);
				bool pointChanged =
					CancelPrebillBeforeChange(order.Id);
				recoverBeforeSwip =
					recoverBeforeSwip && !pointChanged;
				// Tests the order read before the lock; after cancelling the bill the order is
				// re-read so later checks see the new status.
				if (order.Status == OrderStatus.Bill)
				{
					SafeLog.Info("Order status is bill");

					ctx.Item2.CancelBill(order, ctx.Item2.GetDefaultCredentials());
					order = PluginContext.Operations.GetOrderById(order.Id);
				}

				EnsureSplitPreparationReady(order.Id, false);
				// Blocks only when the setting is on and some discount of another type has a sum
				// above 1; a foreign discount of 1 or less passes.
				if (order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Name != Settings.Default.discount_type && x.DiscountSum > 1) && Settings.Default.block_external_discount)
				{
					throw new PaymentActionFailedException("Применена внешняя скидка: удалите скидку и повторите попытку", false);
				}

				if (prepaidResetReservation == null)
				{
					attempt = FailedCheckinAttempt.Begin(
						order,
						ctx.Item2);
				}
				// Removes any earlier plugin discount before the wallet calls.
				ClearDiscount(ctx.Item2, PluginContext.Operations.GetOrderById(order.Id));

				var orderId = order.Id;
					using (CheckinExternalNet.BeginButton(orderId))
					{
					SwipData checkinData = null;
					string print_info = null;
					string checkinError = null;
					string shippingMethodName = null;
					bool isOrganization = false;
					var cashier = ctx.Item1.Waiter;
					// The point of sale name is looked up only in multi-merchant mode; otherwise
					// null goes to both wallet calls.
					string pointOfSaleName = Settings.Default.use_multimerchants ? PluginContext.Operations.NeedToSplitOrderBeforePayment(order).PointOfSale?.Name : null;
					int status = 0;
					string error15 = "";
					SelnorenPaymentProcessor.CheckinWalletFromButton(
						orderId, cashier, ctx.Item3, order, ref checkinData, pointOfSaleName, ref print_info,
						ref checkinError, ref shippingMethodName, ref isOrganization,
						ref status, out string checkinResult,
						attemptPhase: phase =>
						{
							prepaidInputBoundary?.Note(phase);
							attempt?.Note(phase);
						},
						initialCheckin: recoverBeforeSwip);
					// This result string ends the click with no withdraw or discount, and the
					// attempt is not completed.
					if (checkinResult == "Приложение")
					{
						return;
					}

					// A pending identity binding with no manual response stops before withdraw,
					// after making the prepayment detach active for this data.
					if (checkinData?.manual_response == null &&
						checkinData?.identity_binding_pending == true)
					{
						CheckinPrepaymentDetach.EnsureActive(checkinData);
						throw new InvalidOperationException(
							"SWiP: результат пересчёта лояльности не подтверждён. " +
							"Не повторяйте списание; обратитесь в поддержку.");
					}

					int status2 = 0;
					// checkinData must be non-null here for wallet_id and phone; otherwise the
					// exception lands in the general catch. The check-in status goes in, and
					// error15 and status2 come back by ref.
					SelnorenPaymentProcessor.Withdraw(
						orderId, ctx.Item3, order, ref checkinData, pointOfSaleName,
						out checkinError, checkinData.wallet_id, checkinData.phone,
						status, ref error15, ref status2, true,
						attemptPhase: phase =>
						{
							prepaidInputBoundary?.Note(phase);
							attempt?.Note(phase);
						});
					CheckinPrepaymentDetach.EnsureActive(orderId);
					// The publish scope covers reading stored data, applying the discount and
					// saving; an early return inside still disposes it.
					using (CheckinPrepaymentDetach.Publish(orderId))
					{
						SwipData data = Storage.GetData(orderId);
						CheckinPrepaymentRules.EnsureCalculation(
							PluginContext.Operations.GetOrderById(orderId),
							data);
						SafeLog.Info("Total original: " + ((data.manual_response != null) ? new decimal?(data.manual_response.totalOriginal) : null));
						SafeLog.Info("Total: " + ((data.manual_response != null) ? new decimal?(data.manual_response.total) : null));
						// Discount is totalOriginal minus total, or zero without a manual
						// response. Example: totalOriginal 1200 and total 1050 give 150.
						decimal num = (data.manual_response?.totalOriginal ?? default(decimal?)) - (data.manual_response?.total ?? default(decimal?)) ?? decimal.Zero;
						_ = Discount;
						attempt?.Note("NativeApplying");
						// Only the first matching path runs: external net when scoped and applied,
						// single-check positional, multi-check, then a plain flexible sum when num
						// is positive. The empty first branch only stops the chain.
						if (CheckinExternalNet.IsScoped(orderId) &&
							CheckinExternalNet.TryApplyDiscount(
								PluginContext.Operations.GetOrderById(orderId),
								ctx.Item2,
								data))
						{
						}
						else if (UsesSingleCheckinPositional(data))
						{
							ApplySingleCheckinDiscount(
								PluginContext.Operations.GetOrderById(orderId),
								ctx.Item2,
								data);
						}
						else if (UsesCheckinMultiCheckDiscount(
							PluginContext.Operations.GetOrderById(orderId),
							data))
						{
							ApplyMultiCheckDiscount(
								PluginContext.Operations.GetOrderById(orderId),
								ctx.Item2,
								data);
						}
						else if (num > decimal.Zero)
						{
							SafeLog.Info("Try to set discount");
							// On failure the method returns before the flags are saved,
							// CommitFresh runs or the attempt completes.
							if (!SetDiscount(
								num,
								PluginContext.Operations.GetOrderById(orderId),
								ctx.Item2,
								null))
							{
								return;
							}
						}

						// Flags are set on the SwipData read from Storage and persisted by
						// SaveAndSync.
						data.braratro_waiter = true;
						data.is_order_edit_screen = true;
						Storage.SaveAndSync(orderId);
						RememberAdditionBasket(
							PluginContext.Operations.GetOrderById(orderId),
							seed: true);
						// Commit and Complete run last, only after the discount and storage steps
						// succeeded.
						UnifiedPrepaymentReset.CommitFresh();
						attempt?.Complete();
					}
				}
			}
			catch (CheckinRebindGuard.EntryException ex)
			{
				// Rebind guard refusals only show the message; no attempt failure or reset is
				// recorded.
				ctx.Item3.ShowErrorPopup(ex.Message);
			}
			catch (CheckinPrepaymentCalculationException ex)
			{
				// A calculation failure exits the prepayment detach without the follow-up prompt
				// before showing the translated message.
				CheckinPrepaymentDetach.Exit(
					ctx.Item1.Id,
					ctx.Item2,
					null,
					promptAfterExit: false);
				ctx.Item3.ShowErrorPopup(
					UiErrors.ToRussian(ex.Message));
			}
			catch (OperationCanceledException)
				when (CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id))
			{
				// Cancellation is swallowed silently only for a detached order; other
				// cancellations fall to the general catch.
				return;
			}
			catch (PaymentActionCancelledException)
			{
				// Cashier cancellation abandons the prepaid boundary, then, unless detached, fails
				// the attempt as cancelled; errors from Fail are shown and logged instead of
				// propagating.
				prepaidInputBoundary?.AbandonBeforeIdentity();
				if (CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id))
				{
					return;
				}
				try
				{
					attempt?.Fail(
						ctx.Item3,
						cashierCancelled: true);
				}
				catch (Exception ex2)
				{
					ctx.Item3.ShowErrorPopup(
						UiErrors.ToRussian(ex2.Message));
					SafeLog.Error(ex2);
				}
			}
			catch (Exception ex)
			{
				// For any exception but a busy successor, a successful prepayment reset replaces
				// normal failure handling with a retry prompt, and the attempt is not failed.
				if (!(ex is UnifiedPrepaymentReset.SuccessorBusyException) &&
					UnifiedPrepaymentReset.Reset(
						ctx.Item1.Id,
						ctx.Item2,
						"checkin"))
				{
					ctx.Item3.ShowErrorPopup(
						"Не удалось рассчитать SWiP. Нажмите Check-in ещё раз или продолжите без SWiP");
					return;
				}
				if (CheckinPrepaymentDetach.IsDetached(ctx.Item1.Id))
				{
					return;
				}
				try
				{
					attempt?.Fail(
						ctx.Item3,
						cashierCancelled: false);
				}
				catch (Exception ex2)
				{
					ctx.Item3.ShowErrorPopup(
						UiErrors.ToRussian(ex2.Message));
					SafeLog.Error(ex2);
				}
				// The original error is shown after any Fail error, so the cashier may see two
				// popups.
				ctx.Item3.ShowErrorPopup(UiErrors.ToRussian(ex.Message));
				SafeLog.Error(ex);
			}
			finally
			{
				// Released on every exit, including early returns and after CommitFresh.
				prepaidResetReservation?.Dispose();
			}
		}

		/// <summary>
		/// Returns true when the plugin discount already has this exact sum, when a billed or
		/// closed order needs no discount, or when the edits finish; any exception is logged and
		/// gives false. Example: billed order, no plugin discount, sum 0 gives true; sum 50 gives
		/// false.
		/// </summary>
		public static bool SetDiscount(decimal discount_sum, IOrder order, IOperationService os, List<ValueTuple<Guid, decimal>> itemsIdWithSum = null)
		{
			SafeLog.Info("Discounts: " + JsonConvert.SerializeObject(order.AppliedDiscounts, new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			}));
			IAppliedDiscountItem discountByType = order.AppliedDiscounts.FirstOrDefault((IAppliedDiscountItem x) => x.Discount.DiscountType.Id == DiscountType.Id);
			if (discountByType != null && discountByType.Discount.DiscountType.Id == DiscountType.Id && discountByType.DiscountSum == discount_sum)
			{
				SafeLog.Info("Скидка уже присутствует");
				return true;
			}
			OrderStatus status = order.Status;
			if (status == OrderStatus.Bill || status == OrderStatus.Closed)
			{
				return discount_sum == 0m && discountByType == null;
			}
			SafeLog.Info("SetDiscount sum: " + discount_sum);
			SafeLog.Info("DiscountType: " + DiscountType?.Name);
			try
			{
				// The old plugin discount is removed even for a zero sum, so zero clears it.
				ClearDiscount(os, order);
				if (discount_sum > decimal.Zero)
				{
					var freshOrder = PluginContext.Operations.GetOrderById(order.Id);
					RequireOrdinarySplitNativeEffect(order.Id);
					int? discountRevision = null;
					// With a captured recovered revision, the discount goes through an edit
					// session so the submitted revision can be checked; otherwise the direct call
					// is used and the check gets a null revision.
					if (CaptureRecoveredNativeRevision(order.Id))
					{
						var session = os.CreateEditSession();
						session.AddFlexibleSumDiscount(
							discount_sum,
							DiscountType,
							freshOrder);
						RequireOrdinarySplitNativeEffect(
							order.Id);
						discountRevision = os.SubmitChanges(
							session,
							os.GetDefaultCredentials())
							?.GetRevision<IOrder>(order.Id);
					}
					else
					{
						os.AddFlexibleSumDiscount(
							discount_sum,
							DiscountType,
							freshOrder,
							os.GetDefaultCredentials());
					}
					RequireOrdinarySplitNativeEffect(
						order.Id,
						discountRevision);
					if (itemsIdWithSum != null)
					{
						var discountedOrder = PluginContext.Operations.GetOrderById(order.Id);
						RequireOrdinarySplitNativeEffect(order.Id);
						// Only items with a positive sum are sent to the selective change.
						os.ChangeSelectiveDiscount(itemsIdWithSum.Where((x) => x.Item2 > decimal.Zero).ToList(), discountedOrder, DiscountType, os.GetDefaultCredentials());
						RequireOrdinarySplitNativeEffect(order.Id);
					}
				}
			}
			catch (EntityUsingException e)
			{
				SafeLog.Error(e);
				return false;
			}
			catch (Exception e2)
			{
				SafeLog.Error(e2);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Re-reads the order and, unless billed or closed, deletes the first discount of the
		/// plugin's type; exceptions are logged and swallowed, so callers cannot tell whether
		/// removal happened.
		/// </summary>
		internal static void ClearDiscount(IOperationService os, IOrder order)
		{
			try
			{
				order = PluginContext.Operations.GetOrderById(order.Id);
				OrderStatus status = order.Status;
				if (status != OrderStatus.Bill && status != OrderStatus.Closed)
				{
					SafeLog.Info("ClearDiscount");
					if (order.AppliedDiscounts.FirstOrDefault((IAppliedDiscountItem a) => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount != null)
					{
						var oldDiscountOrder = PluginContext.Operations.GetOrderById(order.Id);
						RequireOrdinarySplitNativeEffect(order.Id);
						os.DeleteDiscount(order.AppliedDiscounts.FirstOrDefault((IAppliedDiscountItem a) => a.Discount.DiscountType.Id == DiscountType.Id)?.Discount, oldDiscountOrder, os.GetDefaultCredentials());
						RequireOrdinarySplitNativeEffect(order.Id);
					}
				}
			}
			catch (Exception e)
			{
				SafeLog.Error(e);
			}
		}

		private void BeforePaymentAdded((IPaymentItem, IOrder, IViewManager) tuple)
		{
			// Only logs the payment item against the order.
			_logger.SignedInfo(string.Format("PaymentItem. TypeId: {0}, TypeName: {1}, Sum: {2}, Status: {3}", tuple.Item1.Type.Id, tuple.Item1.Type.Name, tuple.Item1.Sum, tuple.Item1.Status), tuple.Item2, "BeforePaymentAdded");
		}

		private static void MarkSplitParentClosed(SwipData parent)
		{
			// Parents without an order id are skipped; otherwise the order is closed with zero
			// through the client for the parent's pos.
			if (string.IsNullOrWhiteSpace(parent?.order?.Id))
			{
				return;
			}
			FinalOperations.Close(
				GetSwipClientByPos(parent.pos),
				parent.order.Id,
				0m);
		}
	}
}
