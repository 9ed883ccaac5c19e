/*
 * Decides whether an order is a check-in split across exactly two points of sale, and supports
 * leaving that split safely. It compares a basket that maps cooking places to points of sale
 * against the order's live items, and falls back to a hash-checked rebind intent on disk. The
 * capture methods gather the order's financial data only when these checks pass. The exit methods
 * detach the order, clear the discounts, and check the resulting totals. Two-part prebill children
 * keep per-server origin records on disk, plus one active record, so an exit scope can still be
 * rebuilt when the financial data row is gone.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Screens;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Reliability;
using BrarovoApi = Brarovo.Front.Api;
namespace Brarovo.Front.Api.SyleLor
{
public partial class SyleLor : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>, IObserver<(IOrder, IUser)>
{
/// <summary>
/// Passes only for schema 1 rooted at the native id, with a non-blank server id and non-empty rows.
/// Every row must have a cooking place and a point of sale, and there must be exactly two distinct
/// points of sale. For example, rows (A→P1, B→P2, C→P1) pass, while the same rows all on P1 fail.
/// </summary>
private static bool HasTwoPosRouteEvidence(CheckinSplitBasket basket, Guid nativeId)
=> basket?.Schema == 1 && basket.Root == nativeId && !string.IsNullOrWhiteSpace(basket.ServerId) && basket.Current?.Count > 0
&& basket.Current.All(x => x.Cooking != Guid.Empty && x.PosId != Guid.Empty)
&& basket.Current.Select(x => x.PosId).Distinct().Count() == 2;
private static CheckinSplitBasket TwoPosRouteEvidence(SwipData data) {
// The in-memory basket is trusted only while its ServerId still names the current server order;
// otherwise the code falls back to the stored rebind intent.
if (data.checkin_split_basket?.ServerId == data.order?.Id
&& HasTwoPosRouteEvidence(data.checkin_split_basket, data.orderId)) return data.checkin_split_basket;
// A single positional check-in never consults the rebind file.
if (data.single_checkin_positional) return null;
try {
var path = Path.Combine(Storage.DataDirectory,"checkin-rebind-v1",data.orderId.ToString("N")+".json");
// A ".pending" sibling marks a write in progress. Files over 32 MiB (33554432 bytes) are refused
// before they are read.
if (File.Exists(path+".pending") || !File.Exists(path) || new System.IO.FileInfo(path).Length>33554432L) return null;
var e = JsonConvert.DeserializeObject<TwoPosReadOnlyEnvelope>(File.ReadAllText(path));
// The pending marker is checked again because a write may have started during the read. The
// payload must also hash to the stored Sha256 value.
if (File.Exists(path+".pending") || e?.Format!=1 || (e.SchemaVersion!=0 && e.SchemaVersion!=1)
|| e.Payload==null || AtomicJsonFile.Hash(e.Payload)!=e.Sha256) return null;
var intent=JsonConvert.DeserializeObject<CheckinRebindIntent>(e.Payload);
// Only a completed, published, conflict-free intent with a generation and parts is accepted.
if (intent?.Schema!=1 || intent.RootId!=data.orderId || !intent.Completed || !intent.Published || intent.Conflict
|| intent.Generation==Guid.Empty || intent.Parts==null) return null;
// Several parts for the same native id make SingleOrDefault throw, and the catch below turns that
// into null.
var part=intent.Parts.SingleOrDefault(x=>x.NativeId==data.orderId);
// The intent's next state must describe the same server order as the live data, and both its old
// and next states must pass the origin check.
if (part?.Next?.order?.Id!=data.order?.Id || part.Next.manual_response?.id!=data.order.Id
|| !CheckinRebindGroups.Origin(part.Next) || !CheckinRebindGroups.Origin(part.Old)) return null;
// The evidence is taken from the pre-rebind state, so that basket must belong to the old server
// order.
return part.Old.checkin_split_basket?.ServerId==part.Old.order?.Id
&& HasTwoPosRouteEvidence(part.Old.checkin_split_basket,data.orderId)
? part.Old.checkin_split_basket : null;
} catch { return null; }
}
private static bool MatchesTwoPosCheckinRoutes(IOrder order, CheckinSplitBasket basket) {
if (!HasTwoPosRouteEvidence(basket, order.Id)) return false;
var groups = basket.Current.GroupBy(x => x.Cooking).ToArray();
// A cooking place routed to two points of sale makes the map ambiguous, so the order is rejected.
if (groups.Any(x => x.Select(r => r.PosId).Distinct().Count() != 1)) return false;
var map = groups.ToDictionary(x => x.Key,x => x.First().PosId);
// Returns null for a missing or unmapped cooking place, and any comparison with null then fails
// the check.
Guid? Pos(Guid? cooking) => cooking.HasValue && map.TryGetValue(cooking.Value, out var value) ? value : (Guid?)null;
// Every priced row must prove its dish, every priced modifier must
// prove its effective route, and the order must cover exactly the
// two points of sale carried by the basket.
var actual = new HashSet<Guid>();
// Deleted items are ignored, and each remaining item must resolve to a single point of sale.
foreach (var root in order.Items.Where(x => !x.Deleted)) {
Guid? rootPos = null;
if (root is IOrderProductItem product) {
rootPos = Pos(product.Product?.CookingPlaceType?.Id);
if (rootPos == null) return false;
foreach (var modifier in product.AssignedModifiers.Where(x => !x.Deleted)) {
// Free modifiers (zero amount and zero cost) carry no price and are not routed.
if (modifier.Amount == 0m && modifier.Cost == 0m) continue;
// A modifier without its own cooking place inherits its product's place, unless it is separate. A
// separate one then resolves to null and fails the check.
var effective = modifier.Product?.CookingPlaceType?.Id
?? (modifier.IsSeparate ? (Guid?)null : product.Product?.CookingPlaceType?.Id);
if (Pos(effective) != rootPos) return false;
}
} else if (root is IOrderCompoundItem compound && compound.PrimaryComponent != null) {
// Both components must land on the same point of sale; the first one found sets rootPos.
foreach (var component in new[]{compound.PrimaryComponent,compound.SecondaryComponent}.Where(x => x != null)) {
var componentPos = Pos(component.Product?.CookingPlaceType?.Id);
if (componentPos == null || (rootPos != null && componentPos != rootPos)) return false;
rootPos = componentPos;
var modifiers = component.Modifiers.Where(x => !x.Deleted);
// Common modifiers are checked once, together with the primary component.
if (component == compound.PrimaryComponent)
modifiers = modifiers.Concat(compound.CommonModifiers.Where(x => !x.Deleted));
foreach (var modifier in modifiers) {
if (modifier.Amount == 0m && modifier.Cost == 0m) continue;
var effective = modifier.Product?.CookingPlaceType?.Id
?? (modifier.IsSeparate ? (Guid?)null : component.Product?.CookingPlaceType?.Id);
if (Pos(effective) != rootPos) return false;
}
}
} else return false;
if (rootPos == null) return false;
actual.Add(rootPos.Value);
}
// The order itself must span both points of sale. Items only on P1 give a count of 1 and fail,
// even when the basket names two.
return actual.Count == 2;
}
/// <summary>
/// Returns the financial data or null; any exception also yields null. In financial mode the order
/// must be recoverable, and route evidence can take the place of a route match.
/// </summary>
private static SwipData CaptureTwoPosCheckinPrebill(IOrder order, bool financial = false) {
try {
if (order == null || (financial && !CanRecoverTwoPosCheckinExit(order))) return null;
var data = Storage.GetFinancialData(order.Id);
// Only an origin root row qualifies: not a replica, child, prebill root or external-net row, and
// its manual response must match the server order.
if (data?.orderId != order.Id || !CheckinRebindGroups.Origin(data)
|| data.remote_replica
|| data.parentOrderId != null || data.prebill_root != null
|| data.checkin_external_net != null || data.order == null || data.manual_response?.id != data.order.Id) return null;
if (financial) {
// A local exit already known for this pair is accepted without route evidence.
if (CashierFreedom.IsKnownLocalCalculationExit(order.Id, data.order.Id)) return data;
var twoPosEvidence = TwoPosRouteEvidence(data);
if (twoPosEvidence == null) return null;
if (CashierFreedom.IsLocalCalculationExit(order.Id, data.order.Id, PluginContext.Operations)) return data;
return CashierFreedom.RestoreTargetLocalExit(order, data.order.Id, PluginContext.Operations) ? data : null;
}
// The non-financial path requires both the root check and a full route match against the evidence.
return TwoPosCheckinRoot(order, data) && MatchesTwoPosCheckinRoutes(
order,TwoPosRouteEvidence(data))
? data : null;
} catch {
return null;
}
}
/// <summary>
/// Returns true when nothing is left to recover, or when the leftover state is harmless. It returns
/// false on an exception.
/// </summary>
private static bool RecoverTwoPosCheckinExit(IOrder order, IOperationService operations) {
try {
if (!CanRecoverTwoPosCheckinExit(operations.GetOrderById(order.Id)))
return true;
CashierFreedom.Recover(order.Id, operations, false, false);
var current = operations.GetOrderById(order.Id);
if (!CanRecoverTwoPosCheckinExit(current)) return true;
// A failed clear cannot leave discounts or payments hidden under a
// calculated visible bill. The caller must stop rather than
// implicitly closing/paying the bill.
return !current.AppliedDiscounts.Any(x => x.Automatic
&& (x.DiscountType?.FullName == Discounts.LegacyAutomatic
|| x.DiscountType?.FullName == Discounts.LegacyManual
|| x.DiscountType?.FullName == Discounts.Automatic
|| x.DiscountType?.FullName == Discounts.Manual))
&& !current.Payments.Any(x => x.Type?.Code == "ExternalCard"
&& x.Type?.Kind == PaymentTypeKind.Card
&& x.Status == PaymentStatus.Confirmed
&& x.DiscardedDate == null
&& x.ReceiptId != null);
} catch {
return false;
}
}
private static void RecoverTwoPosCheckinExitAtEntry(
IOrder order,
IOperationService operations,
IViewManager view,
bool payment) {
void Warn(string message) {
try { view?.ShowOkPopup("SWiP",message,null); } catch { }
}
var recovered = false;
var changed = false;
var verified = false;
try {
var before = operations.GetOrderById(order.Id);
// An order with nothing to recover is left alone and gets no popups.
if (before != null && !CanRecoverTwoPosCheckinExit(before)) return;
var beforeTotals = Totals(before);
recovered = RecoverTwoPosCheckinExit(order,operations);
changed = recovered && (beforeTotals.used != 0 || beforeTotals.total != 0);
var beforeTotal = beforeTotals;
var after = Totals(operations.GetOrderById(order.Id));
// The totals are compared before and after recovery to detect any change in sum, total or used
// amount.
changed = beforeTotal.sum != after.sum
|| beforeTotal.total != after.total
|| !beforeTotal.used.Equals(after.used);
verified = true;
} catch {
}
// Warns when recovery failed, or when the totals could not be read afterwards.
if (!recovered)
Warn("Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.");
else if (!verified)
Warn("Не удалось проверить итоговую сумму. Проверьте её перед оплатой.");
// During payment a changed amount aborts the operation, so the cashier has to confirm the payment
// again.
if (payment && changed) {
Warn("Сумма заказа изменилась. Проверьте её и повторите оплату.");
throw new OperationCanceledException("Сумма изменилась. Требуется повторное подтверждение оплаты.");
}
}
/// <summary>
/// Returns true only after detaching and a successful recovery. Cancelling the chooser or a failed
/// recovery returns false.
/// </summary>
private static bool ExitTwoPosCheckinPrebill(SwipData scope, IOrder order, IOperationService operations, IViewManager view) {
if (scope == null) return false;
try {
var current = operations.GetOrderById(order.Id);
if (!CanRecoverTwoPosCheckinExit(current)) return false;
// The cashier is asked only while the order is still attached. Index 1 is the option to continue
// without the check-in.
if (!CheckinPrepaymentDetach.IsDetached(order.Id)) {
if (view.ShowChooserPopup("SWiP — Отменить применение SWiP", new[]{"Вернуться к заказу","Продолжить без SWiP"},-1,ButtonWidth.Medium,null)!=1)
return false;
CashierFreedom.ExitLocalCalculation(order.Id,scope.order.Id,operations,false);
}
// Detach first, then restore the native two-plant queue bill.
if (RecoverTwoPosCheckinExit(order, operations)) return true;
// The popup is wrapped in its own try block, so a UI failure cannot hide the false result.
try { view.ShowErrorPopup("Чек отвязан от SWiP. Не удалось полностью убрать скидку SWiP: проверьте скидки перед оплатой. Результат операции на сервере требует сверки.", null); } catch { }
} catch {}
return false;
}

/// <summary>
/// Each native order gets its own directory. "current.json" holds the active record, and each
/// server order gets a file named by the hash of its id.
/// </summary>
private static string TwoPosPrebillChildOriginPath(Guid id,string serverId)=>Path.Combine(
Storage.DataDirectory,"checkin-two-pos-prebill-origin-v1",id.ToString("N"),
serverId==null ? "current.json" : AtomicJsonFile.Hash(serverId)+".json");
private static TwoPosPrebillChildExitScope TwoPosPrebillChildGroupScope(
PrebillGroup group,Guid id) {
// Accepts only a valid origin parent with exactly two parts on two distinct points of sale. The
// parts' native ids must equal NativeChildren as a set.
if (group==null || group.OrderId==Guid.Empty || group.GroupId==Guid.Empty
|| !CheckinRebindGroups.Origin(group.Parent)
|| group.Parent.orderId!=group.OrderId
|| group.Parent.parentOrderId!=null || group.Parent.prebill_root!=null
|| group.Parent.remote_replica || group.Parent.checkin_external_net!=null
|| group.Parts?.Count!=2 || group.NativeChildren?.Count!=2
|| group.NativeChildren.Distinct().Count()!=2
|| group.Parts.Any(x => x==null
|| x.PointOfSaleId==Guid.Empty || x.NativeOrderId==null)
|| group.Parts.Select(x=>x.PointOfSaleId).Distinct().Count()!=2
|| !group.NativeChildren.OrderBy(x=>x).SequenceEqual(
group.Parts.Select(x=>x.NativeOrderId.Value).OrderBy(x=>x))) return null;
var part=group.Parts.SingleOrDefault(x=>x.NativeOrderId==id);
return string.IsNullOrWhiteSpace(part?.ServerOrderId) ? null : new TwoPosPrebillChildExitScope {
RootId=group.OrderId,GroupId=group.GroupId,ServerId=part.ServerOrderId
};
}
/// <summary>
/// A null serverId reads the active record and accepts any server id in it. Files over 64 KiB,
/// pending files or files with a hash mismatch yield null.
/// </summary>
private static TwoPosPrebillChildOrigin ReadTwoPosPrebillChildOrigin(
Guid id,string serverId) {
try {
var path=TwoPosPrebillChildOriginPath(id,serverId);
if (!File.Exists(path) || File.Exists(path+".pending")
|| new FileInfo(path).Length>65536L) return null;
var envelope=JsonConvert.DeserializeObject<TwoPosReadOnlyEnvelope>(File.ReadAllText(path));
if (File.Exists(path+".pending") || envelope?.Format!=1
|| envelope.SchemaVersion!=1 || envelope.Payload==null
|| AtomicJsonFile.Hash(envelope.Payload)!=envelope.Sha256) return null;
var origin=JsonConvert.DeserializeObject<TwoPosPrebillChildOrigin>(envelope.Payload);
return origin?.Schema==1 && origin.NativeId==id
&& !string.IsNullOrWhiteSpace(origin.ServerId)
&& (serverId==null || origin.ServerId==serverId)
&& origin.RootId!=Guid.Empty && origin.GroupId!=Guid.Empty ? origin : null;
} catch {return null;}
}
/// <summary>
/// First stores the per-server record, then promotes it to the active record only after re-checking
/// the stored journal group. All failures are swallowed.
/// </summary>
private static void RememberTwoPosPrebillChildOrigin(
PrebillGroup group,PrebillPart part) {
try {
if (part.NativeOrderId==null) return;
var id=part.NativeOrderId.Value;
var scope=TwoPosPrebillChildGroupScope(group,id);
if (scope==null) return;
var origin=new TwoPosPrebillChildOrigin {
NativeId=id,RootId=scope.RootId,GroupId=scope.GroupId,ServerId=scope.ServerId
};
var current=ReadTwoPosPrebillChildOrigin(id,scope.ServerId);
// The per-server record is rewritten only when its root or group differs from the current scope.
if (current?.RootId!=scope.RootId || current.GroupId!=scope.GroupId)
AtomicJsonFile.Write(TwoPosPrebillChildOriginPath(id,scope.ServerId),origin);
// An active record that already matches this scope needs no rewrite.
var active=ReadTwoPosPrebillChildOrigin(id,null);
if (active?.RootId==scope.RootId && active.GroupId==scope.GroupId
&& active.ServerId==scope.ServerId) return;
// Only the complete current journal group may activate the record.
var currentGroup=TwoPosPrebillChildGroupScope(PrebillStore.Read(group.OrderId),id);
if (currentGroup==null || currentGroup.RootId!=scope.RootId
|| currentGroup.GroupId!=scope.GroupId
|| currentGroup.ServerId!=scope.ServerId) return;
var finance=Storage.GetFinancialData(id);
// Only the native-only mirror row may activate the record for
// another server order.
if (finance!=null && finance.order?.Id!=scope.ServerId &&
(id!=group.OrderId || finance.prebill_root!=null
|| finance.order?.Id!=group.Parent.order?.Id)) return;
AtomicJsonFile.Write(
TwoPosPrebillChildOriginPath(id,null),origin);
} catch { }
}
/// <summary>
/// Rebuilds the exit scope for a two-part prebill child. It needs the multi-merchant setting and a
/// recoverable order.
/// </summary>
private static TwoPosPrebillChildExitScope CaptureTwoPosPrebillChildExit(
IOrder order) {
try {
if (!Properties.Settings.Default.use_multimerchants || !CanRecoverTwoPosCheckinExit(order))
return null;
var data=Storage.GetFinancialData(order.Id);
// Without financial data, the scope comes from the pending journal group or, failing that, from
// the active origin record.
if (data==null) {
try {
var pending=TwoPosPrebillChildGroupScope(
FindPrebillChild(PrebillStore,order.Id),order.Id);
if (pending!=null) return pending;
} catch {}
var saved=ReadTwoPosPrebillChildOrigin(order.Id,null);
return saved==null ? null : new TwoPosPrebillChildExitScope {
RootId=saved.RootId,GroupId=saved.GroupId,ServerId=saved.ServerId};
}
// A financial row must be a manual, edit-screen child of its prebill root with a matching server
// order.
if (data.orderId!=order.Id || data.prebill_root==null
|| data.parentOrderId!=data.prebill_root || !data.manual
|| !data.posOrder || !data.braratro_waiter || !data.is_order_edit_screen
|| data.anonimous || data.remote_replica || data.checkin_external_net!=null
|| string.IsNullOrWhiteSpace(data.order?.Id)
|| data.manual_response?.id!=data.order.Id) return null;
TwoPosPrebillChildExitScope group=null;
try {
group=TwoPosPrebillChildGroupScope(PrebillStore.Read(
data.prebill_root.Value),order.Id);
} catch {}
// A journal group that was found wins. If it disagrees on root or server id, the result is null,
// with no fallback to the stored records.
if (group!=null) return group.RootId==data.prebill_root.Value
&& group.ServerId==data.order.Id ? group : null;
// Otherwise the per-server record is used, but only if it names the same prebill root.
var origin=ReadTwoPosPrebillChildOrigin(order.Id,data.order.Id);
return origin?.RootId==data.prebill_root.Value ? new TwoPosPrebillChildExitScope {
RootId=origin.RootId,GroupId=origin.GroupId,ServerId=origin.ServerId} : null;
} catch { return null; }
}
}}
