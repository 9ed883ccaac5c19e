using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

// Client of the wallet/loyalty web service at https://{host}:{port}. Every call carries the
// bearer token, the merchant, store and cash headers, Api-Version 2 and a fresh X-Request-ID,
// sends and reads JSON, and takes {"description": ...} from an error reply. Certificates get the
// default validation.
namespace SmartWallet
{
    public class SwipClient : IDisposable
    {
        private const int DefaultTimeout = 10000;
        private const int BodyLimit = 1024 * 1024;
        private readonly string host;
        private readonly int port;
        private readonly Action<string, string> onEvent;
        private readonly string version;

        public string auth_token { get; }
        public string merchant_id { get; }
        public string merchant_store { get; }
        public string merchant_cash { get; }

        /// <summary>
        /// Only keeps the settings: nothing is sent until a method is called. A missing token,
        /// merchant, store or cash is refused.
        /// </summary>
        public SwipClient(string host, int port, Action<string, string> onEvent, string accessToken,
            string merchantId, string merchantStore, string merchantCash, int heartBeat, string version)
        {
            if (new[] { accessToken, merchantId, merchantStore, merchantCash }.Any(string.IsNullOrEmpty))
                throw new ArgumentException("SWiP: не заданы токен, мерчант, магазин или касса.");
            this.host = host;
            this.port = port;
            this.onEvent = onEvent;
            this.version = version;
            auth_token = accessToken;
            merchant_id = merchantId;
            merchant_store = merchantStore;
            merchant_cash = merchantCash;
        }

        /// <summary>
        /// A POS order (posOrder) goes to /pos-orders, whose reply carries only the new id; the
        /// result is then a copy of the request with that id and status New. Any other order goes
        /// to /orders and the service's order is returned. Throws when the service refuses.
        /// </summary>
        public Order CreateOrder(Order order, TimeSpan timeout, bool posOrder, bool dnsNotSentAware = false)
        {
            var milliseconds = timeout > TimeSpan.Zero ? (int)Math.Min(timeout.TotalMilliseconds, int.MaxValue) : DefaultTimeout;
            Reply reply;
            try
            {
                reply = Send("POST", posOrder ? "/pos-orders" : "/orders", null, Wire(order), milliseconds);
            }
            catch (WebException ex) when (posOrder && dnsNotSentAware && ex.Status == WebExceptionStatus.NameResolutionFailure)
            {
                throw new PosCreateDnsNotSentException(ex.Message, ex);
            }
            Require(reply, 200);
            if (!posOrder) return Read<Order>(reply.Body);
            var id = (string)JObject.Parse(reply.Body)["orderId"];
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("SWiP: сервер не вернул идентификатор заказа.");
            var created = (Order)JsonConvert.DeserializeObject(JsonConvert.SerializeObject(order), order.GetType());
            created.Id = id;
            created.OrderStatus = OrderStatus.New;
            return created;
        }

        /// <summary>The discount for an order with no customer; null when it can't be had.</summary>
        public AnonOrderResult SendAnonimusOrder(Order order)
        {
            try
            {
                var reply = Send("POST", "/anonymous-calculations", null, Wire(order));
                return reply.Status == 200 ? Read<AnonOrderResult>(reply.Body) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Binds a customer (wallet or phone) to a POS order; null and a message when refused.</summary>
        public SetWriteoffResponse BindCustomer(string orderId, string walletId, string phone, Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                var body = Customer(walletId, phone);
                if (parentOrderId.HasValue) body["parentOrderRef"] = parentOrderId.Value.ToString();
                var reply = Send("POST", "/pos-orders/" + Uri.EscapeDataString(orderId) + "/customer-bindings", null, body.ToString(Formatting.None));
                if (reply.Status == 200) return Read<SetWriteoffResponse>(reply.Body);
                message = Description(reply);
                // An unknown guest is a refusal for the cashier, worded as the plug-in's own binding clients word it.
                if (message.Contains("not found")) message = "Покупатель еще не зарегистрирован в системе. Проверьте введенный номер";
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return null;
        }

        /// <summary>Binds a customer to every order of a group; null and a message when refused.</summary>
        public CustomerBindings GetCustomerMultiBindings(string walletId, string phone, Guid? parentOrderId, out string message)
        {
            message = null;
            try
            {
                var body = Customer(walletId, phone);
                body["parentOrderRef"] = parentOrderId?.ToString();
                var reply = Send("POST", "/customer-multi-bindings", null, body.ToString(Formatting.None));
                if (reply.Status == 200) return Read<CustomerBindings>(reply.Body);
                message = Description(reply);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return null;
        }

        /// <summary>The customer's name and balance; null and a message when unknown or refused.</summary>
        public GetCustomerInfoResponse GetCustomerInfo(string walletId, string phone, out string message)
        {
            message = null;
            try
            {
                var query = new List<string>();
                if (!string.IsNullOrEmpty(phone)) query.Add("phone=" + Uri.EscapeDataString(phone.Replace("+", "")));
                if (!string.IsNullOrEmpty(walletId)) query.Add("passId=" + Uri.EscapeDataString(walletId));
                var reply = Send("GET", "/customers", string.Join("&", query), null);
                if (reply.Status == 200) return Read<GetCustomerInfoResponse>(reply.Body);
                message = Description(reply);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// The order as the service has it now, or null when it can't be read (the caller tries
        /// again later). With report the reply also goes to the event callback. Calls are never
        /// queued, so noQueue changes nothing.
        /// </summary>
        public Order GetOrder(string id, bool report = false, bool noQueue = false)
        {
            try
            {
                var reply = Send("GET", "/orders/" + Uri.EscapeDataString(id), null, null);
                if (reply.Status != 200) return null;
                if (report) Raise(reply.Body, nameof(GetOrder));
                return Read<Order>(reply.Body);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reads the order as GetOrder does and completes observed with the result.</summary>
        public Order GetStreamOrder(TaskCompletionSource<Order> observed, string id, bool report)
        {
            try
            {
                var order = GetOrder(id, report);
                observed?.TrySetResult(order);
                return order;
            }
            catch (Exception ex)
            {
                observed?.TrySetException(ex);
                throw;
            }
        }

        /// <summary>Sends the changed amounts of an order; throws when the service refuses.</summary>
        public void Update(Order order)
        {
            Require(Send("PUT", "/orders/" + Uri.EscapeDataString(order.Id), null, Wire(order)), 200, 204);
        }

        /// <summary>
        /// Closes an order with the amount taken (0 calls off an unpaid order). True only when the
        /// service shows this order closed with that amount: paid equal to it, or cash; for 0,
        /// nothing paid.
        /// </summary>
        public bool CloseOrder(string id, decimal amount)
        {
            try
            {
                var reply = Send("POST", "/orders/" + Uri.EscapeDataString(id) + "/actions/close", null, Amount(amount));
                if (reply.Status != 200) return false;
                var order = Read<Order>(reply.Body);
                return order != null && order.Id == id &&
                       (order.OrderStatus == OrderStatus.Closed || order.OrderStatus == OrderStatus.Canceled) &&
                       (amount == 0m ? order.paid == 0m : order.cash || order.paid == amount);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Closes a POS order; message stays null only when the service confirms with 204.</summary>
        public void MarkClosed(decimal amount, string id, out string message)
        {
            message = null;
            try
            {
                var reply = Send("POST", "/pos-orders/" + Uri.EscapeDataString(id) + "/actions/mark-as-closed", null, Amount(amount));
                if (reply.Status != 204) message = Description(reply);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
        }

        /// <summary>
        /// Refunds an amount of an application order. The refund names the order by its merchant
        /// order id, so the order is read first. Never null: a refusal comes back as status FAIL.
        /// </summary>
        public RefunResponse Refund(string id, decimal amount)
        {
            try
            {
                var read = Send("GET", "/orders/" + Uri.EscapeDataString(id), null, null);
                if (read.Status != 200) return new RefunResponse { status = "FAIL", description = Description(read) };
                var order = Read<Order>(read.Body);
                var body = JsonConvert.SerializeObject(new { amount, externalOrderId = order.MerchantOrderId });
                var reply = Send("POST", "/refunds", null, body);
                if (reply.Status != 200) return new RefunResponse { status = "FAIL", description = Description(reply) };
                var result = Read<RefunResponse>(reply.Body);
                return result?.status == null ? new RefunResponse { status = "FAIL", description = "SWiP: пустой ответ на возврат." } : result;
            }
            catch (Exception ex)
            {
                return new RefunResponse { status = "FAIL", description = ex.Message };
            }
        }

        public bool DeleteOrder(string id)
        {
            try
            {
                var status = Send("DELETE", "/orders/" + Uri.EscapeDataString(id), null, null).Status;
                return status == 200 || status == 204;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Tells the service the fiscal cheque of the order is printed.</summary>
        public bool FiscalCheckOrderPrint(string id, out string message)
        {
            message = null;
            try
            {
                var reply = Send("POST", "/orders/" + Uri.EscapeDataString(id) + "/actions/fiscal-check-printed", null, null);
                if (reply.Status == 200 || reply.Status == 204) return true;
                message = Description(reply);
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            return false;
        }

        /// <summary>The QR bound to this merchant, store and cash desk, or null.</summary>
        public string GetQr()
        {
            try
            {
                var reply = Send("GET", "/cash-qr", null, null);
                return reply.Status == 200 ? (string)JObject.Parse(reply.Body)["qr"] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Binds a QR to this merchant, store and cash desk; throws when the service refuses.</summary>
        public void UpdateQr(string qr)
        {
            Require(Send("PUT", "/cash-qr", null, JsonConvert.SerializeObject(new { qr })), 200, 204);
        }

        /// <summary>The client holds no connection or thread, so there is nothing to release.</summary>
        public void Dispose() { }

        private sealed class Reply { internal int Status; internal string Body; }

        // Wire JSON is camelCase; the order is written with its runtime type, so fields a subclass
        // adds go along. These settings stay local to this client.
        private static readonly JsonSerializer WireSerializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });
        private static readonly JsonSerializerSettings ReadSettings = new JsonSerializerSettings
        {
            FloatParseHandling = FloatParseHandling.Decimal
        };
        private static readonly string[] StatusNames = { "NEW", "PAID", "CLOSED", "CANCELED", "AUTHORIZE", "OPENED", "approved", "CACULATED" };

        private static string Wire(Order order)
        {
            var json = JObject.FromObject(order, WireSerializer);
            // One state has several names; the service gets the first name of its state.
            json["orderStatus"] = StatusNames[(int)order.OrderStatus];
            return json.ToString(Formatting.None);
        }

        private static string Amount(decimal amount) =>
            "{\"amount\":" + amount.ToString(CultureInfo.InvariantCulture) + "}";

        private static JObject Customer(string walletId, string phone)
        {
            var body = new JObject();
            if (!string.IsNullOrEmpty(phone)) body["phone"] = phone.Replace("+", "");
            if (!string.IsNullOrEmpty(walletId)) body["passId"] = long.Parse(walletId, CultureInfo.InvariantCulture);
            return body;
        }

        private static T Read<T>(string body) => JsonConvert.DeserializeObject<T>(body, ReadSettings);

        private static string Description(Reply reply)
        {
            try
            {
                var description = (string)JObject.Parse(reply.Body)["description"];
                if (!string.IsNullOrEmpty(description)) return description;
            }
            catch (Exception) { }
            return "HTTP " + reply.Status.ToString(CultureInfo.InvariantCulture);
        }

        private static void Require(Reply reply, params int[] expected)
        {
            if (Array.IndexOf(expected, reply.Status) < 0) throw new InvalidOperationException(Description(reply));
        }

        private void Raise(string payload, string method)
        {
            try { onEvent?.Invoke(payload, method); } catch (Exception) { }
        }

        private Reply Send(string method, string path, string query, string body, int timeout = DefaultTimeout)
        {
            var uri = new UriBuilder("https", host, port, path) { Query = query ?? "" }.Uri;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.AllowAutoRedirect = false;
            request.Timeout = timeout;
            request.ReadWriteTimeout = timeout;
            request.Headers["Authorization"] = "Bearer " + auth_token;
            request.Headers["X-Merchant-ID"] = merchant_id;
            request.Headers["X-Store-ID"] = merchant_store;
            request.Headers["X-Cash-ID"] = merchant_cash;
            request.Headers["Api-Version"] = "2";
            request.Headers["X-Request-ID"] = Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(version)) request.Headers["X-Client-Version"] = version;
            if (body != null)
            {
                request.ContentType = "application/json";
                var data = Encoding.UTF8.GetBytes(body);
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            else if (method != "GET" && method != "DELETE")
            {
                request.ContentLength = 0;
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                // A body that fills the whole buffer is over the limit and is refused.
                var buffer = new char[BodyLimit + 1];
                int read = 0, next;
                while (read < buffer.Length && (next = reader.Read(buffer, read, buffer.Length - read)) > 0) read += next;
                if (read == buffer.Length) throw new InvalidDataException("SWiP: ответ сервера превышает допустимый размер.");
                return new Reply { Status = (int)response.StatusCode, Body = new string(buffer, 0, read) };
            }
        }

        /// <summary>The calculations of a group's orders after a group binding.</summary>
        public class CustomerBindings
        {
            public List<SetWriteoffResponse> orders { get; set; }
        }
    }
}
