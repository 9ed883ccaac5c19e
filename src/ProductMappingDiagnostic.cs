/*
 * Writes mapping diagnostics to the plugin log, naming orders, items and modifiers only by a
 * SHA-256 digest of their Guid, so lines can be matched without raw ids. Every logging method
 * catches its own exceptions, so a diagnostic cannot break the caller. Failed bank diagnostics go
 * into one shared static counter, which ObserveBankQuantity and BankMappingAccepted both feed and
 * each bank line reports.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Brarovo.Front.Api.Data.Orders;

namespace Brarovo.Front.Api.SyleLor
{
    // Metadata only. Hash precedes logging so no service request can occur.
    internal static class ProductMappingDiagnostic
    {
        /// <summary>
        /// Changed only through Interlocked, so increments from concurrent threads are not lost;
        /// nothing here resets it.
        /// </summary>
        private static long droppedBankDiagnostics;

        /// <summary>
        /// Hashes the UTF-8 bytes of the Guid's 32-digit "N" form. BitConverter's dash-separated
        /// uppercase pairs become a 64-character lowercase hex string, the same for the same id in
        /// every line.
        /// </summary>
        private static string Key(Guid id)
        {
            using (var hash = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(id.ToString("N"));
                return BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Outcome reads Skipped when skipped is true, otherwise Mapping; a null order throws
        /// inside the try, so nothing is logged.
        /// </summary>
        internal static void Navigation(IOrder order, bool hasStorage, bool anonymous, bool skipped)
        {
            try
            {
                PluginContext.Log.Info(FormattableString.Invariant(
                    $"SELNOREN-PRODUCT-NAV v=1 thread={Thread.CurrentThread.ManagedThreadId} order={Key(order.Id)} hasStorage={hasStorage} anonymous={anonymous} outcome={(skipped ? "Skipped" : "Mapping")} requestSent=False"));
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Puts the caller's quantity and computed amount beside the modifier's own amount, payable
        /// amount, price and cost for comparison; validateRoute is only echoed.
        /// </summary>
        internal static void CheckinQuantity(IOrderProductItem item, IOrderModifierItem modifier, decimal quantity, decimal amount, bool validateRoute = false)
        {
            try
            {
                PluginContext.Log.Info(FormattableString.Invariant(
                    $"SELNOREN-PRODUCT-MAP v=1 thread={Thread.CurrentThread.ManagedThreadId} stage=ProductPurchases outcome=Accepted reason=CheckinTotalQuantity parent={Key(item.Id)} modifier={Key(modifier.Id)} validateRoute={validateRoute} parentAmount={item.Amount} modifierAmount={modifier.Amount} payableAmount={modifier.PayableAmount} modifierPrice={modifier.Price} modifierCost={modifier.Cost} quantity={quantity} calculatedAmount={amount} requestSent=False"));
            }
            catch (Exception) { }
        }


        internal static long DroppedBankDiagnostics { get { return Interlocked.Read(ref droppedBankDiagnostics); } }


        /// <summary>
        /// A null observer does nothing; an exception from the observer is counted as a dropped
        /// bank diagnostic instead of reaching the caller.
        /// </summary>
        internal static void ObserveBankQuantity(Action observer)
        {
            try
            {
                if (observer != null) observer();
            }
            catch (Exception)
            {
                Interlocked.Increment(ref droppedBankDiagnostics);
            }
        }

        /// <summary>
        /// A zero or negative selectedModifiers returns before anything is logged or counted. The
        /// run id must parse to a non-empty Guid, or the call only counts a drop. Orders sharing a
        /// parent get the same hashed group value; orders without one log none.
        /// </summary>
        internal static void BankMappingAccepted(System.Guid orderId, System.Guid? parentOrderId, string mappingRun, int selectedModifiers, decimal totalOriginal, decimal total)
        {
            if (selectedModifiers <= 0) return;
            try
            {
                System.Guid run;
                if (!System.Guid.TryParse(mappingRun, out run) || run == System.Guid.Empty) { Interlocked.Increment(ref droppedBankDiagnostics); return; }
                var group = parentOrderId.HasValue ? Key(parentOrderId.Value) : "none";
                // The counter in this line is read while formatting, so it shows drops from other
                // threads so far but not a failure of this very call.
                PluginContext.Log.Info(FormattableString.Invariant(
                    $"SELNOREN-PRODUCT-MAP v=1 stage=CreateSwipOrderModel outcome=Accepted reason=BankWalletPhoneTotalQuantity mappingRun={Key(run)} order={Key(orderId)} group={group} selectedModifiers={selectedModifiers} totalOriginal={totalOriginal} total={total} mapperRequestSent=False bodyState=NotCaptured droppedBankDiagnostics={DroppedBankDiagnostics}"));
            }
            catch (Exception) { Interlocked.Increment(ref droppedBankDiagnostics); }
        }

        /// <summary>
        /// Builds the line in stages: parent fields always, modifier fields only with a modifier,
        /// and quantity flags only when both quantity and calculatedAmount are given. SKUs appear
        /// only as present or absent.
        /// </summary>
        internal static void Rejected(IOrderProductItem item, IOrderModifierItem modifier, bool validateRoute, ProductMappingRejection reason, decimal? quantity = null, decimal? calculatedAmount = null)
        {
            try
            {
                // Any other reason returns without logging.
                if (reason != ProductMappingRejection.ProductFields && reason != ProductMappingRejection.ModifierFields && reason != ProductMappingRejection.ModifierMapping) return;
                var parentId = Key(item.Id);
                var parentAmount = item.Amount;
                var parentPrice = item.Price;
                var parentSku = !string.IsNullOrWhiteSpace(item.Product.Number);
                var text = FormattableString.Invariant(
                    $"SELNOREN-PRODUCT-MAP v=1 thread={Thread.CurrentThread.ManagedThreadId} outcome=Rejected reason={reason} parent={parentId} validateRoute={validateRoute} parentAmount={parentAmount} parentPrice={parentPrice} parentSkuPresent={parentSku}");
                if (modifier != null)
                {
                    var modifierAmount = modifier.Amount;
                    var payable = modifier.PayableAmount;
                    var modifierPrice = modifier.Price;
                    var modifierCost = modifier.Cost;
                    var independent = modifier.AmountIndependentOfParentAmount;
                    var modifierSku = !string.IsNullOrWhiteSpace(modifier.Product.Number);
                    text += FormattableString.Invariant(
                        $" modifier={Key(modifier.Id)} modifierAmount={modifierAmount} payableAmount={payable} modifierPrice={modifierPrice} modifierCost={modifierCost} independent={independent} modifierSkuPresent={modifierSku}");
                    if (quantity.HasValue && calculatedAmount.HasValue)
                    {
                        var thisQuantity = quantity.Value;
                        var thisAmount = calculatedAmount.Value;
                        // quantityInvalid means quantity <= 0; paidAllowanceUnsupported means a
                        // positive price with payable differing from amount; costMismatch means a
                        // computed amount unlike cost; subCentAmount means rounding to two places
                        // changes the value. For example, 1.005 rounds to even as 1.00 and is
                        // flagged, while 1.50 is not.
                        text += FormattableString.Invariant(
                            $" quantity={thisQuantity} calculatedAmount={thisAmount} quantityInvalid={thisQuantity <= 0M} paidAllowanceUnsupported={modifierPrice > 0M && payable != modifierAmount} costMismatch={thisAmount != modifierCost} subCentAmount={decimal.Round(thisAmount, 2) != thisAmount}");
                    }
                }
                PluginContext.Log.Info(text);
            }
            catch (Exception) { }
        }
    }
}
