/*
 * Holds the persisted state of a failed check-in attempt as a JSON-serializable record. Defaults
 * are set so that a freshly constructed receipt already has a schema number, an API name and empty
 * collections.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
namespace Brarovo.Front.Api.SyleLor.Host {
	internal sealed class FailedCheckinReceipt {
		/// <summary>
		/// Defaults to 1 for new receipts.
		/// </summary>
		public int Schema { get; set; } = 1;
		/// <summary>
		/// Left out of the JSON when null.
		/// </summary>
		[JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
		public string OwnershipProof { get; set; }
		public Guid AttemptId { get; set; }public Guid RootId { get; set; }
		public string ServerId { get; set; }public string Pos { get; set; }public string RouteScope { get; set; }
		public string RootFingerprint { get; set; }public string Identity { get; set; }public string Phase { get; set; }
		public DateTime CreatedUtc { get; set; }
		public bool InitialClean { get; set; }public bool Legacy { get; set; }public bool Excluded { get; set; }
		public bool PointsDispatching { get; set; }public bool NativeApplying { get; set; }
		public bool Committed { get; set; }
		public bool CancelRequested { get; set; }public string CancelObservedState { get; set; }public string CancelOperationKey { get; set; }public string CancelOrderKey { get; set; }
		/// <summary>
		/// Defaults to "Wallets" unless set.
		/// </summary>
		public string Api { get; set; } = "Wallets";
		/// <summary>
		/// These lists and the map below start empty, so a new receipt serializes empty collections
		/// rather than null.
		/// </summary>
		public List<Guid> NativeIds { get; set; } = new List<Guid>(); public List<Guid> ChildIds { get; set; } = new List<Guid>();
		public List<Guid> NativePosIds { get; set; } = new List<Guid>();
		public bool Archived { get; set; }
		public bool Detached { get; set; }
		public Dictionary<Guid, string> MappingHashes { get; set; } = new Dictionary<Guid, string>();
	}
}
