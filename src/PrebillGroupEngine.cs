/*
 * Checks a multi-part prebill group against its server calculations and turns it into per-line
 * discounts, stores each group as a JSON file, and gates the precheck on a split-requirement read.
 * PrebillRules.Discounts checks a calculated, uncanceled group part by part and line by line, and
 * returns (ItemId, Discount) pairs. Matches compares one part with a receipt. Validation failures
 * throw PrebillValidationException with a code and a diagnostic string. PrebillJournal reads
 * groups back by OrderId and saves them under a lock file with a revision check; its failures
 * surface as the Uncertain message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Brarovo.Front.Api.SyleLor.Reliability;
using SmartWallet;

namespace Brarovo.Front.Api.SyleLor
{
 internal sealed class PrebillReceipt
 {
  internal Guid Id;
  internal Guid PointOfSaleId;
  internal decimal Basis,Total,Prepayment;
  internal List<Purchase> Purchases;
  internal Dictionary<Guid,decimal> Discounts;
 }
 internal sealed class PrebillValidationException:InvalidOperationException
 {
  internal string Code{get;}
  internal string Diagnostic{get;}
  internal PrebillValidationException(string code,int part=-1,int line=-1,decimal? actual=null,decimal? expected=null):base("SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.")
  {
   // Index arguments default to -1 when no part or line applies, and missing amounts print as
   // "none", so every diagnostic has the same five fields.
   Code=code;Diagnostic="code="+code+"; partIndex="+part.ToString()+"; lineIndex="+line.ToString()+"; actual="+(actual.HasValue?actual.Value.ToString(CultureInfo.InvariantCulture):"none")+"; expected="+(expected.HasValue?expected.Value.ToString(CultureInfo.InvariantCulture):"none");
  }
 }
 internal static class PrebillRules
 {
  internal const string Uncertain="SelnoRen: результат подготовки группы неизвестен. Не повторяйте лояльность; обратитесь в поддержку.",Invalid="SelnoRen: состав или суммы группы не совпадают с расчётом. Печать и оплата отменены; обратитесь в поддержку.";
  internal const string Setup="SelnoRen: для общего пречека разрешите применение скидки SelnoRen к отдельным позициям в настройках braratro.",Unsupported="SelnoRen: этот состав заказа пока не поддерживает подготовку общего пречека. Обратитесь в поддержку.";
  internal static bool Matches(PrebillPart part,PrebillReceipt receipt)
  {
   // Cheap header comparisons run first, so the per-line work only happens when point of sale,
   // basis, total and purchase count agree.
   if(part.PointOfSaleId!=receipt.PointOfSaleId||part.Request.TotalOriginal!=receipt.Basis||part.Calculation.total!=receipt.Total||part.Request.Purchases.Count!=receipt.Purchases.Count)return false;
   var source=part.Request.Purchases.ToDictionary(x=>x.Id);
   // Discounts must agree in both directions, and a line missing from the receipt counts as 0.
   // Receipt purchase ids must be distinct and cover the request, and each must match on product,
   // amount, quantity, price and parent. ToDictionary throws on duplicate request ids.
   return receipt.Discounts!=null&&!receipt.Discounts.Any(x=>!part.Calculation.lineDiscounts.Any(l=>l.ItemId==x.Key&&l.Discount==x.Value))&&!part.Calculation.lineDiscounts.Any(l=>(receipt.Discounts.TryGetValue(l.ItemId,out var v)?v:0m)!=l.Discount)&&receipt.Purchases.Select(x=>x.Id).Distinct().Count()==source.Count&&receipt.Purchases.All(x=>source.TryGetValue(x.Id,out var a)&&a.ProductId==x.ProductId&&a.Amount==x.Amount&&a.Quantity==x.Quantity&&a.Price==x.Price&&a.parentId==x.parentId);
  }
  /// <summary>
  /// A non-empty PendingOperation means an earlier step's outcome is unknown, so every later step
  /// is refused.
  /// </summary>
  internal static void Known(PrebillGroup group){if(!string.IsNullOrEmpty(group.PendingOperation))throw new InvalidOperationException(Uncertain);}
  internal static List<(Guid ItemId,decimal Discount)> Discounts(PrebillGroup group)
  {
   Known(group);
   if(!group.Calculated||group.Canceled||group.Parts.Count<2)throw new PrebillValidationException("GROUP_STATE_INVALID");
   // lines spans the whole group, so an item id may appear in only one part. orders stops two
   // parts from sharing a server order id.
   var result=new List<(Guid,decimal)>();var lines=new HashSet<Guid>();var orders=new HashSet<string>(StringComparer.Ordinal);
   foreach(var part in group.Parts)
   {
    // IndexOf returns the first equal element and is used only for the diagnostic.
    int partIndex=group.Parts.IndexOf(part);var calc=part.Calculation;
    if(calc==null||calc.id!=part.ServerOrderId||!orders.Add(calc.id))throw new PrebillValidationException("ORDER_ID_MISMATCH",partIndex);
    if(calc.totalOriginal!=part.Request.TotalOriginal)throw new PrebillValidationException("TOTAL_MISMATCH",partIndex,-1,calc.totalOriginal,part.Request.TotalOriginal);
    if(calc.lineDiscounts==null||calc.lineDiscounts.Count!=part.Request.Purchases.Count)throw new PrebillValidationException("LINE_COUNT_MISMATCH",partIndex,-1,calc.lineDiscounts?.Count,part.Request.Purchases.Count);
    // Guid.Parse throws FormatException on a non-Guid purchase id, and duplicate ids throw
    // ArgumentException; neither is wrapped.
    var requested=part.Request.Purchases.ToDictionary(x=>Guid.Parse(x.Id));decimal lineSum=0m;
    foreach(var line in calc.lineDiscounts)
    {
     Purchase request;int lineIndex=calc.lineDiscounts.IndexOf(line);
     if(line==null||!lines.Add(line.ItemId)||!requested.TryGetValue(line.ItemId,out request))throw new PrebillValidationException("LINE_ID_MISMATCH",partIndex,lineIndex);
     if(request.Amount!=line.Amount||request.Quantity!=line.Quantity)throw new PrebillValidationException("AMOUNT_OR_QUANTITY_MISMATCH",partIndex,lineIndex);
     // A child line must repeat the request's parent and product. Its parent product must also
     // exist as a root purchase in the same part.
     if(request.parentId!=null&&(line.ParentProductId!=request.parentId||line.ProductId!=request.ProductId||!part.Request.Purchases.Any(p=>p.parentId==null&&p.ProductId==request.parentId)))throw new PrebillValidationException("PRODUCT_OR_PARENT_MISMATCH",partIndex,lineIndex);
     if(line.Discount<0m)throw new PrebillValidationException("NEGATIVE_LINE_DISCOUNT",partIndex,lineIndex,line.Discount,0m);
     if(line.Discount>line.Amount)throw new PrebillValidationException("LINE_DISCOUNT_EXCEEDS_AMOUNT",partIndex,lineIndex,line.Discount,line.Amount);
     // Rejects discounts with more than two decimals: 1.005 rounds to 1.00 and fails, while 1.50
     // passes.
     if(decimal.Round(line.Discount,2)!=line.Discount)throw new PrebillValidationException("LINE_DISCOUNT_PRECISION",partIndex,lineIndex,line.Discount);
     result.Add((line.ItemId,line.Discount));
     lineSum+=line.Discount;
    }
    decimal verified;
    // A failing VerifiedDiscount is reported under the TOTAL_MISMATCH code.
    try { verified=calc.VerifiedDiscount(); } catch(InvalidOperationException){throw new PrebillValidationException("TOTAL_MISMATCH",partIndex);}
    // Line discounts must add up exactly to the verified discount, for example 30 + 20 = 50.
    if(lineSum!=verified)throw new PrebillValidationException("DISCOUNT_SUM_MISMATCH",partIndex,-1,lineSum,verified);
   }
   return result;
  }
 }
 internal sealed class PrebillJournal : IPrebillJournal
 {
  readonly string directory;
  internal PrebillJournal(string directory){this.directory=directory;}
  string PathFor(Guid id) => Path.Combine(directory,id.ToString("N")+".json");
	  public PrebillGroup Read(Guid id)
	  {
	   try
	   {
		    var group=AtomicJsonFile.Read<PrebillGroup>(PathFor(id),true);
		    if(group==null)return null;
		    // A file found under an id must carry that same OrderId, a non-empty GroupId and a
		    // parts list.
		    if(group.OrderId!=id||group.GroupId==Guid.Empty||group.Parts==null)throw new InvalidDataException();
		    return group;
	   }
	   catch{AtomicJsonFile.Quarantine(PathFor(id));throw new InvalidOperationException(PrebillRules.Uncertain);}
	  }
  public IEnumerable<PrebillGroup> All()
  {
   if(!Directory.Exists(directory))yield break;
   // Lock files share the id prefix with the data file, so the prefix is cut at ".json" and
   // Distinct collapses them into one id.
   foreach(var id in Directory.GetFiles(directory).Select(Path.GetFileName).Where(n=>n.Contains(".json")).Select(n=>n.Substring(0,n.IndexOf(".json",StringComparison.Ordinal))).Distinct())
    if(Guid.TryParseExact(id,"N",out var parsed))
    {
     var item=Read(parsed);
     if(item==null)throw new InvalidOperationException(PrebillRules.Uncertain);
     yield return item;
    }
  }
  public void Save(PrebillGroup group)
  {
	   try
	   {
	   Directory.CreateDirectory(directory);
	   // The lock file is opened with FileShare.None, so concurrent savers are serialized until
	   // the using block ends.
	   using(new FileStream(PathFor(group.OrderId)+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))
	   {var current=Read(group.OrderId);if(current!=null&&current.Revision!=group.Revision)throw new InvalidOperationException(PrebillRules.Uncertain);var oldRevision=group.Revision;group.Revision=checked(oldRevision+1);try{AtomicJsonFile.Write(PathFor(group.OrderId),group);}catch{group.Revision=oldRevision;throw;}}
	   }
	   catch{throw new InvalidOperationException(PrebillRules.Uncertain);}
  }
 }
 internal static class PrecheckSplitGuard
 {
  internal enum Requirement { Disabled, Allowed, Required }
  /// <summary>
  /// Cancellation passes through unchanged, any other read failure becomes
  /// OperationCanceledException, and an undefined enum value also cancels.
  /// </summary>
  internal static void EnsureReady(Func<Requirement> readRequirement)
  {
   Requirement requirement;
   try { requirement = readRequirement(); }
   catch(OperationCanceledException) { throw; }
   catch(Exception exception) { throw new OperationCanceledException("SelnoRen (тест): не удалось проверить разделение заказа. Пречек отменён. Обратитесь к администратору.",exception); }
   switch(requirement)
   {
    case Requirement.Disabled: case Requirement.Allowed: return;
    case Requirement.Required: return;
    default: throw new OperationCanceledException("SelnoRen (тест): неизвестный результат проверки разделения. Пречек отменён. Обратитесь к администратору.");
   }
  }
 }
}
