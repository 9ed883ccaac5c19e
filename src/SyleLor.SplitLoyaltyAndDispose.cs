/*
 * Splits a parent order's loyalty calculation across its child orders. It also holds the plug-in's
 * shared order storage, cached payment-type lookups and shutdown logic. The split method checks
 * the parent and children, marks each child as attempted, confirms the parent's close on the
 * wallet side, then builds a group calculation whose per-child results are written back to storage
 * before discounts are optionally applied. Each failing step throws InvalidOperationException, and
 * markers saved beforehand make a repeated run fail the state check rather than dispatch again.
 * Dispose stops timers, server and runtime, and releases wallet clients only when both stops
 * report completion.
 */
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Javascript;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Reports;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Security.Data;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Globalization;
using Brarovo.Front.Api.Html;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Utils;
using Brarovo.Front.Api.Utils.Watch;
using SmartWallet;
using SmartWallet.swipModel;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Properties;
using Newtonsoft.Json;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.SyleLor.Host;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using static SmartWallet.WalletService;
using MessageBox = System.Windows.MessageBox;
using Timer = System.Threading.Timer;

namespace Brarovo.Front.Api.SyleLor
{
  public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
  {
    /// <summary>
    /// Runs the whole split for one parent and its children. children[0] is used as the primary
    /// child for group creation and publishing, so the array must not be empty. Saves are given the
    /// group persistence object, which is null except in the case chosen below.
    /// </summary>
    private void CompleteNativeSplitLoyalty(
      System.Guid parentId, System.Guid[] children, IUser user,
      SwipData parent, IOperationService operations, bool allowBillCorrection = true,
      bool applyNative = true,
      ListStorage<SwipData> navigationStore = null)
    {
      // Selects the store for this call before any check reads storage.
      SplitGroupPersistence.CurrentStore(navigationStore);
      // Only orders with a check-in origin take the per-order lock, held until the method ends.
      // For other orders the using statement receives null and releases nothing.
      using (Brarovo.Front.Api.SyleLor.CheckinRebindGroups.HasCheckinOrigin(parent) ? Brarovo.Front.Api.SyleLor.Reliability.OrderLocks.Enter(parentId) : null)
      {
      Brarovo.Front.Api.SyleLor.CheckinRebindGuard.EnsureReady(parentId, "complete-native-split");
      foreach (System.Guid id in children)
        Brarovo.Front.Api.SyleLor.CheckinRebindGuard.EnsureReady(id, "complete-native-split-child");
      // An unconfirmed loyalty recalculation stops the split before anything is sent, so a
      // write-off with an unknown outcome is not repeated.
      if (parent?.loyalty_outcome_unknown == true)
      {
        _logger.SignedWarn("SWIP-SPLIT-PARENT-STATE: reason=LOYALTY_OUTCOME_UNKNOWN; no transfer dispatched");
        throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
      }
      // Requires a stored manual calculation, an order, the manual flag and NEED_TO_PAY status
      // with no pending close. Any child already carrying split_transfer_attempted also fails,
      // which blocks a second run after a partial one.
      if (parent?.manual_response == null || parent.order == null || !parent.manual || parent.status != OrderStatusEnum.NEED_TO_PAY ||
           parent.close_outcome_unknown || children.Any(id => Storage.GetData(id)?.split_transfer_attempted == true))
      {
        _logger.SignedWarn("SWIP-SPLIT-PARENT-STATE: missing calculation, unsupported state or previous transfer attempt");
        throw new InvalidOperationException("SWiP: неподдерживаемое состояние родительского заказа; нужна сверка.");
      }
      // Settlement, prepayment and addition checks all run before any split marker is written.
      foreach (System.Guid child in children)
        ValidateSplitSettlement(operations.GetOrderById(child));
      ValidateSplitPrepayments(parent, children, operations);
      using (Brarovo.Front.Api.SyleLor.CheckinExternalNet.OpenNativeSplit(parent, children))
      {
      foreach (System.Guid id in children)
        ValidateAdditionChild(operations.GetOrderById(id), Storage.GetData(id));
      // Group persistence exists only when native discounts will be applied, bill correction is
      // off and a navigation store was passed. Every other combination leaves it null.
      SplitGroupPersistence persistence = applyNative && !allowBillCorrection && navigationStore != null ? SplitGroupPersistence.ForNavigation(navigationStore, parent, children, false) : null;
      // The group's own store when it has one, else the plug-in's current store.
      ListStorage<SwipData> SplitStorage() => persistence?.Store ?? SplitGroupPersistence.CurrentStore(navigationStore);
      // A child's base is the one its own calculation starts from; the children must add up to
      // the parent's original total.
      decimal GetChildTotal(System.Guid id) => LoyaltyCalculationBase(operations.GetOrderById(id));
      (decimal Original, decimal Calculated) GetChildCalculation(System.Guid id) =>
        (SplitStorage().GetData(id).manual_response.totalOriginal, SplitStorage().GetData(id).manual_response.total);
      // Attempted markers are saved before the total check and any remote call. If anything later
      // throws, the next run is rejected by the state check above.
      foreach (System.Guid id in children)
      {
        SplitStorage().GetData(id).split_transfer_attempted = true;
        SplitGroupPersistence.SaveAndSync(persistence, id);
      }
      // Child amounts here come from each order's calculation base, not from stored responses.
      RecoveryPaymentRules.ValidateGroupTotal(SplitExpectedTotal(parent), children.Select(GetChildTotal));
      // Captured before the group calculation replaces anything, so the log below can compare old
      // and new totals.
      decimal parentCalculatedTotal = parent.manual_response.total;
      // Set before the wallet-side close is confirmed and cleared only after it returns. Only the
      // children are saved at this point.
      parent.close_outcome_unknown = true;
      foreach (System.Guid id in children)
        SplitGroupPersistence.SaveAndSync(persistence, id);
      // Confirms the parent's POS close with an amount of zero.
      SmartWalletClient.ConfirmPosClosed(parent.pos, parent.order.Id, 0m, persistence: persistence);
      // These detach checks are repeated after each later remote call.
      CheckinPrepaymentDetach.EnsureActive(parent);
      foreach (System.Guid child in children)
        CheckinPrepaymentDetach.EnsureActive(child);
      // Clearing the pending flag and cancelling the parent both happen inside the primary child's
      // publishing scope.
      using (Brarovo.Front.Api.SyleLor.Host.CheckinPrepaymentDetach.Publish(children[0]))
      {
      parent.close_outcome_unknown = false;
      parent.status = OrderStatusEnum.CANCELED;
      foreach (System.Guid id in children)
        SplitGroupPersistence.SaveAndSync(persistence, id);
      }
      // error and json are filled by reference in the processor calls below; error is reused by
      // the multi-calculation.
      string error = null, json = null;
      bool delegatedTransfer = false;
      System.Guid primaryChild = children[0];
      // Creates the group from the primary child with the parent's wallet, phone and check-in
      // modifier quantity; a false result aborts.
      if (!SelnorenPaymentProcessor.CheckForSplittedOrderAndCreate(
        primaryChild, operations.GetOrderById(primaryChild).Cashier, ref error, ref json, ref delegatedTransfer, parent.wallet_id, parent.phone,
        parent.checkin_modifier_quantity, persistence)) throw new InvalidOperationException("SWiP: нет группового расчёта.");
      foreach (System.Guid child in children)
        CheckinPrepaymentDetach.EnsureActive(child);
      // Only children scoped to the external net get a derived snapshot, and a null derivation
      // keeps the existing one. These saves go through Storage, not the group persistence.
      foreach (System.Guid child in children)
        if (Brarovo.Front.Api.SyleLor.CheckinExternalNet.IsScoped(child))
        {
          using (Brarovo.Front.Api.SyleLor.Host.CheckinPrepaymentDetach.Publish(child))
          {
          SwipData childData = SplitStorage().GetData(child);
          Brarovo.Front.Api.SyleLor.CheckinExternalNetSnapshot derived =
           Brarovo.Front.Api.SyleLor.CheckinExternalNet.DeriveChild(
            parent, operations.GetOrderById(child), childData.order, "native-split-child");
          if (derived != null)
          {
            childData.checkin_external_net = derived;
            Storage.SaveAndSync(child);
          }
          }
        }
      // The pos from this result, not the stored child's, is what the multi-calculation receives.
      var result = SelnorenPaymentProcessor.FillChildOrdersData(primaryChild, operations.GetOrderById(primaryChild), SplitStorage().GetData(primaryChild).pos, ref error, parent.wallet_id, parent.phone, persistence);
      foreach (System.Guid child in children)
        CheckinPrepaymentDetach.EnsureActive(child);
      if (result == null || !string.IsNullOrEmpty(error)) throw new InvalidOperationException("SWiP: нет группового расчёта.");
      // The request is keyed by the parent id, with parent.write cast to int.
      SmartWallet.SwipClient.CustomerBindings client = SmartWalletClient.LoyaltyMultiCalculations(parentId.ToString(), (int)parent.write, result.pos, out error, persistence);
      foreach (System.Guid child in children)
        CheckinPrepaymentDetach.EnsureActive(child);
      using (Brarovo.Front.Api.SyleLor.Host.CheckinPrepaymentDetach.Publish(children[0]))
      {
      // Fails on an error string, a missing list or an order count different from the child count.
      if (!string.IsNullOrEmpty(error) || client?.orders == null || client.orders.Count != children.Length)
        throw new InvalidOperationException("SWiP: нет группового расчёта.");
      foreach (System.Guid child in children)
      {
        SwipData data = SplitStorage().GetData(child);
        // Matches by each child's order id. With two children, a reply listing one child twice
        // passes the count check, but one child then gets two matches or none and is rejected
        // here.
        SetWriteoffResponse[] matches = client.orders.Where(x => x.id == data.order.Id).ToArray();
        if (matches.Length != 1) throw new InvalidOperationException("SWiP: некорректный состав группового расчёта.");
        // Only server loyalty calculations are accepted, since the verified discount is read from
        // them.
        if (!(matches[0] is ServerLoyaltyCalculation calculation))
          throw new InvalidOperationException("SWiP: неполный или несогласованный расчёт дочерних заказов.");
        // Waiter positional data is verified before any value is copied into the child.
        if (UsesWaiterPositional(data)) WaiterPositionalCalculationClient.Verify(data, calculation);
        data.split_server_discount = calculation.VerifiedDiscount();
        // Each child takes its own response and is flagged as manual and waiter-handled,
        // inheriting the parent's edit-screen flag.
        data.manual_response = matches[0];
        data.manual = true;
        data.braratro_waiter = true;
        data.is_order_edit_screen = parent.is_order_edit_screen;
        SplitGroupPersistence.SaveAndSync(persistence, child);
      }
      // Totals are read back from storage after the saves, so the check covers what was actually
      // stored.
      var childTotals = children.Select(GetChildCalculation).ToArray();
      decimal originalTotal = childTotals.Sum(x => x.Original), loyaltyTotal = childTotals.Sum(x => x.Calculated);
      // Both the original and the calculated child sums are checked against the parent's expected
      // total.
      RecoveryPaymentRules.ValidateGroupCalculation(SplitExpectedTotal(parent), childTotals.Select(x => x.Original), childTotals.Select(x => x.Calculated));
      // totalChanged is true when the group total differs from the parent's pre-split total, for
      // example 1000 before and 950 now.
      _logger.SignedInfo($"SWIP-SPLIT-CALC parentOriginal={parent.manual_response.totalOriginal} parentTotal={parentCalculatedTotal} childOriginal={originalTotal} childTotal={loyaltyTotal} totalChanged={loyaltyTotal != parentCalculatedTotal}");
      foreach (System.Guid child in children)
      {
        // The ready flag is set only after the group check passes.
        SplitStorage().GetData(child).split_calculation_ready = true;
        SplitGroupPersistence.SaveAndSync(persistence, child);
      }
      // With applyNative false, the method ends with children ready but no discounts applied.
      if (applyNative)
        ApplyPreparedGroupDiscounts(
          primaryChild, operations, allowBillCorrection, persistence, navigationStore);
      }
      }
      }
    }

    #region Storage

    /// <summary>
    /// Static, so every part of the plug-in reads and saves SwipData by order id through the same
    /// store.
    /// </summary>
    public static ListStorage<SwipData> Storage { get; set; }

    #endregion

    #region IFrontPlugin

    /// <summary>
    /// Looks up the first active payment type named "Swip" on first use and caches it. A null
    /// result is not cached, so each access repeats the lookup until one exists.
    /// </summary>
    public static IPaymentType Bonus
    {
      get
      {
        if (_bonus == null)
          _bonus = PluginContext.Operations.GetActivePaymentTypes("Swip").FirstOrDefault();
        return _bonus;
      }
    }

    /// <summary>
    /// Same lazy lookup and caching as Bonus, for "SwipSBP".
    /// </summary>
    public static IPaymentType SBP
    {
      get
      {
        if (_sbp == null)
          _sbp = PluginContext.Operations.GetActivePaymentTypes("SwipSBP").FirstOrDefault();
        return _sbp;
      }
    }

    /// <summary>
    /// Same lazy lookup and caching as Bonus, for "SwipDiscount".
    /// </summary>
    public static IPaymentType Discount
    {
      get
      {
        if (_discount == null)
          _discount = PluginContext.Operations.GetActivePaymentTypes("SwipDiscount").FirstOrDefault();
        return _discount;
      }
    }

    public static string Version { get; set; }

    public void Dispose()
    {
      // When the order store was unavailable at startup, only the most recently pushed
      // subscription is disposed. Local recovery is disposed even if that throws, and timers,
      // server and wallet clients are left untouched.
      if (orderStoreUnavailableAtStartup)
      {
        try
        {
          if (this.subscriptions.Count > 0)
            this.subscriptions.Pop().Dispose();
        }
        finally
        {
          this.localRecovery.Dispose();
        }
        return;
      }

      this.healthTimer?.Dispose();
      this.stateTimer?.Dispose();
      this.timeoutTimer?.Dispose();
      this.fastfoodTimer?.Dispose();

      // The non-short-circuit & runs both Stop calls even when the first returns false.
      // shutdownComplete is true only if the server was absent or stopped and the runtime stopped.
      bool shutdownComplete = (this.server == null || this.server.Stop()) &
        PluginRuntime.Stop();
      ShutdownUiDispatcher();

      // Subscriptions are disposed in reverse order of being pushed.
      while (this.subscriptions.Count > 0)
        this.subscriptions.Pop().Dispose();

      try
      {
        // Recovery is told whether shutdown completed; its failure is logged and does not stop the
        // remaining steps.
        this.localRecovery?.Stop(shutdownComplete);
      }
      catch (Exception ex)
      {
        SafeLog.Error(ex);
      }

      // With workers still pending, wallet clients stay alive and the method returns early.
      if (!shutdownComplete)
      {
        SafeLog.Warn(
          "SWIP-SHUTDOWN pending workers; SDK retained until process shutdown");
        return;
      }

      // Multi-merchant mode disposes every per-POS client; otherwise only the single shared
      // instance is disposed.
      if (Settings.Default.use_multimerchants)
        foreach (SwipClient wallet in SmartWalletClient.InstancesPos())
          wallet?.Dispose();
      else
        SmartWalletClient.Instance?.Dispose();
      this.stateTimer?.Dispose();
      this.timeoutTimer?.Dispose();
      this.fastfoodTimer?.Dispose();
    }

    public IScreen screen { get; set; }

    /// <summary>
    /// Not cached: each read queries the discount types and returns the first whose name equals the
    /// configured setting, or null if none does.
    /// </summary>
    public static IDiscountType DiscountType => PluginContext.Operations
      .GetDiscountTypes()
      .FirstOrDefault(x => x.Name == Settings.Default.discount_type);
    #endregion
  }
}
