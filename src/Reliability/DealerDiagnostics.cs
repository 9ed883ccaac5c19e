/*
 * Turns exceptions and HTTP status codes into a fixed set of diagnostic reasons and writes them as
 * one-line, machine-checkable log records. Cause and Details walk the same inner-exception chain,
 * with Cause choosing a single reason and Details collecting the raw web, socket, phase and HTTP
 * values. Format builds the line from sanitised fields and appends the Advice text for the reason.
 * Write sends that line to a caller-supplied sink, and IsSafe accepts only text that has exactly
 * the shape Format produces.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Brarovo.Front.Api.SyleLor.Reliability
{
    internal static class DealerDiagnostics
    {
        /// <summary>
        /// Walks at most 8 levels from the outer exception inward, and the first level that maps to
        /// a reason wins. An IOException only sets a flag, so a more specific inner cause takes
        /// priority. For example, an IOException wrapping a SocketException with ConnectionReset
        /// returns ConnectionLost, not Disk.
        /// </summary>
        internal static DiagnosticReason Cause(Exception error)
        {
            Exception current = error;
            bool io = false;
            for (int i = 0; current != null && i < 8; i++, current = current.InnerException)
            {
                if (current is OrderBusyException) return DiagnosticReason.OrderBusy;
                TransportFailureException transport = current as TransportFailureException;
                // The transport exception already carries its own reason, so it is returned as is.
                if (transport != null) return transport.Reason;
                WebException web = current as WebException;
                if (web != null)
                {
                    switch (web.Status)
                    {
                        case WebExceptionStatus.NameResolutionFailure: return DiagnosticReason.Dns;
                        case WebExceptionStatus.ProxyNameResolutionFailure: return DiagnosticReason.ProxyDns;
                        case WebExceptionStatus.ConnectFailure: return DiagnosticReason.Connect;
                        case WebExceptionStatus.ConnectionClosed:
                        case WebExceptionStatus.KeepAliveFailure: return DiagnosticReason.ConnectionLost;
                        case WebExceptionStatus.Timeout: return DiagnosticReason.Timeout;
                        case WebExceptionStatus.RequestCanceled: return DiagnosticReason.Canceled;
                        case WebExceptionStatus.TrustFailure:
                        case WebExceptionStatus.SecureChannelFailure: return DiagnosticReason.Tls;
                        case WebExceptionStatus.SendFailure: return DiagnosticReason.Send;
                        case WebExceptionStatus.ReceiveFailure: return DiagnosticReason.Receive;
                        // A protocol error is classified by its HTTP code through Http. Without an
                        // HttpWebResponse the case breaks out, and the walk goes on to the socket
                        // and type checks on the same level and then to the inner exceptions.
                        case WebExceptionStatus.ProtocolError:
                            HttpWebResponse response = web.Response as HttpWebResponse;
                            if (response != null) return Http((int)response.StatusCode);
                            break;
                    }
                }
                SocketException socket = current as SocketException;
                if (socket != null)
                {
                    // Socket codes that are not listed fall through to the type checks below.
                    switch (socket.SocketErrorCode)
                    {
                        case SocketError.HostNotFound:
                        case SocketError.TryAgain:
                        case SocketError.NoData: return DiagnosticReason.Dns;
                        case SocketError.TimedOut: return DiagnosticReason.Timeout;
                        case SocketError.ConnectionAborted:
                        case SocketError.ConnectionReset: return DiagnosticReason.ConnectionLost;
                        case SocketError.NetworkUnreachable:
                        case SocketError.ConnectionRefused:
                        case SocketError.HostUnreachable: return DiagnosticReason.Connect;
                    }
                }
                // OperationCanceledException also matches its subclasses, such as
                // TaskCanceledException.
                if (current is OperationCanceledException) return DiagnosticReason.Canceled;
                if (current is UnauthorizedAccessException) return DiagnosticReason.Access;
                if (current is InvalidDataException) return DiagnosticReason.InvalidData;
                if (current is IOException) io = true;
            }
            if (error is UnauthorizedAccessException) return DiagnosticReason.Access;
            if (error is InvalidDataException) return DiagnosticReason.InvalidData;
            // Disk is reported only when an IOException was seen somewhere in the first 8 levels
            // and no level mapped to a more specific reason.
            if (io) return DiagnosticReason.Disk;
            return DiagnosticReason.Unknown;
        }

        /// <summary>
        /// Scans the same 8 levels as Cause. A later (inner) match overwrites an earlier one, so
        /// each field shows the innermost value of its kind. A field that is never matched stays
        /// "none". The result starts with a space so it can be appended straight after other text.
        /// </summary>
        internal static string Details(Exception error)
        {
            string web = "none";
            string socket = "none";
            string phase = "none";
            string http = "none";
            for (int i = 0; error != null && i < 8; i++, error = error.InnerException)
            {
                TransportFailureException transport = error as TransportFailureException;
                if (transport != null)
                {
                    phase = transport.Phase.ToString();
                    // HttpStatus is nullable, and a null or out-of-range value fails the
                    // comparison, so http stays "none".
                    if (transport.HttpStatus >= 100 && transport.HttpStatus <= 599) http = transport.HttpStatus.Value.ToString();
                }
                WebException webError = error as WebException;
                // Enum.IsDefined keeps unnamed numeric statuses out, because ToString would
                // otherwise print a bare number.
                if (webError != null && Enum.IsDefined(typeof(WebExceptionStatus), webError.Status)) web = webError.Status.ToString();
                SocketException socketError = error as SocketException;
                if (socketError != null && Enum.IsDefined(typeof(SocketError), socketError.SocketErrorCode)) socket = socketError.SocketErrorCode.ToString();
            }
            return " web=" + web + " socket=" + socket + " phase=" + phase + " http=" + http;
        }

        /// <summary>
        /// Null or 0 means no response was seen. 401, 403, 404 and 429 get their own reasons, and
        /// every code from 500 upward is ServerError. Everything else, 2xx included, is
        /// HttpUnexpected. For example, 502 gives ServerError and 400 gives HttpUnexpected. Verify
        /// relies on this and overwrites the HttpUnexpected it gets for a 200.
        /// </summary>
        internal static DiagnosticReason Http(int? status)
        {
            if (!status.HasValue || status.Value == 0) return DiagnosticReason.NoResponse;
            if (status.Value == 401) return DiagnosticReason.Unauthorized;
            if (status.Value == 403) return DiagnosticReason.Forbidden;
            if (status.Value == 404) return DiagnosticReason.NotFound;
            if (status.Value == 429) return DiagnosticReason.RateLimited;
            if (status.Value >= 500) return DiagnosticReason.ServerError;
            return DiagnosticReason.HttpUnexpected;
        }

        /// <summary>
        /// Maps each reason to fixed operator-facing text, and several reasons share one text.
        /// Unknown and any value not listed fall to the default. IsSafe compares a logged line's
        /// advice with this text exactly, so editing a text changes which lines it accepts.
        /// </summary>
        internal static string Advice(DiagnosticReason reason)
        {
            switch (reason)
            {
                case DiagnosticReason.Started: return "Начата проверка; дождитесь итогового события с тем же run.";
                case DiagnosticReason.Confirmed: return "Результат подтверждён и сохранён; продолжайте штатный сценарий кассы.";
                case DiagnosticReason.ResponseReceived: return "HTTP-ответ получен; содержимое и результат операции ещё должны пройти проверку.";
                case DiagnosticReason.AlreadyConfirmed: return "Использовано сохранённое подтверждение; повторной отправки денежной команды нет.";
                case DiagnosticReason.NoPending: return "Неизвестных операций в журнале нет; это не подтверждение оплаты чека braratro.";
                case DiagnosticReason.RetryRead: return "Назначено следующее чтение статуса; nextReadSeconds показывает задержку, денежный запрос не повторяется.";
                case DiagnosticReason.Dns:
                case DiagnosticReason.ProxyDns: return "Не удалось определить адрес сервера; проверьте DNS и настройки прокси на кассе. Денежную команду не повторять до сверки.";
                case DiagnosticReason.Connect: return "Соединение не установлено; проверьте доступность сервера, сеть и межсетевой экран. Денежную команду не повторять до сверки.";
                case DiagnosticReason.ConnectionLost: return "Соединение оборвалось; сервер мог обработать запрос. Дождитесь сверки, не повторяйте денежную команду.";
                case DiagnosticReason.Timeout:
                case DiagnosticReason.Deadline: return "Истекло время запроса; это не доказывает отказ операции на сервере. Проверьте сеть и дождитесь сверки.";
                case DiagnosticReason.Stopping: return "Запрос прерван остановкой плагина; после запуска проверьте сверку сохранённой операции.";
                case DiagnosticReason.Canceled: return "Запрос отменён; источник отмены не установлен. Денежный результат проверять через сверку.";
                case DiagnosticReason.Tls: return "Не установлено доверенное защищённое соединение; проверьте время кассы, сертификаты и прокси. Не отключайте проверку сертификата.";
                case DiagnosticReason.Send:
                case DiagnosticReason.Receive: return "Сбой передачи данных; запрос мог быть обработан. Проверьте сеть, денежную команду не повторять до сверки.";
                case DiagnosticReason.Unauthorized: return "Сервер вернул HTTP 401; проверьте актуальность доступа в защищённых настройках. Токен в журнал или заявку не копировать.";
                case DiagnosticReason.Forbidden: return "Сервер вернул HTTP 403; проверьте права терминала и выбранное юридическое лицо.";
                case DiagnosticReason.NotFound: return "Сервер вернул HTTP 404; проверьте среду, маршрут и связь заказа. Это не разрешение отправить оплату повторно.";
                case DiagnosticReason.RateLimited: return "Сервер ограничил частоту запросов HTTP 429; дождитесь следующей сверки, не запускайте частые повторы вручную.";
                case DiagnosticReason.ServerError: return "Сервер вернул ошибку 5xx; сохраните время, HTTP и ключ события для поддержки. Денежный результат остаётся на сверке.";
                case DiagnosticReason.WalletsProofUnavailable: return "Ответ Wallets не содержит достаточного доказательства денежной операции; блокировка сохранена, нужна сверка поддержки.";
                case DiagnosticReason.EmptyBody:
                case DiagnosticReason.InvalidJson:
                case DiagnosticReason.InvalidSchema: return "Ответ пустой или не соответствует ожидаемому формату; передайте поддержке код причины и ключ, без сырого ответа.";
                case DiagnosticReason.OrderMismatch: return "Идентификатор заказа в ответе не совпал с ожидаемым; блокировка сохранена. Передайте ключ сверки поддержке.";
                case DiagnosticReason.StatusMismatch: return "Сервер не подтвердил ожидаемое конечное состояние; блокировка сохранена. Проверьте следующий результат сверки.";
                case DiagnosticReason.AmountMismatch: return "Сумма операции не совпала с ожидаемой или допустимой; блокировка сохранена. Передайте ключ сверки поддержке.";
                case DiagnosticReason.PaymentMismatch: return "Оплата или неподтверждённый остаток не соответствует ожидаемому; не повторять оплату, обратиться в поддержку.";
                case DiagnosticReason.HttpUnexpected: return "Получен неожиданный HTTP-код; смотрите поле http. Он не подтверждает результат денежной операции.";
                case DiagnosticReason.NoResponse: return "Ответ сервера отсутствует; денежный результат не доказан, требуется сверка.";
                case DiagnosticReason.UnprovenStatus: return "Сверка не доказала результат; смотрите связанную запись Reconcile по key. Денежная блокировка сохранена.";
                case DiagnosticReason.MappingMissing:
                case DiagnosticReason.MappingAmbiguous: return "Нет однозначной связи с локальным заказом; не создавать новую привязку и не удалять журнал, обратиться в поддержку.";
                case DiagnosticReason.RemoteOwner: return "Заказ принадлежит другой кассе; выполнить сверку на кассе-владельце.";
                case DiagnosticReason.OrderChanged:
                case DiagnosticReason.ApiMismatch:
                case DiagnosticReason.RouteMismatch: return "Контекст заказа изменился или не совпал с журналом; проверить кассу, среду и юридическое лицо, не повторять оплату.";
                case DiagnosticReason.OrderBusy: return "Заказ занят другой операцией; дождитесь её завершения и следующей сверки.";
                case DiagnosticReason.LoyaltyUnknown: return "Результат расчёта баллов неизвестен; не применять старую скидку и не повторять списание, обратиться в поддержку.";
                case DiagnosticReason.UnsupportedOperation:
                case DiagnosticReason.MultipleRecords: return "Для этого сценария автоматическое подтверждение не поддержано; сохранить блокировку и выполнить сверку поддержки.";
                case DiagnosticReason.Disk:
                case DiagnosticReason.Access:
                case DiagnosticReason.InvalidData:
                case DiagnosticReason.JournalUnavailable:
                case DiagnosticReason.MultiplePending:
                case DiagnosticReason.LocalSaveFailed:
                case DiagnosticReason.JournalSaveFailed: return "Не удалось безопасно прочитать или сохранить состояние; проверить диск и права. Не удалять журнал и не подменять его резервной копией; передать ключ поддержке.";
                case DiagnosticReason.PendingBarrier: return "Есть неподтверждённая операция; денежная команда не отправлена. Дождитесь сверки.";
                case DiagnosticReason.QueueDiscoveryFailed: return "Не удалось прочитать очередь; проверьте доступность локального хранилища и следующее событие ошибки.";
                case DiagnosticReason.ReplicaSent: return "Снимок передан другой кассе; это не подтверждение оплаты и не передача владения заказом.";
                case DiagnosticReason.ReplicaFailed: return "Не удалось передать снимок другой кассе. Локальное сохранение не отменено; проверьте связь между кассами и безопасную диагностику.";
                case DiagnosticReason.ReplicaScheduleFailed: return "Межкассовая отправка не запущена. Локальное сохранение выполнено; проверьте остановку плагина и связь перед повторной синхронизацией.";
                default: return "Причина не доказана; сохраните код, время, ключ и итог сверки для поддержки. Денежную команду не повторять до подтверждения.";
            }
        }

        /// <summary>
        /// Returns the value only when it is entirely lowercase hex of exactly the given length,
        /// and "none" otherwise. Null, uppercase hex, a wrong length or a trailing newline
        /// (excluded by \z) all give "none".
        /// </summary>
        private static string Key(string value, int length)
        {
            return value != null && Regex.IsMatch(value, "\\A[a-f0-9]{" + length + "}\\z") ? value : "none";
        }

        /// <summary>
        /// Fields are always written in the same order with the same names, matching the IsSafe
        /// pattern. key must be 64 hex characters, and run and attempt must be 32. An http value
        /// outside 100..599 becomes "none". A negative elapsed becomes 0. nextRead is clamped to
        /// 0..300, so 450 becomes 300 and -5 becomes 0.
        /// </summary>
        internal static string Format(DiagnosticArea area, DiagnosticStage stage, DiagnosticReason reason, string key = null, string run = null, string attempt = null, int? http = null, long elapsed = 0, int nextRead = 0, TransportPhase? phase = null)
        {
            return "SWIP-DIAG v=1 area=" + area + " stage=" + stage + " reason=" + reason
                + " key=" + Key(key, 64) + " run=" + Key(run, 32) + " attempt=" + Key(attempt, 32)
                + " http=" + (http.HasValue && http.Value >= 100 && http.Value <= 599 ? http.Value.ToString() : "none")
                + " phase=" + (phase.HasValue ? phase.Value.ToString() : "none")
                + " elapsedMs=" + Math.Max(0L, elapsed).ToString()
                + " nextReadSeconds=" + Math.Max(0, Math.Min(300, nextRead)).ToString()
                + " | " + Advice(reason);
        }

        /// <summary>
        /// Any exception thrown by Format or by the sink is swallowed, so writing a diagnostic
        /// never fails the caller. A null sink makes this a no-op.
        /// </summary>
        internal static void Write(Action<string> sink, DiagnosticArea area, DiagnosticStage stage, DiagnosticReason reason, string key = null, string run = null, string attempt = null, int? http = null, long elapsed = 0, int nextRead = 0, TransportPhase? phase = null)
        {
            try { if (sink != null) sink(Format(area, stage, reason, key, run, attempt, http, elapsed, nextRead, phase)); } catch { }
        }

        /// <summary>
        /// Checks the line against the exact Format layout: hex-only identifiers, an HTTP code of
        /// three digits from 100 to 599, one of four phase names, and a numeric elapsed and delay.
        /// Area, stage and reason must then parse to defined enum values, nextReadSeconds must be
        /// at most 300, and the text after " | " must equal Advice(reason). For example,
        /// nextReadSeconds=999 passes the pattern but fails the 300 limit.
        /// </summary>
        internal static bool IsSafe(string text)
        {
            Match match = Regex.Match(text, "\\ASWIP-DIAG v=1 area=([A-Za-z]+) stage=([A-Za-z]+) reason=([A-Za-z]+) key=(?:none|[a-f0-9]{64}) run=(?:none|[a-f0-9]{32}) attempt=(?:none|[a-f0-9]{32}) http=(?:none|[1-5][0-9]{2}) phase=(?:none|Setup|WriteRequest|AwaitResponse|ReadResponse) elapsedMs=[0-9]{1,19} nextReadSeconds=([0-9]{1,3}) \\| (.+)\\z");
            DiagnosticArea dummyArea; DiagnosticStage dummyStage; DiagnosticReason reason;
            return match.Success && Enum.TryParse(match.Groups[1].Value, out dummyArea) && Enum.IsDefined(typeof(DiagnosticArea), dummyArea)
                && Enum.TryParse(match.Groups[2].Value, out dummyStage) && Enum.IsDefined(typeof(DiagnosticStage), dummyStage)
                && Enum.TryParse(match.Groups[3].Value, out reason) && Enum.IsDefined(typeof(DiagnosticReason), reason)
                && int.Parse(match.Groups[4].Value) <= 300 && match.Groups[5].Value == Advice(reason);
        }
    }
}
