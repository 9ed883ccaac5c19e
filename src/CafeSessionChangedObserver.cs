/*
 * Logs the responsible manager of each cafe session change and saves that manager's id to the
 * application settings, persisting it immediately. Completion and error notifications are ignored.
 */
using System;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Logger;
using System.Collections.Concurrent;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.SyleLor.Properties;

namespace Brarovo.Front.Api.SyleLor
{
    internal class CafeSessionChangedObserver : IObserver<EntityChangedEventArgs<ICafeSession>>
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(CafeSessionChangedObserver));
        
        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(EntityChangedEventArgs<ICafeSession> value)
        {
            var user = value.Entity.ResponsibleManager;

            // Logging comes before the null check, so a session without a manager is still logged,
            // with an empty name and id, and the stored id is left unchanged.
            _logger.SignedInfo($"User {user?.Name} (id:{user?.Id})", "CafeSessionChanged");

            if (user == null)
                return;

            //Запись id в Настройки C#
            Settings.Default.user_id = user.Id;
            Settings.Default.Save();
        }
    }
}
