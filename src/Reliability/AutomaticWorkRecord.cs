/*
 * Holds the mutable state of one keyed unit of automatic work: timing, attempt counts, phase, stop
 * and awaiting flags, and business status fields, with no behaviour of its own.
 */
using System;
using Newtonsoft.Json;
using Brarovo.Front.Api;
using Brarovo.Front.Api.SyleLor;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class AutomaticWorkRecord
    {
        /// <summary>
        /// Only Schema has an initializer, so a new record starts at 1 while the other properties
        /// keep their type defaults.
        /// </summary>
        public int Schema { get; set; } = 1;
        public string Key { get; set; }
        public DateTime? OriginUtc { get; set; }
        public DateTime? DeadlineUtc { get; set; }
        public DateTime? EpisodeStartedUtc { get; set; }
        /// <summary>
        /// This is non-nullable, as is NextUtc, so an unset value is DateTime.MinValue rather than
        /// null.
        /// </summary>
        public DateTime LastObservedUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime NextUtc { get; set; }
        public int Attempts { get; set; }
        public int MaxAttempts { get; set; }
        public int IntervalSeconds { get; set; }
        public string Phase { get; set; }
        public bool Network { get; set; }
        public bool Stopped { get; set; }
        public string StopReason { get; set; }
        public bool AwaitingData { get; set; }
        public string AwaitFingerprint { get; set; }
        public DateTime? BusinessOriginUtc { get; set; }
        public string BusinessStatus { get; set; }
        public bool BusinessFiscalized { get; set; }
    }
}
