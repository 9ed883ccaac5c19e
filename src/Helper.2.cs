/*
 * Links a wallet holder to an order and records that link in local storage. A client is looked up
 * by phone, or by wallet number when no phone is given, and is created when no match is found. The
 * client is then attached to the order through the supplied operation service. Any failure in
 * those steps is logged and swallowed, so the storage step still runs. Finally the order's storage
 * entry is created or updated and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Brd;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Search;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.SyleLor;
using Brarovo.Front.Api.UI;
using SmartWallet;
using static Brarovo.Front.Api.SyleLor.SyleLor;

namespace Brarovo.Front.Api.SyleLor
{
    public static partial class Helper
    {
        public static void AddOrReplaceStorageData(Guid orderId, SetWriteoffResponse response, string wallet_id,  string phone, IOperationService operations)
        {
            // Stays Guid.Empty when operations is null or the lookup throws, and that empty id is
            // then written only for a new entry.
            var clientId = Guid.Empty;
            
            if (operations != null)
            {
                try
                {
                    PluginContext.Log.Info("AddClient " + phone);
                    
                    // A null phone switches to a full search by wallet number and takes the first
                    // match, while an empty but non-null phone still goes through the phone
                    // lookup.
                    var client = phone == null
                        ? PluginContext.Operations.SearchClients(wallet_id, PluginContext.Operations.GetDefaultCredentials(), SearchType.Full, ClientFields.Id)?.FirstOrDefault()
                        : PluginContext.Operations.TryGetClientByPhone(phone, PluginContext.Operations.GetDefaultCredentials());
                    
                    if (client == null)
                    {
                        // The new client is named after the phone, or gets a fixed default name
                        // when the phone is blank. A null or empty phone gives no phone list, but
                        // a whitespace-only phone is still stored as the main phone.
                        var name = phone;
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            name = "Гость";
                        }
                        
                        client = PluginContext.Operations.CreateClient(Guid.NewGuid(), name, (string.IsNullOrEmpty(phone)) ? null : new List<PhoneDto>
                            {
                                new PhoneDto
                                {
                                    IsMain = true,
                                    PhoneValue = phone
                                }
                            }, 
                            wallet_id, DateTime.Now,
                            PluginContext.Operations.GetDefaultCredentials());
                    }
                    
                    clientId = client.Id;
                    
                    PluginContext.Log.Info("Client id is " + clientId);
                    
                    // Attaching goes through the passed operations, while lookup and creation go
                    // through the plugin context's service.
                    operations.AddClientToOrder(PluginContext.Operations.GetOrderById(orderId),
                        client,
                        PluginContext.Operations.GetDefaultCredentials());
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error(e.ToString());
                }
            }
            

            // Existing entries keep their stored phone and wallet number; only a found client id
            // is written.
            if (Storage.GetData(orderId) == null)
            {
                Storage.AddData(new SwipData { phone = phone, wallet_id = wallet_id, client = clientId }, makePersistentChanges: true);
            }
            else if (clientId != Guid.Empty)
            {
                Storage.GetData(orderId).client = clientId;
            }

            // Saving runs on every path, including after a swallowed failure.
            Storage.Save(orderId);
        }
    }
}
