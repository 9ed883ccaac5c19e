/*
 * Implements the plugin's "SelnorenDiscount" payment type, which is never added by hand and only
 * checks that a discount still has the payment that backs it. Pay and PaySilently look up the
 * order's stored record through SyleLor.Storage and pick a server client from the point-of-sale
 * name. Manual write-off orders are closed on the server and marked PAID. Other orders are
 * rejected with PaymentActionFailedException when the discount would stand without a Bonus or SBP
 * payment. OnPaymentDeleting removes an unpaid manual server order and cleans up the split-order
 * maps shared through SyleLor.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.SyleLor.Logger;
using Brarovo.Front.Api.SyleLor.Properties;
using Brarovo.Front.Api.UI;
using SmartWallet;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarovo.Front.Api.SyleLor
{
  /// <summary>
  /// The host calls this object through its payment-processor interface, so it derives from
  /// MarshalByRefObject and can be used across an application-domain boundary.
  /// </summary>
  public sealed class SelnorenDiscountPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
  {
    private static readonly PluginLogger _logger = new PluginLogger(nameof(SelnorenDiscountPaymentProcessor));

    private const string paymentSystemKey = "SelnorenDiscount";
    private const string paymentSystemName = "SelnorenDiscount";

    /// <summary>
    /// Under .NET remoting, a null lease means the remote proxy never expires while the domain
    /// lives.
    /// </summary>
    public override object InitializeLifetimeService()
    {
      return null;
    }

    public string PaymentSystemKey { get => paymentSystemKey; }

    public string PaymentSystemName { get => paymentSystemName; }

    /// <summary>
    /// Adding this payment type by hand is always refused; it only arrives through the plugin's own
    /// flow.
    /// </summary>
    public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier,
      IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      throw new PaymentActionFailedException($"Данный тип оплаты нельзя добавлять вручную");
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// The emergency path gets no separate handling and simply delegates to ReturnPayment with the
    /// same arguments.
    /// </summary>
    public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
      IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
      IPaymentDataContext context)
    {
      this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
    }

    public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
      IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({((IEntity)paymentItem).Id})", order, nameof(OnPaymentAdded));
    }

    /// <summary>
    /// Runs the rules in a fixed order: manual write-off, then anonymous, then cash discount, and
    /// only then the payment-presence checks. Moving the manual branch later would make manual
    /// orders fail those checks.
    /// </summary>
    public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pos, IUser cashier,
      IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({((IEntity)paymentItem).Id}) on sum {sum}", order, nameof(Pay));

      var data = SyleLor.Storage.GetData(((IEntity)order).Id);
      var selnorenClient = SyleLor.GetSelnorenClientByPos(pos?.Name);

      // The null-conditional compare is false when no record exists, so a missing record falls
      // through to the checks below. The server is asked to close the order for the total minus
      // this payment: ResultSum 1000 with sum 150 sends 850.
      if (data?.manual == true)
      {
        selnorenClient.MarkClosed(order.ResultSum - sum, data.order.Id, out var error);
        if (!string.IsNullOrEmpty(error))
          throw new PaymentActionFailedException(error);
        data.status = OrderStatusEnum.PAID;
        SyleLor.Storage.Save();
        return;
      }

      // Anonymous orders have no server record, so nothing is checked.
      if (data?.anonimous == true)
        return;

      // Uses the locally stored copy of the server order without a fresh request, unlike
      // PaySilently.
      var order1 = data?.order;
      _logger.SignedInfo("Storage selnoren order: " + (JsonConvert.SerializeObject(order1) ?? "<NULL>"), order, nameof(Pay));
      _logger.SignedInfo($"Payments: " + JsonConvert.SerializeObject(order.Payments), order, nameof(Pay));

      //Оплата не влияет на скидку, если срабатывает скидка по номеру
      if (order1 != null && order1.selnorenDiscount > 0 && order1.cash)
        return;

      // Each of the three following blocks applies the same test: it throws unless the order's
      // payments contain a Bonus or an SBP payment type. They cover a zero discount, a missing
      // stored order, and a server order that already shows a paid amount.
      if (order1 != null && order1.selnorenDiscount == 0)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }

      // A missing stored order does not end the method here; it is judged only by the
      // payment-presence test.
      if (order1 == null)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }

      if (order1 != null && order1.paid > 0)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }
    }

    public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
    }

    public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
      IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
      IPaymentDataContext context)
    {
      // Returning false declines to handle preliminary payment editing.
      return false;
    }

    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
      // Only logs the call; it performs no server call and changes no stored state.
      _logger.SignedInfo($"Order (id: {orderId?.ToString() ?? "<NULL>"}). PaymentType {paymentTypeId} Sum {sum}", nameof(EmergencyCancelPaymentSilently));
    }

    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
      // Silent payment is allowed for any sum and order, so the host may always call PaySilently.
      return true;
    }

    public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
    }

    /// <summary>
    /// Follows Pay, with two extra early exits and one difference in data. A record already marked
    /// PAID returns at once, which keeps a repeated silent call from closing the order twice. The
    /// server order is fetched again before the discount checks.
    /// </summary>
    public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
      IReceiptPrinter printer, IPaymentDataContext context)
    {
      _logger.SignedInfo($"PaymentItem: {paymentItem.Type?.Name} ({((IEntity)paymentItem).Id}) on sum {sum}", order, nameof(PaySilently));

      var data = SyleLor.Storage.GetData(((IEntity)order).Id);
      var selnorenClient = SyleLor.GetSelnorenClientByPos(pointOfSale?.Name);

      if (data?.manual == true)
      {
        selnorenClient.MarkClosed(order.ResultSum - sum, data.order.Id, out var error);
        if (!string.IsNullOrEmpty(error))
          throw new PaymentActionFailedException(error);
        data.status = OrderStatusEnum.PAID;
        SyleLor.Storage.Save();
        return;
      }

      if (data?.anonimous == true)
        return;

      if (data?.status == OrderStatusEnum.PAID)
        return;

      var order1 = data?.order;
      _logger.SignedInfo("Storage Selnoren order: " + (JsonConvert.SerializeObject(order1) ?? "<NULL>"), order, nameof(PaySilently));
      _logger.SignedInfo($"Payments: " + JsonConvert.SerializeObject(order.Payments), order, nameof(PaySilently));

      // Unlike Pay, a missing stored order is an immediate failure here, because its Id is needed
      // for the server request.
      if (order1 == null)
        throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name} Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");

      //Запрашиваем заказ для проверки скидки
      _logger.SignedInfo($"Make request to check discount", nameof(PaySilently));
      // Replaces the stored copy with the server's current state. If the server returns null, the
      // order is judged by the payment-presence test below.
      order1 = selnorenClient.GetOrder(order1.Id, true);

      //Оплата не влияет на скидку, если срабатывает скидка по номеру
      if (order1 != null && order1.selnorenDiscount > 0 && order1.cash)
        return;

      if (order1 != null && order1.selnorenDiscount == 0)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }

      if (order1 == null)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }

      if (order1 != null && order1.paid > 0)
      {
        if (!order.Payments.Any(a => a.Type.Id == SyleLor.Bonus.Id))
        {
          if (!order.Payments.Any(a => a.Type.Id == SyleLor.SBP.Id))
            throw new PaymentActionFailedException($"Скидка {Settings.Default.merchant_name}Discount будет удалена, т.к удалена оплата {Settings.Default.merchant_name}");
        }
      }
    }

    public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
    {
      // Passes a null view manager because the silent path has no UI.
      ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, null, context);
    }

    /// <summary>
    /// Each early return leaves both the server order and the split maps untouched. Only a manual
    /// order that the server reports as unpaid (paid 0) with status 0 is closed or deleted.
    /// </summary>
    public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
    {
      _logger.SignedInfo($"Cashier: {cashier.Name} (id:{((IEntity)cashier).Id})", order, nameof(OnPaymentDeleting));

      try
      {
        var data = SyleLor.Storage.GetData(((IEntity)order).Id);
        if (data == null)
        {
          _logger.SignedInfo("Selnoren data for order not found", order, nameof(OnPaymentDeleting));
          return;
        }

        var order1 = data.order;
        if (order1 == null || string.IsNullOrEmpty(order1.Id))
        {
          _logger.SignedInfo("Selnoren order not found in storage", order, nameof(OnPaymentDeleting));
          return;
        }

        // Uses the point of sale saved with the record rather than a parameter, so the server
        // client matches the one that created the order.
        var client = SyleLor.GetSelnorenClientByPos(data.pos);
        var order2 = client.GetOrder(order1.Id, false);
        if (order2 == null)
        {
          _logger.SignedInfo("Selnoren order with Id '" + order1.Id + "' not found on selnoren server", order, nameof(OnPaymentDeleting));
          return;
        }

        _logger.SignedInfo(string.Format("Selnoren order on server: paid: {0}, total: {1}, state: {2}", (object)order2.paid, (object)order2.Total, (object)order2.OrderStatus), order, nameof(OnPaymentDeleting));

        if (data.manual && order2.paid == 0M && order2.OrderStatus == 0)
        {
          SyleLor.CloseOrDeleteSelnorenOrder(client, order);
          Guid parentId;
          HashSet<Guid> childsOrder;
          // All three steps must succeed: drop the child-to-parent link, find the parent's child
          // set, and remove this child from it. An emptied set removes the parent entry; otherwise
          // the reduced set is written back under the same key.
          if (SyleLor.SplittedChildOrders.TryRemove(((IEntity)order).Id, out parentId) && SyleLor.SplittedOrders.TryGetValue(parentId, out childsOrder) && childsOrder.Remove(((IEntity)order).Id))
          {
            if (childsOrder.Count == 0)
            {
              HashSet<Guid> guidSet;
              SyleLor.SplittedOrders.TryRemove(parentId, out guidSet);
            }
            else
              SyleLor.SplittedOrders[parentId] = childsOrder;
          }
        }
      }
      catch (PaymentActionFailedException ex)
      {
        _logger.SignedError("Payment action Failed. Error on delete payment item '" + paymentItem?.Type?.Name + "'", order, (Exception)ex, nameof(OnPaymentDeleting));
        throw;
      }
      catch (Exception ex)
      {
        _logger.SignedError("Error on delete payment item '" + paymentItem?.Type?.Name + "'", order, ex, nameof(OnPaymentDeleting));
      }
    }
  }
}
