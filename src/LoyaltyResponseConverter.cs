/*
 * Reads SetWriteoffResponse JSON as a ServerLoyaltyCalculation when a lineDiscounts property is
 * present, otherwise as a plain SetWriteoffResponse; writing is unsupported.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class LoyaltyResponseConverter : JsonConverter
    {
        public override bool CanWrite { get { return false; } }
        public override bool CanConvert(Type type) { return type == typeof(SetWriteoffResponse); }
        public override object ReadJson(JsonReader reader, Type type, object existingValue, JsonSerializer serializer)
        {
            // The whole object is loaded first so that the property can be inspected before the
            // target type is chosen.
            if (reader.TokenType == JsonToken.Null) return null;
            var json = JObject.Load(reader);
            return json["lineDiscounts"] == null ? json.ToObject<SetWriteoffResponse>(serializer) : json.ToObject<ServerLoyaltyCalculation>(serializer);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }
    }
}
