/*
 * Holds one local event record: an order id, a state, a dirty flag and a creation time.
 */
using System;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class LocalEvent { public Guid OrderId { get; set; } public LocalEventState State { get; set; } public bool Dirty { get; set; } public DateTime CreatedUtc { get; set; } }
}
