/*
 * Keeps, for each order id, an in-memory epoch Guid that every re-entry flow must still match, and
 * mirrors it in per-order JSON receipts holding the epoch, the executing intent's generation and
 * root, the server order id and the server ids that are revoked. Code records the epoch it saw in
 * an async-local flow stack through Observe, and becomes stale once Revoke, IntentStarted or
 * BeginResetSuccessor moves that epoch. TryExecute drives an explicit re-entry: it recovers a
 * detached check, picks the order group, revokes members without a receipt, and installs a
 * thread-local Permit holding the group's epochs and allowed server ids. It then runs the customer
 * rebind and, when it observes a completion, publishes receipts for every part. Most epoch changes
 * and cleanup ownership go through the per-storage NativeGate, while each receipt write holds an
 * exclusive lock file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Operations;
using Brarovo.Front.Api.Data.Orders.Events;
using Brarovo.Front.Api.SyleLor.Modules.Finance;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor.Host
{
	internal static class OrdinaryCheckinReentry
	{
		/// <summary>
		/// Russian cashier-facing texts; IntegrityMessage is raised when a needed receipt is
		/// missing or fails validation.
		/// </summary>
		private const string IntegrityMessage =
			"SWiP: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.";
		private const string StaleMessage =
			"Новая попытка SWiP отменена. Можно продолжить работу с чеком без SWiP.";
		private const string RouteMessage =
			"SWiP: перепривязка покупателя недоступна для текущего состояния заказа. Проверьте оплаты и состав связанных чеков; при расхождении обратитесь в поддержку.";
		private const string CancelRestoreMessage =
			"Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.";
		private const string ReentryBlockedMessage =
			"Повторное применение SWiP пока недоступно: предыдущая операция или состояние чека требуют проверки.";
		private const string RebindPendingMessage =
			"SWiP: перепривязка покупателя не завершена. Откройте SWiP Check-in для проверки состояния; до подтверждения результата не оплачивайте заказ.";

		/// <summary>
		/// One JSON file per native order, named by the id in "N" format. ValidateReceipt rejects
		/// it unless Schema is 1, NativeId matches the file's id, Epoch is non-empty and
		/// RevokedServers is non-null.
		/// </summary>
		private sealed class Receipt
		{
			public int Schema { get; set; } = 1;
			public Guid NativeId { get; set; }
			/// <summary>
			/// A receipt counts as current or published only while this equals the in-memory epoch
			/// of the order.
			/// </summary>
			public Guid Epoch { get; set; }
			/// <summary>
			/// Generation and RootId copy the intent that executed the order; IsPublished matches
			/// them against the journal.
			/// </summary>
			public Guid Generation { get; set; }
			public Guid RootId { get; set; }
			public bool Published { get; set; }
			public string ServerId { get; set; }
			/// <summary>
			/// Cashier exit epoch selected when the receipt was written; a published receipt stands
			/// only while the active exit epoch equals it. Left out of the JSON when null.
			/// </summary>
			[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
			public Guid? SupersededExitEpoch { get; set; }
			/// <summary>
			/// Server order ids no longer accepted for this order; each rewrite in this class
			/// carries the earlier entries forward.
			/// </summary>
			public string[] RevokedServers { get; set; } = Array.Empty<string>();
		}

		/// <summary>
		/// Per-storage state. Epochs has no entry for an order until one is selected or restored in
		/// this session. Cleanups is a plain dictionary and is read and written only under
		/// NativeGate.
		/// </summary>
		private sealed class State
		{
			internal readonly ConcurrentDictionary<Guid, Guid> Epochs =
				new ConcurrentDictionary<Guid, Guid>();
			internal readonly object NativeGate = new object();
			internal readonly Dictionary<Guid, Guid> Cleanups =
				new Dictionary<Guid, Guid>();
		}

		/// <summary>
		/// State is keyed by the storage instance, so a new storage starts with empty state. The
		/// owner checks against SyleLor.Storage reject callers still holding an earlier storage.
		/// </summary>
		private static readonly ConditionalWeakTable<ListStorage<SwipData>, State> States =
			new ConditionalWeakTable<ListStorage<SwipData>, State>();
		/// <summary>
		/// Async-local stack of observed flows linked through Flow.Previous, so each async path
		/// keeps the epochs it saw.
		/// </summary>
		private static readonly AsyncLocal<Flow> Context = new AsyncLocal<Flow>();
		/// <summary>
		/// Thread-local permit of the running explicit re-entry; ThreadLocal does not follow awaits
		/// onto other threads.
		/// </summary>
		private static readonly ThreadLocal<Permit> Explicit = new ThreadLocal<Permit>();

		/// <summary>
		/// State of the current storage, created on first use.
		/// </summary>
		private static State Session => States.GetOrCreateValue(SyleLor.Storage);

		/// <summary>
		/// Disposing sets the ambient value to Previous rather than to whatever was current, so
		/// flows have to be disposed in reverse order of creation. ForeignCallback marks flows
		/// opened while a permit was active on the thread; Stale treats those as stale.
		/// </summary>
		private sealed class Flow : IDisposable
		{
			internal Guid Id;
			internal Guid Epoch;
			internal bool ForeignCallback;
			internal Flow Previous;
			public void Dispose() => Context.Value = Previous;
		}

		/// <summary>
		/// Epochs holds the epoch each group member must keep, ExitEpochs the cashier exit epoch
		/// seen at the start, and Servers the server order ids allowed per member. Dispose turns
		/// Active off and restores the enclosing permit.
		/// </summary>
		private sealed class Permit : IDisposable
		{
			internal ListStorage<SwipData> Owner;
			internal CheckinRebindIntent Intent;
			internal Dictionary<Guid, Guid> Epochs;
			internal Dictionary<Guid, Guid?> ExitEpochs;
			internal volatile bool Active = true;
			internal readonly Dictionary<Guid, HashSet<string>> Servers =
				new Dictionary<Guid, HashSet<string>>();
			internal Permit Previous;
			public void Dispose()
			{
				Active = false;
				Explicit.Value = Previous;
			}
		}

		/// <summary>
		/// Carries a failed rebind attempt out to TryExecute, whose handler accepts it only after
		/// the matching permit has been disposed.
		/// </summary>
		internal sealed class EndedAttempt : Exception
		{
			internal readonly ListStorage<SwipData> Owner;
			internal readonly CheckinRebindIntent Intent;

			internal EndedAttempt(
				ListStorage<SwipData> owner,
				CheckinRebindIntent intent)
			{
				Owner = owner;
				Intent = intent;
			}
		}

		/// <summary>
		/// Snapshot of an order's epoch for one storage, taken together with the ambient flow.
		/// present records whether memory held an entry, so a later check or swap can tell "nothing
		/// stored" apart from a stored value.
		/// </summary>
		internal sealed class CapturedEpoch
		{
			internal readonly ListStorage<SwipData> Owner;
			internal readonly Guid Id;
			internal readonly Guid Value;
			private readonly State state;
			private readonly Flow flow;
			private readonly bool present;

			private CapturedEpoch(
				ListStorage<SwipData> owner, Guid id, Guid value,
				State state, Flow flow, bool present)
			{
				Owner = owner;
				Id = id;
				Value = value;
				this.state = state;
				this.flow = flow;
				this.present = present;
			}

			/// <summary>
			/// With selected set, capture succeeds only inside a non-foreign flow for the same id
			/// whose epoch equals the stored one (or its own, if none is stored). Otherwise the
			/// value is the stored epoch or one derived from disk by Epoch. Returns null for a
			/// storage that is no longer current.
			/// </summary>
			internal static CapturedEpoch Capture(
				ListStorage<SwipData> owner, Guid id, bool selected = false)
			{
				if (!ReferenceEquals(owner, SyleLor.Storage)) return null;
				var ambient = Context.Value;
				if (selected && (ambient == null || ambient.Id != id || ambient.ForeignCallback))
					return null;
				var state = States.GetOrCreateValue(owner);
				var present = state.Epochs.TryGetValue(id, out var value);
				if (!present)
					value = selected ? ambient.Epoch : Epoch(id);
				if (selected && ambient.Epoch != value) return null;
				return new CapturedEpoch(owner, id, value, state, ambient, present);
			}

			/// <summary>
			/// When memory has no entry, falls back to this thread's permit epoch for the same
			/// storage, then the ambient flow's epoch for the same id, else Guid.Empty. Unlike
			/// Capture it does not derive anything from disk.
			/// </summary>
			internal static CapturedEpoch CaptureExecutor(
				ListStorage<SwipData> owner, Guid id)
			{
				if (!ReferenceEquals(owner, SyleLor.Storage)) return null;
				var state = States.GetOrCreateValue(owner);
				var ambient = Context.Value;
				var present = state.Epochs.TryGetValue(id, out var value);
				if (!present)
				{
					var permit = Explicit.Value;
					if (permit == null || !ReferenceEquals(permit.Owner, owner) ||
						!permit.Epochs.TryGetValue(id, out value))
						value = ambient != null && ambient.Id == id ? ambient.Epoch : Guid.Empty;
				}
				return new CapturedEpoch(owner, id, value, state, ambient, present);
			}

			/// <summary>
			/// Runs publish under NativeGate, so a revoke and publish inside it cannot interleave
			/// with other gated epoch changes.
			/// </summary>
			internal bool CommitSelection(Func<bool> publish)
			{
				lock (state.NativeGate)
					return publish();
			}

			internal bool SameFlow => ReferenceEquals(flow, Context.Value);

			/// <summary>
			/// True while memory still holds the captured value, or, if nothing was stored at
			/// capture, while nothing is stored. False once the storage is replaced.
			/// </summary>
			internal bool Current
			{
				get
				{
					if (!ReferenceEquals(Owner, SyleLor.Storage)) return false;
					if (!state.Epochs.TryGetValue(Id, out var current)) return !present;
					return current == Value;
				}
			}

			/// <summary>
			/// exit gets a fresh value even on failure. Succeeds only from the capturing,
			/// non-foreign flow for this id, and uses compare-and-swap (or add when nothing was
			/// stored), so a concurrent change wins.
			/// </summary>
			internal bool TryRevoke(out Guid exit)
			{
				exit = Guid.NewGuid();
				lock (state.NativeGate)
				{
					if (!SameFlow || !Current || flow?.Id != Id || flow.ForeignCallback)
						return false;
					return present
						? state.Epochs.TryUpdate(Id, exit, Value)
						: state.Epochs.TryAdd(Id, exit);
				}
			}

			/// <summary>
			/// True at once if memory already holds exit, so repeated adoption is harmless.
			/// Otherwise swaps from the captured value, or adds only if nothing was stored at
			/// capture and still isn't.
			/// </summary>
			internal bool TryAdoptExit(Guid exit)
			{
				if (exit == Guid.Empty || !ReferenceEquals(Owner, SyleLor.Storage)) return false;
				lock (state.NativeGate)
				{
					if (state.Epochs.TryGetValue(Id, out var current))
						return current == exit ||
							current == Value && state.Epochs.TryUpdate(Id, exit, Value);
					return !present && state.Epochs.TryAdd(Id, exit);
				}
			}
		}

		/// <summary>
		/// Marks a single cleanup owner per order. Dispose removes the mark only while it still
		/// carries this lease's token, and the exchange makes a second Dispose do nothing.
		/// </summary>
		private sealed class CleanupLease : IDisposable
		{
			private State state;
			private readonly Guid id;
			private readonly Guid token;

			internal CleanupLease(State state, Guid id, Guid token)
			{
				this.state = state;
				this.id = id;
				this.token = token;
			}

			public void Dispose()
			{
				var owned = Interlocked.Exchange(ref state, null);
				if (owned == null) return;
				lock (owned.NativeGate)
					if (owned.Cleanups.TryGetValue(id, out var current) && current == token)
						owned.Cleanups.Remove(id);
			}
		}

		/// <summary>
		/// Yields an EndedAttempt to throw when the intent is the one on this thread's active
		/// permit for the current storage; null in every other case.
		/// </summary>
		internal static EndedAttempt DeferFailedAttempt(CheckinRebindIntent intent)
		{
			var permit = Explicit.Value;
			return intent != null && permit != null && permit.Active &&
				ReferenceEquals(permit.Owner, SyleLor.Storage) &&
				ReferenceEquals(permit.Intent, intent)
					? new EndedAttempt(permit.Owner, intent)
					: null;
		}

		/// <summary>
		/// Falls back to the integration's data directory when no storage is set.
		/// </summary>
		private static string DirectoryPath
		{
			get
			{
				var storage = SyleLor.Storage;
				return Path.Combine(
					storage == null
						? PluginContext.Integration.GetDataStorageDirectoryPath()
						: storage.DataDirectory,
					"ordinary-checkin-reentry-v1");
			}
		}

		private static string PathFor(Guid id) => Path.Combine(
			DirectoryPath, id.ToString("N") + ".json");

		/// <summary>
		/// An invalid receipt throws IntegrityMessage instead of reading as missing; a null read
		/// passes through as null.
		/// </summary>
		private static Receipt Read(Guid id) => ValidateReceipt(
			AtomicJsonFile.Read<Receipt>(PathFor(id), false), id);

		private static Receipt ValidateReceipt(Receipt r, Guid id)
		{
			if (r != null && (r.Schema != 1 || r.NativeId != id ||
				r.Epoch == Guid.Empty || r.RevokedServers == null))
				throw new InvalidOperationException(IntegrityMessage);
			return r;
		}

		/// <summary>
		/// Reads a receipt under an arbitrary data root through CashierFreedom's inspection
		/// helpers; hash comes from that helper, and the result is null when there is no receipt.
		/// </summary>
		internal static Guid? InspectSupersededExitEpoch(string root, Guid id, out string hash)
		{
			var directory = Path.Combine(root, "ordinary-checkin-reentry-v1");
			CashierFreedom.CheckDegradedExitDirectory(directory);
			return ValidateReceipt(CashierFreedom.InspectDegradedExitFile<Receipt>(
				Path.Combine(directory, id.ToString("N") + ".json"),
				out hash), id)?.SupersededExitEpoch;
		}

		/// <summary>
		/// A local exit is confirmed by the unpublished receipt its revoke wrote: the receipt holds
		/// the owner's current epoch and revokes the stored server and every server of the exit
		/// marker. A missing receipt confirms nothing; an unreadable one throws.
		/// </summary>
		internal static bool ConfirmsLocalExit(
			ListStorage<SwipData> owner, Guid id, string serverId, string[] serverIds)
		{
			var directory = Path.Combine(owner.DataDirectory, "ordinary-checkin-reentry-v1");
			CashierFreedom.CheckDegradedExitDirectory(directory);
			var receipt = ValidateReceipt(CashierFreedom.InspectDegradedExitFile<Receipt>(
				Path.Combine(directory, id.ToString("N") + ".json"), out _), id);
			// An empty serverIds array adds no condition beyond the stored server.
			return receipt != null && !receipt.Published &&
				IsCurrentEpoch(owner, id, receipt.Epoch) &&
				receipt.RevokedServers.Contains(serverId) &&
				serverIds.All(receipt.RevokedServers.Contains);
		}

		/// <summary>
		/// Order of lookup: the in-memory entry, then a restored reset epoch, which is stored, then
		/// a value derived from disk, which is not stored. A selected exit epoch wins unless the
		/// receipt is published and already superseded that same exit. Example: a published receipt
		/// with SupersededExitEpoch E yields the receipt epoch while E is selected, but F when F is
		/// selected. With no exit and no receipt the result is Guid.Empty.
		/// </summary>
		private static Guid Epoch(Guid id)
		{
			if (Session.Epochs.TryGetValue(id, out var selected))
				return selected;
			var reset = UnifiedPrepaymentReset.RestoredEpoch(id);
			if (reset != null) return Session.Epochs.GetOrAdd(id, reset.Value);
			var ordinaryReceipt = Read(id);
			var exit = CashierFreedom.SelectedExitEpoch(id);
			return exit != null && (ordinaryReceipt?.Published != true ||
				ordinaryReceipt.SupersededExitEpoch != exit)
				? exit.Value
				: ordinaryReceipt?.Epoch ?? Guid.Empty;
		}

		/// <summary>
		/// Revokes the ambient flow's epoch and hands the new one to publish under NativeGate;
		/// throws StaleMessage when the ambient flow is missing, foreign or outdated. The returned
		/// flow replaces the ambient one, since its Previous skips it, so disposing it returns to
		/// the flow beneath.
		/// </summary>
		internal static IDisposable BeginResetSuccessor(
			Guid id,
			Action<Guid> publish,
			out Guid epoch)
		{
			var captured = CapturedEpoch.Capture(SyleLor.Storage, id, selected: true);
			var selected = Guid.Empty;
			if (captured == null || !captured.CommitSelection(() =>
			{
				if (!captured.TryRevoke(out selected)) return false;
				publish(selected);
				return true;
			})) throw new OperationCanceledException(StaleMessage);
			epoch = selected;
			var previous = Context.Value;
			var flow = new Flow { Id = id, Epoch = epoch, Previous = previous?.Previous };
			Context.Value = flow;
			return flow;
		}

		/// <summary>
		/// publish runs only while the epoch is current and under NativeGate, so no gated epoch
		/// change falls between the check and the publish.
		/// </summary>
		internal static bool CommitCurrentEpoch(
			ListStorage<SwipData> owner, Guid id, Guid epoch, Func<bool> publish)
		{
			if (!ReferenceEquals(owner, SyleLor.Storage)) return false;
			var nativeGate = States.GetOrCreateValue(owner).NativeGate;
			lock (nativeGate)
				return IsCurrentEpoch(owner, id, epoch) && publish();
		}

		/// <summary>
		/// Reads memory only: an order with no stored entry is not current, even when disk would
		/// derive the same epoch.
		/// </summary>
		internal static bool IsCurrentEpoch(
			ListStorage<SwipData> owner, Guid id, Guid epoch) =>
			ReferenceEquals(owner, SyleLor.Storage) &&
			States.GetOrCreateValue(owner).Epochs.TryGetValue(
				id, out var current) && current == epoch;

		/// <summary>
		/// TryAdd leaves an existing entry alone, so this only seeds an order with no entry.
		/// </summary>
		internal static void RestoreSelectedExitEpoch(
			ListStorage<SwipData> owner, Guid id, Guid epoch)
		{
			if (ReferenceEquals(owner, SyleLor.Storage))
				States.GetOrCreateValue(owner).Epochs.TryAdd(id, epoch);
		}

		/// <summary>
		/// Null when the epoch is not current or another lease holds the order; IntentStarted
		/// refuses to advance an order while a lease is held.
		/// </summary>
		internal static IDisposable TryOwnSelectedCleanup(
			ListStorage<SwipData> owner, Guid id, Guid epoch)
		{
			var state = States.GetOrCreateValue(owner);
			lock (state.NativeGate)
			{
				if (!IsCurrentEpoch(owner, id, epoch) ||
					state.Cleanups.ContainsKey(id)) return null;
				var token = Guid.NewGuid();
				state.Cleanups[id] = token;
				return new CleanupLease(state, id, token);
			}
		}

		/// <summary>
		/// After a failed attempt, members that had an exit epoch at the start and are not
		/// published go back to the currently selected exit epoch, or to the one seen at the start.
		/// TryUpdate replaces only the permit's own epoch, so an epoch moved in the meantime is
		/// kept.
		/// </summary>
		private static void RestoreFailedSelectedExit(Permit permit)
		{
			if (permit == null || !ReferenceEquals(permit.Owner, SyleLor.Storage)) return;
			foreach (var item in permit.Epochs)
				if (permit.ExitEpochs.TryGetValue(item.Key, out var previous) &&
					previous != null && !IsPublished(item.Key))
				{
					var current = CashierFreedom.SelectedExitEpoch(item.Key) ?? previous;
					var state = Session;
					lock (state.NativeGate)
						state.Epochs.TryUpdate(item.Key, current.Value, item.Value);
				}
		}

		/// <summary>
		/// The lock file opened with FileShare.None serializes writers of one receipt, other
		/// processes included. The epoch is checked before and after writing. If it moved during
		/// the write and memory holds a newer one, the receipt is rewritten unpublished under that
		/// epoch, with its server id moved into RevokedServers. A stale write always ends in
		/// OperationCanceledException.
		/// </summary>
		private static void WriteReceipt(Receipt receipt, ListStorage<SwipData> owner = null)
		{
			owner = owner ?? SyleLor.Storage;
			var path = Path.Combine(
				owner.DataDirectory, "ordinary-checkin-reentry-v1",
				receipt.NativeId.ToString("N") + ".json");
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			using (var writer = new FileStream(path + ".writer.lock",
				FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				if (!IsCurrentEpoch(owner, receipt.NativeId, receipt.Epoch))
					throw new OperationCanceledException(StaleMessage);
				AtomicJsonFile.Write(path, receipt);
				if (IsCurrentEpoch(owner, receipt.NativeId, receipt.Epoch)) return;
				if (ReferenceEquals(owner, SyleLor.Storage) &&
					States.GetOrCreateValue(owner).Epochs.TryGetValue(
						receipt.NativeId, out var selected))
				{
					receipt.RevokedServers = receipt.RevokedServers
						.Concat(new[] { receipt.ServerId })
						.Where(x => !string.IsNullOrWhiteSpace(x))
						.Distinct()
						.ToArray();
					receipt.Epoch = selected;
					receipt.Published = false;
					receipt.ServerId = null;
					receipt.SupersededExitEpoch = null;
					AtomicJsonFile.Write(path, receipt);
				}
				throw new OperationCanceledException(StaleMessage);
			}
		}

		/// <summary>
		/// Writes an unpublished receipt at epoch that revokes the prior receipt's servers and
		/// server id, plus server. The prior file is read without validation. Any failure, a stale
		/// epoch included, is traced and returns false.
		/// </summary>
		internal static bool PersistSelectedExit(
			ListStorage<SwipData> owner, Guid id, Guid epoch, string server)
		{
			if (!IsCurrentEpoch(owner, id, epoch)) return false;
			try
			{
				var prior = AtomicJsonFile.Read<Receipt>(
					Path.Combine(owner.DataDirectory,
						"ordinary-checkin-reentry-v1",
						id.ToString("N") + ".json"),
					false);
				var receipt = new Receipt
				{
					NativeId = id,
					Epoch = epoch,
					RevokedServers = (prior?.RevokedServers ?? Array.Empty<string>())
						.Concat(new[] { prior?.ServerId, server })
						.Where(x => !string.IsNullOrWhiteSpace(x))
						.Distinct()
						.ToArray()
				};
				WriteReceipt(receipt, owner);
				return true;
			}
			catch
			{
				Trace(id, "exit", "generation-save-unavailable");
				return false;
			}
		}

		/// <summary>
		/// Records the epoch seen now, or Guid.Empty if it cannot be derived. A flow opened while a
		/// permit is active on this thread is marked foreign.
		/// </summary>
		internal static IDisposable Observe(Guid id)
		{
			Guid epoch;
			try { epoch = Epoch(id); }
			catch { epoch = Guid.Empty; }
			var flow = new Flow
			{
				Id = id,
				Epoch = epoch,
				Previous = Context.Value,
				ForeignCallback = Explicit.Value != null
			};
			Context.Value = flow;
			return flow;
		}

		/// <summary>
		/// Checks every flow for this id on the stack, not only the innermost, so a revoked outer
		/// observation also makes nested code stale. Any exception counts as stale.
		/// </summary>
		internal static bool Stale(Guid id)
		{
			try
			{
				for (var current = Context.Value; current != null; current = current.Previous)
					if (current.Id == id && (current.ForeignCallback ||
							current.Epoch != Epoch(id))) return true;
				return false;
			}
			catch { return true; }
		}

		/// <summary>
		/// Needs an active permit whose epoch for id equals the current one, a non-stale flow, and
		/// an unchanged exit epoch; any exception gives false.
		/// </summary>
		internal static bool Permits(Guid id)
		{
			try
			{
				var permit = Explicit.Value;
				return permit != null && permit.Active &&
					permit.Epochs.TryGetValue(id, out var token) &&
					token == Epoch(id) && !Stale(id) &&
					permit.ExitEpochs.TryGetValue(id, out var selected) &&
					selected == CashierFreedom.SelectedExitEpochWithNative(id);
			}
			catch { return false; }
		}

		/// <summary>
		/// Permits(id) succeeding guarantees Explicit.Value is set; the data's server id must also
		/// be in the permit's allowed set.
		/// </summary>
		internal static bool Permits(SwipData data)
		{
			return data != null && Permits(data.orderId) &&
				Explicit.Value.Servers.TryGetValue(data.orderId, out var servers) &&
				servers.Contains(data.order?.Id ?? "");
		}

		/// <summary>
		/// Does nothing without a permit; otherwise any member losing permission aborts with
		/// StaleMessage.
		/// </summary>
		internal static void EnsureCurrent()
		{
			var permit = Explicit.Value;
			if (permit != null && permit.Epochs.Keys.Any(x => !Permits(x)))
				throw new OperationCanceledException(StaleMessage);
		}

		/// <summary>
		/// Runs under PublicationGate. For each part, moves the order from the permit's epoch to a
		/// fresh executor epoch under NativeGate, seeding memory with the old epoch if it was
		/// empty. It refuses when a cleanup lease is held or memory has moved, and then rewrites
		/// the receipt unpublished with the intent's generation and root.
		/// </summary>
		internal static void IntentStarted(CheckinRebindIntent intent)
		{
			var permit = Explicit.Value;
			if (permit == null) return;
			lock (CheckinPrepaymentDetach.PublicationGate)
			{
				EnsureCurrent();
				permit.Intent = intent;
				foreach (var part in intent.Parts)
				{
					var id = part.NativeId;
					var receipt = Read(id) ??
						throw new InvalidOperationException(IntegrityMessage);
					var old = permit.Epochs[id];
					var executor = Guid.NewGuid();
					var state = Session;
					lock (state.NativeGate)
						if (state.Cleanups.ContainsKey(id) ||
							state.Epochs.GetOrAdd(id, old) != old ||
							!state.Epochs.TryUpdate(id, executor, old))
							throw new OperationCanceledException(StaleMessage);
					CheckinCustomerRebind.AdvanceExecutorEpoch(
						intent, id, old, executor);
					permit.Epochs[id] = executor;
					var ambient = Context.Value;
					// The ambient flow is replaced rather than nested, because Stale walks the
					// whole stack and would still find the old epoch in a parent flow.
					if (ambient != null && ambient.Id == id)
						Context.Value = new Flow
						{
							Id = id,
							Epoch = executor,
							Previous = ambient.Previous,
							ForeignCallback = ambient.ForeignCallback
						};
					// Passes only if the permit and the ambient flow both carry the executor
					// epoch.
					EnsureCurrent();
					receipt.Epoch = executor;
					receipt.Generation = intent.Generation;
					receipt.RootId = intent.RootId;
					receipt.Published = false;
					receipt.SupersededExitEpoch = permit.ExitEpochs[id];
					WriteReceipt(receipt);
				}
				EnsureCurrent();
			}
		}

		/// <summary>
		/// Under a permit, a store is accepted only for a permitted order whose server id is the
		/// journal part's old or next one. The id is then added to the allowed servers, so later
		/// Permits(data) calls accept it.
		/// </summary>
		internal static void BeforeStore(SwipData data)
		{
			if (Explicit.Value == null) return;
			EnsureCurrent();
			if (!Permits(data.orderId)) throw new InvalidOperationException(RouteMessage);
			var intent = CheckinRebindJournal.Current.Find(data.orderId);
			var part = intent?.Parts.SingleOrDefault(x => x.NativeId == data.orderId);
			if (part == null || data.order?.Id == null ||
				(data.order.Id != part.Old.order.Id &&
					data.order.Id != part.Next?.order?.Id)) throw new InvalidOperationException(RouteMessage);
			Explicit.Value.Servers[data.orderId].Add(data.order.Id);
		}

		/// <summary>
		/// True only if the receipt is published at the current epoch with a server id and matching
		/// exit, its intent is completed at the same generation, and every part's receipt, data and
		/// next server id agree. Any exception gives false.
		/// </summary>
		internal static bool IsPublished(Guid id)
		{
			try
			{
				var r = Read(id);
				if (r?.Published != true || r.Epoch != Epoch(id) || string.IsNullOrEmpty(r.ServerId))
					return false;
				var activeExit = CashierFreedom.SelectedExitEpochWithNative(id);
				if (activeExit != null && r.SupersededExitEpoch != activeExit)
					return false;
				var intent = CheckinRebindJournal.Current.Read(r.RootId);
				if (intent?.Completed != true || intent.Generation != r.Generation)
					return false;
				foreach (var part in intent.Parts)
				{
					var partReceipt = Read(part.NativeId);
					var data = SyleLor.Storage.GetFinancialData(part.NativeId);
					if (partReceipt?.Published != true ||
						partReceipt.Generation != r.Generation ||
						partReceipt.Epoch != Epoch(part.NativeId) ||
						data == null || data.cashier_detached ||
						data.order?.Id != partReceipt.ServerId ||
						partReceipt.ServerId != part.Next?.order?.Id)
						return false;
					var partExit = CashierFreedom.SelectedExitEpochWithNative(part.NativeId);
					if (partExit != null && partReceipt.SupersededExitEpoch != partExit)
						return false;
				}
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Scans every receipt in the directory; one unreadable or invalid file throws
		/// IntegrityMessage instead of being skipped. A blank server id is never reported as
		/// revoked.
		/// </summary>
		internal static bool Revoked(string server)
		{
			if (string.IsNullOrWhiteSpace(server)) return false;
			var directory = DirectoryPath;
			if (!Directory.Exists(directory)) return false;
			foreach (var file in Directory.EnumerateFiles(directory, "*.json"))
			{
				var receipt = AtomicJsonFile.Read<Receipt>(file, false);
				if (receipt == null || receipt.Schema != 1 ||
					receipt.RevokedServers == null) throw new InvalidOperationException(IntegrityMessage);
				if (receipt.RevokedServers.Contains(server)) return true;
			}
			return false;
		}

		internal static bool Revoked(Guid nativeId, string server)
		{
			if (string.IsNullOrWhiteSpace(server)) return false;
			var receipt = Read(nativeId);
			return receipt != null &&
				receipt.RevokedServers.Contains(server);
		}

		/// <summary>
		/// The fresh epoch goes into memory first, so existing flows and permits for the order go
		/// stale even if the write fails. The unpublished receipt then revokes the earlier
		/// receipt's servers and server id, plus the current data's server id. A failed write is
		/// traced and returns false.
		/// </summary>
		internal static bool Revoke(Guid id)
		{
			var epoch = Guid.NewGuid();
			var state = Session;
			lock (state.NativeGate)
				state.Epochs[id] = epoch;
			try
			{
				lock (CheckinPrepaymentDetach.PublicationGate)
				{
					var receipt = Read(id);
					var data = SyleLor.Storage.GetFinancialData(id);
					var servers = (receipt?.RevokedServers ?? Array.Empty<string>())
						.Concat(new[] { receipt?.ServerId, data?.order?.Id })
						.Where(x => !string.IsNullOrWhiteSpace(x))
						.Distinct()
						.ToArray();
					WriteReceipt(new Receipt
					{
						NativeId = id,
						Epoch = epoch,
						RevokedServers = servers
					});
				}
				return true;
			}
			catch
			{
				Trace(id, "exit", "generation-save-unavailable");
				return false;
			}
		}

		/// <summary>
		/// Requires an origin check with no prepayment attempt, no prepay or non-zero payment, no
		/// pending or unknown outcome, no close acknowledgement, status New and nothing paid. Any
		/// exception gives false.
		/// </summary>
		internal static bool KnownOrdinary(Guid id)
		{
			try
			{
				var data = SyleLor.Storage.GetFinancialData(id);
				var order = PluginContext.Operations.TryGetOrderById(id);
				return CheckinRebindGroups.Origin(data) &&
					data.checkin_prepayment_attempt_id == null &&
					order != null &&
					!order.Payments.Any(x => x.IsPrepay || x.Sum != decimal.Zero) &&
					!data.financial_operation_pending &&
					!data.loyalty_outcome_unknown &&
					!data.close_outcome_unknown &&
					!data.identity_binding_pending &&
					data.close_ack_utc == null &&
					data.order?.OrderStatus == OrderStatus.New &&
					data.order.paid == decimal.Zero;
			}
			catch { return false; }
		}

		/// <summary>
		/// Returns false only when the order is neither detached nor published. Once it proceeds it
		/// returns true and reports failures by popup, except an EndedAttempt that does not match,
		/// which leaves as an EntryException.
		/// </summary>
		internal static bool TryExecute(
			SyleLor plugin, Brarovo.Front.Api.Data.Orders.IOrder order, IOperationService operations,
			Brarovo.Front.Api.UI.IViewManager view)
		{
			var detached = CashierFreedom.IsDetached(order.Id);
			if (!detached && !IsPublished(order.Id)) return false;
			Permit permit = null;
			try
			{
				if (detached &&
					!CashierFreedom.Recover(order.Id, operations))
					throw new InvalidOperationException(CancelRestoreMessage);
				var intent = CheckinRebindJournal.Current.Find(order.Id);
				if (intent != null && !intent.Completed)
					CheckinRebindGuard.EnsureReady(order.Id, "ordinary-reentry");
				// A completed intent whose completion was not observed is run again for all of its
				// parts, judged by each part's Old data.
				var reissue = intent?.Completed == true && !intent.CompletionObserved;
				var data = SyleLor.Storage.GetFinancialData(order.Id);
				var original = reissue
					? intent.Parts.SingleOrDefault(x => x.NativeId == order.Id)?.Old
					: data;
				if (!CheckinRebindGroups.Origin(original) ||
					original.checkin_prepayment_attempt_id != null)
					throw new InvalidOperationException(ReentryBlockedMessage);
				var group = reissue
					? intent.Parts.Select(x => x.NativeId).ToArray()
					: (data.parentOrderId == null
						? new[] { order.Id }
						: SyleLor.Storage.GetFinancialSnapshot()
							.Where(x => x.parentOrderId == data.parentOrderId)
							.Select(x => x.orderId)
							.ToArray());
				if (group.Length == 0 || !group.Contains(order.Id))
					throw new InvalidOperationException(RouteMessage);
				foreach (var child in group)
					CheckinRebindGroups.ValidateNative(operations.GetOrderById(child));
				lock (CheckinPrepaymentDetach.PublicationGate)
					foreach (var child in group)
					{
						// Members without a receipt are revoked so they get one; the caller's own
						// flow for that member takes the new epoch so this step does not make it
						// stale.
						var stale = Read(child) == null;
						if (stale && !Revoke(child))
							throw new InvalidOperationException(IntegrityMessage);
						if (stale && Context.Value?.Id == child)
							Context.Value.Epoch = Epoch(child);
					}
				// Built after the revocations, so its epochs include the ones just assigned.
				permit = new Permit
				{
					Owner = SyleLor.Storage,
					Epochs = group.ToDictionary(x => x, Epoch),
					ExitEpochs = group.ToDictionary(
						x => x, CashierFreedom.SelectedExitEpoch),
					Previous = Explicit.Value
				};
				foreach (var child in group)
				{
					var childData = SyleLor.Storage.GetFinancialData(child);
					permit.Servers[child] = new HashSet<string>
						{ childData?.order?.Id ?? "" };
					if (reissue)
					{
						var part = intent.Parts.Single(x => x.NativeId == child);
						permit.Servers[child].Add(part.Old.order.Id);
						if (part.Next?.order?.Id != null)
							permit.Servers[child].Add(part.Next.order.Id);
					}
				}
				// The using block disposes the permit before any handler runs, so Active is
				// already false in the EndedAttempt handler.
				using (permit)
				{
					Explicit.Value = permit;
					if (!CheckinCustomerRebind.TryExecute(
						plugin, order, operations, view))
						throw new InvalidOperationException(ReentryBlockedMessage);
					EnsureCurrent();
					var completed = CheckinRebindJournal.Current.Find(order.Id);
					// Publishes only a completion seen in this call: a reissue, or a generation
					// that differs from the intent found at the start.
					if (completed?.Completed == true && completed.CompletionObserved &&
						(reissue || completed.Generation != intent?.Generation))
					{
						lock (CheckinPrepaymentDetach.PublicationGate)
						{
							EnsureCurrent();
							foreach (var part in completed.Parts)
							{
								var r = Read(part.NativeId) ??
									throw new InvalidOperationException(IntegrityMessage);
								var partData = SyleLor.Storage.GetFinancialData(part.NativeId);
								// The receipt must still carry the executor epoch that
								// IntentStarted stored in the permit, the data must point at the
								// next server order and not be detached, and the cancel of the old
								// order must be confirmed.
								if (r.Epoch != permit.Epochs[part.NativeId] ||
									partData?.order?.Id != part.Next?.order?.Id ||
									partData.cashier_detached ||
									part.CancelReceipt?.State != OperationState.Confirmed)
									throw new InvalidOperationException(ReentryBlockedMessage);
								r.Generation = completed.Generation;
								r.RootId = completed.RootId;
								r.RevokedServers = r.RevokedServers
									.Concat(new[] { part.Old.order.Id }).Distinct().ToArray();
								r.ServerId = partData.order.Id;
								r.Published = true;
								r.SupersededExitEpoch = permit.ExitEpochs[part.NativeId];
								WriteReceipt(r);
							}
						}
						Trace(order.Id, "explicit-reentry", "successor-published");
					}
				}
			}
			catch (EndedAttempt ended)
			{
				// Accepted only once the permit is disposed, for the same storage and intent, with
				// this order among the intent's parts.
				if (permit?.Active != false || !ReferenceEquals(ended.Owner, SyleLor.Storage) ||
					!ReferenceEquals(ended.Owner, permit.Owner) ||
					!ReferenceEquals(ended.Intent, permit.Intent) ||
					!ended.Intent.Parts.Any(x => x.NativeId == order.Id))
					throw new CheckinRebindGuard.EntryException(
						false, StaleMessage);
				try
				{
					CheckinRebindGuard.EnsureEndedAttemptReady(
						order.Id, ended.Intent);
				}
				catch (CheckinRebindGuard.EntryException orchestrationFault)
				{
					// A reset fault skips restoring the exit and recovering; in both cases the
					// message is shown.
					if (!orchestrationFault.Reset)
					{
						try { RestoreFailedSelectedExit(permit); }
						catch { }
						try { CashierFreedom.Recover(order.Id, operations); }
						catch { }
					}
					if (view != null)
						view.ShowErrorPopup(orchestrationFault.Message, null);
				}
			}
			catch (CheckinRebindGuard.EntryException reset) when (reset.Reset)
			{
				if (view != null)
					view.ShowErrorPopup(reset.Message, null);
			}
			catch (Exception ex)
			{
				try { RestoreFailedSelectedExit(permit); }
				catch { }
				try { CashierFreedom.Recover(order.Id, operations); }
				catch { }
				Trace(order.Id, "explicit-reentry", ex.GetType().Name);
				// A cancelled payment action ends quietly, with no popup.
				if (ex is Brarovo.Front.Api.Exceptions.PaymentActionCancelledException)
					return true;
				if (view != null) view.ShowErrorPopup(
					ex is OperationCanceledException
						? StaleMessage
						: UiErrors.ToRussian(ex.Message) + " Можно продолжить работу с чеком без SWiP.", null);
			}
			return true;
		}

		/// <summary>
		/// Outside an explicit re-entry this returns false and cancels nothing.
		/// </summary>
		internal static bool CancelOld(CheckinRebindIntent intent, CheckinRebindPart part)
		{
			if (Explicit.Value == null) return false;
			EnsureCurrent();
			new FinancialOperationsService(BraratroFinancialModule.Create()).CancelDetachedCheckin(new CancellationProof(intent, part));
			return true;
		}

		/// <summary>
		/// Validate re-checks, at the moment it is called, the permit, the journal generation, a
		/// cancel that has started but not finished, the same old server and the route hash.
		/// </summary>
		private sealed class CancellationProof : IOrdinaryCheckinCancellationProof
		{
			private readonly CheckinRebindIntent intent;
			private readonly CheckinRebindPart part;
			internal CancellationProof(CheckinRebindIntent intent, CheckinRebindPart part)
			{
				this.intent = intent;
				this.part = part;
			}
			public PrepaidCancelTarget Validate()
			{
				EnsureCurrent();
				var journal = CheckinRebindJournal.Current.Find(part.NativeId);
				var journalPart = journal?.Parts.SingleOrDefault(
					x => x.NativeId == part.NativeId);
				if (!Permits(part.NativeId) ||
					journal?.Generation != intent.Generation ||
					journalPart?.CancelStarted != true ||
					journalPart.Canceled ||
					journalPart.Old?.order?.Id != part.Old.order.Id ||
					journalPart.RouteHash != CheckinRebindGroups.RouteHash(part.Old.pos))
					throw new InvalidOperationException(RebindPendingMessage);
				CheckinRebindGroups.ValidateCurrent(journal, null);
				var route = BraratroFinancialModule.Create().Gateway.Route(part.Old.pos);
				return new PrepaidCancelTarget
				{
					NativeId = part.NativeId,
					ServerId = part.Old.order.Id,
					Pos = part.Old.pos,
					Original = part.Old,
					Scope = BraratroFinancialModule.Create().Gateway.Protocol(route, System.Threading.CancellationToken.None).Scope
				};
			}
		}
		/// <summary>
		/// Logs a 12-character hash prefix instead of the id and swallows logging failures.
		/// </summary>
		private static void Trace(Guid id, string stage, string reason)
		{
			try
			{
				SafeLog.Info("SWIP-REBIND operation=" +
					AtomicJsonFile.Hash(id.ToString("N")).Substring(0, 12) +
					" stage=" + stage + " decision=" + reason + " requestSent=false");
			}
			catch { }
		}
	}
}
