/*
 * Makes one HTTP call under a per-authority circuit breaker and a 10-second budget linked to the
 * caller's token, and aborts the request when either one fires. HTTP error statuses come back as
 * replies. Transport faults are thrown as TransportFailureException, carrying the phase reached
 * and any status already seen. ThreadDrain waits for a set of threads under one shared deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
namespace Brarovo.Front.Api.SyleLor.Reliability {
 internal sealed class TransportReply { internal int Status; internal string Body; internal DateTime? RetryAfterUtc; }
 internal static class SwipHttpTransport {
  internal static readonly LocalCircuitBreaker Breaker = new LocalCircuitBreaker(null);
  internal static TransportReply Send(Uri endpoint, string payload, IDictionary<string, string> headers, string method) { return Send(endpoint, payload, headers, method, CancellationToken.None); }
  internal static TransportReply Send(Uri endpoint, string payload, IDictionary<string, string> headers, string method, CancellationToken cancellation) {
   cancellation.ThrowIfCancellationRequested();
   // Scheme, host and port form the breaker key, so endpoints on the same server share its state.
   string authority = endpoint.GetLeftPart(UriPartial.Authority);
   using (Breaker.Enter(authority)) {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
    using (CancellationTokenSource budget = new CancellationTokenSource(TimeSpan.FromSeconds(10))) using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, budget.Token)) using (CancellationTokenRegistration reg = linked.Token.Register(request.Abort)) {
     TransportPhase phase = TransportPhase.Setup; int? status = null;
     try {
      // Redirects are not followed, so a 3xx status comes back as an ordinary reply.
      request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
      request.ServerCertificateValidationCallback = delegate(object s, X509Certificate cert, X509Chain chain, SslPolicyErrors errors) { return errors == SslPolicyErrors.None; };
      request.ContentType = "application/json";
      foreach (KeyValuePair<string, string> pair in headers) { request.Headers[pair.Key] = pair.Value; }
      if (payload != null) {
       phase = TransportPhase.WriteRequest;
       byte[] body = Encoding.UTF8.GetBytes(payload); request.ContentLength = body.Length;
       using (Stream stream = request.GetRequestStream()) { stream.Write(body, 0, body.Length); }
      }
      phase = TransportPhase.AwaitResponse;
      HttpWebResponse response;
      // A WebException that carries an HTTP response is unwrapped, so 4xx and 5xx bodies are read
      // just like a success.
      try { response = (HttpWebResponse)request.GetResponse(); }
      catch (WebException raised) when (raised.Response is HttpWebResponse) { response = (HttpWebResponse)raised.Response; }
      // The status is captured before the body is read, so a failure partway through the body
      // still reports it.
      status = (int)response.StatusCode; phase = TransportPhase.ReadResponse;
      TransportReply reply = ReadResponse(response, linked.Token);
      // Only 429 and 5xx count against the breaker. Every other status, including other 4xx codes,
      // counts as a success.
      Breaker.Result(authority, reply.Status == 429 || reply.Status >= 500);
      return reply;
     } catch (Exception raised) {
      // A cancellation by the caller records nothing on the breaker, but a budget timeout records
      // a failure.
      if (!cancellation.IsCancellationRequested) Breaker.Result(authority, true);
      DiagnosticReason reason = cancellation.IsCancellationRequested ? DiagnosticReason.Canceled : budget.IsCancellationRequested ? DiagnosticReason.Timeout : DealerDiagnostics.Cause(raised);
      // A Disk cause is relabelled by phase: during body reading it becomes ResponseUnavailable,
      // and before that it becomes RequestUnavailable.
      if (reason == DiagnosticReason.Disk) reason = phase == TransportPhase.ReadResponse ? DiagnosticReason.ResponseUnavailable : DiagnosticReason.RequestUnavailable;
      throw new TransportFailureException(reason, phase, status, raised);
     }
    }
   }
  }
  private static TransportReply ReadResponse(HttpWebResponse response, CancellationToken stop) {
   using (response) using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
    // A response that fills all 1048577 chars is rejected, so bodies of at most 1048576 chars are
    // returned.
    char[] buffer = new char[1048577]; int read = 0, next;
    while (read < buffer.Length && (next = reader.Read(buffer, read, buffer.Length - read)) > 0) { stop.ThrowIfCancellationRequested(); read += next; }
    stop.ThrowIfCancellationRequested();
    if (read == buffer.Length) throw new InvalidDataException("SWiP: ответ сервера превышает допустимый размер.");
    return new TransportReply { Status = (int)response.StatusCode, Body = new string(buffer, 0, read) };
   }
  }
 }
 internal static class ThreadDrain {
  /// <summary>
  /// Every join draws on what is left of the single timeout. With a 1000 ms timeout and a first
  /// join that takes 700 ms, the next thread gets at most 300 ms. The calling thread is skipped and
  /// makes the result false, since joining itself would never return.
  /// </summary>
  internal static bool Wait(IEnumerable<System.Threading.Thread> threads, TimeSpan timeout) {
   var clock = System.Diagnostics.Stopwatch.StartNew(); bool drained = true;
   foreach (System.Threading.Thread thread in threads) if (thread != null && thread.IsAlive) {
    if (thread == System.Threading.Thread.CurrentThread) { drained = false; continue; }
    int wait = (int)Math.Max(0, Math.Min(int.MaxValue, timeout.TotalMilliseconds - clock.Elapsed.TotalMilliseconds)); if (!thread.Join(wait)) drained = false;
   }
   return drained;
  }
 }
}
