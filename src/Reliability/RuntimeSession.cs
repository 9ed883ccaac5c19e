/*
 * Holds an exclusive two-byte marker file until Dispose to tell whether the previous run ended
 * cleanly. The constructor reads the old marker and immediately writes the unclean flag. That flag
 * stays on disk until MarkClean writes the clean one.
 */
using System;
using System.IO;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class RuntimeMarker
    {
        public int SchemaVersion { get; set; } = 1;
        public bool Clean { get; set; }
        public DateTime StartedUtc { get; set; }
    }

    internal sealed class RuntimeSession : IDisposable
    {
        readonly FileStream lease;
        internal DateTime StartedUtc { get; } = DateTime.UtcNow;
        internal bool PreviousUnclean { get; }
        internal bool InvalidMarker { get; }

        internal RuntimeSession(string directory)
        {
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, "runtime-session-v1.marker");
            lease = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                var existed = lease.Length > 0; var schema = existed ? lease.ReadByte() : 1; var clean = existed ? lease.ReadByte() : 1;
                // A valid marker is exactly two bytes: schema 1 and a flag of 0 or 1. An invalid
                // marker also counts as unclean, while an empty or new file counts as clean.
                InvalidMarker = existed && (lease.Length != 2 || schema != 1 || (clean != 0 && clean != 1));
                PreviousUnclean = existed && (InvalidMarker || clean != 1);
                Write(false);
            }
            catch { lease.Dispose(); throw; }
        }

        void Write(bool clean)
        {
            lease.Position = 0; lease.WriteByte(1); lease.WriteByte((byte)(clean ? 1 : 0)); lease.SetLength(2);
            // Flush(true) pushes the bytes through to disk, so a crash after this point leaves the
            // written flag behind.
            lease.Flush(true);
        }
        internal void MarkClean() { Write(true); }
        public void Dispose() => lease.Dispose();
    }
}
