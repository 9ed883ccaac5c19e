/*
 * Queues keys for a worker so a key is never held twice. Adding a queued key does nothing, adding
 * a running one marks it Dirty, and Complete requeues a Dirty key once or forgets a finished one.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
namespace Brarovo.Front.Api.SyleLor.Reliability{
sealed class CoalescingWorkQueue<T>{ enum ItemState{Queued,Running,Dirty}
readonly object gate=new object();private readonly Dictionary<T,ItemState> states=new Dictionary<T,ItemState>();private readonly BlockingCollection<T> queue=new BlockingCollection<T>();
 internal void Add(T item){lock(gate){if(!states.TryGetValue(item,out var state)){states.Add(item,ItemState.Queued);queue.Add(item);}else if(state==ItemState.Running)states[item]=ItemState.Dirty;}}
 internal T Take(CancellationToken token){var item=queue.Take(token);MarkRunning(item);return item;}internal bool TryTake(out T item){if(!queue.TryTake(out item))return false;MarkRunning(item);return true;}
 /// <summary>
 /// Called after the worker finishes a taken key; a key with no state is ignored.
 /// </summary>
 internal void Complete(T item){lock(gate){if(!states.TryGetValue(item,out var state))return;if(state==ItemState.Dirty){states[item]=ItemState.Queued;queue.Add(item);}else states.Remove(item);}}
 void MarkRunning(T item){lock(gate){if(states.TryGetValue(item,out var state)&&state==ItemState.Queued)states[item]=ItemState.Running;}}}
}
