/*
 * Writes single-line diagnostic events about order and product mapping decisions to the plugin
 * log. Key replaces every identifier with its SHA-256 digest, so entries about one order or line
 * can be matched without the raw GUID appearing. Each logging method catches every exception, so a
 * logging failure never reaches the calculation that called it.
 */
using System;
using System.Reflection;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.SyleLor
{
	internal static class ProductMappingDiagnostic
	{
		/// <summary>
		/// Hashes the GUID's 32-digit "N" form as UTF-8 and returns the digest as 64 lowercase hex
		/// characters; the same id always yields the same key.
		/// </summary>
		private static string Key(Guid id)
		{
			System.Security.Cryptography.SHA256 alg=System.Security.Cryptography.SHA256.Create();
			try { return BitConverter.ToString(alg.ComputeHash(System.Text.Encoding.UTF8.GetBytes(id.ToString("N")))).Replace("-","").ToLowerInvariant(); }
			finally { ((IDisposable)alg).Dispose(); }
		}

		internal static void Navigation(IOrder order,bool hasStorage,bool anonymous,bool skipped)
		{
			try
			{
				// Records only flags and the hashed order id; requestSent is fixed at False in
				// this event.
				PluginContext.Log.Info(FormattableString.Invariant($"SWIP-PRODUCT-NAV v=1 thread={System.Threading.Thread.CurrentThread.ManagedThreadId} order={Key(order.Id)} hasStorage={hasStorage} anonymous={anonymous} outcome={(skipped?"Skipped":"Mapping")} requestSent=False"));
			}
			catch(Exception)
			{
				// Диагностика не должна менять решение расчёта; стабильное событие
				// не содержит исключения и идентификаторов пользователя или телефона.
			}
		}

		internal static void CheckinQuantity(IOrderProductItem item,IOrderModifierItem modifier,decimal quantity,decimal amount)
		{
			try
			{
				// Разрешаем только уже получение и проверенные числа. Не читаем
				// филиал, SKU в открытом виде, состав и любой документ заказа.
				PluginContext.Log.Info(FormattableString.Invariant($"SWIP-PRODUCT-MAP v=1 thread={System.Threading.Thread.CurrentThread.ManagedThreadId} stage=ProductPurchases outcome=Accepted reason=CheckinTotalQuantity parent={Key(item.Id)} modifier={Key(modifier.Id)} parentAmount={item.Amount} modifierAmount={modifier.Amount} payableAmount={modifier.PayableAmount} modifierPrice={modifier.Price} modifierCost={modifier.Cost} quantity={quantity} calculatedAmount={amount} requestSent=False"));
			}
			catch(Exception)
			{
				// Лог не должен изменить расчёт.
			}
		}

		internal static void Rejected(IOrderProductItem item,IOrderModifierItem modifier,bool validateRoute,ProductMappingRejection reason,decimal? quantity=null,decimal? calculatedAmount=null)
		{
			try
			{
				// Only these three rejection reasons are logged; any other reason returns without
				// writing anything.
				if(reason!=ProductMappingRejection.Missing &&
					reason!=ProductMappingRejection.ModifierFields &&
					reason!=ProductMappingRejection.ModifierMapping)
					return;
				string _parent=Key(item.Id);
				decimal _parentAmount=item.Amount;
				decimal _parentPrice=item.Price;
				// Only whether a SKU is present is logged, never its text.
				bool _parentSku=!string.IsNullOrWhiteSpace(item.Product.Number);
				string entry=FormattableString.Invariant(
					$"SWIP-PRODUCT-MAP v=1 thread={System.Threading.Thread.CurrentThread.ManagedThreadId} outcome=Rejected reason={reason} parent={_parent} validateRoute={validateRoute} parentAmount={_parentAmount} parentPrice={_parentPrice} parentSkuPresent={_parentSku}");
				// Without a modifier the entry ends after the parent fields.
				if(modifier!=null)
				{
					decimal _modifierAmount=modifier.Amount, _payableAmount=modifier.PayableAmount;
					decimal _price=modifier.Price, _cost=modifier.Cost;
					bool _independent=modifier.AmountIndependentOfParentAmount;
					bool _modifierSku=!string.IsNullOrWhiteSpace(modifier.Product.Number);
					entry+=FormattableString.Invariant(
						$" modifier={Key(modifier.Id)} modifierAmount={_modifierAmount} payableAmount={_payableAmount} modifierPrice={_price} modifierCost={_cost} independent={_independent} modifierSkuPresent={_modifierSku}");
					// Quantity figures and the derived flags are appended only when both optional
					// values were passed.
					if(quantity.HasValue && calculatedAmount.HasValue)
					{
						decimal _quantity=quantity.Value, _amount=calculatedAmount.Value;
						// paidAllowanceUnsupported is true when the modifier has a positive price
						// and its payable amount differs from its amount, e.g. price 50, amount 2
						// and payable 1.
						bool _quantityInvalid=_quantity<=0m, _paidAllowanceUnsupported=_price>0m && _payableAmount!=_modifierAmount;
						// costMismatch compares the calculated amount with the modifier's cost; a
						// calculated 3 against a cost of 2 gives True.
						bool _costMismatch=_amount!=_cost;
						// Flags amounts with more than two decimals: 12.346 rounds to 12.35, which
						// differs, so subCentAmount=True, while 12.35 stays equal and gives False.
						bool _subCent=decimal.Round(_amount,2)!=_amount;
						entry+=FormattableString.Invariant(
							$" quantity={_quantity} calculatedAmount={_amount} quantityInvalid={_quantityInvalid} paidAllowanceUnsupported={_paidAllowanceUnsupported} costMismatch={_costMismatch} subCentAmount={_subCent}");
					}
				}
				PluginContext.Log.Info(entry);
			}
			catch(Exception)
			{
				// Диагностика не должна менять расчёт; стабильное событие не
				// содержит исключения.
			}
		}
	}
}
