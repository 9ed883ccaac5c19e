/*
 * Small HTTP server with a thread pool, bound to the local loopback address. One listener thread
 * accepts requests one at a time. The async callback queues each request under a lock and signals
 * the ready event. A fixed set of worker threads takes requests off the queue and raises
 * ProcessRequest for each. Stop signals the stop event, closes the listener, closes every queued
 * response, and waits up to 15 seconds for all threads to finish.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal class HttpServer : IDisposable
    {
        public event Action<HttpListenerContext> ProcessRequest;
        private readonly HttpListener _listener;
        private readonly Thread _listenerThread;
        private readonly Thread[] _workers;
        /// <summary>
        /// Both are manual-reset events, so once _stop is set it stays set and every waiting thread
        /// sees it. _ready stays set until a worker finds the queue empty.
        /// </summary>
        private readonly ManualResetEvent _stop, _ready;
        private Queue<HttpListenerContext> _queue;

        public HttpServer(int maxThreads)
        {
            _workers = new Thread[maxThreads];
            _queue = new Queue<HttpListenerContext>();
            _stop = new ManualResetEvent(false);
            _ready = new ManualResetEvent(false);
            _listener = new HttpListener();
            _listenerThread = new Thread(HandleRequests)
            {
                IsBackground = true,
                Name = "SelnoRen HTTP listener"
            };
        }

        public void Start(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _listenerThread.Start();

            for (var i = 0; i < _workers.Length; i++)
            {
                _workers[i] = new Thread(Worker) { IsBackground = true, Name = "SelnoRen HTTP worker" };
                _workers[i].Start();
            }
            SafeLog.Info("Server on port " + port + " started!");
        }

        public void Dispose()
        {
            Stop();
        }

        public bool Stop()
        {
            _stop.Set();
            // Closing the listener makes a pending EndGetContext throw, and ContextReady swallows
            // that exception.
            _listener.Close();
            lock (_queue)
            {
                while (_queue.Count > 0)
                    try
                    {
                        _queue.Dequeue().Response.Close();
                    }
                    catch
                    {
                        // Response is already closing; shutdown must not fail here.
                    }
                _ready.Reset();
            }
            // Returns false if any worker or the listener thread is still running after 15
            // seconds, and only a warning is logged.
            bool drained = ThreadDrain.Wait(
                new List<Thread>(_workers) { _listenerThread },
                TimeSpan.FromSeconds(15));
            if (!drained)
                SafeLog.Warn("SELNOREN-SHUTDOWN HTTP worker has not finished");
            return drained;
        }

        private void HandleRequests()
        {
            try
            {
                while (!_stop.WaitOne(0) && _listener.IsListening)
                {
                    IAsyncResult result = _listener.BeginGetContext(ContextReady, null);
                    // Index 0 means stop was signalled. Otherwise a context has completed and the
                    // loop starts the next accept, so at most one accept is pending at a time.
                    if (WaitHandle.WaitAny(new WaitHandle[] { _stop, result.AsyncWaitHandle }) == 0)
                        break;
                }
            }
            catch (Exception e)
            {
                // Errors raised after stop comes from the closed listener and are expected, so
                // only errors while running are logged.
                if (!_stop.WaitOne(0))
                    SafeLog.Error(e);
            }
        }

        private void ContextReady(IAsyncResult ar)
        {
            try
            {
                lock (_queue)
                {
                    HttpListenerContext context = _listener.EndGetContext(ar);
                    // A context that arrives after stop has begun is closed right away instead of
                    // being queued, so no worker picks it up.
                    if (_stop.WaitOne(0))
                    {
                        context.Response.Close();
                        return;
                    }
                    _queue.Enqueue(context);
                    _ready.Set();
                }
            }
            catch
            {
                // Listener may already be closed during Stop.
            }
        }

        private void Worker()
        {
            WaitHandle[] wait = { _stop, _ready };
            // WaitAny returns the lowest signalled index, so stop wins over ready when both are
            // set and the worker exits.
            while (WaitHandle.WaitAny(wait) == 1)
            {
                HttpListenerContext context;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        // Another worker may already have taken the last item. Resetting _ready
                        // here keeps idle workers from spinning on an empty queue.
                        _ready.Reset();
                        continue;
                    }
                    context = _queue.Dequeue();
                }
                try
                {
                    if (_stop.WaitOne(0))
                    {
                        context.Response.Close();
                        break;
                    }
                    // A handler exception is logged and the worker goes on to the next request
                    // instead of dying.
                    ProcessRequest?.Invoke(context);
                }
                catch (Exception e)
                {
                    SafeLog.Error(e);
                }
            }
        }
    }
}
