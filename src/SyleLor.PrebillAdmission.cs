/*
 * Prepares shared pre-bill groups that span two points of sale, and keeps the multi-check loyalty
 * discount on an order in line with a per-item vector. MultiCheckDiscountMatches compares the
 * applied discount with the vector. ApplyMultiCheckDiscount rewrites the discount through an edit
 * session only when they differ, then reads the order back to confirm it. PrebillIdentity works
 * out which group root an order id belongs to, and the EnterPrebill wrappers pass it through
 * EnterPrebillCore, which hands back either a legacy or a scoped admission and checks the identity
 * before and after reserving. PrebillProducts and PrebillPurchases turn the order's items into
 * purchase rows and reject compositions they do not handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Editors;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Attributes.JetBrains;
using Brarovo.Front.Api.UI;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.IO;
using SmartWallet;
using OrderStatus = Brarovo.Front.Api.Data.Orders.OrderStatus;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
    {
        private static bool MultiCheckDiscountMatches(IOrder order, IReadOnlyList<(Guid id, decimal amount)> vector)
        {
            // Only discounts of the plugin's own DiscountType are considered, so other discount
            // types never affect the match.
            var existing = order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id).ToArray();
            var expected = vector.Sum(x => x.amount);
            // A zero total means no discount should be present; for example, an all-zero vector
            // matches only an order with no discount of this type.
            if (expected == 0m) return existing.Length == 0;
            // Otherwise there must be exactly one discount of this type, it must be selectively
            // applied, and its sum must equal the vector total.
            if (existing.Length != 1 || existing[0].DiscountSum != expected || !existing[0].Discount.IsSelectivelyApplied) return false;
            var actual = existing[0].DiscountSumByOrderItemId;
            // The check runs both ways: each per-item entry must equal a vector entry, and each
            // vector amount must equal the stored amount, with a missing item counting as 0.
            // Vector {A:5, B:0} matches stored {A:5}, but stored {A:3, B:2} fails even though both
            // total 5.
            return actual != null && actual.All(x => vector.Any(v => v.id == x.Key && v.amount == x.Value)) &&
                vector.All(x => (actual.TryGetValue(x.id, out var amount) ? amount : 0m) == x.amount);
        }

        private static bool ApplyMultiCheckDiscount(IOrder order, IOperationService operations, SwipData data, SplitGroupPersistence persistence = null)
        {
            // The first 12 characters of a hash of the order id tie this operation's log lines
            // together; nothing else uses the value.
            var operationId = AtomicJsonFile.Hash(order.Id.ToString("N")).Substring(0, 12);
            // The earlier pending flag is kept so that a successful run can restore it rather than
            // clearing it outright.
            var previousSplitPending = data.split_preparation_pending;
            // Set only once this call has raised the pending flag, so the catch block changes
            // nothing when the early guard throws.
            var transitionOwned = false;
            // Updated before each risky stage so that the reject log names the stage that failed.
            string reason = "validate-vector";
            SafeLog.Info($"SWIP-MULTICHECK operation={operationId} stage=discount decision=begin httpSent=false");
            try
            {
                // Stops before touching any state if an earlier financial, close or loyalty
                // outcome is still unconfirmed.
                if (data.financial_operation_pending || data.close_outcome_unknown || data.loyalty_outcome_unknown) throw new InvalidOperationException("SWiP: результат пересчёта лояльности не подтверждён. Не повторяйте списание; обратитесь в поддержку.");
                // The pending flag is raised and persisted before any native write, so an
                // interruption leaves the order marked as in preparation.
                data.split_preparation_pending = true;
                transitionOwned = true;
                SplitGroupPersistence.SaveAndSync(persistence, data.orderId);
                var vector = MultiCheckDiscountVector(order, data);
                var expectedDiscount = vector.Sum(x => x.amount);
                // When the order already matches the vector, no native write happens and only the
                // flag is restored.
                if (!MultiCheckDiscountMatches(order, vector))
                {
                    reason = "selective-setup";
                    // A positive discount needs a discount type that allows both selective
                    // application and a flexible sum.
                    if (expectedDiscount > 0m && (DiscountType?.CanApplySelectively != true || !DiscountType.DiscountByFlexibleSum)) throw new InvalidOperationException("SWiP: для общего пречека разрешите применение скидки SWiP к отдельным позициям в настройках braratro.");
                    reason = "order-state";
                    // Only orders still in New status are rewritten; any other status counts as a
                    // mismatch.
                    if (order.Status != OrderStatus.New) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                    reason = "native-write";
                    IEditSession session = operations.CreateEditSession();
                    // Every existing discount of this type is deleted first, so the session ends
                    // with at most one, which is the shape MultiCheckDiscountMatches expects.
                    foreach (var discount in order.AppliedDiscounts.Where(x => x.Discount.DiscountType.Id == DiscountType.Id)) session.DeleteDiscount(discount.Discount, order);
                    if (expectedDiscount > 0m)
                    {
                        session.AddFlexibleSumDiscount(expectedDiscount, DiscountType, order);
                        // Only items with positive amounts are sent; zero entries are left out,
                        // and the matcher treats missing items as 0.
                        session.ChangeSelectiveDiscount(vector.Where(x => x.amount > 0m).ToArray(), order, DiscountType);
                    }
                    // Checked before submitting, and again afterwards with the submitted revision.
                    RequireOrdinarySplitNativeEffect(order.Id);
                    // With persistence supplied, the stored group must still be current before the
                    // change is committed.
                    if (persistence != null) persistence.RequireCurrent();
                    ISubmittedEntities submitted = operations.SubmitChanges(session, operations.GetDefaultCredentials());
                    var operationOrderId = order.Id;
                    // The submitted order revision is passed only when
                    // CaptureRecoveredNativeRevision returns true; otherwise null is passed.
                    RequireOrdinarySplitNativeEffect(operationOrderId, CaptureRecoveredNativeRevision(order.Id) ? submitted?.GetRevision<IOrder>(order.Id) : null);
                    reason = "native-readback";
                    // Reads the order again from the service, so the check covers what was
                    // actually saved rather than the local object.
                    if (!MultiCheckDiscountMatches(operations.GetOrderById(order.Id), vector)) throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
                }
                data.split_preparation_pending = previousSplitPending;
                SplitGroupPersistence.SaveAndSync(persistence, data.orderId);
                SafeLog.Info($"SWIP-MULTICHECK operation={operationId} stage=discount decision=verified-vector httpSent=false");
                return true;
            }
            catch
            {
                // After a failure the flag stays raised even if it was clear before, so a retry is
                // refused by the guard at the top.
                if (transitionOwned) data.split_preparation_pending = true;
                SafeLog.Info($"SWIP-MULTICHECK operation={operationId} stage=discount decision=reject reason={reason} httpSent=false");
                throw;
            }
        }
        /// <summary>
        /// A group is scoped only if it has non-empty ids and a parent of the same order that is an
        /// origin record, not a replica, external-net, child or pre-bill-rooted record, with
        /// exactly two parts on two different point-of-sale ids and two different Pos strings.
        /// </summary>
        private static bool ScopedPrebillAdmission(PrebillGroup group) =>
            group != null && group.OrderId != Guid.Empty && group.GroupId != Guid.Empty &&
            group.Parent?.orderId == group.OrderId && CheckinRebindGroups.Origin(group.Parent) && !group.Parent.remote_replica && group.Parent.checkin_external_net == null &&
            group.Parent.prebill_root == null && group.Parent.parentOrderId == null && group.Parts?.Count == 2 && group.Parts.All(x => x != null && x.PointOfSaleId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Pos)) &&
            group.Parts.Select(x => x.PointOfSaleId).Distinct().Count() == 2 && group.Parts.Select(x => x.Pos).Distinct(StringComparer.Ordinal).Count() == 2;

        /// <summary>
        /// Resolves the root id, group id and whether the group is scoped, trying in order an
        /// in-memory reservation, the pre-bill root hint in financial data, then the journal by id
        /// together with a search for groups listing the id as a native child.
        /// </summary>
        private static (Guid id, Guid? group, bool scoped) PrebillIdentity(Guid id, Func<bool> freshScope = null, bool discoverOrphans = true, bool allowMissingHint = false)
        {
            var journal = PrebillStore;
            PrebillAdmission reservation;
            lock (prebillReservationGate) prebillChildReservations.TryGetValue(id, out reservation);
            if (reservation != null)
            {
                var stored = journal.Read(reservation.Root);
                // A fresh-scope reservation for the root itself may not have a stored group yet;
                // in that case the fresh-scope test must still pass.
                if (id == reservation.Root && reservation.FreshScope != null)
                {
                    if (stored == null)
                    {
                        if (!reservation.FreshScope()) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                        return (reservation.Root, null, true);
                    }
                    if (stored.OrderId != reservation.Root || !ScopedPrebillAdmission(stored)) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                    return (reservation.Root, stored.GroupId, true);
                }
                // Any other reservation must find its reserved group stored and still scoped.
                if (stored?.GroupId != reservation.Group || !ScopedPrebillAdmission(stored)) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                return (reservation.Root, reservation.Group, true);
            }
            var hint = Storage.GetFinancialData(id)?.prebill_root;
            if (hint != null)
            {
                var group = journal.Read(hint.Value);
                if (group == null)
                {
                    // Only the storno path allows this; it returns the hinted root with no group,
                    // unscoped.
                    if (allowMissingHint) return (hint.Value, null, false);
                    throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                }
                return (group.OrderId, group.GroupId, ScopedPrebillAdmission(group));
            }
            var readd = journal.Read(id);
            // Uses the journal's child lookup when it implements one, otherwise scans all groups;
            // SingleOrDefault throws if more than one group claims the id.
            var orphan = discoverOrphans
                ? (journal is IPrebillChildLookup lookup ? lookup.FindNativeChild(id) :
                    journal.All().SingleOrDefault(x => x.NativeChildren.Contains(id)))
                : null;
            // A group stored under this id and a group claiming it as a child must be the same
            // order, or the identity is ambiguous.
            if (readd != null && orphan != null && readd.OrderId != orphan.OrderId)
                throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            var owned = orphan ?? readd;
            // With no group found, the id is its own root and counts as scoped only when a
            // fresh-scope test exists and returns true.
            return (owned?.OrderId ?? id, owned?.GroupId, owned != null ? ScopedPrebillAdmission(owned) : freshScope?.Invoke() == true);
        }

        private static IDisposable EnterPrebill(Guid id, params Guid[] children)
        {
            return EnterPrebillCore(id, legacyTry: false, freshScope: null, discoverOrphans: true, allowMissingHint: false, children: children);
        }

        private static IDisposable EnterPrebillForRebind(Guid id)
        {
            return EnterPrebillCore(id, legacyTry: true, freshScope: null, discoverOrphans: false, allowMissingHint: false);
        }

        /// <summary>
        /// The fresh-scope test succeeds when a two-point-of-sale check-in pre-bill can be captured
        /// for the order.
        /// </summary>
        private static IDisposable EnterPrebillForPreparation(IOrder order)
        {
            return EnterPrebillCore(order.Id, legacyTry: false, freshScope: () => CaptureTwoPosCheckinPrebill(order, financial: false) != null, discoverOrphans: true, allowMissingHint: false);
        }

        private static IDisposable EnterPrebillForStorno(Guid id)
        {
            // Allows a pre-bill root hint whose group is missing in the journal.
            return EnterPrebillCore(id, legacyTry: false, freshScope: null, discoverOrphans: true, allowMissingHint: true);
        }

        private static IDisposable EnterPrebillCore(Guid id, bool legacyTry, Func<bool> freshScope, bool discoverOrphans, bool allowMissingHint, params Guid[] children)
        {
            // A thread that already holds PrebillLock gets a legacy admission without any identity
            // resolution.
            if (Monitor.IsEntered(PrebillLock)) return new LegacyPrebillAdmission(legacyTry, id, id);
            (Guid id, Guid? group, bool scoped) before;
            try { before = PrebillIdentity(id, freshScope, discoverOrphans, allowMissingHint); }
            catch { lock (prebillReservationGate) { if (prebillChildReservations.TryGetValue(id, out var reservation) && reservation.FreshScope != null) throw; } before = (id, null, false); }
            // A nested admission must be scoped and target the same root as the active one.
            if (currentPrebillAdmission != null && (!before.scoped || currentPrebillAdmission.Root != before.id))
                throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
            if (!before.scoped)
            {
                var legacy = new LegacyPrebillAdmission(legacyTry, id, before.id);
                // The identity is resolved again; if it has turned scoped in the meantime, the
                // legacy admission is disposed and the call fails.
                try { if (PrebillIdentity(id, freshScope, discoverOrphans, allowMissingHint).scoped) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку."); return legacy; }
                catch { legacy.Dispose(); throw; }
            }
            var admission = new PrebillAdmission(before.id, before.group, freshScope);
            try
            {
                // Fresh-scope admissions also reserve the root id itself, because its group may
                // not exist yet.
                admission.Reserve(admission.FreshScope != null ? children.Concat(new[] { before.id }) : children);
                admission.Add(before.id);
                // The root is added first, then the other distinct children in ascending Guid
                // order, so every caller adds them in one fixed order.
                foreach (var child in children.Where(x => x != before.id).Distinct().OrderBy(x => x)) admission.Add(child);
                var after = PrebillIdentity(id, freshScope, discoverOrphans, allowMissingHint);
                // Root, group and scope must not change while reserving; otherwise the admission
                // is disposed through the catch.
                if (before.id != after.id || before.group != after.group || before.scoped != after.scoped) throw new InvalidOperationException("SWiP: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.");
                // The admission becomes active only after the recheck passes.
                admission.Activate();
                return admission;
            }
            catch { admission.Dispose(); throw; }
        }

        /// <summary>
        /// Each access creates a new journal over the prebill-groups folder in the data directory.
        /// </summary>
        private static IPrebillJournal PrebillStore =>
            new PrebillJournal(Path.Combine(Storage.DataDirectory, "prebill-groups"));

        private static PrebillGroupEngine PrebillEngine(IPrebillJournal store) =>
            new PrebillGroupEngine(store, new PrebillApi(null, null, null));

        private static List<IOrderRootItem> PrebillProducts(IOrder order)
        {
            var active = order.Items.Where(x => !x.Deleted).ToArray();
            var products = active.OfType<IOrderRootItem>().Where(x => x is IOrderProductItem || x is IOrderCompoundItem).ToList();
            // Every active item must be a product or compound root item, and discounts of other
            // types with a non-zero sum are refused unless the order is scoped to an external net.
            if (active.Length != products.Count || (!CheckinExternalNet.IsScoped(order.Id) && order.AppliedDiscounts.Any(x => x.Discount.DiscountType.Id != DiscountType.Id && x.DiscountSum != 0m)))
                throw new InvalidOperationException("SWiP: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            var arithmetic = products.SelectMany(PrebillPurchases).ToArray();
            // The rows must add up exactly to the loyalty calculation base, and each row id must
            // parse to a non-empty Guid with no duplicates.
            if (arithmetic.Sum(x => x.Amount) != LoyaltyCalculationBase(order) ||
                arithmetic.Any(x => !Guid.TryParse(x.Id, out var id) || id == Guid.Empty) ||
                arithmetic.Select(x => x.Id).Distinct().Count() != arithmetic.Length)
                throw new InvalidOperationException("SWiP: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
            return products;
        }

        /// <summary>
        /// Amount is quantity times price, e.g. 2 × 150 gives 300.
        /// </summary>
        private static Purchase PrebillPurchase(IOrderProductItem item)
        {
            return new Purchase
            {
                Id = item.Id.ToString(),
                ProductId = item.Product.Number,
                Name = item.Product.Name,
                Quantity = item.Amount,
                Price = item.Price,
                Amount = item.Amount * item.Price,
                unit = item.Product.MeasuringUnit.Name
            };
        }

        /// <summary>
        /// The cast sends product items through the same root-item dispatch as every other item.
        /// </summary>
        private static List<Purchase> PrebillPurchases(IOrderProductItem item) => PrebillPurchases((IOrderRootItem)item);

        private static List<Purchase> PrebillPurchases(IOrderRootItem item)
        {
            // External rows are used as given, but each live modifier with a non-zero amount or
            // cost must resolve to the same point of sale as its parent.
            if (CheckinExternalNet.TryRowsForRoot(item, out var external))
            {
                var pos = PrebillPos(item);
                if (item is IOrderProductItem parent)
                    foreach (var modifier in parent.AssignedModifiers.Where(x => !x.Deleted))
                        if (modifier.Amount != 0m || modifier.Cost != 0m)
                            if (PrebillPos(modifier, parent).Id != pos.Id)
                                throw new InvalidOperationException("SWiP: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
                return external;
            }
            if (item is IOrderProductItem product) return ProductPurchases(product, true, true, false, null);
            // PrebillPos is evaluated for the compound before its rows are built.
            if (item is IOrderCompoundItem compound) { PrebillPos(item); return CompoundPurchases.Create(compound); }
            throw new InvalidOperationException("SWiP: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.");
        }

        /// <summary>
        /// Differs from the pre-bill path by passing false as the first flag to ProductPurchases,
        /// and it lets the caller set the modifier-quantity options.
        /// </summary>
        internal static List<Purchase> PurchasesForProduct(IOrderProductItem item, bool checkinModifierQuantity = false, bool bankModifierQuantity = false, Action bankQuantitySelected = null)
        {
            return ProductPurchases(item, false, checkinModifierQuantity, bankModifierQuantity, bankQuantitySelected);
        }
    }
}
