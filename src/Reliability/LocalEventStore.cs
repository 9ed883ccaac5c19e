using System;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    /// <summary>
    /// Possible states of a locally stored event.
    /// </summary>
    internal enum LocalEventState { Unknown, Confirmed, Conflict, Resolved }
    internal sealed class LocalEvent { public Guid OrderId { get; set; } public LocalEventState State { get; set; } public bool Dirty { get; set; } public DateTime CreatedUtc { get; set; } }
}
