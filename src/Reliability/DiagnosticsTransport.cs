/*
 * OrderBusyException is an InvalidOperationException carrying only a message and inner exception.
 * TransportFailureException is an IOException with a fixed message that records a reason, a phase
 * and an optional HTTP status.
 */
using System;
using System.IO;
namespace Brarovo.Front.Api.SyleLor.Reliability{
sealed class OrderBusyException:InvalidOperationException{internal OrderBusyException(string message,Exception inner=null):base(message,inner){}}
sealed class TransportFailureException:IOException{internal readonly DiagnosticReason Reason;internal readonly TransportPhase Phase;internal readonly int? HttpStatus;internal TransportFailureException(DiagnosticReason reason,TransportPhase phase,int? http,Exception inner):base("SWiP: сетевой запрос не завершён; проверьте диагностический код.",inner){Reason=reason;Phase=phase;HttpStatus=http;}}
}
