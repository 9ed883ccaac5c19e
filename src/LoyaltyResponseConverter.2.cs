/*
 * Read-only Json.NET converter for SetWriteoffResponse that picks the concrete type by the
 * payload's shape. An object with a lineDiscounts property becomes a ServerLoyaltyCalculation;
 * otherwise it becomes a SetWriteoffResponse.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor {
    internal sealed class LoyaltyResponseConverter : JsonConverter {
        public override bool CanWrite { get { return false; } }
        public override bool CanConvert(Type type) { return type == typeof(SetWriteoffResponse); }
        public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer) {
            // Handles a JSON null before JObject.Load, which needs an object token.
            if (reader.TokenType == JsonToken.Null) return null;
            var obj = JObject.Load(reader);
            return obj["lineDiscounts"] == null
                ? obj.ToObject<SetWriteoffResponse>(serializer)
                : (object)obj.ToObject<ServerLoyaltyCalculation>(serializer);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
