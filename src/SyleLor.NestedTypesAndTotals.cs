/*
 * Holds the nested helper types and static predicates of the SWiP plugin class. Three disposable
 * effects push themselves onto the static slots `recoveredRebindEffect`, `ordinarySplitEffect` and
 * `currentPrebillAdmission` and put back the previous value on dispose, so nested use forms a
 * stack. Prebill admissions coordinate through the `PrebillLock` monitor and two dictionaries
 * guarded by `prebillReservationGate`: legacy root counts and fresh child reservations block each
 * other. The static methods classify payment types and payments, and reduce an order to small
 * sum-and-count tuples that callers compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Brarovo.Front.Api.Data.Assortment;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<ValueTuple<IOrder, IUser>>
    {
		/// <summary>
		/// Groups the identifiers, owning store, parent record, server id and captured epoch that
		/// describe one ordinary split exit.
		/// </summary>
		private sealed class OrdinarySplitExitScope
		{
			internal Guid Id;
			internal Guid Root;
			internal ListStorage<SwipData> Owner;
			internal SwipData Parent;
			internal string Server;
			internal OrdinaryCheckinReentry.CapturedEpoch Epoch;
		}

		private sealed class OrdinarySplitReturnRequestedException : Exception
		{
		}

		/// <summary>
		/// While alive, this effect is the value of `recoveredRebindEffect`. Dispose only restores
		/// the previous value without checking, so effects must be disposed in reverse order of
		/// creation or the slot ends up holding the wrong effect.
		/// </summary>
		private sealed class RecoveredRebindEffect : IDisposable
		{
			private readonly CheckinRebindIntent intent;

			private readonly Guid id;

			private readonly IOperationService operations;

			private readonly ListStorage<SwipData> owner;

			private readonly RecoveredRebindEffect previous;

			internal RecoveredRebindEffect(CheckinRebindIntent intent, Guid id, IOperationService operations)
			{
				this.intent = intent;
				this.id = id;
				this.operations = operations;
				// The store is captured here so that Require can tell whether `Storage` was
				// swapped after this effect was created.
				owner = Storage;
				previous = recoveredRebindEffect;
				recoveredRebindEffect = this;
			}

			public void Dispose()
			{
				recoveredRebindEffect = previous;
			}

			/// <summary>
			/// Example: with id = A and orderId = A, the result is true only when
			/// `RecoveredCashierId` is also A. If it is null or any other value, the result is
			/// false.
			/// </summary>
			internal bool ObservesAcceptedRevision(Guid orderId)
			{
				if (id == orderId)
				{
					Guid? recoveredCashierId = intent.RecoveredCashierId;
					if (recoveredCashierId.HasValue)
					{
						return id == recoveredCashierId.GetValueOrDefault();
					}
					return false;
				}
				return false;
			}

			/// <summary>
			/// Does nothing for other orders. When the intent is no longer current, it tries to
			/// clean up the selected exit epoch and then lets the original cancellation propagate.
			/// </summary>
			internal void Require(Guid orderId, int? acceptedRevision)
			{
				if (!(id != orderId))
				{
					try
					{
						RecoveredSplitRebind.RequireCurrent(intent);
					}
					catch (OperationCanceledException)
					{
						try
						{
							// Cleanup is attempted only when an accepted revision is known, this
							// effect observes it, the store is unchanged and an exit epoch is
							// still selected.
							if (acceptedRevision.HasValue && ObservesAcceptedRevision(orderId) && owner == Storage && CashierFreedom.SelectedExitEpoch(id) is Guid value)
							{
								// `Single` expects exactly one part with this native id. Any
								// exception from it, or from the cleanup, is swallowed by the
								// empty catch below.
								CheckinRebindPart checkinRebindPart = intent.Parts.Single((CheckinRebindPart x) => x.NativeId == id);
								// The predicate lets cleanup act on an order only while that order
								// is still at the accepted revision and its discount matches the
								// part's `Next` state.
								CashierFreedom.CleanupSelected(owner, id, value, operations, false, intent.RootId, intent.RecoveredDiscountType, (IOrder current) => current.Revision == acceptedRevision.Value && MatchesRecoveredSplitDiscount(checkinRebindPart.Next, current, intent.RecoveredDiscountType.Value, false));
							}
						}
						catch
						{
						}
						// Rethrows the original `OperationCanceledException` with its stack trace,
						// whether or not cleanup ran.
						throw;
					}
				}
			}
		}

		/// <summary>
		/// A thread-bound guard for native ordinary-split work. Open returns null when the guard
		/// does not apply. The constructor captures the epoch and the selected lineage, pushes
		/// itself onto `ordinarySplitEffect` and validates at once.
		/// </summary>
		private sealed class OrdinarySplitNativeEffect : IDisposable
		{
			private readonly OrdinaryCheckinReentry.CapturedEpoch epoch;

			private readonly IOperationService operations;

			private readonly Guid? selectedLineage;

			private readonly OrdinarySplitNativeEffect previous;

			private bool disposed;

			/// <summary>
			/// Applies, Require, Compensate and Dispose only act, or only succeed, on the thread
			/// that created the effect.
			/// </summary>
			private readonly int thread = Thread.CurrentThread.ManagedThreadId;

			private OrdinarySplitNativeEffect(SwipData data, IOperationService operations, ListStorage<SwipData> owner)
			{
				// A null capture throws before the slot is touched, so a failed open leaves
				// `ordinarySplitEffect` unchanged.
				epoch = OrdinaryCheckinReentry.CapturedEpoch.Capture(owner, data.orderId, false) ?? throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
				// This is the baseline lineage; Require later compares the current value against
				// it.
				selectedLineage = CashierFreedom.SelectedExitEpochWithNative(data.orderId);
				this.operations = operations;
				previous = ordinarySplitEffect;
				ordinarySplitEffect = this;
				try
				{
					Require();
				}
				catch
				{
					// Pops this half-built effect off the slot before rethrowing, so the slot
					// never keeps a failed guard.
					Dispose();
					throw;
				}
			}

			internal static OrdinarySplitNativeEffect Open(SwipData data, IOperationService operations, ListStorage<SwipData> expectedOwner = null)
			{
				// Returns null for null data, for data with neither an ordinary split origin nor a
				// child origin, and for data with an external net or a prepayment attempt. A
				// `using` over null is legal in C#, so callers can wrap the result directly.
				if (data == null || (!OrdinarySplitOrigin(data.split_parent_snapshot) && !OrdinarySplitChildOrigin(data)) || data.checkin_external_net != null || data.checkin_prepayment_attempt_id.HasValue)
				{
					return null;
				}
				return new OrdinarySplitNativeEffect(data, operations, SplitGroupPersistence.CurrentStore(expectedOwner));
			}

			internal bool Applies(Guid id)
			{
				if (!disposed && thread == Thread.CurrentThread.ManagedThreadId && epoch.Id == id)
				{
					return epoch.SameFlow;
				}
				return false;
			}

			/// <summary>
			/// Returns silently only when the effect is live on its thread and the epoch is current
			/// and not stale. The lineage must equal the baseline, and the selected exit must
			/// differ from `epoch.Value`. Finally, either nothing is selected, or reentry permits
			/// it, or the epoch is published. Any other outcome compensates and cancels.
			/// </summary>
			internal void Require()
			{
				Guid? guid;
				try
				{
					guid = CashierFreedom.SelectedExitEpochWithNative(epoch.Id);
				}
				catch
				{
					// If reading the lineage fails, it compensates with the plain selected epoch
					// before rethrowing.
					Compensate(CashierFreedom.SelectedExitEpoch(epoch.Id));
					throw;
				}
				if (!disposed && thread == Thread.CurrentThread.ManagedThreadId && epoch.SameFlow && epoch.Current && !OrdinaryCheckinReentry.Stale(epoch.Id))
				{
					Guid? guid2 = guid;
					Guid? guid3 = selectedLineage;
					// This is a null-aware equality: two nulls count as equal, and null against a
					// value counts as different.
					if (!(guid2.HasValue != guid3.HasValue) && (!guid2.HasValue || guid2.GetValueOrDefault() == guid3.GetValueOrDefault()))
					{
						guid3 = guid;
						Guid value = epoch.Value;
						// Example: the baseline is G, the current value is G and `epoch.Value` is
						// E. If Permits is true, the call returns. If the current value equals E
						// instead, control falls through to compensation and cancellation.
						if (!guid3.HasValue || guid3.GetValueOrDefault() != value)
						{
							if (!guid.HasValue || OrdinaryCheckinReentry.Permits(epoch.Id) || OrdinaryCheckinReentry.IsPublished(epoch.Id))
							{
								return;
							}
						}
					}
				}
				Compensate(guid);
				throw new OperationCanceledException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
			}

			private void Compensate(Guid? selected)
			{
				// Cleanup runs only if a selection exists and `TryAdoptExit` accepts it, so a
				// selection this epoch cannot adopt is left alone.
				if (!disposed && thread == Thread.CurrentThread.ManagedThreadId && epoch.SameFlow && selected.HasValue && epoch.TryAdoptExit(selected.Value))
				{
					CashierFreedom.CleanupSelected(epoch.Owner, epoch.Id, selected.Value, operations);
				}
			}

			/// <summary>
			/// A second call does nothing. A call from another thread, or while another effect is
			/// on top of the slot, throws instead of popping out of order.
			/// </summary>
			public void Dispose()
			{
				if (!disposed)
				{
					if (thread != Thread.CurrentThread.ManagedThreadId || ordinarySplitEffect != this)
					{
						throw new InvalidOperationException("Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.");
					}
					disposed = true;
					ordinarySplitEffect = previous;
				}
			}
		}

		/// <summary>
		/// Derives from `OperationCanceledException`, so handlers that catch cancellation also
		/// catch this request.
		/// </summary>
		private sealed class AdditionReturnRequestedException : OperationCanceledException
		{
		}

		private sealed class TwoPosReadOnlyEnvelope
		{
			public int Format
			{
				get; set;
			}

			public int SchemaVersion
			{
				get; set;
			}

			public string Payload
			{
				get; set;
			}

			public string Sha256
			{
				get; set;
			}
		}

		private sealed class TwoPosPrebillChildExitScope
		{
			internal Guid RootId;

			internal Guid GroupId;

			internal string ServerId;
		}

		private sealed class TwoPosPrebillChildOrigin
		{
			public int Schema
			{
				// Defaults to 1 when no value is assigned.
				get; set;
			} = 1;


			public Guid NativeId
			{
				get; set;
			}

			public Guid RootId
			{
				get; set;
			}

			public Guid GroupId
			{
				get; set;
			}

			public string ServerId
			{
				get; set;
			}
		}

		private sealed class TwoPosPrebillSplitExitScope
		{
			internal Guid RootId;

			internal Guid GroupId;

			internal Guid[] NativeIds;

			internal string[] ServerIds;
		}

		/// <summary>
		/// Holds the `PrebillLock` monitor for its whole lifetime and reference-counts its roots in
		/// `prebillLegacyRoots`. With `tryOnly` set, it fails fast with `OrderBusyException`
		/// instead of waiting. Because `Monitor` is reentrant, nesting on one thread is allowed.
		/// </summary>
		private sealed class LegacyPrebillAdmission : IDisposable
		{
			private readonly Guid[] roots;

			internal LegacyPrebillAdmission(bool tryOnly, Guid id, Guid root)
			{
				roots = new Guid[2]
				{
					id,
					root
				}.Distinct().ToArray();
				if (tryOnly)
				{
					if (!Monitor.TryEnter(PrebillLock))
					{
						throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.");
					}
				}
				else
				{
					Monitor.Enter(PrebillLock);
				}
				try
				{
					lock (prebillReservationGate)
					{
						// Refuses entry while any root has a child reservation that carries a
						// FreshScope, that is, a reservation made without a group.
						if (roots.Any(delegate(Guid x)
						{
							PrebillAdmission result;
							return prebillChildReservations.TryGetValue(x, out result) && result.FreshScope != null;
						}))
						{
							throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.");
						}
						Guid[] array = roots;
						foreach (Guid key in array)
						{
							int value;
							// Example: two nested admissions for root R leave a count of 2. The
							// first Dispose lowers it to 1, and the second removes the key.
							prebillLegacyRoots[key] = (prebillLegacyRoots.TryGetValue(key, out value) ? (value + 1) : 1);
						}
					}
				}
				catch
				{
					// Releases the monitor if the busy check throws; at that point no roots have
					// been counted yet.
					Monitor.Exit(PrebillLock);
					throw;
				}
			}

			/// <summary>
			/// Must run on the thread that entered, because `Monitor.Exit` throws on any other
			/// thread.
			/// </summary>
			public void Dispose()
			{
				lock (prebillReservationGate)
				{
					Monitor.Exit(PrebillLock);
					Guid[] array = roots;
					foreach (Guid key in array)
					{
						Dictionary<Guid, int> obj = prebillLegacyRoots;
						int num = obj[key] - 1;
						obj[key] = num;
						if (num == 0)
						{
							prebillLegacyRoots.Remove(key);
						}
					}
				}
			}
		}

		/// <summary>
		/// Reserves child ids in `prebillChildReservations`, holds order-lock leases, and can
		/// become `currentPrebillAdmission`. Dispose undoes all three.
		/// </summary>
		private sealed class PrebillAdmission : IDisposable
		{
			private PrebillAdmission previous;

			private bool active;

			internal Guid Root
			{
				get;
			}

			internal Guid? Group
			{
				get;
			}

			internal Func<bool> FreshScope
			{
				get;
			}

			private readonly List<IDisposable> leases = new List<IDisposable>();

			private readonly int ownerThreadId = Thread.CurrentThread.ManagedThreadId;

			private readonly List<Guid> reserved = new List<Guid>();

			internal PrebillAdmission(Guid root, Guid? group, Func<bool> freshScope)
			{
				Root = root;
				Group = group;
				// FreshScope is kept only for admissions without a group, so grouped admissions
				// never block a legacy admission.
				FreshScope = (group.HasValue ? null : freshScope);
			}

			/// <summary>
			/// Fails if any child, or the root, is counted by a legacy admission. The root itself
			/// is reserved only when FreshScope is set.
			/// </summary>
			internal void Reserve(IEnumerable<Guid> children)
			{
				lock (prebillReservationGate)
				{
					if (children.Concat(new Guid[1]
					{
						Root
					}).Any(prebillLegacyRoots.ContainsKey))
					{
						throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.");
					}
					// Distinct prevents the loop from treating its own duplicate entry as a
					// conflict.
					foreach (Guid item2 in children.Where((Guid x) => x != Root || FreshScope != null).Distinct())
					{
						if (prebillChildReservations.TryGetValue(item2, out var value))
						{
							if (!(value.Root != Root))
							{
								Guid? group = value.Group;
								Guid? group2 = Group;
								// Example: admission A (root R, no group, thread 5) holds child C.
								// A second admission with the same root, group and thread skips C
								// without recording it, so it won't remove A's entry. The same
								// request on thread 7 throws. Ids reserved before a throw stay in
								// `reserved` and are released by Dispose.
								if (!(group.HasValue != group2.HasValue) && (!group.HasValue || group.GetValueOrDefault() == group2.GetValueOrDefault()) && value.ownerThreadId == ownerThreadId)
								{
									continue;
								}
							}
							throw new OrderBusyException("SWiP: по заказу выполняется другая операция. Дождитесь её результата.");
						}
						prebillChildReservations.Add(item2, this);
						reserved.Add(item2);
					}
				}
			}

			/// <summary>
			/// Leases are released in reverse order of acquisition in Dispose.
			/// </summary>
			internal void Add(Guid id)
			{
				leases.Add(OrderLocks.Enter(id));
			}

			internal void Activate()
			{
				previous = currentPrebillAdmission;
				currentPrebillAdmission = this;
				active = true;
			}

			public void Dispose()
			{
				// The previous admission is restored only if Activate ran, so an admission that
				// was never activated leaves the slot alone.
				if (active)
				{
					currentPrebillAdmission = previous;
					active = false;
				}
				lock (prebillReservationGate)
				{
					for (int num = leases.Count - 1; num >= 0; num--)
					{
						leases[num].Dispose();
					}
					leases.Clear();
					foreach (Guid item in reserved)
					{
						// Removes only entries that still point at this admission, so reservations
						// held by another admission survive.
						if (prebillChildReservations.TryGetValue(item, out var value) && value == this)
						{
							prebillChildReservations.Remove(item);
						}
					}
					reserved.Clear();
				}
			}
		}

		private sealed class OrdinarySplitNotReadyException : Exception
		{
		}

		private sealed class SplitBillCorrectionRequiredException : Exception
		{
		}

		/// <summary>
		/// Returns true when the id is in `_swipTypeGuids` or equals the bonus, discount or SBP
		/// type id. It also returns true when the name matches one of the listed names, ignoring
		/// case. A null type or an empty id returns false.
		/// </summary>
		internal static bool IsSwipPaymentType(IPaymentType type)
		{
			if (type == null || type.Id == Guid.Empty)
			{
				return false;
			}
			if (type != null && !(type.Id == Guid.Empty) && !_swipTypeGuids.Contains(type.Id) && _bonus?.Id != type.Id && _discount?.Id != type.Id && _sbp?.Id != type.Id && !string.Equals(type.Name, "Swip", StringComparison.OrdinalIgnoreCase) && !string.Equals(type.Name, "SwipDiscount", StringComparison.OrdinalIgnoreCase) && !string.Equals(type.Name, "SWIP DISCOUNT", StringComparison.OrdinalIgnoreCase) && !string.Equals(type.Name, "SwipSBP", StringComparison.OrdinalIgnoreCase))
			{
				return string.Equals(type.Name, "SWIP SBP", StringComparison.OrdinalIgnoreCase);
			}
			return true;
		}

		/// <summary>
		/// The comparison is ordinal and case-sensitive. A null or empty name returns false.
		/// </summary>
		internal static bool IsOtherDiscountType(string name)
		{
			if (!string.IsNullOrEmpty(name))
			{
				return name != Settings.Default.discount_type;
			}
			return false;
		}

		/// <summary>
		/// Takes the cooking place from the product, falling back to the given one. Every id and
		/// the point-of-sale name must be present, purchase.Id must parse to a non-empty Guid,
		/// quantity must be above 0 and price must not be negative. Amount must equal Price ×
		/// Quantity exactly: 50 × 2 with amount 100 passes, while amount 99 throws
		/// `InvalidOperationException`.
		/// </summary>
		private static void AddSplitRow(Purchase purchase, IProduct product, Guid parent, ICookingPlaceType fallback, List<CheckinSplitRow> result)
		{
			ICookingPlaceType arg = product?.CookingPlaceType ?? fallback;
			ICookingPlaceType cookingPlaceType = arg;
			IPointOfSale pointOfSaleType = ((cookingPlaceType == null) ? null : PluginContext.Operations.TryGetPointOfSaleByCookingPlaceType(cookingPlaceType));
			if (product != null && !(product.Id == Guid.Empty) && product.MeasuringUnit != null && !(product.MeasuringUnit.Id == Guid.Empty) && cookingPlaceType != null && !(cookingPlaceType.Id == Guid.Empty) && pointOfSaleType != null && !(pointOfSaleType.Id == Guid.Empty) && !string.IsNullOrWhiteSpace(pointOfSaleType.Name) && !string.IsNullOrWhiteSpace(purchase.ProductId) && Guid.TryParse(purchase.Id, out var purchaseId) && !(purchaseId == Guid.Empty) && !(purchase.Quantity <= 0m) && !(purchase.Price < 0m) && !(purchase.Amount != purchase.Price * purchase.Quantity))
			{
				result.Add(new CheckinSplitRow
				{
					Id = purchase.Id,
					Sku = purchase.ProductId,
					ParentSku = purchase.parentId,
					ParentItem = parent,
					Product = product.Id,
					Unit = product.MeasuringUnit.Id,
					Cooking = cookingPlaceType.Id,
					PosId = pointOfSaleType.Id,
					Pos = pointOfSaleType.Name,
					Route = CheckinRebindGroups.RouteHash(pointOfSaleType.Name),
					Price = purchase.Price,
					Quantity = purchase.Quantity,
					Amount = purchase.Amount
				});
				return;
			}
			throw new InvalidOperationException(AdditionInvalid);
		}

		internal static ValueTuple<decimal, int, int> SwipTotals(IOrder order)
		{
			// Returns the result sum, the number of discounts whose payment type counts as SWiP,
			// and the number of payments accepted by `IsCashPayment`.
			return new ValueTuple<decimal, int, int>(order.ResultSum, order.AppliedDiscounts.Count((IAppliedDiscountItem d) => IsSwipPaymentType(d.PaymentType)), order.Payments.Count((IPaymentItem p) => IsCashPayment(p)));
		}

		/// <summary>
		/// If `DiscountType` or `Bonus` is null, the null-lifted comparisons match items whose own
		/// type id is null, and those sums include them.
		/// </summary>
		private static (decimal total, decimal discount, decimal bonus) FinancialState(IOrder order)
		{
			// Result sum, the SWiP discount on the order and the bonus paid.
			return (order.ResultSum, order.AppliedDiscounts.Where((IAppliedDiscountItem d) => d.Discount?.DiscountType?.Id == DiscountType?.Id).Sum((IAppliedDiscountItem d) => d.DiscountSum), order.Payments.Where((IPaymentItem p) => p.Type?.Id == Bonus?.Id).Sum((IPaymentItem p) => p.Sum));
		}

		private static (decimal sum, decimal total, decimal used) Totals(IOrder order)
		{
			// Result sum, all discounts on the order and all payments made on it.
			return (order.ResultSum, order.AppliedDiscounts.Sum((IAppliedDiscountItem d) => d.DiscountSum), order.Payments.Sum((IPaymentItem p) => p.Sum));
		}

		/// <summary>
		/// Returns null when no id is given or the map has no entry for it.
		/// </summary>
		private static Guid? MapCooking(Guid? cooking, Dictionary<Guid, Guid> map)
		{
			if (!cooking.HasValue || !map.TryGetValue(cooking.Value, out var value))
			{
				return default(Guid?);
			}
			return value;
		}

		internal static ValueTuple<decimal, int, int> ForeignTotals(IOrder current)
		{
			// Parallels SwipTotals, but counts discounts with foreign payment types and payments
			// that `IsSettledPayment` accepts.
			return new ValueTuple<decimal, int, int>(current.ResultSum, current.AppliedDiscounts.Count((IAppliedDiscountItem d) => IsForeignPaymentType(d.PaymentType)), current.Payments.Count((IPaymentItem p) => IsSettledPayment(p)));
		}

		/// <summary>
		/// A non-null type is foreign when its id is outside `_swipTypeGuids` and differs from the
		/// Bonus, SBP and Discount ids. Null properties compare as unequal here.
		/// </summary>
		internal static bool IsForeignPaymentType(IPaymentType type)
		{
			if (type != null && !_swipTypeGuids.Contains(type.Id))
			{
				Guid id = type.Id;
				Guid? id2 = Bonus?.Id;
				if (!(id == id2.GetValueOrDefault() && id2.HasValue))
				{
					id = type.Id;
					Guid? id3 = SBP?.Id;
					if (!(id == id3.GetValueOrDefault() && id3.HasValue))
					{
						id = type.Id;
						Guid? id4 = Discount?.Id;
						return id != id4;
					}
				}
			}
			return false;
		}

		private static ListStorage<SwipData> ResolveStore(SplitGroupPersistence persistence, ListStorage<SwipData> navigationStore)
		{
			// Falls back to `CurrentStore` when persistence is null or has no store.
			return persistence?.Store ?? SplitGroupPersistence.CurrentStore(navigationStore);
		}

		internal static string FormatSum(decimal? value)
		{
			// Invariant culture makes 1234.5 print as "1234.5" in every locale; null prints as
			// "unknown".
			return value?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
		}

		internal static string FormatAmount(decimal? value)
		{
			return value?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
		}

		internal static bool IsSettledPayment(IPaymentItem payment)
		{
			// Bonus payments count as settled here. Payments with the discount type, prepays,
			// payments processed as discounts, donations and non-positive sums do not.
			if (payment?.Type != null && payment.Id != Guid.Empty && payment.Type.Id != Guid.Empty && payment.Type.Id != Discount?.Id && !payment.IsPrepay && !payment.IsProcessedAsDiscount && !payment.Type.ProcessAsDiscount && payment.DonationType == null)
			{
				return payment.Sum > 0m;
			}
			return false;
		}

		internal static bool IsSettledPaymentWithoutBonus(IPaymentItem payment)
		{
			if (payment?.Type != null && payment.Id != Guid.Empty && payment.Type.Id != Guid.Empty && payment.Type.Id != Discount.Id && payment.Type.Id != Bonus.Id && !payment.IsPrepay && !payment.IsProcessedAsDiscount && !payment.Type.ProcessAsDiscount && payment.DonationType == null)
			{
				return payment.Sum > 0m;
			}
			return false;
		}

		/// <summary>
		/// Prepay is not checked here, unlike in IsSettledPayment; the payment must be of cash
		/// kind, have a positive sum and not use the bonus type.
		/// </summary>
		internal static bool IsCashPayment(IPaymentItem payment)
		{
			if (payment?.Type != null && payment.Id != Guid.Empty && payment.Type.Id != Guid.Empty && payment.Type.Id != Discount?.Id && payment.Type.Id != Bonus?.Id && payment.Type.Kind == PaymentTypeKind.Cash && payment.Sum > 0m && !payment.Type.ProcessAsDiscount && payment.DonationType == null)
			{
				return !payment.IsProcessedAsDiscount;
			}
			return false;
		}

		internal static bool IsCashTender(IPaymentItem payment)
		{
			// No sum or payment-id check is made, so a zero-sum cash item still counts; prepays
			// are excluded.
			if (payment?.Type != null && !(payment.Type.Id == Guid.Empty) && !(payment.Type.Id == Discount.Id) && payment.Type.Kind == PaymentTypeKind.Cash && !payment.IsPrepay && !payment.IsProcessedAsDiscount && !payment.Type.ProcessAsDiscount)
			{
				return payment.DonationType == null;
			}
			return false;
		}
	}
}
