/*
 * Acts as a static gateway between front-end orders and the wallet service. It caches one default
 * SwipClient plus one per point of sale, builds wallet order models from native orders, and
 * creates, rebinds, binds and recalculates wallet orders. Order creation runs under a per-order
 * lock and compares the serialized purchase list with the stored record to either reuse or replace
 * the server order. POS creates go through a CreateRecovery owner, which journals the call before
 * the local record is saved. Merchant credentials come from global settings, or from "pos|value"
 * lists when multi-merchant mode is on and a POS name is known.
 */
namespace Brarovo.Front.Api.SyleLor{
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using Newtonsoft.Json;
using SmartWallet;
using Brarovo.Front.Api.SyleLor.Host;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Reliability;
using Brarovo.Front.Api.Data.Security;
using Settings = Brarovo.Front.Api.SyleLor.Properties.Settings;

public static class SmartWalletClient {
    /// <summary>
    /// Two loggers: SDK events from clients go to the second one, so they are kept apart from this
    /// class's own log lines.
    /// </summary>
    private static readonly PluginLogger _logger = new PluginLogger("SmartWalletClient");
    private static readonly PluginLogger _swipClientLogger = new PluginLogger("SwipClient");

    /// <summary>
    /// Global QR used when multi-merchant mode is off or no POS is given. Per-POS values live in
    /// _qrs. SetQR writes both and GetQrForPos reads them, using the same condition.
    /// </summary>
    public static string _qr;
    public static Dictionary<string, string> _qrs = new Dictionary<string, string>();

    /// <summary>
    /// Lazily built default client returned by Instance. Per-POS clients are cached in _services,
    /// keyed by the exact POS string passed to InstancePos.
    /// </summary>
    private static SwipClient _service;
    private static Dictionary<String, SwipClient> _services = new Dictionary<String, SwipClient>();

    /// <summary>
    /// lockobj guards only the default client. servicesLockobj guards only the per-POS dictionary.
    /// </summary>
    private static object lockobj = new object();
    private static object servicesLockobj = new object();

    /// <summary>
    /// Creates the server order for one part of a rebind, inside the rebind scope opened by
    /// OpenRebindCurrent. The operation id is built from the intent generation and the part's
    /// native id, and CompleteRebindCreate rebuilds the same id. If the journal already holds an
    /// attempt, nothing is sent. Every stored field and the deserialized response (id, merchant
    /// order id, parent ref, basket hash) must match, and the stored order is then returned.
    /// Otherwise the request goes through CreateRecovery.Send. The send callback returns a copy of
    /// the part's request stamped with the server id and status New.
    /// </summary>
    internal static SmartWallet.Order CreateRebindOrder(CheckinRebindIntent intent,CheckinRebindPart part){ using(CheckinExternalNet.OpenRebindCurrent(intent,part)){var operationId="rebind:"+intent.Generation.ToString("N")+":"+part.NativeId.ToString("N");var request=SingleCheckinCalculationClient.Request(CheckinRebindJournal.Copy(part.Request),part.Positional);CheckinExternalNet.BeforeCreate(part.NativeId,request);var requestHash=SingleCheckinCalculationClient.Fingerprint(request);var attempts=new CreateAttemptJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"create-attempts-v1"),2048);var attempt=attempts.Read(CreateAttemptJournal.Key(operationId));if(attempt!=null){if(attempt.MerchantOrderId!=request.MerchantOrderId||attempt.Pos!=part.Old.pos||attempt.RouteHash!=part.RouteHash||attempt.RequestHash!=AtomicJsonFile.Hash(requestHash)||attempt.Observation!="ResponseReceived"||string.IsNullOrWhiteSpace(attempt.ServerId)||string.IsNullOrEmpty(attempt.ResponsePayload))throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");var exact=JsonConvert.DeserializeObject<SmartWallet.Order>(attempt.ResponsePayload);if(exact?.Id!=attempt.ServerId||exact.MerchantOrderId!=request.MerchantOrderId||exact.parentOrderRef!=request.parentOrderRef||CheckinRebindGroups.BasketHash(exact)!=part.BasketHash)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");return exact;}var client=string.IsNullOrEmpty(part.Old.pos)?Instance:InstancePos(part.Old.pos);return CreateRecovery.Send(operationId,part.Old.pos,request.MerchantOrderId,requestHash,()=>{CheckinCustomerRebind.Trace(intent,"create","dispatch",null);var response=client.CreateOrder(request,TimeSpan.FromSeconds(Settings.Default.Timeout),true);if(string.IsNullOrWhiteSpace(response?.Id))throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");CheckinCustomerRebind.Trace(intent,"create","response-confirmed",true);var proctored=CheckinRebindJournal.Copy(part.Request);proctored.Id=response.Id;proctored.OrderStatus=OrderStatus.New;return proctored;},x=>x.Id,x=>CheckinExternalNet.OriginReceipt(part.NativeId,x));}}

    /// <summary>
    /// Finishes the journal entry written by CreateRebindOrder, under the same operation id. The
    /// attempt must exist, carry the same merchant order id and a ResponseReceived observation, and
    /// its server id must equal part.Next.order.Id, or the call throws. Complete is skipped when
    /// the entry is already completed, so a repeat call after success does nothing more.
    /// </summary>
    internal static void CompleteRebindCreate(CheckinRebindIntent intent,CheckinRebindPart part){var operationId="rebind:"+intent.Generation.ToString("N")+":"+part.NativeId.ToString("N");var attempts=new CreateAttemptJournal(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(),"create-attempts-v1"),2048);var attempt=attempts.Read(CreateAttemptJournal.Key(operationId));if(attempt==null||attempt.MerchantOrderId!=part.Request.MerchantOrderId||attempt.ServerId!=part.Next?.order?.Id||attempt.Observation!="ResponseReceived")throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");if(!attempt.Completed)CreateRecovery.Complete(operationId);}

    /// <summary>
    /// Per-POS lookups apply only when multi-merchant mode is on and pos is non-blank. Otherwise
    /// all four values come from global settings. A POS missing from a list yields null for that
    /// field rather than a fallback.
    /// </summary>
    internal static PrebillRoute PrepareRoute(string pos){var multi=Settings.Default.use_multimerchants&&!string.IsNullOrWhiteSpace(pos);return new PrebillRoute{Merchant=multi?GetMerchantId(pos):Settings.Default.MerchantId,Store=multi?GetMerchantStore(pos):Settings.Default.MerchantStore,Cash=multi?GetMerchantCash(pos):Settings.Default.MerchantCash,Token=multi?GetAcceessToken(pos):Settings.Default.AccessToken};}

    /// <summary>
    /// Resolves merchant, store and cash with the same rule as PrepareRoute and logs the close
    /// request. On success it logs an acknowledgement. On any exception it logs an unknown-outcome
    /// warning and rethrows. All three log lines share one diagnostic string keyed by requestId, so
    /// they can be matched.
    /// </summary>
    internal static void ConfirmPosClosed(string pos,string id,decimal amount,string requestId=null,bool prebillCancelReadbackEligible=false,SplitGroupPersistence persistence=null)
    {
        var multi=Settings.Default.use_multimerchants&&!string.IsNullOrWhiteSpace(pos);
        var merchant=multi?GetMerchantId(pos):Settings.Default.MerchantId;
        var store=multi?GetMerchantStore(pos):Settings.Default.MerchantStore;
        var cash=multi?GetMerchantCash(pos):Settings.Default.MerchantCash;
        // A fresh id is generated only when the caller did not pass one. Passing the same id
        // across retries keeps their log lines linked.
        requestId = requestId ?? Guid.NewGuid().ToString("N");
        var diagnostic = CloseDiagnostic.Format(requestId,id,merchant,store,cash,amount);
        _logger.SignedInfo("SWIP-CLOSE-REQUEST: " + diagnostic, "ConfirmPosClosed");
        try
        {
            FinalOperations.CloseWallets(pos, id, amount, prebillCancelReadbackEligible, persistence);
            _logger.SignedInfo("SWIP-CLOSE-ACK: HTTP 204; " + diagnostic + "; Office visibility not verified", "ConfirmPosClosed");
        }
        catch (Exception)
        {
            _logger.SignedWarn("SWIP-CLOSE-UNKNOWN: " + diagnostic + "; reconcile before retry", null, "ConfirmPosClosed");
            throw;
        }
    }

    /// <summary>
    /// Logs only that an SDK event arrived and never the payload. The method name is used as the
    /// log source only if it is 1–80 ASCII letters, digits or underscores. Example: "OnPaid" is
    /// kept, while "a b" or null become "Sdk".
    /// </summary>
    private static void swipClient_OnEvent(string payload, string method) {
        _swipClientLogger.SignedInfo("SDK event; payload omitted", Regex.IsMatch(method ?? "", @"\A[A-Za-z0-9_]{1,80}\z") ? method : "Sdk");
    }

    /// <summary>
    /// Builds the default client on first use from global settings and registers its endpoint. If
    /// construction throws, the error is logged, the cache stays null and the thread sleeps one
    /// minute while still holding lockobj, so other callers wait too. null is returned, and the
    /// next access tries again.
    /// </summary>
    public static SwipClient Instance {
        get {
            lock (lockobj) {
                _logger.SignedInfo("Get Swip Client instance| NO POS");
                if (_service == null)
                    try {
                        _logger.SignedInfo("Connection configured");
                        var host=Settings.Default.Host;
                        var port=Settings.Default.Port;
                        var client=new SwipClient(host, port, swipClient_OnEvent, Settings.Default.AccessToken, Settings.Default.MerchantId, Settings.Default.MerchantStore, Settings.Default.MerchantCash, Settings.Default.HeartBeat, SyleLor.Version);
                        CheckinPrepaymentRules.RememberClientEndpoint(client, host, port);
                        _service=client;
                    }
                    catch (Exception ex) {
                        _logger.SignedError("Error",ex);
                        _service = null;
                        Thread.Sleep(TimeSpan.FromMinutes(1));
                    }

                return _service;
            }
        }
    }

    /// <summary>
    /// Uses the same condition as SetQR. In multi-merchant mode with a POS name, a POS that never
    /// had a QR set yields null, not the global _qr. Otherwise the global value is returned.
    /// </summary>
    public static string GetQrForPos(string pos) {
        string key = null;

        key = Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos)
            ? _qrs.ContainsKey(pos) ? _qrs[pos] : null : _qr;

        _logger.SignedInfo("QR for pos: '" + (pos ?? "<NULL>") + "' is '" + key + "'");

        return key;
    }

    /// <summary>
    /// Returns a snapshot list taken under the lock, so callers can iterate it while other threads
    /// add clients.
    /// </summary>
    public static List<SwipClient> InstancesPos() {
        lock (servicesLockobj)
            return _services.Select(a => a.Value).ToList();
    }

    /// <summary>
    /// Falls back to the default client when multi-merchant mode is off or pos is empty. A cached
    /// client is returned under the lock. Otherwise credentials are read from the per-POS lists and
    /// a client is built outside the lock. The dictionary is checked again before adding, so when
    /// two threads race for the same POS, the first client stored wins and is returned to both. On
    /// failure the call sleeps a minute and returns null without caching, so the next call retries.
    /// </summary>
    public static SwipClient InstancePos(String pos){
        _logger.SignedInfo(string.Format("Get instance for pos: {0}. use_multimerchants: {1}", pos ?? "<NULL>", Settings.Default.use_multimerchants));

        if (!Settings.Default.use_multimerchants || string.IsNullOrEmpty(pos))
            return Instance;

        _logger.SignedInfo("Get instance for pos: " + pos);
        // Catches a pos made only of whitespace, which passes the IsNullOrEmpty check above. Such
        // a pos also gets the default client.
        if (string.IsNullOrWhiteSpace(pos)) {
            return Instance;
        }

        lock (servicesLockobj)
            if (_services.ContainsKey(pos)) {
                _logger.SignedInfo("Instance " + pos + " found in dictionary");
                return _services[pos];
            }

        var access_token =GetAcceessToken(pos);
        var merchant_id  =GetMerchantId(pos);
        var merchant_store=GetMerchantStore(pos);
        var merchant_cash=GetMerchantCash(pos);

        try {
            _logger.SignedInfo("Connection configured");
            var host=Settings.Default.Host;
            var port=Settings.Default.Port;
            var client = new SwipClient(host,port,
                swipClient_OnEvent,
                access_token,
                merchant_id,
                merchant_store,
                merchant_cash,
                Settings.Default.HeartBeat,SyleLor.Version);
            CheckinPrepaymentRules.RememberClientEndpoint(client, host, port);

            lock (servicesLockobj)
                if (_services.ContainsKey(pos)) {
                    _logger.SignedInfo("Instance " + pos + " found in dictionary");
                    return _services[pos];
                }
                else
                    _services.Add(pos, client);

            return client;

        }
        catch (Exception ex) {
            _logger.SignedError("Error",ex);
            Thread.Sleep(TimeSpan.FromMinutes(1));
        }
        return null;
    }

    /// <summary>
    /// Each settings entry has the form "pos|value". The part before the first '|' is trimmed and
    /// compared with the trimmed pos, ignoring case, and the first match wins. The text after the
    /// '|' is returned as written. Example: entry "Bar|C1" and pos " bar " give "C1". No match
    /// gives null. The three lookups below follow the same rule over their own lists.
    /// </summary>
    private static string GetMerchantCash(string pos){
        foreach(var cash in Settings.Default.merchant_cashes)
            if(string.Equals(cash.Split('|')[0].Trim(),pos.Trim(),StringComparison.OrdinalIgnoreCase))
                return cash.Split('|')[1];
        return null;
    }

    private static string GetMerchantStore(string pos){
        foreach(var store in Settings.Default.merchant_stores)
            if(string.Equals(store.Split('|')[0].Trim(),pos.Trim(),StringComparison.OrdinalIgnoreCase))
                return store.Split('|')[1];

        return null;
    }

    private static string GetMerchantId(string pos){
        foreach(var merchant in Settings.Default.merchant_ids)
            if(string.Equals(merchant.Split('|')[0].Trim(),pos.Trim(),StringComparison.OrdinalIgnoreCase))
                return merchant.Split('|')[1];

        return null;
    }

    private static string GetAcceessToken(string pos){
        foreach(var token in Settings.Default.access_tokens)
            if(string.Equals(token.Split('|')[0].Trim(),pos.Trim(),StringComparison.OrdinalIgnoreCase))
                return token.Split('|')[1];

        return null;
    }

    /// <summary>
    /// Public entry point: forwards with no split persistence and with the initial check-in path
    /// off.
    /// </summary>
    public static string CreateOrder(Guid braratroOrderId, IUser cashier, out string errorMessage, out bool paid, out string shortCode, string ClientQr="",bool precheck=false,bool posOrder=false,Guid? parentOrderId=null,
                   bool checkinModifierQuantity = false, bool bankModifierQuantity = false) =>
        CreateOrder(braratroOrderId, cashier, out errorMessage, out paid, out shortCode, ClientQr, precheck, posOrder, parentOrderId,
            checkinModifierQuantity, null, bankModifierQuantity);

    /// <summary>
    /// Overload for split groups: the given persistence is used for member checks and for storing
    /// the created record.
    /// </summary>
    internal static string CreateOrder(Guid braratroOrderId, IUser cashier, out string errorMessage, out bool paid, out string shortCode,
        string ClientQr, bool precheck, bool posOrder, Guid? parentOrderId, bool checkinModifierQuantity,
        SplitGroupPersistence persistence, bool bankModifierQuantity = false) =>
        CreateOrderCore(braratroOrderId, cashier, out errorMessage, out paid, out shortCode, ClientQr, precheck, posOrder, parentOrderId,
            checkinModifierQuantity, persistence, false, null, bankModifierQuantity);

    /// <summary>
    /// True only for a New order with no parent, not fast food, not fiscalized before payment, and
    /// with no cheques, payments or payment discounts. It must also be absent from both split maps,
    /// and a null order gives false. CreateOrderCore uses it to turn off the initial check-in path
    /// for orders that have already moved on.
    /// </summary>
    internal static bool CanRetryInitialCheckinCreate(Brarovo.Front.Api.Data.Orders.IOrder order) =>
        order != null &&
        order.Status == Brarovo.Front.Api.Data.Orders.OrderStatus.New &&
        !order.ParentOrderId.HasValue &&
        !order.IsFastFoodOrder &&
        !order.IsFiscalizedBeforePayment &&
        !order.FiscalChequeNumbers.Any() &&
        !order.Payments.Any() &&
        !order.PaymentDiscounts.Any() &&
        !SyleLor.SplittedOrders.ContainsKey(order.Id) &&
        !SyleLor.SplittedChildOrders.ContainsKey(order.Id);

    /// <summary>
    /// A POS counts as named only when it is non-blank and the split check reports a split by POS
    /// or a POS encoded in the order id.
    /// </summary>
    internal static bool IsNamedInitialCheckinPos(
        Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult requirement,
        string pos)
    {
        return !string.IsNullOrWhiteSpace(pos) && (
            requirement == Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.IsSplittedByPos ||
            requirement == Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.OrdersWithPosInGUID);
    }

    /// <summary>
    /// Initial check-in create: no client QR, no precheck, always a POS order with no parent, with
    /// the initial check-in path requested for checkinPos.
    /// </summary>
    internal static string CreateInitialCheckinOrder(Guid braratroOrderId, IUser cashier,
        out string errorMessage, out bool paid, out string shortCode, bool checkinModifierQuantity, string checkinPos) =>
        CreateOrderCore(braratroOrderId, cashier, out errorMessage, out paid, out shortCode, "", false, true, null,
            checkinModifierQuantity, null, true, checkinPos);

    /// <summary>
    /// Returns the QR/session code, or null on failure. The out values report the payment state, an
    /// error or status message, and the short code. Exceptions are caught and turned into
    /// errorMessage, so callers must check the return value and errorMessage rather than expect a
    /// throw.
    /// </summary>
    private static string CreateOrderCore(Guid braratroOrderId, IUser cashier, out string errorMessage, out bool paid, out string shortCode,
        string ClientQr, bool precheck, bool posOrder, Guid? parentOrderId, bool checkinModifierQuantity,
        SplitGroupPersistence persistence, bool initialCheckin, string checkinPos = null, bool bankModifierQuantity = false) {

        Brarovo.Front.Api.Data.Orders.IOrder order;
        string otp       = "";
        string guid      = "";
        order            = null;
        errorMessage     = "";
        paid             = false;
        try {
            // The persistence membership check comes first. If it throws, the catch returns null
            // before any lock or network call.
            persistence?.RequireMember(braratroOrderId);
            // The order is loaded before the lock so the finally block can log it even when later
            // steps fail.
            order = PluginContext.Operations.GetOrderById(braratroOrderId);
            using (OrderLocks.Enter(braratroOrderId)) {
                CheckinPrepaymentDetach.EnsureActive(braratroOrderId);
                // The initial check-in path is dropped for orders that
                // CanRetryInitialCheckinCreate rejects. From here on, initialCheckin can only be
                // narrowed, never turned back on.
                initialCheckin=initialCheckin&&CanRetryInitialCheckinCreate(order);
                var multiMerchant=Settings.Default.use_multimerchants;
                string selectedPos=null;
                var resolvedPos=false;
                var namedInitialRoute=false;
                var ownerEstablished=false;
                // Memoized POS resolution, which always returns null without multi-merchant mode.
                // It throws when a POS order has no POS name but has a parent or needs a split.
                // namedInitialRoute is set only when the resolved POS equals checkinPos and the
                // split result names it.
                string ResolvePos(){
                    if(!multiMerchant||resolvedPos)return selectedPos;
                    var check=PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                    selectedPos=check.PointOfSale?.Name;
                    if(posOrder&&string.IsNullOrWhiteSpace(selectedPos)&&
                       (parentOrderId.HasValue||check.CheckSplitRequiredResult!=Brarovo.Front.Api.Data.Orders.CheckSplitRequiredResult.NotRequired))
                        throw new InvalidOperationException("SWiP: касса дочернего POS-заказа не определена. Сначала разделите заказ по точкам продаж.");
                    namedInitialRoute=selectedPos==checkinPos&&IsNamedInitialCheckinPos(check.CheckSplitRequiredResult,selectedPos);
                    resolvedPos=true;
                    return selectedPos;
                }
                // Initial check-in asks CreateRecovery whether the order is ready, passing a
                // callback that resolves the POS and, in multi-merchant mode, insists on the named
                // route. Its result tells whether this call owns the create; ownerEstablished
                // turns every later mismatch into a throw instead of a silent downgrade.
                if(initialCheckin)ownerEstablished=CreateRecovery.AssertInitialCheckinReady(braratroOrderId,()=>{var resolved=ResolvePos();if(multiMerchant&&!namedInitialRoute)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");return resolved;});
                else if(posOrder)CreateRecovery.AssertReady(braratroOrderId);
                // If the callback above already ran, this returns the memoized POS without
                // querying the split check again.
                var pos=ResolvePos();
                initialCheckin=initialCheckin&&(!multiMerchant||namedInitialRoute);
                _logger.SignedInfo(string.Format("Create swip order for pos: '{0}'. PosOrder: {1}, PreCheck: {2}, ParentOrderId: {3}", pos ?? "<NULL>", posOrder, precheck, parentOrderId?.ToString() ?? "<NULL>"), order, "CreateOrder");
                paid = false;
                // The model builder reports the named POS it saw from its own split check. If that
                // differs from the POS chosen here, an owned create stops, and otherwise it
                // continues as an ordinary create.
                var swipOrder = CreateSwipOrderModel(braratroOrderId,cashier,posOrder,parentOrderId,checkinModifierQuantity,initialCheckin&&multiMerchant,out var resolvedPosName,
                    null,bankModifierQuantity);
                if(initialCheckin&&multiMerchant&&resolvedPosName!=pos){
                    if(ownerEstablished)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");
                    initialCheckin=false;
                }
                string qr = "";
                // An empty ClientQr means the stored QR for the POS is used, or "" if none is set.
                // A precheck always clears the QR, so the server's session code is returned
                // instead.
                if (ClientQr == "")
                {
                    qr = GetQrForPos(pos) ?? qr;
                    _logger.SignedInfo("Qr from cash: " + qr, order, "CreateOrder");
                }
                else
                {
                    qr = ClientQr;
                    _logger.SignedInfo("Qr from client: " + qr, order, "CreateOrder");
                }

                if (precheck)
                    qr = "";

                // Prior data is read from the split persistence store when given, otherwise from
                // shared storage. The raw-presence flag feeds the ownership checks below.
                var prior=(persistence?.Store??SyleLor.Storage).GetDataWithRawPresence(braratroOrderId,out var priorRawPresence);
                // An owned initial check-in must start from nothing: any stored record or
                // external-net scope for the order stops it.
                if(ownerEstablished&&(priorRawPresence||CheckinExternalNet.IsScoped(braratroOrderId)))throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");
                // For a POS order with no stored record, a create-only record held by
                // CheckinExternalNet can stand in as the prior data.
                if(posOrder&&prior==null&&CheckinExternalNet.TryResumeCreateOnly(braratroOrderId,swipOrder,out var offlineExact))prior=offlineExact;

                // Only the purchase list is serialized, so the fresh MerchantOrderId and SaleDate
                // on each model do not make the comparison below differ. Example: the same items
                // give the same JSON and the stored server order is reused, while one changed
                // quantity gives new JSON and a new server order.
                var Content = JsonConvert.SerializeObject(swipOrder.Purchases);

                var client=InstancePos(pos);

                //Если не совпадают данные, переносим все в новый а старый прикрываем

                if (prior == null || prior.item_string != Content) {
                    if (prior != null) {
                        _logger.SignedInfo("Swip data is changed, generate new order", order, "CreateOrder");
                        _logger.SignedInfo("Was: " + prior.item_string, "CreateOrder");
                        _logger.SignedInfo("Now: " + JsonConvert.SerializeObject(swipOrder.Purchases), "CreateOrder");

                        if (prior.order != null) {
                            persistence?.RequireCurrent();
                            // The old server order is closed with amount 0 before its replacement
                            // is created. The persistence check ensures a split group is still
                            // current before anything is closed.
                            FinalOperations.Close(client, prior.order.Id, 0);
                            CheckinPrepaymentDetach.EnsureActive(prior);
                        }
                    }

                    swipOrder.SessionCode = qr;
                    // Decides whether the request is sent as a positional single check-in, and
                    // reports the route the order maps to for the merchant check below.
                    var canCreateSinglePositional = SyleLor.CanCreateSingleCheckinPositional(
                        order,prior,posOrder,parentOrderId,checkinModifierQuantity,initialCheckin&&multiMerchant,out var orderRoute);
                    var createRequest = SingleCheckinCalculationClient.Request(swipOrder,canCreateSinglePositional);
                    // A POS order whose previous record came from the waiter-positional flow keeps
                    // that request shape, unless check-in modifier quantities are requested.
                    if(posOrder&&(prior?.waiter_positional_origin??false)&&!checkinModifierQuantity)createRequest=WaiterPositionalCalculationClient.Request(swipOrder);
                    CheckinExternalNet.BeforeCreate(braratroOrderId,createRequest);
                    CheckinPrepaymentDetach.EnsureActive(braratroOrderId);
                    var preparedPrepayment=posOrder&&CheckinPrepaymentDetach.IsQualifiedAttempt(braratroOrderId);
                    if(ownerEstablished&&preparedPrepayment)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");
                    // In multi-merchant initial check-in, the route, client and request merchant,
                    // store and cash must all agree. Any difference stops an owned create or
                    // downgrades it to an ordinary one.
                    if(initialCheckin&&multiMerchant&&(orderRoute!=pos||client==null||createRequest.MerchantId!=client.merchant_id||
                       createRequest.MerchantStore!=client.merchant_store||createRequest.MerchantCash!=client.merchant_cash)){
                        if(ownerEstablished)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");
                        initialCheckin=false;
                    }
                    if(preparedPrepayment)CheckinPrepaymentDetach.CaptureRoute(braratroOrderId,CheckinPrepaymentRules.CreationScope(client));
                    // A payload hash is computed only for POS orders, using the fingerprint that
                    // matches the request type. Direct creates pass null.
                    var desiredPayloadHash=posOrder?createRequest is WaiterPositionalOrder
                        ? WaiterPositionalCalculationClient.Fingerprint(createRequest)
                        : SingleCheckinCalculationClient.Fingerprint(createRequest)
                        :null;
                    // POS orders always get a recovery owner. A fresh initial check-in (no prior
                    // data, no prepared prepayment, no external-net scope) starts the
                    // initial-check-in owner, and everything else uses an owner scoped to this
                    // single order. Non-POS orders send directly with no owner.
                    var createOwner=posOrder?(initialCheckin&&!priorRawPresence&&prior==null&&!preparedPrepayment&&!CheckinExternalNet.IsScoped(braratroOrderId)
                        ?CreateRecovery.BeginInitialCheckin(braratroOrderId,createRequest.MerchantOrderId,desiredPayloadHash,pos,client)
                        :CreateRecovery.BeginOwned(CreateRecovery.SingleScope(braratroOrderId),pos,createRequest.MerchantOrderId,desiredPayloadHash,
                            persistence?.Store)):null;
                    // The owner sends the request and records the returned id. The receipt
                    // callback rebuilds the order from the request with the server id, status New
                    // and Total set to TotalOriginal, in the shape matching the request type. The
                    // owner is disposed on every exit through the finally.
                    try{swipOrder=posOrder
                        ?createOwner.Send(()=>client.CreateOrder(createRequest,TimeSpan.FromSeconds(Settings.Default.Timeout),true,createOwner.CanRecordDnsNotSent),
                            x=>x?.Id,x=>x==null?null:(createRequest is WaiterPositionalOrder?WaiterPositionalCalculationClient.OriginReceipt(new SmartWallet.Order{Id=x.Id,MerchantOrderId=createRequest.MerchantOrderId,MerchantOrderNumber=createRequest.MerchantOrderNumber,TotalOriginal=createRequest.TotalOriginal,Total=createRequest.TotalOriginal,Purchases=createRequest.Purchases,OrderStatus=OrderStatus.New,parentOrderRef=createRequest.parentOrderRef,FiscalCheckBeforePayment=SyleLor.NeedFiscalCheckBeforePayment(order)}):CheckinExternalNet.OriginReceipt(braratroOrderId,SingleCheckinCalculationClient.Request(new SmartWallet.Order{Id=x.Id,MerchantOrderId=createRequest.MerchantOrderId,MerchantOrderNumber=createRequest.MerchantOrderNumber,TotalOriginal=createRequest.TotalOriginal,Total=createRequest.TotalOriginal,Purchases=createRequest.Purchases,OrderStatus=OrderStatus.New,parentOrderRef=createRequest.parentOrderRef,FiscalCheckBeforePayment=SyleLor.NeedFiscalCheckBeforePayment(order)},createRequest is SingleCheckinPositionalOrder))))
                        :client.CreateOrder(createRequest,TimeSpan.FromSeconds(Settings.Default.Timeout),false);if(swipOrder==null)throw new InvalidOperationException("SWiP: создание заказа не подтверждено. Обратитесь в поддержку.");
                    // The fiscal flag is taken from the native order, not from the server reply.
                    swipOrder.FiscalCheckBeforePayment=SyleLor.NeedFiscalCheckBeforePayment(order);

                    if (swipOrder != null) {
                    // The new record keeps the customer, wallet, split and edit-screen fields from
                    // the prior record, and stores the purchase JSON compared on the next call.
                    // multi_merchant_pre_created is true whenever a parent order id was given.
                    var data=new SwipData{
                        orderId=braratroOrderId,
                        client=prior?.client??Guid.Empty,
                        phone=prior?.phone,
                        wallet_id=prior?.wallet_id,
                        order=swipOrder,
                        status=OrderStatusEnum.NEW,
                        fastfood=order.IsFastFoodOrder,
                        pos=pos,
                        item_string=Content,
                        multi_merchant_pre_created=parentOrderId.HasValue,
                        parentOrderId=parentOrderId,
                        posOrder=posOrder,
                        checkin_modifier_quantity=checkinModifierQuantity,
                        bank_modifier_quantity=bankModifierQuantity,
                        single_checkin_positional=createRequest is SingleCheckinPositionalOrder,
                        checkin_external_net=CheckinExternalNet.SnapshotFor(braratroOrderId),
                        waiter_positional_origin=createRequest is WaiterPositionalOrder,
                        waiter_positional_created=createRequest is WaiterPositionalOrder,
                        split_parent_snapshot=prior?.split_parent_snapshot,
                        split_transfer_attempted=prior?.split_transfer_attempted??false,
                        braratro_waiter=prior?.braratro_waiter??false,
                        is_order_edit_screen=prior?.is_order_edit_screen??false,
                        split_preparation_pending=SyleLor.IsSplitPreparationPending(braratroOrderId)||
                            (prior?.split_preparation_pending??false)
                    };
                        // The owner must still be current before the local record is replaced. The
                        // owner is marked complete only after the new record has been saved and
                        // synced.
                        createOwner?.RequireCurrent();
                        using (CheckinPrepaymentDetach.Mapping(data)) {
                            var dataStore=createOwner?.Storage??SyleLor.Storage;
                            // The old record is removed before the new one is added, either
                            // directly or through the split persistence, which keeps the group's
                            // own bookkeeping.
                            if (persistence == null)
                                dataStore.RemoveData(braratroOrderId);
                            else
                                persistence.RemoveData(dataStore,braratroOrderId);
                            BackgroundWaiting.RegisterCreated(data);
                            if (persistence == null) {
                                dataStore.AddData(data);
                                dataStore.SaveAndSync(braratroOrderId);
                            } else {
                                persistence.AddData(data);
                                SplitGroupPersistence.SaveAndSync(persistence, braratroOrderId);
                            }
                            createOwner?.Complete();
                            otp = swipOrder.otp ?? "";
                            guid = swipOrder.Id;
                        }
                    }
                    }finally{createOwner?.Dispose();}
                }
                else{
                    // Unchanged purchases: the stored server order is reused and no network call
                    // is made.
                    _logger.SignedInfo("Swip data already present", order, "CreateOrder");
                    swipOrder = prior.order;

                    otp = swipOrder.otp ?? "";
                    guid = swipOrder.Id;
                }

                if (precheck) {
                    qr = swipOrder.SessionCode;
                }

                // Maps the server state to the out values. New with any paid amount, or Closed and
                // fully paid, reports paid. Closed with nothing paid reports cancelled and returns
                // null. Every other case, including a fresh New order with paid 0, returns the QR
                // with the fixed status message and the server's short code.
                if (swipOrder != null && swipOrder.OrderStatus == OrderStatus.New && swipOrder.paid > 0) {
                    errorMessage = "";
                    paid = true;
                    shortCode = "";
                    return qr;
                }

                if (swipOrder != null && swipOrder.OrderStatus == OrderStatus.Closed && swipOrder.paid == swipOrder.Total) {
                    errorMessage = "";
                    paid = true;
                    shortCode = "";
                    return qr;
                }

                if (swipOrder != null && swipOrder.OrderStatus == OrderStatus.Closed && swipOrder.paid == 0) {
                    errorMessage = "Заказ отменен";
                    paid = false;
                    shortCode = "";
                    return null;
                }

                errorMessage = "SWiP к заказу уже применен";
                paid = false;
                shortCode = swipOrder.shortCode;
                return qr;
            }
        }
        catch (Exception ex) {
            // Any failure returns null with the exception message. A message containing the
            // matched resolution phrase is replaced with a hint to check the cash desk's internet
            // connection.
            _logger.SignedError("Error. Source " + ex.Source, ex, "CreateOrder");
            errorMessage = ex.Message;
            if (ex.Message.Contains("Невозможно разрешить"))
                errorMessage = "Отсутствует соединение с сервисом SWiP — проверьте подключение интернета к кассе. \r\nЕсли нет интернета(красный круг справа наверху) - восстановите интернет на кассе и попробуйте снова.";
            paid = false;
            shortCode = "";
            return null;
        }
        finally {
            // Runs on every path, failures included, where guid and otp are still "". The start
            // notification is sent only when enabled, not for a precheck and not for a detached
            // order. Its errors are logged and swallowed.
            _logger.SignedInfo(string.Format("Finish create swip order with paid: {0} and errorMessage: '{1}'", paid, errorMessage), order, "CreateOrder");

            try {
                if (Settings.Default.startEnable && !precheck && !CheckinPrepaymentDetach.IsDetached(braratroOrderId))
                    SendCall(Settings.Default.startUrl, Settings.Default.startUser, Settings.Default.startPassword, guid, otp, true);
            }
            catch (Exception ex) {
                _logger.SignedError("Error", ex, "CreateOrder");
            }
        }
    }

    /*Send get http request*/
    public static void SendCall(string url, string user, string password, string orderId = null, string otp = null, bool start = false) {
        try {
            using (var client = new WebClient()) {
                url = url.TrimEnd('/');
                if (!start)
                    url += "/stop";
                else
                    url = url + "/start" + "?otp=" + otp + "&orderId=" + orderId;

                _logger.SignedInfo("Request to: " + url + ". User: " + (user));

                client.Headers.Add(string.Format("Authorization: Basic {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password))));
                client.DownloadString(url);
            }
        }
        catch (Exception ex) {
            _logger.SignedError("Error", ex);
        }
    }

    /// <summary>
    /// Public builder: no named-POS capture and no verification of the native order.
    /// </summary>
    public static Order CreateSwipOrderModel(Guid orderId, IUser user, bool isPosOrder,Guid? parentOrderId=null,
        bool checkinModifierQuantity = false, bool bankModifierQuantity = false) =>
        CreateSwipOrderModel(orderId, user, isPosOrder, parentOrderId, checkinModifierQuantity, false, out _, null,
            bankModifierQuantity);

    /// <summary>
    /// The verification callback runs on the native order before the model is built, and stores the
    /// verified external discount. The built model's merchantDiscount must equal that value
    /// exactly, or payment stops with an exception.
    /// </summary>
    internal static Order CreateBankSwipOrderModel(Guid orderId, IUser user, decimal? existingProjection, Guid? replayPaymentId,
        bool bankModifierQuantity = false)
    {
        decimal verifiedExternalDiscount=default;
        var orderModel = CreateSwipOrderModel(orderId, user, true, null, false, false, out _, order => verifiedExternalDiscount = SyleLor.VerifyBankExternalDiscountNative(order, existingProjection, replayPaymentId),
            bankModifierQuantity);
        if (orderModel.merchantDiscount != verifiedExternalDiscount)
            throw new InvalidOperationException("SWiP: состав заказа или суммы не совпадают с расчётом лояльности. Оплата остановлена; обратитесь в поддержку.");
        return orderModel;
    }

    /// <summary>
    /// Builds a wallet order model from the native order. Merchant fields come from the POS client
    /// in multi-merchant mode, otherwise from settings. Totals come from the non-deleted items,
    /// unless external-net projection fills the model first.
    /// </summary>
    private static Order CreateSwipOrderModel(Guid orderId, IUser user, bool isPosOrder,Guid? parentOrderId,bool checkinModifierQuantity,
        bool captureNamedDnsPos, out string namedDnsPos, Action<Brarovo.Front.Api.Data.Orders.IOrder> verifyNative = null,
        bool bankModifierQuantity = false) {
        namedDnsPos = null;
        var native = PluginContext.Operations.GetOrderById(orderId);
        verifyNative?.Invoke(native);

        _logger.SignedInfo(
            string.Format(
                "Create by {0}. Parent order: {1}. PosOrder: {2}",
                user?.Name ?? "<NULL>",
                parentOrderId?.ToString() ?? "<NULL>",
                isPosOrder
            ), native
        );

        var orderModel = new SmartWallet.Order();
        // Milliseconds since the Unix epoch in UTC, computed from local time converted to UTC.
        orderModel.SaleDate = (long)(TimeZoneInfo.ConvertTimeToUtc(DateTime.Now) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        if (Settings.Default.use_multimerchants) {
            string pos = null;

            try {
                // If the split check throws, the POS falls back to the first payment's POS name.
                // InstancePos with a null POS returns the default client, and a null client falls
                // back to the merchant settings.
                var check = PluginContext.Operations.NeedToSplitOrderBeforePayment(native);
                pos = check.PointOfSale?.Name;
                if (captureNamedDnsPos && IsNamedInitialCheckinPos(check.CheckSplitRequiredResult, pos))
                    namedDnsPos = pos;
            }
            catch (Exception ex) {
                _logger.SignedError("Error", native, ex);
                pos = native.Payments.FirstOrDefault()?.PointOfSale?.Name;
                if (string.IsNullOrEmpty(pos))
                    _logger.SignedError("Pos still is not defined", native);
            }

            var client = InstancePos(pos);
            if (client == null) {
                _logger.SignedInfo("Client for POS '" + (pos ?? "<NULL>") + "' not found. Use Merchant settings", native);
                orderModel.MerchantId = Settings.Default.MerchantId;
                orderModel.MerchantCash = Settings.Default.MerchantCash;
                orderModel.MerchantStore = Settings.Default.MerchantStore;
            }
            else {
                orderModel.MerchantId = client.merchant_id;
                orderModel.MerchantCash = client.merchant_cash;
                orderModel.MerchantStore = client.merchant_store;
            }
        }
        else {
            orderModel.MerchantId = Settings.Default.MerchantId;
            orderModel.MerchantCash = Settings.Default.MerchantCash;
            orderModel.MerchantStore = Settings.Default.MerchantStore;
        }

        orderModel.OrderStatus          = OrderStatus.New;//По умолчанию всегда создаем открытый заказ. двигаем его при необходимости
        orderModel.MerchantOrderNumber  = native.Number.ToString();
        // A new merchant order id is generated on every build, so two models of the same order
        // never share one.
        orderModel.MerchantOrderId      = Guid.NewGuid().ToString();
        orderModel.parentOrderRef       = parentOrderId?.ToString();
        orderModel.MerchantCashierId    = user != null ? user.Id.ToString() : "";
        orderModel.MerchantCashier      = user?.Name ?? "";
        orderModel.MerchantWaiterId     = native.Waiter?.Id.ToString() ?? "";
        orderModel.MerchantWaiter       = native.Waiter?.Name ?? "";
        orderModel.TableNumber          = native.Tables.FirstOrDefault()?.Number;
        orderModel.Total                = 0;
        orderModel.TotalOriginal        = 0;
        orderModel.FiscalCheckBeforePayment = SyleLor.NeedFiscalCheckBeforePayment(native);

        _logger.SignedInfo(string.Format("Sale Date is {0}. Cashier {1}",orderModel.SaleDate,orderModel.MerchantCashier));

        // When external-net projection succeeds, the model it filled is returned and the item
        // loops below are skipped.
        if(CheckinExternalNet.TryProject(native,orderModel,isPosOrder))return orderModel;

        var selectedBankModifiers = 0;
        // Counts bank modifiers chosen while mapping products, but only when bankModifierQuantity
        // is set. Otherwise the callback is null and the count stays 0.
        Action countBankModifier = bankModifierQuantity ? new Action(() => selectedBankModifiers++) : null;

        foreach (var item in native.Items.OfType<Brarovo.Front.Api.Data.Orders.IOrderProductItem>().Where(x => !(x as Brarovo.Front.Api.Data.Orders.IOrderRootItem).Deleted))
        {
            var products = SyleLor.PurchasesForProduct(item, checkinModifierQuantity, bankModifierQuantity, countBankModifier);
            orderModel.Purchases.AddRange(products);
            orderModel.TotalOriginal+=products.Sum(x=>x.Amount);
        }
        foreach (var item in native.Items.OfType<Brarovo.Front.Api.Data.Orders.IOrderCompoundItem>().Where(x => !(x as Brarovo.Front.Api.Data.Orders.IOrderRootItem).Deleted))
        {
            var products = CompoundPurchases.Create(item);
            orderModel.Purchases.AddRange(products);
            orderModel.TotalOriginal+=products.Sum(x=>x.Amount);
        }
        // Total is the loyalty calculation base for POS orders and the order's result sum
        // otherwise. The item sum becomes the discount, and TotalOriginal is then overwritten with
        // Total. Example: items 1000 and Total 850 give merchantDiscount 150 and TotalOriginal
        // 850.
        orderModel.Total                = isPosOrder ? SyleLor.LoyaltyCalculationBase(native) : native.ResultSum;
        orderModel.merchantDiscount     = orderModel.TotalOriginal - orderModel.Total;
        orderModel.TotalOriginal        = orderModel.Total;
        ProductMappingDiagnostic.BankMappingAccepted(orderId,parentOrderId,orderModel.MerchantOrderId,selectedBankModifiers,
            orderModel.TotalOriginal,orderModel.Total);
        return orderModel;
    }

    /// <summary>
    /// Uses the per-POS client only in multi-merchant mode with a POS name, and the default client
    /// otherwise.
    /// </summary>
    internal static AnonOrderResult AnonymousOrder(Order swipOrder, string pos)
    {
        if (Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos))
            return InstancePos(pos).SendAnonimusOrder(swipOrder);

        return Instance.SendAnonimusOrder(swipOrder);
    }

    /// <summary>
    /// Stores the QR per POS under the same condition that GetQrForPos reads with, overwriting any
    /// earlier value for that POS.
    /// </summary>
    internal static void SetQR(string qr, string pos)
    {
        _logger.SignedInfo("Set qr '" + qr + "' for pos: '" + (pos ?? "<NULL>") + "'");

        if (Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos))
        {
            if (_qrs.ContainsKey(pos))
                _qrs[pos] = qr;
            else
                _qrs.Add(pos, qr);
        }
        else
            _qr = qr;
    }

    /// <summary>
    /// Binds a customer to a stored order. When expectedClient is given, the resolved client must
    /// be that same instance. Binding is refused while a financial operation, unknown close or
    /// earlier binding is pending.
    /// </summary>
    internal static SetWriteoffResponse BindCustomer(string orderId, string walletId, string phone, string pos,Guid? parentOrderId,out string message, SwipClient expectedClient = null) {
        var client = Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos) ? InstancePos(pos) : Instance;
        if (expectedClient != null && !ReferenceEquals(expectedClient, client))
            throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");

        var data = FinalOperations.Resolve(client, orderId);
        using (OrderLocks.Enter(data.orderId)) {
            CheckinPrepaymentDetach.EnsureActive(data);
            if (data.financial_operation_pending || data.close_outcome_unknown || data.identity_binding_pending)
                throw new InvalidOperationException("SWiP: заказ уже связан с лояльностью или незавершённой операцией. Новый Check-in остановлен; обратитесь в поддержку для сверки заказа.");
            // The pending flag is saved before the network call, with the old loyalty hash and
            // bank attempt cleared. If the process stops mid-bind, the flag remains and blocks a
            // second bind until reconciled.
            using (CheckinPrepaymentDetach.Publish(data.orderId)) {
                data.loyalty_request_hash = null;
                data.bank_external_discount_attempt_id = null;
                data.identity_binding_rejected = false;
                data.identity_binding_pending = true;
                SyleLor.Storage.Save();
            }

            CheckinPrepaymentDetach.EnsureActive(data);
            // The bind route is chosen in order: external-net scope, waiter positional, single
            // positional, then the plain client call.
            var response = CheckinExternalNet.IsScoped(data.orderId) ?
                CheckinExternalNet.Bind(data,client,walletId,phone,out message):
                SyleLor.UsesWaiterPositional(data) ?
                WaiterPositionalCalculationClient.Bind(Settings.Default.Host,Settings.Default.Port,client,data,walletId,phone,out message):
                data.single_checkin_positional ?
                    SingleCheckinCalculationClient.Bind(Settings.Default.Host,Settings.Default.Port,client,data,walletId,phone,out message):
                    client.BindCustomer(orderId,walletId,phone,parentOrderId,out message);
            ObservePrepaymentReply(data,"bind",response);

            CheckinPrepaymentDetach.EnsureActive(data);
            using (CheckinPrepaymentDetach.Publish(data.orderId)) {
                var definitiveRejection = response == null &&
                    UiErrors.IsDefinitiveBindingRejection(message);
                message = UiErrors.WithCustomer(message, walletId, phone);
                // The pending flag is cleared only for a definitive rejection (null response with
                // a classified message) or a clean success (a response and an empty message). Any
                // other outcome leaves it set. If saving fails, the flags are restored to pending
                // before rethrowing.
                if (definitiveRejection || response != null && string.IsNullOrEmpty(message)) {
                    data.identity_binding_rejected = definitiveRejection;
                    data.identity_binding_pending = false;
                    try {
                        SyleLor.Storage.SaveAndSync(data.orderId);
                    } catch {
                        data.identity_binding_rejected = false;
                        data.identity_binding_pending = true;
                        throw;
                    }
                }
                return response;
            }
        }
    }

    /// <summary>
    /// Binds a customer across a split group. Members are the stored records with the given parent
    /// id, and none when the parent is null. Groups with check-in members bind against the server
    /// group reference instead of the native parent id.
    /// </summary>
    internal static SwipClient.CustomerBindings GetCustomerMultiBindings(string walletId, string phone,string pos,Guid? parentOrderId,out string message,
        SplitGroupPersistence persistence = null) 
    {
        var client = string.IsNullOrEmpty(pos) ? Instance : InstancePos(pos);
        var members = parentOrderId == null
            ? Array.Empty<SwipData>()
            : (persistence?.Store ?? SyleLor.Storage).GetMatchingData(x => x.parentOrderId == parentOrderId)
                .Where(x => x.parentOrderId==parentOrderId).ToArray();
        var ownedCheckinMembers=members.Any(SyleLor.HasCheckinOrigin);
        var waiter=members.Any(SyleLor.UsesWaiterPositional);
        foreach(var scoped in members.Where(x=>CheckinExternalNet.IsScoped(x.orderId)))
            CheckinExternalNet.TryVerifyRequest(scoped.order,scoped);
        var bindingParent=parentOrderId.HasValue&&ownedCheckinMembers
            ?CheckinRebindGroups.ResolveServerGroupRef(parentOrderId.Value,members)
            :parentOrderId;

        foreach (var member in members)
            CheckinPrepaymentDetach.EnsureActive(member);
        persistence?.RequireChildren(members.Select(x => x.orderId).ToArray());
        // Waiter-positional groups use the group bind with the native parent. Groups with check-in
        // origin use the server group bind. Others use the plain client call.
        var result = waiter ?
            WaiterPositionalCalculationClient.BindGroup(Settings.Default.Host,Settings.Default.Port,client,
                parentOrderId.Value,members,walletId,phone,out message):
            ownedCheckinMembers ?
                ServerGroupCalculationClient.Bind(Settings.Default.Host,Settings.Default.Port,client,
                    bindingParent.Value,walletId,phone,out message):
            client.GetCustomerMultiBindings(walletId,phone,parentOrderId,out message);
        // Each member's reply is matched by its server order id. A member with no matching order
        // is recorded as having no validated calculation.
        foreach (var member in members)
            ObservePrepaymentReply(member,"group-bind",
                result?.orders?.FirstOrDefault(x => x?.id == member.order?.Id));

        foreach (var item in members)
            CheckinPrepaymentDetach.EnsureActive(item);
        {
            message = UiErrors.WithCustomer(message, walletId, phone);
            // For check-in or waiter groups, the reply must list exactly the members' server ids:
            // the same count, no blanks, no duplicates on either side and no unknown ids. Example:
            // members A and B answered with [A, A] pass the count check but fail the distinct
            // check, so the group is stopped. The log carries only a 12-character hash prefix of
            // the parent id.
            if (ownedCheckinMembers||waiter) {
                var expected=members.Select(x=>x.order?.Id).ToArray();
                if(result?.orders==null||result.orders.Count!=expected.Length||
                   expected.Any(string.IsNullOrWhiteSpace)||expected.Distinct().Count()!=expected.Length||
                   result.orders.Any(x=>x==null||!expected.Contains(x.id))||
                   result.orders.Select(x=>x.id).Distinct().Count()!=expected.Length) {
                    if(string.IsNullOrEmpty(message))message="SWiP: неполный или несогласованный расчёт дочерних заказов.";
                    SafeLog.Info("SWIP-MULTICHECK operation="+AtomicJsonFile.Hash(parentOrderId.Value.ToString("N")).Substring(0,12)+
                                 " stage=binding decision=stop-group httpSent=unknown");
                    throw new Brarovo.Front.Api.Exceptions.PaymentActionFailedException(UiErrors.ToRussian(message),false);
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Delegates to the single-order loyalty recalculation. The flag passed before the replay id is
    /// true only when no replay payment id is given. Any exception becomes a null result with a
    /// translated message.
    /// </summary>
    internal static SetWriteoffResponse SetWriteOiffAmount(string orderId, int writeOffAmount,string pos,out string message,bool checkinModifierQuantity = false, bool bankExternalDiscount = false, Guid? bankReplayPaymentId=null)
    {
        message = null;
        try
        {
            return SingleLoyaltyCalculation.Recalculate(orderId, writeOffAmount, pos, null, checkinModifierQuantity, bankExternalDiscount,
                !bankReplayPaymentId.HasValue, bankReplayPaymentId);
        }
        catch (Exception ex)
        {
            _logger.SignedError("Loyalty calculation was not accepted", ex);
            message = UiErrors.ToRussian(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// When the parent id parses as a Guid, the group members are loaded. If any has check-in
    /// origin, the server group reference replaces the parent id sent to the server. A non-Guid
    /// parent id is sent unchanged with no members checked.
    /// </summary>
    internal static SwipClient.CustomerBindings LoyaltyMultiCalculations(string parentOrderId, int writeOffAmount,string pos,out string message, SplitGroupPersistence persistence = null) {
        message = null;

        try {
            var members = Array.Empty<SwipData>();
            if(Guid.TryParse(parentOrderId,out var nativeRoot)) {
                members=(persistence?.Store??SyleLor.Storage).GetMatchingData(x => x.parentOrderId == nativeRoot)
                    .Where(x => x.parentOrderId == nativeRoot).ToArray();
                foreach(var scoped in members.Where(x=>CheckinExternalNet.IsScoped(x.orderId)))
                    CheckinExternalNet.TryVerifyRequest(scoped.order,scoped);
                if(members.Any(SyleLor.HasCheckinOrigin)) {
                    var serverParent=CheckinRebindGroups.ResolveServerGroupRef(nativeRoot,members);
                    parentOrderId=serverParent.ToString();
                }
            }
            var client = Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos) ? InstancePos(pos) : Instance;
            foreach (var item in members) {
                CheckinPrepaymentDetach.EnsureActive(item);
            }
            persistence?.RequireChildren(members.Select(x => x.orderId).ToArray());
            var result = ServerGroupCalculationClient.Calculate(Settings.Default.Host,Settings.Default.Port,
                client,parentOrderId,writeOffAmount,null);
            foreach (var item in members)
                ObservePrepaymentReply(item,"group-points",
                    result?.orders?.FirstOrDefault(x => x?.id == item.order?.Id));
            {
                foreach(var item in members)CheckinPrepaymentDetach.EnsureActive(item);
                return result;
            }
        }
        catch (Exception ex) {
            // Only the exception type name is logged, and the caller gets a fixed group message
            // with a null result.
            _logger.SignedWarn("SWIP-GROUP-CALC-FAILED: " + ex.GetType().Name);
            message = "SWiP: неполный или несогласованный расчёт дочерних заказов.";
            return null;
        }
    }

    /// <summary>
    /// Does nothing for records without a prepayment attempt id. Otherwise each reply is written to
    /// its own file under the attempt's history folder, named by stage and a new Guid, so earlier
    /// replies are never overwritten.
    /// </summary>
    private static void ObservePrepaymentReply(SwipData data,string stage,SmartWallet.SetWriteoffResponse result)
    {
        if(data?.checkin_prepayment_attempt_id==null)return;
        var root=PluginContext.Integration.GetDataStorageDirectoryPath();
        AtomicJsonFile.Write(Path.Combine(root,"checkin-prepayment-v1","history",
            data.checkin_prepayment_attempt_id.Value.ToString("N"),
            stage+"-"+Guid.NewGuid().ToString("N")+".json"),new{
                Attempt=data.checkin_prepayment_attempt_id,NativeId=data.orderId,ServerId=data.order?.Id,
                Stage=stage,ReceivedUtc=DateTime.UtcNow,
                Outcome=result==null?"no-validated-calculation":"calculation-received",
                ResponseId=result?.id,Original=result?.totalOriginal,Sale=result?.total,
                PointsAsDiscount=result?.pointCalcResult?.pointsAsDiscount,PointRate=result?.pointCalcResult?.pointRate});
    }

    /// <summary>
    /// All leading '+' characters are removed from the phone number, so "+123" is sent as "123".
    /// The per-POS client is used only in multi-merchant mode with a POS name.
    /// </summary>
    internal static SmartWallet.GetCustomerInfoResponse GetCustomerInfo(string walletId, string phone,string pos, out string message) {
        phone = phone?.TrimStart('+');
        SafeLog.Info("GetCustomerInfo walletId="+walletId+", phone="+phone);
        message = null;
        if (Settings.Default.use_multimerchants && !string.IsNullOrEmpty(pos)) {
            return InstancePos(pos).GetCustomerInfo(walletId, phone, out message);
        }

        return Instance.GetCustomerInfo(walletId, phone, out message);
    }
}}
