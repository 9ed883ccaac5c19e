/*
 * Logs each reported user's session state. For open sessions whose user has the configured cashier
 * role, it saves that user's id to the application settings. Completion and error notifications
 * are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.SyleLor.Logger;

namespace Brarovo.Front.Api.SyleLor
{
    public class UserSessionChangedObserver : IObserver<IReadOnlyList<IUser>>
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(UserSessionChangedObserver));

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }

        public void OnNext(IReadOnlyList<IUser> value)
        {
            foreach (var user in value)
            {
                _logger.SignedInfo($"User {user.Name} session is open: {user.IsSessionOpen}", "UserSessionChanged");
                if (user.IsSessionOpen)
                {
                    // Both names are lowercased, so a role "Cashier" matches a setting of
                    // "cashier".
                    if (user.GetUserRoles().Any(x => x.Name.ToLower() == (Settings.Default.cashier_role).ToLower()))
                    {
                        // сохранение  id текущей кассирской сессии
                        _logger.SignedInfo("Current user (" + user.Name + ") is cashier", "UserSessionChanged");
                        //Настройки C#
                        Settings.Default.user_id = user.Id;
                        // Each match saves at once, so with several open cashier sessions in one
                        // list, the last one processed is the id that stays stored.
                        Settings.Default.Save();
                    }
                }

            }
        }
    }
}
