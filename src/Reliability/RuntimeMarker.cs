/*
 * Detects whether the previous run ended cleanly, using a two-byte marker file held open
 * exclusively for the whole session: the first byte is the schema (1) and the second is 1 for
 * clean or 0 otherwise.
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
        private readonly FileStream lease;
        internal DateTime StartedUtc { get; } = DateTime.UtcNow;
        internal bool PreviousUnclean { get; }
        internal bool InvalidMarker { get; }

        /// <summary>
        /// Opening fails while another session holds the file. An empty file counts as a first run.
        /// A file of the wrong length or with unknown byte values is invalid and counts as unclean,
        /// since ReadByte returns -1 past the end. The marker then reads unclean until MarkClean
        /// runs.
        /// </summary>
        internal RuntimeSession(string directory)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, "runtime-session-v1.marker");
            lease = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            try
            {
                bool old = lease.Length > 0;
                int schema = old ? lease.ReadByte() : 1;
                int clean = old ? lease.ReadByte() : 1;
                InvalidMarker = old && (lease.Length != 2 || schema != 1 || (clean != 0 && clean != 1));
                PreviousUnclean = old && (InvalidMarker || clean != 1);
                Write(false);
            }
            catch
            {
                lease.Dispose();
                throw;
            }
        }

        private void Write(bool clean)
        {
            lease.Position = 0;
            lease.WriteByte(1);
            lease.WriteByte(clean ? (byte)1 : (byte)0);
            lease.SetLength(2);
            lease.Flush(true);
        }

        internal void MarkClean()
        {
            Write(true);
        }

        public void Dispose()
        {
            lease.Dispose();
        }
    }
}
