using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
    /// <summary>
    /// Texts shown to the cashier. The server writes its own refusals in Russian for the cashier;
    /// any other message (technical, English or empty) is replaced by the general advice.
    /// </summary>
    internal static class UiErrors
    {
        internal const string Unavailable = "Не удалось выполнить операцию SWiP. Обратитесь в поддержку. Если операция связана с оплатой или баллами, не повторяйте её до проверки результата.";

        internal static string ToRussian(string message) => IsRussian(message) ? message : Unavailable;

        /// <summary>
        /// A refusal the server wrote for the cashier is final; the general advice and technical
        /// texts leave the outcome uncertain.
        /// </summary>
        internal static bool IsDefinitiveBindingRejection(string message) => IsRussian(message) && message != Unavailable;

        /// <summary>
        /// Null or empty stays as it is: callers read it as "no error".
        /// </summary>
        internal static string WithCustomer(string message, string walletId, string phone) =>
            string.IsNullOrEmpty(message) ? message
            : message + (string.IsNullOrWhiteSpace(phone) ? " Кошелёк: " + walletId : " Телефон: " + phone);

        private static bool IsRussian(string message) =>
            !string.IsNullOrWhiteSpace(message) && message.Any(c => c >= 'А' && c <= 'я' || c == 'Ё' || c == 'ё');
    }
}
