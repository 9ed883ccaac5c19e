/*
 * Runs a pre-bill group of at least two parts under one merchant through the wallet service,
 * keeping its progress in a journal. Prepare creates, binds and calculates the parts' server
 * orders. Attach ties them to native receipts and cancels the parent server order. CloseChild,
 * CancelChild and CompleteDeletedChild then settle each child. Every server call goes through
 * Attempt, and the group's flags (ServerOrderId, Bound, Calculated, Canceled, Paid) are saved with
 * it, so a rerun skips steps already recorded.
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
 internal sealed class PrebillGroupEngine
 {
  readonly IPrebillJournal journal;readonly IPrebillApi api;
  internal PrebillGroupEngine(IPrebillJournal journal,IPrebillApi api){this.journal=journal;this.api=api;}
  /// <summary>
  /// A journaled group with the same owner and fingerprint is resumed. A changed one has its server
  /// orders cancelled, and the proposal starts fresh. A group that already has native children
  /// throws.
  /// </summary>
  internal PrebillGroup Prepare(PrebillGroup proposed)
  {
   var current=journal.Read(proposed.OrderId);
   if(current!=null)
   {
    PrebillRules.Known(current);
    if(current.OwnerTerminalId!=proposed.OwnerTerminalId||current.NativeChildren.Count!=0)throw new InvalidOperationException(PrebillRules.Invalid);
    if(current.Canceled||current.Fingerprint!=proposed.Fingerprint)
    {
     if(!current.Canceled)Cancel(current);
    }
    else proposed=current;
   }
   // An already calculated group comes back without any server request.
   if(proposed.Calculated){PrebillRules.Discounts(proposed);return proposed;}
   // Example: two parts of one merchant with 0 points pass; a single part, negative points or two
   // merchant ids throw.
   if(proposed.Parts.Count<2||proposed.Points<0||proposed.Canceled||proposed.Parts.Select(x=>x.MerchantId).Distinct().Count()!=1)throw new InvalidOperationException(PrebillRules.Invalid);
   journal.Save(proposed);
   // An empty server id counts as a failed create.
   foreach(var part in proposed.Parts.Where(x=>string.IsNullOrEmpty(x.ServerOrderId)))Attempt(proposed,"create:"+part.Request.MerchantOrderId,()=>{part.ServerOrderId=api.Create(part);if(string.IsNullOrWhiteSpace(part.ServerOrderId))throw new InvalidOperationException(PrebillRules.Invalid);});
   if(!proposed.Bound)Attempt(proposed,"bind",()=>{api.Bind(proposed);proposed.Bound=true;});
   Attempt(proposed,"calculate",()=>{var calcs=api.Calculate(proposed);
    if(calcs.Count!=proposed.Parts.Count||calcs.Select(x=>x.id).Distinct().Count()!=calcs.Count)throw new InvalidOperationException(PrebillRules.Invalid);
    // There must be one calculation per part, with distinct ids. Single throws when a part's
    // server id has no calculation.
    foreach(var part in proposed.Parts)part.Calculation=calcs.Single(x=>x.id==part.ServerOrderId);proposed.Calculated=true;});
   PrebillRules.Discounts(proposed);
   return proposed;
  }
  internal void Cancel(PrebillGroup group)
  {
   // Parts already cancelled are skipped, so a rerun retries only the rest. The group is flagged
   // cancelled only after every call succeeds.
   PrebillRules.Known(group);if(group.NativeChildren.Count!=0)throw new InvalidOperationException(PrebillRules.Invalid);if(group.Canceled)return;
   foreach(var part in group.Parts.Where(x=>!x.Canceled&&!string.IsNullOrEmpty(x.ServerOrderId)))Attempt(group,"cancel:"+part.ServerOrderId,()=>{api.Cancel(part.Pos,part.ServerOrderId);part.Canceled=true;});
   group.Canceled=true;journal.Save(group);
  }
  internal void CancelParent(PrebillGroup group)
  {
   PrebillRules.Known(group);if(group.ParentCanceled)return;
   // The parent is cancelled only when every part has a native order and the parent is still New
   // with a known close outcome.
   if(!group.Applied||group.Parts.Any(x=>!x.NativeOrderId.HasValue)||group.Parent?.order==null||group.Parent.close_outcome_unknown||group.Parent.status!=OrderStatusEnum.New)throw new InvalidOperationException(PrebillRules.Invalid);
   Attempt(group,"cancel-parent",()=>{api.Cancel(group.Parent.pos,group.Parent.order.Id);group.ParentCanceled=true;});
  }
  internal void Attach(PrebillGroup group,IReadOnlyList<PrebillReceipt> receipts)
  {
	   // The receipt ids must equal any children recorded before, in any order.
	   MarkNativeChildren(group,receipts.Select(x=>x.Id).ToArray());PrebillRules.Discounts(group);
   if(!group.Applied||receipts.Count!=group.Parts.Count||receipts.Select(x=>x.Id).Distinct().Count()!=receipts.Count)throw new InvalidOperationException(PrebillRules.Invalid);
	   // Example: an expected prepayment of 500 with receipts of 200 and 300 passes; 200 and 200
	   // throws PREPAYMENT_MISMATCH.
	   if(receipts.Any(x=>x.Prepayment<0m||x.Prepayment>x.Total)||(group.ExpectedPrepayment.HasValue&&receipts.Sum(x=>x.Prepayment)!=group.ExpectedPrepayment.Value))throw new PrebillValidationException("PREPAYMENT_MISMATCH",expected:group.ExpectedPrepayment,actual:receipts.Sum(x=>x.Prepayment));
   // Each part must match exactly one receipt. A part already tied to a native order must keep it.
   var matches=group.Parts.Select(p=>(Part:p,Receipt:receipts.Single(r=>PrebillRules.Matches(p,r)))).ToArray();
   if(matches.Select(x=>x.Receipt.Id).Distinct().Count()!=group.Parts.Count||matches.Any(x=>x.Part.NativeOrderId.HasValue&&x.Part.NativeOrderId!=x.Receipt.Id))throw new InvalidOperationException(PrebillRules.Invalid);
	   foreach(var item in matches)item.Part.NativeOrderId=item.Receipt.Id;
	   journal.Save(group);
   CancelParent(group);
  }
  internal void MarkNativeChildren(PrebillGroup group,Guid[] children)
  {
   if(group.NativeChildren.Count>0&&!group.NativeChildren.OrderBy(x=>x).SequenceEqual(children.OrderBy(x=>x)))throw new InvalidOperationException(PrebillRules.Invalid);
   group.NativeChildren=children.ToList();journal.Save(group);
  }
	  internal void ValidatePayment(PrebillGroup group,PrebillReceipt receipt)
	  {
	   PrebillRules.Discounts(group);var part=group.Parts.Single(x=>x.NativeOrderId==receipt.Id);
	   if(!group.Applied||!group.ParentCanceled||group.Parts.Any(x=>!x.NativeOrderId.HasValue)||part.Canceled||!PrebillRules.Matches(part,receipt))throw new InvalidOperationException(PrebillRules.Invalid);
   if(receipt.Prepayment<0m||receipt.Prepayment>receipt.Total)throw new PrebillValidationException("PREPAYMENT_EXCEEDS_TOTAL",actual:receipt.Prepayment,expected:receipt.Total);
   }
	  internal void CloseChild(PrebillGroup group, PrebillReceipt receipt)
	  {
	   // A paid part returns at once, so repeating the close sends nothing.
	   ValidatePayment(group, receipt); var part = group.Parts.Single(x => x.NativeOrderId == receipt.Id); if (part.Paid) return;if(receipt.Total<=0m)throw new InvalidOperationException(PrebillRules.Invalid);
	   Attempt(group, "close:" + part.ServerOrderId, () => { api.Close(part.Pos, part.ServerOrderId, receipt.Total); part.Paid = true; });
	  }
	  internal void CompleteDeletedChild(PrebillGroup group, Guid id, Action refund)
	  {
	   PrebillRules.Known(group);var part=group.Parts.Single(x=>x.NativeOrderId==id);
	   // An unpaid part is just cancelled. A paid one needs the parent cancelled and a refund
	   // callback.
	   if(part.Canceled)return;if(!part.Paid){CancelChild(group,id);return;}
	   if(!group.ParentCanceled || refund==null)throw new InvalidOperationException(PrebillRules.Invalid);
	   refund();part.Canceled=true;
	   // A failed save puts the flag back so memory matches the journal; the refund has already
	   // run.
	   try{journal.Save(group);}catch{part.Canceled=false;throw;}
	  }
	  internal void CancelChild(PrebillGroup group, Guid id)
	  {
	   PrebillRules.Known(group);var part=group.Parts.Single(x=>x.NativeOrderId==id);if(!group.ParentCanceled||part.Paid)throw new InvalidOperationException(PrebillRules.Invalid);if(part.Canceled)return;
	   Attempt(group, "cancel-child:" + part.ServerOrderId, () => { api.Cancel(part.Pos, part.ServerOrderId); part.Canceled = true; });
	  }
  void Attempt(PrebillGroup group,string operation,Action action)
  {
   // The operation is saved as pending before the call and stays recorded if the call throws. If
   // the last save fails, it is restored in memory to match the journal.
   PrebillRules.Known(group);group.PendingOperation=operation;journal.Save(group);action();group.PendingOperation=null;try{journal.Save(group);}catch{group.PendingOperation=operation;throw;}
  }
 }
}
