/*
 * Holds the plug-in's configuration as an ApplicationSettingsBase subclass, read everywhere
 * through the single synchronized Default instance. Every property reads the settings indexer
 * under its own name, so a key in the configuration file must match the property name exactly, odd
 * casing included. Application-scoped values are read-only at run time. The three user-scoped
 * properties have setters, and a change reaches disk only when a caller calls Save().
 */
using System;
using System.Collections.Specialized;
using System.Configuration;

namespace Brarovo.Front.Api.SyleLor.Properties
{
    /// <summary>
    /// The plug-in's settings. Application-scoped values come from the host's configuration file
    /// (section Brarovo.Front.Api.SyleLor.Properties.Settings) or the defaults below. Only qr, qrs
    /// and user_id are written by the plug-in; Save() keeps them in the user's user.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// SettingsBase.Synchronized wraps the instance so its indexer can be used from several
        /// threads. Settings are read from timer callbacks, HTTP request threads and UI events, and
        /// user_id is written from session notifications.
        /// </summary>
        internal static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// XML form of an empty string array. It is the default of the four StringCollection
        /// settings, so that with nothing configured they deserialize to empty collections rather
        /// than null.
        /// </summary>
        private const string EmptyList = "<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />";

        // The wallet service: https://{Host}:{Port}.
        [ApplicationScopedSetting, DefaultSettingValue("localhost")]
        public string Host => (string)this[nameof(Host)];

        /// <summary>
        /// Combined with Host into the service address; 443 is the standard HTTPS port.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("443")]
        public int Port => (int)this[nameof(Port)];

        // Single-merchant route.
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string AccessToken => (string)this[nameof(AccessToken)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string MerchantId => (string)this[nameof(MerchantId)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string MerchantStore => (string)this[nameof(MerchantStore)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string MerchantCash => (string)this[nameof(MerchantCash)];

        // Multi-merchant route: entries "pos|value" per point of sale.
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool use_multimerchants => (bool)this[nameof(use_multimerchants)];

        /// <summary>
        /// At start-up with use_multimerchants on, any point of sale of the terminal for which
        /// GetSwipClientByPos returns no client shuts the plug-in down.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection access_tokens => (StringCollection)this[nameof(access_tokens)];

        [ApplicationScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection merchant_ids => (StringCollection)this[nameof(merchant_ids)];

        [ApplicationScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection merchant_stores => (StringCollection)this[nameof(merchant_stores)];

        [ApplicationScopedSetting, DefaultSettingValue(EmptyList)]
        public StringCollection merchant_cashes => (StringCollection)this[nameof(merchant_cashes)];

        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int HeartBeat => (int)this[nameof(HeartBeat)];

        // Seconds of waiting for a payment (about one poll a second).
        [ApplicationScopedSetting, DefaultSettingValue("120")]
        public int Timeout => (int)this[nameof(Timeout)];

        // Milliseconds between the state and fast-food timer ticks.
        [ApplicationScopedSetting, DefaultSettingValue("5000")]
        public int interval => (int)this[nameof(interval)];

        // Zero or less: the plug-in's HTTP server is not started.
        [ApplicationScopedSetting, DefaultSettingValue("0")]
        public int server_port => (int)this[nameof(server_port)];

        /// <summary>
        /// When false, the constructor registers none of the three payment processors, cheque
        /// hooks, menu buttons, bill and session-closing handlers or the HTTP server, and
        /// CheckClosedOrder skips its storage-based branch. Order-change handling, payment
        /// proceeding, Sync and the timers still run.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool RegisterPaymentSystem => (bool)this[nameof(RegisterPaymentSystem)];

        /// <summary>
        /// Title of every warning and notification the plug-in raises, and part of the plug-ins
        /// menu button captions, so changing it renames those buttons.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("SWiP")]
        public string merchant_name => (string)this[nameof(merchant_name)];

        // Name of the host discount type used for the wallet discount; empty: none.
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string discount_type => (string)this[nameof(discount_type)];

        /// <summary>
        /// Compared case-insensitively with the role names of a user whose session opens; a match
        /// stores that user as user_id. An empty value matches only a role with an empty name.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string cashier_role => (string)this[nameof(cashier_role)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string Pin => (string)this[nameof(Pin)];

        /// <summary>
        /// Prepended to the number typed in the manual QR dialog: prefix "ABC-" and input 1234
        /// store "ABC-1234".
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string QRCodePrefix => (string)this[nameof(QRCodePrefix)];

        /// <summary>
        /// Copied as-is into the size attribute of every printed qrcode element, on both the
        /// cash-desk QR slip and the precheck footer.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string qrSize => (string)this[nameof(qrSize)];

        /// <summary>
        /// Copied into the correction attribute of the same qrcode elements.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string qrCorrection => (string)this[nameof(qrCorrection)];

        /// <summary>
        /// Centered text printed above the payment QR in the precheck footer while the wallet order
        /// is unpaid.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SwipPayText => (string)this[nameof(SwipPayText)];

        /// <summary>
        /// Footer text printed instead of a QR when creating the wallet order reports it already
        /// paid.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string SwipPaidText => (string)this[nameof(SwipPaidText)];

        /// <summary>
        /// False makes PrintBillCheque return no extension before any wallet order is created. No
        /// QR is printed, and the order does not enter the timeout watch.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool PrintPrecheck => (bool)this[nameof(PrintPrecheck)];

        /// <summary>
        /// Checked by CheckClosedOrder only when RegisterPaymentSystem is false or the closed order
        /// has no stored record.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool SendAllPayments => (bool)this[nameof(SendAllPayments)];

        /// <summary>
        /// When true, the paymentLimits request answers 204 with no limit if the order carries a
        /// discount of another type whose sum exceeds 1.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool block_external_discount => (bool)this[nameof(block_external_discount)];

        /// <summary>
        /// Enables OrderChanged to call clicker.QuickPayment for fast-food orders paid only with
        /// the plug-in's payment types.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool auto_click_enable => (bool)this[nameof(auto_click_enable)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enableApplicationIdentity => (bool)this[nameof(enableApplicationIdentity)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enableWalletIdentity => (bool)this[nameof(enableWalletIdentity)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enablePhoneIdentity => (bool)this[nameof(enablePhoneIdentity)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enableApplicationIdentityNew => (bool)this[nameof(enableApplicationIdentityNew)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enableWalletIdentityNew => (bool)this[nameof(enableWalletIdentityNew)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool enablePhoneIdentityNew => (bool)this[nameof(enablePhoneIdentityNew)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool IsCustomerIdentity => (bool)this[nameof(IsCustomerIdentity)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool show_notification_window => (bool)this[nameof(show_notification_window)];

        /// <summary>
        /// When no wallet order is stored, opening the payment screen asks the service for an
        /// anonymous discount. If it is positive, the discount is added as a payment and an
        /// anonymous record is stored.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool use_anonimous_discounts => (bool)this[nameof(use_anonimous_discounts)];

        /// <summary>
        /// Applies when the service reports the SBP provider: the sum then goes to the SBP payment
        /// type instead of the bonus type, and the other type is set to zero, which removes it.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool use_sbp_payment_type => (bool)this[nameof(use_sbp_payment_type)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool UseBraratroCardBonus => (bool)this[nameof(UseBraratroCardBonus)];

        // Calls made when a wallet order starts and after payment.
        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool startEnable => (bool)this[nameof(startEnable)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string startUrl => (string)this[nameof(startUrl)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string startUser => (string)this[nameof(startUser)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string startPassword => (string)this[nameof(startPassword)];

        [ApplicationScopedSetting, DefaultSettingValue("False")]
        public bool stopEnable => (bool)this[nameof(stopEnable)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string stopUrl => (string)this[nameof(stopUrl)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string stopUser => (string)this[nameof(stopUser)];

        [ApplicationScopedSetting, DefaultSettingValue("")]
        public string stopPassword => (string)this[nameof(stopPassword)];

        // Written by the plug-in, then Save().
        [UserScopedSetting, DefaultSettingValue("00000000-0000-0000-0000-000000000000")]
        public Guid user_id
        {
            get => (Guid)this[nameof(user_id)];
            // Written from CafeSessionChanged (the responsible manager) and UserSessionChanged (a
            // user holding cashier_role). Whichever fires last wins, and each write is followed by
            // Save().
            set => this[nameof(user_id)] = value;
        }

        // The shared QR code (single-merchant).
        [UserScopedSetting, DefaultSettingValue("")]
        public string qr
        {
            get => (string)this[nameof(qr)];
            // CheckQr overwrites this with the QR the service returns and saves. When the service
            // returns none, this saved value is used instead.
            set => this[nameof(qr)] = value;
        }

        // Comma-separated "pos|qr" entries (multi-merchant).
        [UserScopedSetting, DefaultSettingValue("")]
        public string qrs
        {
            get => (string)this[nameof(qrs)];
            // Parsed by GetQrFromSettings and rewritten whole by SetQrToSettings. Names and QR
            // values must not contain ',' or '|', which are the separators.
            set => this[nameof(qrs)] = value;
        }
    }
}
