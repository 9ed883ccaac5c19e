// Stand-in for the wallet/loyalty web service (SWiP), which can't be had: an HTTPS server on 127.0.0.1 that keeps
// orders, customers, wallets, points and cash-desk QR codes in memory and answers the calls the plug-in makes.
// Start: dotnet SwipServer.dll <port> [--parent <pid>] [--anonymous-percent <n>]. Port 0 picks a free port; the first
// stdout line names it. Stops on Ctrl-C or when the --parent process ends.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server.Features;

var port = -1; int? parentPid = null; decimal anonymousPercent = 0;
var certDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "cert"));
for (var i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--parent": parentPid = int.Parse(args[++i]); break;
        case "--anonymous-percent": anonymousPercent = decimal.Parse(args[++i], System.Globalization.CultureInfo.InvariantCulture); break;
        default: port = int.Parse(args[i]); break;
    }
if (port < 0)
{
    Console.Error.WriteLine("usage: SwipServer <port> [--parent <pid>] [--anonymous-percent <n>]");
    return 2;
}
// The server accepts these test values (tests give them to the plug-in's AccessToken, MerchantId, MerchantStore and
// MerchantCash settings).
var route = new[] { "test-token", "test-merchant", "test-store", "test-cash" };
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certDir, "localhost.crt"), Path.Combine(certDir, "localhost.key"));

var builder = WebApplication.CreateBuilder(Array.Empty<string>());
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
var app = builder.Build();
var wallet = new Wallet { AnonymousPercent = anonymousPercent };
var gate = new SemaphoreSlim(1, 1);

// Test faults, request journal, authentication and X-Request-ID replay, one request at a time.
app.Use(async (context, next) =>
{
    var request = context.Request;
    var test = request.Path.StartsWithSegments("/test");
    var body = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    context.Items["body"] = body;
    await gate.WaitAsync();
    try
    {
        if (test) { await next(); return; }
        var entry = new JsonObject { ["time"] = DateTime.UtcNow.ToString("o"), ["method"] = request.Method, ["path"] = request.Path.Value + request.QueryString, ["requestId"] = (string)request.Headers["X-Request-ID"], ["body"] = body };
        wallet.Journal.Add(entry);
        if (wallet.Journal.Count > 1000) wallet.Journal.RemoveAt(0);
        if (wallet.Faults.Count > 0)
        {
            var fault = wallet.Faults[0];
            if (--fault.Count <= 0) wallet.Faults.RemoveAt(0);
            entry["fault"] = fault.Status;
            await Api.Error(fault.Status, "Injected fault").ExecuteAsync(context);
            entry["status"] = fault.Status;
            return;
        }
        var auth = (string)request.Headers.Authorization ?? "";
        var token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7) : null;
        var merchant = (string)request.Headers["X-Merchant-ID"];
        if (token != route[0]) { await Api.Error(401, "Invalid access token").ExecuteAsync(context); entry["status"] = 401; return; }
        if (merchant != route[1] || request.Headers["X-Store-ID"] != route[2] || request.Headers["X-Cash-ID"] != route[3]) { await Api.Error(403, "Merchant, store or cash is not allowed for this token").ExecuteAsync(context); entry["status"] = 403; return; }
        var requestId = (string)request.Headers["X-Request-ID"];
        var key = HttpMethods.IsGet(request.Method) || string.IsNullOrEmpty(requestId) ? null : merchant + "\n" + requestId;
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.Method + " " + request.Path + request.QueryString + "\n" + body)));
        if (key != null && wallet.Replies.TryGetValue(key, out var stored))
        {
            entry["replayed"] = true;
            if (stored.Fingerprint != fingerprint) { await Api.Error(409, "X-Request-ID was already used for another request").ExecuteAsync(context); entry["status"] = 409; return; }
            context.Response.StatusCode = stored.Status;
            if (stored.Body.Length > 0) { context.Response.ContentType = "application/json; charset=utf-8"; await context.Response.Body.WriteAsync(stored.Body); }
            entry["status"] = stored.Status;
            return;
        }
        var original = context.Response.Body;
        using var buffer = new MemoryStream();
        context.Response.Body = buffer;
        try { await next(); }
        finally { context.Response.Body = original; }
        entry["status"] = context.Response.StatusCode;
        if (key != null) wallet.Replies[key] = new Reply(fingerprint, context.Response.StatusCode, buffer.ToArray());
        buffer.Position = 0;
        await buffer.CopyToAsync(original);
    }
    finally { gate.Release(); }
});

// POS ("Wallets") orders.
app.MapPost("/pos-orders", (HttpContext c) => wallet.Create(c, true));
app.MapGet("/pos-orders/{id}", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null || !order.Pos) return Api.Error(404, "Order not found");
    // A POS order with a bound customer reads back in full; one still waiting for its check-in gives 202 and no body.
    return order.Customer == null ? Results.StatusCode(202) : Api.Json(order.ToJson());
});
app.MapPost("/pos-orders/{id}/customer-bindings", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null || !order.Pos) return Api.Error(404, "Order not found");
    if (order.Status != "NEW") return Api.Error(409, "Order is already closed");
    var customer = wallet.Customer(Api.Body(c));
    if (customer == null) return Api.Error(404, "Customer not found");
    order.Customer = customer; order.PointsUsed = 0; order.Calculate();
    return Api.Json(order.Calculation());
});
app.MapPost("/pos-orders/{id}/actions/points-recalculate", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null || !order.Pos) return Api.Error(404, "Order not found");
    if (order.Status != "NEW") return Api.Error(409, "Order is already closed");
    var body = Api.Body(c);
    var points = Api.Dec(body["points"]) ?? Api.Dec(body["sum"]);
    if (points == null || points < 0 || points != decimal.Truncate(points.Value)) return Api.Error(400, "points must be a whole non-negative number");
    if (points > 0 && order.Customer == null) return Api.Error(409, "Customer is not bound to the order");
    var error = wallet.SpendPoints(new[] { order }, (int)points);
    return error != null ? Api.Error(400, error) : Api.Json(order.Calculation());
});
app.MapPost("/pos-orders/{id}/actions/mark-as-closed", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null || !order.Pos) return Api.Error(404, "Order not found");
    var amount = Api.Dec(Api.Body(c)["amount"]);
    if (amount == null || amount < 0) return Api.Error(400, "amount must be a non-negative number");
    if (order.Status == (amount > 0 ? "CLOSED" : "CANCELED") && order.CloseAmount == amount) return Results.NoContent();
    if (order.Status != "NEW") return Api.Error(409, "Order is already closed");
    order.Settle(amount.Value);
    order.Status = amount > 0 ? "CLOSED" : "CANCELED"; order.CloseAmount = amount.Value;
    return Results.NoContent();
});
app.MapPost("/pos-orders/{id}/refunds", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null || !order.Pos) return Api.Error(404, "Order not found");
    var error = order.Refund(Api.Dec(Api.Body(c)["amount"]));
    return error != null ? Api.Error(400, error) : Results.NoContent();
});
app.MapPost("/customer-multi-bindings", (HttpContext c) =>
{
    var body = Api.Body(c);
    var children = wallet.Group(c, (string)body["parentOrderRef"]);
    if (children.Count == 0) return Api.Error(404, "Order group not found");
    var customer = wallet.Customer(body);
    if (customer == null) return Api.Error(404, "Customer not found");
    foreach (var order in children) { order.Customer = customer; order.PointsUsed = 0; order.Calculate(); }
    return Api.Json(Wallet.Calculations(children));
});
app.MapPost("/loyalty-multi-calculations", (HttpContext c) =>
{
    var body = Api.Body(c);
    var children = wallet.Group(c, (string)body["parentOrderRef"]);
    if (children.Count == 0) return Api.Error(404, "Order group not found");
    var points = Api.Dec(body["pointsAmount"]) ?? Api.Dec(body["points"]) ?? Api.Dec(body["amount"]) ?? 0;
    if (points < 0 || points != decimal.Truncate(points)) return Api.Error(400, "points must be a whole non-negative number");
    if (children.Any(x => x.Customer == null || x.Customer != children[0].Customer)) return Api.Error(409, "Customer is not bound to the order group");
    var error = wallet.SpendPoints(children, (int)points);
    return error != null ? Api.Error(400, error) : Api.Json(Wallet.Calculations(children));
});

// Application orders (paid by the guest in the wallet app; POS orders read back here too).
app.MapPost("/orders", (HttpContext c) => wallet.Create(c, false));
app.MapGet("/orders/{id}", (HttpContext c, string id) => wallet.Find(c, id) is Order order ? Api.Json(order.ToJson()) : Api.Error(404, "Order not found"));
app.MapPut("/orders/{id}", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null) return Api.Error(404, "Order not found");
    if (order.Status != "NEW" || order.Paid > 0) return Api.Error(409, "Order is already paid or closed");
    var body = Api.Camel(Api.Body(c));
    order.Total = Api.Dec(body["total"]) ?? order.Total;
    order.MerchantDiscount = Api.Dec(body["merchantDiscount"]) ?? order.MerchantDiscount;
    order.MerchantPoints = Api.Dec(body["merchantPoints"]) ?? order.MerchantPoints;
    if (order.Total < 0) return Api.Error(400, "total must not be negative");
    return Api.Json(order.ToJson());
});
app.MapDelete("/orders/{id}", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null) return Api.Error(404, "Order not found");
    if (order.Paid > 0 || order.Status == "CLOSED") return Api.Error(409, "Order is already paid or closed");
    wallet.Orders.Remove(order);
    return Results.NoContent();
});
app.MapPost("/orders/{id}/actions/close", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null) return Api.Error(404, "Order not found");
    var amount = Api.Dec(Api.Body(c)["amount"]);
    if (amount == null || amount < 0) return Api.Error(400, "amount must be a non-negative number");
    if (order.Status == "CLOSED" && order.CloseAmount != amount) return Api.Error(409, "Order is already closed");
    // A POS order closed here (the client closes stored POS orders with 0 too) settles as mark-as-closed does.
    if (order.Pos && order.Status == "NEW") order.Settle(amount.Value);
    order.Status = "CLOSED"; order.CloseAmount = amount.Value;
    return Api.Json(order.ToJson());
});
app.MapPost("/orders/{id}/actions/fiscal-check-printed", (HttpContext c, string id) =>
{
    var order = wallet.Find(c, id);
    if (order == null) return Api.Error(404, "Order not found");
    order.FiscalPrinted = true;
    return Results.NoContent();
});
app.MapPost("/refunds", (HttpContext c) => wallet.AppMoney(c, false));
app.MapPost("/reverses", (HttpContext c) => wallet.AppMoney(c, true));

// Customers, anonymous discount and the cash-desk QR.
app.MapGet("/customers", (HttpContext c) =>
{
    var query = c.Request.Query;
    var customer = wallet.Customer(new JsonObject { ["phone"] = (string)query["phone"], ["passId"] = (string)query["passId"] });
    return customer == null ? Api.Error(404, "Customer not found") : Api.Json(new JsonObject { ["name"] = customer.Name, ["phone"] = customer.Phone == null ? null : "+" + customer.Phone, ["balance"] = customer.Points });
});
app.MapPost("/anonymous-calculations", (HttpContext c) =>
{
    var body = Api.Camel(Api.Body(c));
    var lines = (body["purchases"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(Api.Camel).ToList();
    var discount = lines.Sum(x => Math.Floor((Api.Dec(x["amount"]) ?? 0) * wallet.AnonymousPercent) / 100);
    return Api.Json(new JsonObject { ["discountCalcResult"] = new JsonObject { ["discount"] = discount } });
});
app.MapGet("/cash-qr", (HttpContext c) => wallet.Qrs.TryGetValue(Wallet.Cash(c), out var qr) ? Api.Json(new JsonObject { ["qr"] = qr }) : Api.Error(404, "QR not found"));
app.MapPut("/cash-qr", (HttpContext c) =>
{
    var qr = (string)Api.Body(c)["qr"];
    if (string.IsNullOrWhiteSpace(qr)) return Api.Error(400, "qr is required");
    // One QR belongs to one cash desk: binding it here takes it away from any other desk.
    foreach (var other in wallet.Qrs.Where(x => x.Value == qr).Select(x => x.Key).ToList()) wallet.Qrs.Remove(other);
    wallet.Qrs[Wallet.Cash(c)] = qr;
    return Results.NoContent();
});

// Test control: the host side of a test plays the guest's phone and reads the state back.
app.MapPost("/test/customers", (HttpContext c) =>
{
    var body = Api.Body(c);
    var phone = ((string)body["phone"])?.TrimStart('+');
    var passId = Api.Dec(body["passId"]);
    if (string.IsNullOrWhiteSpace(phone) && passId == null) return Api.Error(400, "phone or passId is required");
    var customer = wallet.Customer(body) ?? new Customer();
    if (!wallet.Customers.Contains(customer)) wallet.Customers.Add(customer);
    customer.Phone = phone ?? customer.Phone; customer.PassId = passId == null ? customer.PassId : (long)passId;
    customer.Name = (string)body["name"] ?? customer.Name ?? "Гость";
    customer.Points = (int)(Api.Dec(body["points"]) ?? customer.Points);
    return Api.Json(customer.ToJson());
});
app.MapPost("/test/orders/{id}/pay", (HttpContext c, string id) =>
{
    var order = wallet.Orders.FirstOrDefault(x => x.Id == id);
    if (order == null || order.Pos) return Api.Error(404, "Application order not found");
    // An order paid with 0 (a fiscal check before payment) may be paid again once the check is printed.
    var again = order.Status == "PAID" && order.Paid == 0 && !order.CashFlag;
    if (!again && (order.Status != "NEW" || order.Paid > 0)) return Api.Error(409, "Order is already paid or closed");
    var body = Api.Body(c);
    var method = ((string)body["method"] ?? "app").ToLowerInvariant();
    if (!new[] { "app", "sbp", "card", "cash" }.Contains(method)) return Api.Error(400, "method must be app, sbp, card or cash");
    decimal discount = 0; var points = (int)(Api.Dec(body["points"]) ?? 0);
    if (body["discountCard"] != null) order.Request["discountCard"] = (string)body["discountCard"];
    if (!again && (body["phone"] != null || body["passId"] != null))
    {
        order.Customer = wallet.Customer(body);
        if (order.Customer == null) return Api.Error(404, "Customer not found");
        discount = Math.Floor(order.Total * order.Customer.DiscountPercent) / 100;
        if (points > order.Customer.Points) return Api.Error(400, "Not enough points");
        if (discount + points > order.Total) return Api.Error(400, "Points exceed the order total");
        discount += points;
        order.PointsUsed = points;
        order.Earned = (int)Math.Floor((order.Total - discount) * order.Customer.EarnPercent / 100);
        order.Customer.Points += order.Earned - points;
    }
    else if (points > 0) return Api.Error(400, "points need a customer (phone or passId)");
    if (!again) { order.SwipDiscount = discount; order.Total -= discount; }
    // Each word is the one the plug-in reads for the event: PAID (paid 0: the fiscal check before payment is
    // awaited; SBP too), CACULATED with cash and the sum due in paid when the guest pays it at the till, CLOSED
    // when the guest pays an order fiscalised before payment in full.
    order.CashFlag = method == "cash";
    order.Provider = method switch { "sbp" => "SBP", "card" => "CARD", "cash" => "ALTERNATIVE", _ => "WALLET" };
    order.Paid = Api.Dec(body["amount"]) ?? order.Total;
    var closes = !order.CashFlag && order.Paid > 0 && order.Paid == order.Total && order.Request["fiscalCheckBeforePayment"] is JsonValue f && f.TryGetValue<bool>(out var fiscal) && fiscal;
    order.Status = order.CashFlag ? "CACULATED" : closes ? "CLOSED" : "PAID";
    if (closes) order.CloseAmount = order.Paid;
    return Api.Json(order.ToJson());
});
app.MapPost("/test/orders/{id}/cancel", (string id) =>
{
    var order = wallet.Orders.FirstOrDefault(x => x.Id == id);
    if (order == null || order.Pos) return Api.Error(404, "Application order not found");
    if (order.Status != "NEW" || order.Paid > 0) return Api.Error(409, "Order is already paid or closed");
    order.Status = "CANCEL";
    return Api.Json(order.ToJson());
});
app.MapPost("/test/faults", (HttpContext c) =>
{
    var body = Api.Body(c);
    wallet.Faults.Add(new Fault { Status = (int)(Api.Dec(body["status"]) ?? 500), Count = (int)(Api.Dec(body["count"]) ?? 1) });
    return Results.NoContent();
});
app.MapGet("/test/state", () => Api.Json(new JsonObject
{
    ["orders"] = new JsonArray(wallet.Orders.Select(x => (JsonNode)x.ToJson(true)).ToArray()),
    ["customers"] = new JsonArray(wallet.Customers.Select(x => (JsonNode)x.ToJson()).ToArray()),
    ["qrs"] = new JsonArray(wallet.Qrs.Select(x => (JsonNode)new JsonObject { ["cash"] = x.Key, ["qr"] = x.Value }).ToArray())
}));
app.MapGet("/test/requests", () => Api.Json(new JsonArray(wallet.Journal.Select(x => x.DeepClone()).ToArray())));
app.MapFallback(() => Api.Error(404, "Not found"));
app.MapPost("/test/reset", () => { wallet.Orders.Clear(); wallet.Customers.Clear(); wallet.Qrs.Clear(); wallet.Replies.Clear(); wallet.Journal.Clear(); wallet.Faults.Clear(); return Results.NoContent(); });

await app.StartAsync();
Console.WriteLine("SwipServer listening on " + string.Join(" ", app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>().Addresses));
if (parentPid != null)
    _ = Task.Run(async () =>
    {
        while (true)
        {
            try { using var parent = System.Diagnostics.Process.GetProcessById(parentPid.Value); if (parent.HasExited) break; }
            catch (ArgumentException) { break; }
            // An ended parent that nobody has reaped yet still has a pid: its /proc state is Z.
            try { var stat = File.ReadAllText("/proc/" + parentPid + "/stat"); if (stat[stat.LastIndexOf(')') + 2] == 'Z') break; }
            catch (IOException) { }
            await Task.Delay(1000);
        }
        await app.StopAsync();
    });
await app.WaitForShutdownAsync();
return 0;

sealed record Reply(string Fingerprint, int Status, byte[] Body);
sealed class Fault { public int Status, Count; }

sealed class Customer
{
    public string Phone, Name; public long? PassId; public int Points;
    public decimal DiscountPercent = 10, EarnPercent = 5;
    public string Id => PassId?.ToString() ?? Phone;
    public JsonObject ToJson() => new() { ["id"] = Id, ["phone"] = Phone, ["passId"] = PassId, ["name"] = Name, ["points"] = Points, ["discountPercent"] = DiscountPercent, ["earnPercent"] = EarnPercent };
}

sealed class Line { public JsonObject Raw; public string Id, ProductId, ParentId; public decimal Amount, Quantity, Price, Discount; }

sealed class Order
{
    public string Id, Merchant, Store, Desk, MerchantOrderId, ParentRef, Status = "NEW", Provider, SessionCode, Otp, ShortCode;
    public bool Pos, Positional, CashFlag, FiscalPrinted;
    public JsonObject Request; public List<Line> Lines = new();
    public decimal TotalOriginal, Total, MerchantDiscount, MerchantPoints, Paid, CloseAmount, Refunded, SwipDiscount, PercentDiscount;
    public int PointsUsed, Earned, Spendable; public Customer Customer;

    // Line discounts: floor(amount x percent) / 100 per line for a bound customer, then the redeemed points
    // (1 point = 1.00) spread over the lines in order; every line stays within its amount and has 2 decimals.
    public string Calculate()
    {
        foreach (var line in Lines) line.Discount = Customer == null ? 0 : Math.Floor(line.Amount * Customer.DiscountPercent) / 100;
        if (Lines.Sum(x => x.Discount) > TotalOriginal) { foreach (var line in Lines) line.Discount = 0; Spread(Math.Floor(TotalOriginal * 100) / 100); }
        PercentDiscount = Lines.Sum(x => x.Discount);
        // The points the guest can spend on this order: no more than its total after the discount.
        Spendable = (int)Math.Floor(Capacity());
        if (PointsUsed > Capacity()) return "Points exceed the order total";
        Spread(PointsUsed);
        SwipDiscount = Lines.Sum(x => x.Discount);
        Total = TotalOriginal - SwipDiscount;
        Earned = Customer == null ? 0 : (int)Math.Floor(Total * Customer.EarnPercent / 100);
        return null;
    }
    public decimal Capacity() => Math.Min(TotalOriginal - PercentDiscount, Lines.Sum(x => Math.Floor((x.Amount - x.Discount) * 100) / 100));
    void Spread(decimal value)
    {
        foreach (var line in Lines)
        {
            var add = Math.Min(value, Math.Floor((line.Amount - line.Discount) * 100) / 100);
            line.Discount += add; value -= add;
        }
    }

    // Closing a POS order takes the money at the till: the redeemed points go off the balance, the earned ones on.
    public void Settle(decimal amount)
    {
        Paid = amount;
        if (amount > 0 && Customer != null) Customer.Points = Math.Max(0, Customer.Points - PointsUsed) + Earned;
    }

    public string Refund(decimal? amount)
    {
        if (amount == null || amount <= 0) return "amount must be a positive number";
        if (Paid <= 0 || (Pos && Status != "CLOSED")) return "Order is not yet paid";
        if (amount > Paid - Refunded) return "Refund amount exceeds the paid amount";
        Refunded += amount.Value;
        // A full refund gives back the redeemed points and takes back the earned ones.
        if (Refunded == Paid && Customer != null) Customer.Points = Math.Max(0, Customer.Points + PointsUsed - Earned);
        return null;
    }

    public JsonObject Calculation(int? balance = null)
    {
        var result = new JsonObject
        {
            ["id"] = Id, ["totalOriginal"] = TotalOriginal, ["swipDiscount"] = SwipDiscount, ["total"] = Total,
            ["purchases"] = new JsonArray(Lines.Select(x =>
            {
                var line = new JsonObject { ["id"] = x.Id, ["productId"] = x.ProductId, ["parentId"] = x.ParentId, ["name"] = (string)x.Raw["name"], ["amount"] = x.Amount, ["quantity"] = x.Quantity, ["price"] = x.Price, ["discount"] = x.Discount, ["merchantDiscount"] = 0m };
                if (x.Quantity == 1) line["priceWithoutDiscount"] = x.Amount - x.Discount;
                return (JsonNode)line;
            }).ToArray()),
            ["pointCalcResult"] = new JsonObject { ["total"] = Earned, ["availablePoints"] = Math.Min(balance ?? Customer?.Points ?? 0, Spendable), ["pointsAsDiscount"] = (double)PointsUsed, ["pointRate"] = 1.0 },
            ["loyaltyCalcStats"] = new JsonObject { ["collectedTotal"] = (double)Earned, ["awardsTotal"] = 0.0, ["favoriteDiscount"] = 0.0, ["discount"] = (double)PercentDiscount }
        };
        if (Positional) result["positionalDiscount"] = true;
        return result;
    }

    public JsonObject ToJson(bool state = false)
    {
        var json = (JsonObject)Request.DeepClone();
        json.Remove("orderId");
        var lines = new JsonArray(Lines.Select(x => { var line = (JsonObject)x.Raw.DeepClone(); line["discount"] = x.Discount; return (JsonNode)line; }).ToArray());
        foreach (var (name, value) in new (string, JsonNode)[] {
            ("id", Id), ("merchantOrderId", MerchantOrderId), ("merchantId", Merchant), ("merchantStore", Store), ("merchantCash", Desk),
            ("parentOrderRef", ParentRef), ("orderStatus", Status), ("purchases", lines), ("total", Total), ("totalOriginal", TotalOriginal),
            ("paid", Paid), ("cash", CashFlag), ("closeAmount", CloseAmount), ("unconfirmed", 0m), ("merchantDiscount", MerchantDiscount),
            ("merchantPoints", MerchantPoints), ("swipDiscount", SwipDiscount), ("cashBack", (double)Earned), ("customerId", Customer?.Id),
            ("paymentProvider", Provider), ("sessionCode", SessionCode), ("otp", Otp), ("shortCode", ShortCode) })
            json[name] = value;
        if (state)
        {
            json["pos"] = Pos; json["refunded"] = Refunded; json["pointsUsed"] = PointsUsed; json["pointsEarned"] = Earned;
            json["fiscalCheckPrinted"] = FiscalPrinted; json["phone"] = Customer?.Phone; json["passId"] = Customer?.PassId;
        }
        return json;
    }
}

sealed class Wallet
{
    public readonly List<Order> Orders = new();
    public readonly List<Customer> Customers = new();
    public readonly Dictionary<string, string> Qrs = new();
    public readonly Dictionary<string, Reply> Replies = new();
    public readonly List<JsonObject> Journal = new();
    public readonly List<Fault> Faults = new();
    public decimal AnonymousPercent;

    public static string Cash(HttpContext c) => c.Request.Headers["X-Merchant-ID"] + "/" + c.Request.Headers["X-Store-ID"] + "/" + c.Request.Headers["X-Cash-ID"];
    // Orders are scoped by merchant: a group may span the cash desks of one merchant.
    public Order Find(HttpContext c, string id) => Orders.FirstOrDefault(x => x.Id == id && x.Merchant == c.Request.Headers["X-Merchant-ID"]);
    public List<Order> Group(HttpContext c, string parent) => string.IsNullOrWhiteSpace(parent) ? new() :
        Orders.Where(x => x.Pos && x.ParentRef == parent && x.Status == "NEW" && x.Merchant == c.Request.Headers["X-Merchant-ID"]).ToList();

    public Customer Customer(JsonNode body)
    {
        var phone = ((string)body["phone"])?.TrimStart('+');
        var passId = body["passId"]?.ToString();
        if (!string.IsNullOrEmpty(passId)) return Customers.FirstOrDefault(x => x.PassId?.ToString() == passId);
        return string.IsNullOrEmpty(phone) ? null : Customers.FirstOrDefault(x => x.Phone == phone);
    }

    // One balance serves a group: each order offers what the orders before it left of the balance, up to its own
    // spendable points, so together they never offer more than the balance.
    public static JsonObject Calculations(List<Order> orders)
    {
        var left = orders[0].Customer?.Points ?? 0;
        return new JsonObject { ["orders"] = new JsonArray(orders.Select(x => { var json = x.Calculation(left); left -= Math.Min(left, x.Spendable); return (JsonNode)json; }).ToArray()) };
    }

    // Redeems points over the orders in turn (each as far as its total allows); refuses more than the balance.
    public string SpendPoints(IReadOnlyList<Order> orders, int points)
    {
        var customer = orders[0].Customer;
        if (points > (customer?.Points ?? 0)) return "Not enough points";
        var left = points;
        foreach (var order in orders)
        {
            order.PointsUsed = 0; order.Calculate();
            order.PointsUsed = (int)Math.Min(left, Math.Floor(order.Capacity()));
            left -= order.PointsUsed;
        }
        if (left > 0) { foreach (var order in orders) { order.PointsUsed = 0; order.Calculate(); } return "Points exceed the order total"; }
        foreach (var order in orders) order.Calculate();
        return null;
    }

    public IResult Create(HttpContext c, bool pos)
    {
        var body = Api.Camel(Api.Body(c));
        var headers = c.Request.Headers;
        if (body["merchantId"] is JsonNode m && (string)m != "" && (string)m != headers["X-Merchant-ID"]) return Api.Error(400, "merchantId does not match X-Merchant-ID");
        var purchases = body["purchases"] as JsonArray;
        if (purchases == null || purchases.Count == 0) return Api.Error(400, "purchases are required");
        var lines = new List<Line>();
        foreach (var item in purchases)
        {
            if (item is not JsonObject raw) return Api.Error(400, "purchase must be an object");
            raw = Api.Camel(raw);
            var line = new Line { Raw = raw, Id = (string)raw["id"], ProductId = (string)raw["productId"], ParentId = (string)raw["parentId"], Amount = Api.Dec(raw["amount"]) ?? -1, Quantity = Api.Dec(raw["quantity"]) ?? 0, Price = Api.Dec(raw["price"]) ?? 0 };
            if (!Guid.TryParse(line.Id, out _) || string.IsNullOrWhiteSpace(line.ProductId) || line.Amount < 0 || line.Quantity <= 0) return Api.Error(400, "purchase needs a GUID id, productId, amount and a positive quantity");
            lines.Add(line);
        }
        if (lines.Select(x => x.Id).Distinct().Count() != lines.Count) return Api.Error(400, "purchase ids must be unique");
        var merchantOrderId = (string)body["merchantOrderId"];
        if (pos && !string.IsNullOrEmpty(merchantOrderId))
        {
            // A POS order's id is its merchantOrderId, so a repeated create answers with the same order.
            var existing = Find(c, merchantOrderId);
            if (existing != null) return Api.Json(new JsonObject { ["orderId"] = existing.Id });
        }
        var merchantDiscount = Api.Dec(body["merchantDiscount"]) ?? 0;
        var order = new Order
        {
            Id = pos && Guid.TryParse(merchantOrderId, out _) ? merchantOrderId : Guid.NewGuid().ToString(), Pos = pos, Request = body, Lines = lines,
            Merchant = headers["X-Merchant-ID"], Store = headers["X-Store-ID"], Desk = headers["X-Cash-ID"],
            MerchantOrderId = merchantOrderId ?? Guid.NewGuid().ToString(), ParentRef = (string)body["parentOrderRef"],
            TotalOriginal = Api.Dec(body["totalOriginal"]) ?? Api.Dec(body["total"]) ?? lines.Sum(x => x.Amount) - merchantDiscount,
            MerchantDiscount = merchantDiscount, MerchantPoints = Api.Dec(body["merchantPoints"]) ?? 0,
            Positional = body["positionalDiscount"] is JsonValue p && p.TryGetValue<bool>(out var positional) && positional,
            Otp = RandomNumberGenerator.GetInt32(1000, 10000).ToString(), ShortCode = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6)
        };
        if (order.TotalOriginal < 0 || order.TotalOriginal > lines.Sum(x => x.Amount)) return Api.Error(400, "total must lie between 0 and the sum of the purchases");
        order.Calculate();
        // An application order paid through the cash-desk QR keeps that QR; a pre-bill gets its own payment link.
        var session = (string)body["sessionCode"];
        order.SessionCode = !string.IsNullOrEmpty(session) ? session : "https://" + c.Request.Host + "/pay/" + order.Id;
        Orders.Add(order);
        return pos ? Api.Json(new JsonObject { ["orderId"] = order.Id }) : Api.Json(order.ToJson());
    }

    // Application refund (POST /refunds) and bank-hold reverse (POST /reverses) by externalOrderId = merchantOrderId.
    public IResult AppMoney(HttpContext c, bool reverse)
    {
        var body = Api.Body(c);
        var merchantOrderId = (string)body["externalOrderId"];
        var order = Orders.LastOrDefault(x => !x.Pos && x.MerchantOrderId == merchantOrderId && x.Merchant == c.Request.Headers["X-Merchant-ID"]);
        if (order == null) return Api.Json(new JsonObject { ["status"] = "FAIL", ["code"] = 404, ["description"] = "Order not found" }, 404);
        string error;
        if (!reverse) error = order.Refund(Api.Dec(body["amount"]));
        else if (order.Paid <= 0) error = "Order is not yet paid";
        else if (order.Status == "CLOSED") error = "Order is already closed";
        else { error = null; order.Paid = 0; order.Status = "CANCELED"; }
        return error == null ? Api.Json(new JsonObject { ["status"] = "SUCCESS", ["code"] = 0 }) : Api.Json(new JsonObject { ["status"] = "FAIL", ["code"] = 400, ["description"] = error }, 400);
    }
}

static class Api
{
    static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(Options), "application/json; charset=utf-8", Encoding.UTF8, status);
    public static IResult Error(int status, string description) => Json(new JsonObject { ["description"] = description }, status);
    public static JsonObject Body(HttpContext c)
    {
        try { return JsonNode.Parse((string)c.Items["body"]) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }
    // Property names are read whatever their case: "TotalOriginal" and "totalOriginal" are the same field.
    public static JsonObject Camel(JsonObject source)
    {
        var result = new JsonObject();
        foreach (var (name, value) in source.ToList()) result[name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1)] = value?.DeepClone();
        return result;
    }
    public static decimal? Dec(JsonNode node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.Number && value.TryGetValue<decimal>(out var number) ? number : null;
}
