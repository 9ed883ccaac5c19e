/*
 * Binds a customer to a group of SWiP orders and fetches the server's loyalty calculation for that
 * group, turning the JSON replies into CustomerBindings. Bind posts to the multi-binding endpoint
 * and returns null with a cashier message on any failure, while Calculate posts to the
 * multi-calculation endpoint and throws. Bind's reply goes through ParseBindings and Calculate's
 * through Parse, and both require at least two orders. Replies that carry SWiP discount fields are
 * read strictly by Parse and ParseOne, which demand numeric money fields, consistent totals, a
 * GUID per purchase line and unique order ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartWallet;
using static SmartWallet.SwipClient;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Reliability;

namespace Brarovo.Front.Api.SyleLor
{
    internal sealed class LoyaltyValidationException : InvalidOperationException
    {
        /// <summary>
        /// The cashier only ever sees this fixed text; the failing check is carried separately in
        /// Code.
        /// </summary>
        internal const string UserMessage="SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.";
        internal LoyaltyValidationCode Code{get;}
        internal LoyaltyValidationException(LoyaltyValidationCode code):base(UserMessage)
        {
            Code=code;
        }
    }

    // SWiP-owned fields identify the receipt lines whose price the server
    // changed. A missing or self-inconsistent calculation is rejected.
    public sealed class ServerPurchaseDiscount
    {
        /// <summary>
        /// Filled from the line's "id"; ProductId and ParentProductId come from "productId" and
        /// "parentId" and may be null.
        /// </summary>
        public Guid ItemId{get;set;}
        public string ProductId{get;set;}
        public string ParentProductId{get;set;}
        public decimal Amount{get;set;}
        public decimal Quantity{get;set;}
        public decimal Discount{get;set;}
        /// <summary>
        /// Price, PriceWithoutDiscount and MerchantDiscount are set only by Parse and stay null
        /// when the field is absent or not a JSON number.
        /// </summary>
        public decimal? Price{get;set;}
        public decimal? PriceWithoutDiscount{get;set;}
        public decimal? MerchantDiscount{get;set;}
    }

    public sealed class ServerLoyaltyCalculation : SetWriteoffResponse
    {
        public decimal? swipDiscount{get;set;}
        public List<ServerPurchaseDiscount> lineDiscounts{get;set;}
        public bool multiCheckCalculation{get;set;}
        /// <summary>
        /// Returns swipDiscount only when it and both totals are non-negative and totalOriginal
        /// minus the discount equals total exactly: 1000, 150 and 850 pass, while a total of 860
        /// throws.
        /// </summary>
        internal decimal VerifiedDiscount()
        {
            if(swipDiscount==null || swipDiscount.Value<0m || totalOriginal<0m || total<0m ||
                totalOriginal-swipDiscount.Value!=total)
                throw new InvalidOperationException(
                    "SWiP: неполный или несогласованный расчёт дочерних заказов.");
            return swipDiscount.Value;
        }
    }

    internal sealed class SingleCheckinPositionalOrder : Order
    {
        public bool positionalDiscount{get;set;}
    }

    // Customer binding and server calculation for a group of SWiP orders.
    internal static class ServerGroupCalculationClient
    {
        /// <summary>
        /// Chooses between a lenient and a strict read of a binding reply; either way there must be
        /// an "orders" array of at least two objects.
        /// </summary>
        internal static CustomerBindings ParseBindings(string json)
        {
            JObject root;
            using(JsonTextReader reader=new JsonTextReader(new StringReader(json)))
            {
                // Decimal parsing keeps amounts such as 0.1 exact, because they are never
                // converted through double.
                reader.FloatParseHandling=FloatParseHandling.Decimal;
                root=JObject.Load(reader);
            }
            JArray array=root["orders"] as JArray;
            if(array==null || array.Count<2 || array.Any(x=>x.Type!=JTokenType.Object))
                throw new InvalidOperationException();
            // A reply counts as a calculation once any order has swipDiscount or any purchase line
            // has discount, and it must then pass the strict Parse.
            if(array.Any(x=>x["swipDiscount"]!=null ||
                (x["purchases"] as JArray)?.Any(line=>
                line["discount"]!=null)==true))
            {
                // Ответ с полями расчёта SWiP разбирается строгим parser;
                // такой ответ без позиций заказа отклоняется.
                if(array.Any(x=>(x["purchases"] as JArray)==null || ((JArray)x["purchases"]).Count==0))
                    throw new InvalidOperationException();
                // Parse reads the original string again, so the JObject loaded here serves only
                // the checks above.
                return Parse(json);
            }
            // Without calculation fields the orders are mapped by plain deserialization, with no
            // totals check.
            return root.ToObject<CustomerBindings>();
        }
        /// <summary>
        /// Returns null and sets message on every failure, so callers must check the result rather
        /// than catch; message stays null on success.
        /// </summary>
        internal static CustomerBindings Bind(string host,int port,SwipClient client,
            Guid parent,string wallet,string phone,out string message,
            Func<Uri,string,IDictionary<string,string>,string,TransportReply> send=null)
        {
            message=null;
            // Короткий ключ позволяет сопоставить записи лога без вывода
            // идентификаторов, модели покупателя или полного SWiP-ответа.
            string operation=AtomicJsonFile.Hash(parent.ToString("N")).Substring(0,12);
            // The two flags let the failure log say httpSent=false before sending, unknown if the
            // transport threw, and true once a reply arrived.
            bool sent=false;bool delivered=false;
            SafeLog.Info("SWIP-MULTICHECK operation="+operation+" stage=binding decision=begin httpSent=false");
            try
            {
                Uri endpoint = new UriBuilder("https", host, port, "/customer-multi-bindings").Uri;
                var headers = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["Authorization"] = "Bearer " + client.auth_token,
                    ["X-Merchant-ID"] = client.merchant_id,
                    ["X-Store-ID"] = client.merchant_store,
                    ["X-Cash-ID"] = client.merchant_cash,
                    ["Api-Version"] = "2"
                };
                var body=new Newtonsoft.Json.Linq.JObject{
                    ["parentOrderRef"]=parent.ToString()};
                // The plus sign is dropped, so "+123" is sent as "123".
                if(!string.IsNullOrEmpty(phone)) body["phone"]=phone.Replace("+","");
                // The wallet must be a decimal integer that fits a long; otherwise the parse
                // exception goes to the catch below before anything is sent.
                if(!string.IsNullOrEmpty(wallet)) body["passId"]=long.Parse(wallet);
                sent=true;
                TransportReply reply = (send ?? SwipHttpTransport.Send)(endpoint,
                    body.ToString(Newtonsoft.Json.Formatting.None),headers,"POST");
                delivered=true;
                // Any status other than 200 is a rejection, including other 2xx codes.
                if(reply.Status != 200)
                {
                    message = "Не удалось выполнить операцию SWiP. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата.";
                    try
                    {
                        // If the body is not JSON, the parse failure is swallowed and the generic
                        // message set above stays.
                        var description=(string)Newtonsoft.Json.Linq.JObject.Parse(reply.Body)["description"];
                        // A description containing "not found" becomes the unregistered-customer
                        // message; definitive rejections are shown as received, and others are
                        // translated.
                        message=description!=null && description.Contains("not found")
                            ?"Покупатель еще не зарегистрирован в системе. Проверьте введенный номер"
                            :UiErrors.IsDefinitiveBindingRejection(description)?description:UiErrors.ToRussian(description);
                    }
                    catch {}
                    SafeLog.Info("SWIP-MULTICHECK operation="+operation+" stage=binding decision=reject status="+reply.Status+" httpSent=true");
                    return null;
                }
                var result=ParseBindings(reply.Body);
                SafeLog.Info("SWIP-MULTICHECK operation="+operation+" stage=binding decision=parsed httpSent=true");
                return result;
            }
            catch(Exception ex)
            {
                // Никогда не сохраняем ответ SWiP и не пробрасываем внутренние
                // детали. Идентификаторы покупателя не вообще пишутся в лог.
                message="SWiP: неполный или несогласованный расчёт дочерних заказов.";
                // Only the exception type name is logged; a reply that arrived but failed parsing
                // is reported with httpSent=true.
                SafeLog.Info("SWIP-MULTICHECK operation="+operation+" stage=binding decision=reject reason="+ex.GetType().Name+" httpSent="+(delivered?"true":(sent?"unknown":"false")));
                return null;
            }
        }

        /// <summary>
        /// Strict reader used for every calculation reply: each order goes through ParseOne, and
        /// the result always has at least two orders with distinct ids.
        /// </summary>
        internal static CustomerBindings Parse(string json)
        {
            // A complete item-scoped discount and server total relation is
            // required. Broader formulae and client reconstruction are rejected.
            JObject root;
            using(JsonTextReader reader=new JsonTextReader(new StringReader(json)))
            {
                reader.FloatParseHandling=FloatParseHandling.Decimal;
                root=JObject.Load(reader);
            }
            JArray array=root["orders"] as JArray;
            if(array==null || array.Count<2) throw new InvalidOperationException();
            List<SetWriteoffResponse> orders=new List<SetWriteoffResponse>();
            foreach(JToken item in array)
            {
                var parsed=ParseOne(item);
                // Marks each order as part of a group calculation, overriding the false set by
                // ParseOne.
                parsed.multiCheckCalculation=true;
                JArray purchases=item["purchases"] as JArray;
                if(purchases!=null)
                    for(int position=0;position<purchases.Count;position++)
                    {
                        JToken child=purchases[position];
                        // ParseOne built lineDiscounts from the same purchases array in the same
                        // order, so the position index addresses the matching line.
                        var discount=parsed.lineDiscounts[position];
                        // A price given as a string or null is stored as null, and the parse does
                        // not fail.
                        discount.Price=child["price"]!=null &&
                            (child["price"].Type==JTokenType.Float ||
                            child["price"].Type==JTokenType.Integer) ?
                            (decimal?)child["price"] : null;
                        discount.PriceWithoutDiscount=child["priceWithoutDiscount"]!=null &&
                            (child["priceWithoutDiscount"].Type==JTokenType.Float ||
                            child["priceWithoutDiscount"].Type==JTokenType.Integer) ?
                            (decimal?)child["priceWithoutDiscount"] : null;
                        discount.MerchantDiscount=child["merchantDiscount"]!=null &&
                            (child["merchantDiscount"].Type==JTokenType.Float ||
                            child["merchantDiscount"].Type==JTokenType.Integer) ?
                            (decimal?)child["merchantDiscount"] : null;
                    }
                orders.Add(parsed);
            }
            // Duplicate order ids are rejected: two orders both with id "A" give one distinct id
            // against two orders.
            if(orders.Select(x=>x.id).Distinct().Count()!=orders.Count)
                throw new InvalidOperationException();
            return new CustomerBindings{orders=orders};
        }
        /// <summary>
        /// Reads one order's calculation and rejects it unless totalOriginal, total and
        /// swipDiscount are JSON numbers, id is non-blank and the totals agree.
        /// </summary>
        internal static ServerLoyaltyCalculation ParseOne(JToken item)
        {
            // Monetary fields must be JSON numbers before they are converted.
            foreach(string field in new[]{"totalOriginal","total","swipDiscount"})
                if(item[field]==null || item[field].Type!=JTokenType.Float &&
                    item[field].Type!=JTokenType.Integer)
                    throw new InvalidOperationException();
            ServerLoyaltyCalculation parsed=item.ToObject<ServerLoyaltyCalculation>();
            parsed.multiCheckCalculation=false;
            if(string.IsNullOrWhiteSpace(parsed.id)) throw new InvalidOperationException();
            try{parsed.VerifiedDiscount();}
            catch(InvalidOperationException)
            {
                // A totals mismatch surfaces as TOTAL_MISMATCH, so the cashier sees the fixed
                // loyalty message.
                throw new LoyaltyValidationException(
                    LoyaltyValidationCode.TOTAL_MISMATCH);
            }
            JArray purchases=item["purchases"] as JArray;
            // Without a purchases array, lineDiscounts is left as deserialized and Parse skips its
            // per-line step.
            if(purchases!=null)
            {
                parsed.lineDiscounts=new List<ServerPurchaseDiscount>();
                foreach(JToken child in purchases)
                {
                    foreach(string numeric in new[]{"amount","quantity","discount"})
                        if(child[numeric]==null || child[numeric].Type!=JTokenType.Float &&
                            child[numeric].Type!=JTokenType.Integer)
                            throw new InvalidOperationException();
                    Guid id;
                    // A missing or malformed line id fails here, because casting an absent token
                    // yields null and TryParse rejects it.
                    if(!Guid.TryParse((string)child["id"],out id)) throw new InvalidOperationException();
                    parsed.lineDiscounts.Add(new ServerPurchaseDiscount{
                        ItemId=id,ProductId=(string)child["productId"],
                        ParentProductId=(string)child["parentId"],
                        Amount=(decimal)child["amount"],Quantity=(decimal)child["quantity"],
                        Discount=(decimal)child["discount"]});
                }
            }
            return parsed;
        }

        /// <summary>
        /// Asks the server to calculate the group for the given points and always parses the reply
        /// strictly; unlike Bind it throws on failure and gives no cashier message.
        /// </summary>
        internal static CustomerBindings Calculate(string host,int port,SwipClient client,
            string parent,int points,
            Func<Uri,string,IDictionary<string,string>,string,TransportReply> send=null)
        {
            // Zero points is allowed; a negative count or a blank parent stops before any request.
            if(string.IsNullOrWhiteSpace(parent) || points<0)
                throw new InvalidOperationException();
            Uri endpoint = new UriBuilder("https", host, port, "/loyalty-multi-calculations").Uri;
            var headers = new System.Collections.Generic.Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + client.auth_token,
                ["X-Merchant-ID"] = client.merchant_id,
                ["X-Store-ID"] = client.merchant_store,
                ["X-Cash-ID"] = client.merchant_cash,
                ["Api-Version"] = "2"
            };
            string body = JsonConvert.SerializeObject(
                new { parentOrderRef = parent, pointsAmount = points });
            TransportReply reply = (send ?? SwipHttpTransport.Send)(endpoint,body,headers,"POST");
            // Non-200 replies throw without reading the body.
            if(reply.Status != 200) throw new InvalidOperationException();
            return Parse(reply.Body);
        }
    }
}
