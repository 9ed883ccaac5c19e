using SmartWallet;
using System;

namespace Brarovo.Front.Api.SyleLor
{
  /// <summary>
  /// Поля сохраняемых в коллекции заказов
  /// </summary>
  public class SelnorenData : IStorageItem
  {
    /// <summary>
    /// Id заказа
    /// </summary>
    public Guid orderId { get; set; }

    /// <summary>
    /// Заказ
    /// </summary>
    public Order order { get; set; }

    /// <summary>
    /// Статус
    /// </summary>
    public OrderStatusEnum status { get; set; }

    /// <summary>
    /// Фастфудный режим
    /// </summary>
    public bool fastfood { get; set; }

    /// <summary>
    /// Является ли заказ анонимным
    /// без сохранения на сервере
    /// </summary>
    public bool anonimous { get; set; }

    /// <summary>
    /// ID кассы
    /// </summary>
    public string pos { get; set; }

    /// <summary>
    /// Данные о последней отправке позиций на сервер
    /// </summary>
    public string item_string { get; set; }

    /// <summary>
    /// Заказ заблокирован для плагина
    /// из-за синхронизации с сервером
    /// </summary>
    public bool isBlocked { get; set; }

    /// <summary>
    /// Имеет ли заказ ручное списание
    /// </summary>
    public bool manual { get; set; }

    /// <summary>
    /// Данные по ручному списанию
    /// </summary>
    public SetWriteoffResponse manual_response { get; set; }

    /// <summary>
    /// Создано ли предварительное мульти-мерчантное списание
    /// </summary>
    public bool multi_merchant_pre_created { get; set; }

    /// <summary>
    /// Основной заказ для разделенного заказа
    /// </summary>
    public Guid? parentOrderId { get; set; }

    /// <summary>
    /// Номер телефона
    /// </summary>
    public string phone { get; set; }

    /// <summary>
    /// Номер карты
    /// </summary>
    public string wallet_id { get; set; }

    /// <summary>
    /// ID клиента
    /// </summary>
    public Guid client { get; set; }

    /// <summary>
    /// Полная сумма без скидок и оплат
    /// </summary>
    public Decimal full_sum { get; set; }

    /// <summary>
    /// Stored alongside the other fields in the JSON file; renaming any property here changes the
    /// file format and old files will lose that value on load.
    /// </summary>
    public bool posOrder { get; set; }
  }
}
