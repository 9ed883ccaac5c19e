/*
 * Finds or creates a loyalty guest for an order and attaches the guest to it, then records the
 * phone, wallet id and client id in local storage and saves and syncs. Guest lookup uses the phone
 * if one is given. Otherwise it needs an exact card-number match on the wallet id. Any failure in
 * the guest step is logged, and the storage record is still written and synced.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using SmartWallet;
using static Brarovo.Front.Api.SyleLor.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    public static partial class Helper
    {
        public static void AddOrReplaceStorageData(Guid orderId, SetWriteoffResponse response,
                                                   string wallet_id, string phone, string name, IOperationService operations)
        {
            // Stays Guid.Empty when no guest is reached, and that empty id is then stored for a new record.
            Guid client = Guid.Empty;

            // The operations argument is used only to attach the guest to the order. All lookups
            // and creation go through PluginContext.Operations.
            if (operations != null)
            {
                try
                {
                    SafeLog.Info("AddClient with name " + name + " and phone " + phone);

                    ICredentials credentials = PluginContext.Operations.GetDefaultCredentials();

                    IClient iClient;

                    // A supplied phone takes priority, and the card search on wallet_id runs only
                    // when phone is null.
                    if (phone != null)
                        iClient = PluginContext.Operations.TryGetClientByPhone(phone, credentials);
                    else
                        iClient = ClientCardMatch.Exact(PluginContext.Operations.SearchClients(wallet_id, credentials,
                            SearchType.Equals, ClientFields.Card), wallet_id, (x => x.CardNumber));

                    if (iClient == null)
                    {
                        SafeLog.Info("Create new guest");

                        // A guest with no usable name gets a fixed default name.
                        if (string.IsNullOrWhiteSpace(name))
                            name = "Гость";

                        iClient = PluginContext.Operations.CreateClient(Guid.NewGuid(), name,
                            string.IsNullOrEmpty(phone)
                                ? null
                                : new List<PhoneDto> {new PhoneDto {IsMain = true, PhoneValue = phone}}, wallet_id,
                            DateTime.Now, PluginContext.Operations.GetDefaultCredentials());
                    }

                    // The id is taken before AddClientToOrder, so if attaching fails the found or
                    // created guest id is still saved below.
                    client = iClient.Id;

                    string str = "Client id is " + client;
                    SafeLog.Info(str);
                    operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId), iClient,
                        PluginContext.Operations.GetDefaultCredentials());
                }
                catch (Exception ex)
                {
                    SafeLog.Error(ex);
                }
            }

            // An existing record gets only a non-empty client id, and its phone and wallet_id stay
            // unchanged.
            if (Storage.GetData(orderId) == null)
                Storage.AddData(new SwipData
                {
                    orderId = orderId,
                    phone = phone,
                    wallet_id = wallet_id,
                    client = client
                }, true);
            else
            {
                if (client != Guid.Empty)
                    Storage.GetData(orderId).client = client;
            }

            // Saving and syncing happen on every path, including when the guest step failed or was
            // skipped.
            Storage.SaveAndSync(orderId);
        }
    }
}
