/*
 * Plain data holders for a split check: a basket tied to a root id that holds the original rows,
 * the current rows and lists of rows keyed by Guid, with three status flags. Each row carries
 * product, unit, point-of-sale and money fields.
 */
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.SyleLor {
  public sealed class CheckinSplitBasket {
    /// <summary>
    /// Starts at 1 unless a caller or deserializer sets it otherwise.
    /// </summary>
    public int Schema { get; set; } = 1;
    public Guid Root { get; set; }
    public string ServerId { get; set; }
    public List<CheckinSplitRow> Original { get; set; }
    public List<CheckinSplitRow> Current { get; set; }
    public Dictionary<Guid, List<CheckinSplitRow>> Parts { get; set; }
    public bool Addition { get; set; }
    public bool Valid { get; set; }
    public bool PreparationFailed { get; set; }
  }

  public sealed class CheckinSplitRow {
    public string Id { get; set; }
    public string Sku { get; set; }
    public string ParentSku { get; set; }
    public Guid ParentItem { get; set; }
    public Guid Product { get; set; }
    public Guid Unit { get; set; }
    public Guid Cooking { get; set; }
    public Guid PosId { get; set; }
    public string Pos { get; set; }
    public string Route { get; set; }
    public decimal Price { get; set; }
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
  }
}
