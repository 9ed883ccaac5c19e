/*
 * Holds what one loyalty call needs: the order data, a delegate that takes two strings and returns
 * a transport reply, and a scope string. The constructor rejects a null for any of them.
 */
using System;
using Brarovo.Front.Api.SyleLor.Reliability;
namespace Brarovo.Front.Api.SyleLor.Modules.Loyalty {
 internal sealed class LoyaltySession {
  internal readonly SwipData Data; internal readonly Func<string, string, TransportReply> SendPoints; internal readonly string Scope;
  internal LoyaltySession(SwipData data, Func<string, string, TransportReply> sendPoints, string scope) { Data = data ?? throw new ArgumentNullException("data"); SendPoints = sendPoints ?? throw new ArgumentNullException("sendPoints"); Scope = scope ?? throw new ArgumentNullException("scope"); }
 }
}
