/*
 * Authenticates through an IOperationService as the user whose id is stored in application
 * settings, using a process-wide client id that is created on first use.
 */
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.SyleLor.Properties;
using System;

namespace Brarovo.Front.Api.SyleLor
{
	public static class AuthExtensions
	{
		/// <summary>
		/// Static state shared by every caller; it stays Guid.Empty until the first
		/// AuthenticateByUser call assigns a new Guid, which later calls reuse.
		/// </summary>
		public static Guid client_id { get; set; }

		public static ICredentials AuthenticateByUser(this IOperationService operationService)
		{
			if (client_id == Guid.Empty)
				client_id = Guid.NewGuid();

			// Both checks throw a plain Exception, so callers can tell them apart only by the
			// message.
			if (Settings.Default.user_id == Guid.Empty)
			{
				throw new Exception("Пользователь не задан. Переоткройте смену");
			}

			var user = operationService.TryGetUserById(Settings.Default.user_id);
			if (user == null)
			{
				throw new Exception("Пользователь не найден. Переоткройте смену");
			}
			return operationService.AuthenticateByUser(user, client_id);
		}

	}
}
