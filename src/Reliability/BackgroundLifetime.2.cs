/*
 * Runs background work until Stop. Enqueue chains jobs so each starts only after the previous one
 * ends, while Run starts jobs at once and skips a named job whose name is already in flight. Both
 * share one lock, one cancellation source and one set of live tasks, capped at 256 together, and
 * each task leaves the set when it ends. After Stop, both refuse new work.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
namespace Brarovo.Front.Api.SyleLor.Reliability{
sealed class BackgroundLifetime{
 const int Capacity=256;
 /// <summary>
 /// queueTail is the last Enqueue job's continuation, which completes even if that job faults, so
 /// the chain keeps going; exclusive holds the names of Run jobs in flight.
 /// </summary>
 readonly object gate=new object();private readonly CancellationTokenSource stop=new CancellationTokenSource();private readonly HashSet<Task> tasks=new HashSet<Task>();private readonly HashSet<string> exclusive=new HashSet<string>();private readonly Action<Exception> report;private Task queueTail=Task.CompletedTask;private bool stopping;
 internal BackgroundLifetime(Action<Exception> report){this.report=report;}internal CancellationToken Token=>stop.Token;
 /// <summary>
 /// Once the token is canceled, a chained job that has not started calls canceled instead of work.
 /// Other errors go to report, and a throwing report is swallowed.
 /// </summary>
 internal Task Enqueue(Action<CancellationToken> work,Action canceled=null){lock(gate){if(stopping)throw new OperationCanceledException();if(tasks.Count>=Capacity)throw new InvalidOperationException("SWiP: очередь обработки заполнена. Обратитесь в поддержку; не повторяйте оплату."); var previous=queueTail;Task task=Task.Run(async()=>{await previous.ConfigureAwait(false);try{if(stop.IsCancellationRequested){try{canceled?.Invoke();}catch(Exception x){try{report?.Invoke(x);}catch{}}return;}work(stop.Token);}catch(OperationCanceledException)when(stop.IsCancellationRequested){try{canceled?.Invoke();}catch(Exception x){try{report?.Invoke(x);}catch{}}}catch(Exception ex){try{report?.Invoke(ex);}catch{}}});queueTail=task.ContinueWith(t=>_=t.Exception,TaskScheduler.Default);tasks.Add(task);task.ContinueWith(t=>{lock(gate)tasks.Remove(t);},TaskScheduler.Default);return task;}}
 internal Task Run(Action<CancellationToken> work,string name=null){lock(gate){if(stopping)throw new OperationCanceledException("SWiP: плагин останавливается. Новые операции недоступны.");if(name!=null&&exclusive.Contains(name))return Task.CompletedTask;if(tasks.Count>=Capacity)throw new InvalidOperationException("SWiP: очередь обработки заполнена. Обратитесь в поддержку; не повторяйте оплату.");if(name!=null)exclusive.Add(name); var task=Task.Run(()=>{try{stop.Token.ThrowIfCancellationRequested();work(stop.Token);}catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception ex){try{report?.Invoke(ex);}catch{}}finally{if(name!=null){lock(gate)exclusive.Remove(name);}}}); tasks.Add(task);task.ContinueWith(t=>{lock(gate)tasks.Remove(t);},TaskScheduler.Default);return task;}}
 /// <summary>
 /// The snapshot is taken before cancelling; the result is false if any of those tasks is still
 /// running after timeout.
 /// </summary>
 internal bool Stop(TimeSpan timeout){Task[] snapshot;lock(gate){stopping=true;snapshot=tasks.ToArray();}try{stop.Cancel();}catch(AggregateException ex){try{report?.Invoke(ex);}catch{}}return Task.WaitAll(snapshot,timeout);}
 internal int PendingCount{get{lock(gate)return tasks.Count;}}}
}
