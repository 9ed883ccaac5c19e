/*
 * Authenticates the operation service as the user whose id is kept in application settings,
 * throwing when that id is empty or no such user can be found.
 */
using System;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Properties;

namespace Brarovo.Front.Api.SyleLor
{
   public static class AuthExtensions
   {
      public static Guid client_id { get; set; } = Guid.Empty;

      public static ICredentials AuthenticateByUser(this IOperationService operationService)
      {
         // The client id is generated on the first call and reused afterwards, so later
         // authentications share it unless the property is assigned elsewhere.
         if (client_id == Guid.Empty)
            client_id = Guid.NewGuid();
         if (Settings.Default.user_id == Guid.Empty)
            throw new Exception("Пользователь не задан. Переоткройте смену");
         var user = operationService.TryGetUserById(Settings.Default.user_id)
            ?? throw new Exception("Пользователь не найден. Переоткройте смену");

         return operationService.AuthenticateByUser(user, client_id);
      }
   }
}
