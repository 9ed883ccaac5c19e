/*
 * Finds every stored order row that must be handled together with a set of seed orders. A
 * union-find over row indexes joins rows that share an order id, a partition key or a previous
 * key, that link to a parent row, or that reach the same object instance. Those instances are
 * found by walking each row's serializable object graph through reflection. TrySelect then gathers
 * the components that hold a seeded row. A bad row list or an object shape the walk cannot model
 * makes it return false instead of a partial selection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SmartWallet;
namespace Brarovo.Front.Api.SyleLor.Reliability {
 internal static class StoredGroupClosure {
  /// <summary>
  /// The partition key is a non-empty parent id, or else the row's own id. For example, a child
  /// with parent P and the row P itself both get key P.
  /// </summary>
  internal static Guid Key(SwipData row) {
   return row.parentOrderId.HasValue && row.parentOrderId.Value != Guid.Empty ? row.parentOrderId.Value : row.orderId;
  }
  private static readonly DefaultContractResolver Contracts = new DefaultContractResolver();
  private static readonly HashSet<Type> Models = new HashSet<Type> { typeof(SwipData), typeof(CheckinSplitBasket), typeof(CheckinSplitRow), typeof(CheckinExternalNetSnapshot), typeof(CheckinExternalNetRow), typeof(CheckinExternalNetForeign), typeof(ServerLoyaltyCalculation), typeof(ServerPurchaseDiscount), typeof(Order), typeof(Purchase), typeof(WaiterPositionalOrder), typeof(SingleCheckinPositionalOrder), typeof(SetWriteoffResponse), typeof(LoyaltyCalcStats), typeof(PointCalcResult), typeof(GetCustomerInfoResponse), typeof(LoyaltyAction), typeof(Form)};
  private sealed class References : IEqualityComparer<object> {
   internal static readonly References Instance = new References();
   /// <summary>
   /// Compares by instance, and RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, so
   /// two equal but distinct objects stay apart.
   /// </summary>
   public bool Equals(object x, object y) { return x == y; }
   public int GetHashCode(object value) { return RuntimeHelpers.GetHashCode(value); }
  }
  private sealed class Walk {
   private readonly int[] parents;
   private readonly Dictionary<object, int> references = new Dictionary<object, int>(References.Instance);
   private readonly Dictionary<Guid, int> identities = new Dictionary<Guid, int>();
   private readonly Dictionary<Guid, int> partitions = new Dictionary<Guid, int>();
   /// <summary>
   /// The first loop registers every id and key. The second loop links children to parents only
   /// after every row's id is known, so the order of rows does not matter.
   /// </summary>
   internal Walk(IReadOnlyList<SwipData> rows, IReadOnlyDictionary<Guid, Guid> previousKeys) {
    parents = Enumerable.Range(0, rows.Count).ToArray();
    for (int i = 0; i < rows.Count; i++) {
     JoinIdentity(rows[i].orderId, i);
     JoinPartition(Key(rows[i]), i);
     Guid old;
     if (previousKeys.TryGetValue(rows[i].orderId, out old)) JoinPartition(old, i);
    }
    for (int i = 0; i < rows.Count; i++) {
     int parent;
     if (rows[i].parentOrderId.HasValue && identities.TryGetValue(rows[i].parentOrderId.Value, out parent)) Join(i, parent);
    }
   }
   internal int Root(int index) {
    // Uses path halving: each step points a node at its grandparent, which shortens later lookups.
    while (parents[index] != index) { parents[index] = parents[parents[index]]; index = parents[index]; }
    return index;
   }
   private void Join(int first, int second) { parents[Root(first)] = Root(second); }
   private void JoinPartition(Guid key, int row) {
    int other;
    if (partitions.TryGetValue(key, out other)) Join(row, other); else partitions.Add(key, row);
   }
   private void JoinIdentity(Guid identity, int row) {
    // An empty id links nothing, so an empty parent id never groups rows.
    if (identity == Guid.Empty) return;
    int other;
    if (identities.TryGetValue(identity, out other)) Join(row, other); else identities.Add(identity, row);
   }
   /// <summary>
   /// Records which row first reached each object, and reaching it again from another row joins the
   /// two rows. The active set holds only the current path, so a cycle throws, while an object met
   /// on two separate paths is simply joined.
   /// </summary>
   internal void Visit(object value, int row, HashSet<object> active) {
    if (value == null || Scalar(value.GetType())) return;
    if (!active.Add(value)) throw new InvalidOperationException();
    try {
     int owner;
     if (references.TryGetValue(value, out owner)) { Join(row, owner); return; }
     references.Add(value, row);
     JToken token = value as JToken;
     if (token != null) {
      foreach (JToken child in token.Children()) Visit(child, row, active);
      JValue primitive = token as JValue;
      // The underlying value of a JValue is walked as well, so a non-scalar object inside it must
      // also pass the type checks.
      if (primitive != null) Visit(primitive.Value, row, active);
      return;
     }
     Type type = value.GetType();
     if (type.IsArray) {
      if (type.GetArrayRank() != 1) throw new InvalidOperationException();
      foreach (object child in (IEnumerable)value) Visit(child, row, active);
      return;
     }
     // Only exact List<T> and Dictionary<K,V> are walked as collections. Any other collection type
     // must appear in Models, or the walk throws.
     if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) {
      foreach (object child in (IEnumerable)value) Visit(child, row, active);
      return;
     }
     if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>)) {
      if (!Scalar(type.GetGenericArguments()[0])) throw new InvalidOperationException();
      foreach (DictionaryEntry entry in (IDictionary)value) Visit(entry.Value, row, active);
      return;
     }
     if (!Models.Contains(type)) throw new InvalidOperationException();
     SwipData swip = value as SwipData;
     if (swip != null) {
      JoinIdentity(swip.orderId, row);
      // A parent id is also registered as an identity, so two rows that name the same parent end
      // up together even when no row has that id.
      if (swip.parentOrderId.HasValue) JoinIdentity(swip.parentOrderId.Value, row);
     }
     JsonObjectContract contract = Contracts.ResolveContract(type) as JsonObjectContract;
     // Property values are read directly rather than serialized. Types or properties whose output
     // depends on a writing converter, extension data or conditional serialization are therefore
     // refused.
     if (contract == null || contract.Converter != null && contract.Converter.CanWrite || contract.ExtensionDataGetter != null) throw new InvalidOperationException();
     foreach (JsonProperty property in contract.Properties) {
      if (!property.Ignored && property.Readable) {
       if (property.Converter != null && property.Converter.CanWrite || property.ItemConverter != null && property.ItemConverter.CanWrite || property.ShouldSerialize != null || property.GetIsSpecified != null) throw new InvalidOperationException();
       Visit(property.ValueProvider.GetValue(value), row, active);
      }
     }
    } finally { active.Remove(value); }
   }
  }
  private static bool Scalar(Type type) {
   // A boxed nullable arrives as its underlying type, so values from int? or Guid? properties also
   // count as scalar.
   return type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan);
  }
  internal static bool TrySelect(IReadOnlyList<SwipData> rows, ISet<Guid> seeds, IReadOnlyDictionary<Guid, Guid> previousKeys, ISet<Guid> partitionSeeds, out HashSet<Guid> selected) {
   selected = null;
   // Selection is refused outright when Json.NET default settings are set, or when any row is
   // null, has an empty order id or repeats an order id.
   if (JsonConvert.DefaultSettings != null || rows.Any(x => x == null || x.orderId == Guid.Empty) || rows.Select(x => x.orderId).Distinct().Count() != rows.Count) return false;
   try {
    Walk walk = new Walk(rows, previousKeys);
    for (int i = 0; i < rows.Count; i++) walk.Visit(rows[i], i, new HashSet<object>(References.Instance));
    HashSet<int> roots = new HashSet<int>();
    for (int i = 0; i < rows.Count; i++) {
     Guid previousKey;
     // A row seeds its component when its id is a seed, its key is a seed or a partition seed, or
     // its previous key is a partition seed.
     if (seeds.Contains(rows[i].orderId) || partitionSeeds.Contains(Key(rows[i])) || seeds.Contains(Key(rows[i])) || previousKeys.TryGetValue(rows[i].orderId, out previousKey) && partitionSeeds.Contains(previousKey)) roots.Add(walk.Root(i));
    }
    selected = new HashSet<Guid>();
    for (int i = 0; i < rows.Count; i++) if (roots.Contains(walk.Root(i))) selected.Add(rows[i].orderId);
    return true;
   } catch { return false; }
  }
 }
}
