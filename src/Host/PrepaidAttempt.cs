/*
 * Holds the mutable state of one attempt as a plain property bag, with two Guids, three Guid
 * lists, a Guid-keyed string map, snapshot, original and target lists, a creation time, two
 * strings and four flags, and no behaviour of its own.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.SyleLor.Modules.Finance;

namespace Brarovo.Front.Api.SyleLor.Host
{
    internal sealed class PrepaidAttempt
    {
        /// <summary>
        /// Starts at 1 for each new instance, and nothing in this class reads or changes it.
        /// </summary>
        public int Schema { get; set; } = 1;
        public Guid RootId { get; set; }
        public Guid AttemptId { get; set; }
        /// <summary>
        /// Each collection starts empty rather than null, so callers can add to it right after
        /// construction unless a setter replaces it with null.
        /// </summary>
        public List<Guid> NativeIds { get; set; } = new List<Guid>();
        public List<Guid> DetachIds { get; set; } = new List<Guid>();
        public List<Guid> RetiredNativeIds { get; set; } = new List<Guid>();
        public Dictionary<Guid, string> CreationScopes { get; set; } = new Dictionary<Guid, string>();
        public List<CheckinPrepaymentSnapshot> Snapshots { get; set; } = new List<CheckinPrepaymentSnapshot>();
        public List<SwipData> Original { get; set; } = new List<SwipData>();
        public List<PrepaidCancelTarget> Targets { get; set; } = new List<PrepaidCancelTarget>();
        /// <summary>
        /// Stays at DateTime.MinValue until assigned, because the class never sets a time itself.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Both strings stay null until a caller sets them.
        /// </summary>
        public string Identity { get; set; }
        public string Phase { get; set; }
        public bool Excluded { get; set; }
        public bool ExitRequested { get; set; }
        public bool Detached { get; set; }
        public bool CleanupComplete { get; set; }
    }
}
