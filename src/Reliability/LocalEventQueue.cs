/*
 * Keeps a bounded list of order ids waiting for processing, one entry per id. Producers call Add
 * and consumers block in Take, both under one lock. Every change is written to the JSON file at
 * path before the call returns, and a .lock file opened with no sharing is held until Dispose. On
 * load, every entry is moved to RecoveryRequired, so Take, which hands out only Queued entries,
 * never restarts them. A failed load or failed write marks the queue unavailable, and every later
 * call that runs Check then throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal sealed class LocalEventQueue : IDisposable
    {
        internal const string Full = "SelnoRen: очередь обработки заполнена. Обратитесь в поддержку; не повторяйте оплату.";
        private readonly string path;
        private readonly int capacity;
        private readonly FileStream owner;
        private List<LocalEvent> items;
        private bool unavailable;
        internal bool Available { get { lock (gate) return !unavailable; } }
        private readonly object gate=new object();
        internal LocalEventQueue(string path,int capacity=2048)
        {
            if(capacity<1)throw new ArgumentOutOfRangeException("capacity");
            this.path=path;
            this.capacity=capacity;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // This is opened outside the try, so a lock file already held elsewhere makes the
            // constructor throw instead of quarantining the data file.
            owner=new FileStream(path+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            try{
                items=AtomicJsonFile.Read<List<LocalEvent>>(path,false)??new List<LocalEvent>();
                // If any of these checks fails, for example when two entries share one OrderId,
                // the file goes to quarantine and the queue starts empty and unavailable.
                if(items.Count>capacity||items.Any(x=>x==null||x.OrderId==Guid.Empty||!Enum.IsDefined(typeof(LocalEventState),x.State))||
                items.Select(x=>x.OrderId).Distinct().Count()!=items.Count)throw new InvalidDataException();
                foreach(var p in items)p.State=LocalEventState.RecoveryRequired;Save();
            }catch{AtomicJsonFile.Quarantine(path);items=new List<LocalEvent>();unavailable=true;}
        }
        private void Check(){if(unavailable)throw new InvalidOperationException("SelnoRen: журнал операций недоступен или повреждён. Операция остановлена; обратитесь в поддержку.");}
        private void Save(){Check();try{AtomicJsonFile.Write(path,items);}catch{unavailable=true;throw;}}
        internal void Add(Guid id)
        {
            if(id==Guid.Empty)throw new ArgumentException("id");
            lock(gate)
            {
                Check();var e=items.SingleOrDefault(x=>x.OrderId==id);
                // A second Add for an id that is being processed sets Dirty, so Complete queues it
                // again; for an entry in any other state it is a no-op.
                if(e!=null){if(e.State==LocalEventState.Processing){e.Dirty=true;Save();}return;}
                // Capacity counts entries in every state, including Blocked and RecoveryRequired.
                if(items.Count>=capacity)throw new InvalidOperationException(Full);
                items.Add(new LocalEvent{OrderId=id,CreatedUtc=DateTime.UtcNow});Save();FaultPoints.Hit("event.persisted");
                Monitor.PulseAll(gate);
            }
        }
        internal bool Contains(Guid id){lock(gate){Check();return items.Any(x=>x.OrderId==id);}}
        internal Guid Take(CancellationToken token)
        {
            lock(gate)for(;;)
            {
                token.ThrowIfCancellationRequested();Check();
                var e=items.FirstOrDefault(x=>x.State==LocalEventState.Queued);
                if(e!=null){e.State=LocalEventState.Processing;Save();FaultPoints.Hit("event.processing");return e.OrderId;}
                // The 200 ms timeout lets cancellation be seen even when no Add or Complete
                // pulses.
                Monitor.Wait(gate,200);
            }
        }
        internal IEnumerable<Guid> GetConsumingEnumerable(CancellationToken token){while(!token.IsCancellationRequested)yield return Take(token);}
        internal void Complete(Guid id,bool success=true)
        {
            lock(gate)
            {
                Check();
                var e=items.SingleOrDefault(x=>x.OrderId==id);if(e==null)return;
                // Blocked entries are never taken again. A Dirty entry that succeeded goes back to
                // Queued for one more run; any other success removes the entry.
                if(!success){e.State=LocalEventState.Blocked;e.Dirty=false;}
                else if(e.Dirty){e.State=LocalEventState.Queued;e.Dirty=false;}
                else items.Remove(e);
                Save();Monitor.PulseAll(gate);
            }
        }
        /// <summary>
        /// Each entry is copied, so callers cannot change the queue's state through the returned
        /// array.
        /// </summary>
        internal LocalEvent[] Snapshot(){lock(gate){Check();return items.Select(x=>new LocalEvent{OrderId=x.OrderId,State=x.State,Dirty=x.Dirty,CreatedUtc=x.CreatedUtc}).ToArray();}}
        public void Dispose(){owner.Dispose();}
    }
}
