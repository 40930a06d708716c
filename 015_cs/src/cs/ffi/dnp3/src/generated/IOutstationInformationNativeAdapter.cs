/*
 * Routes native notifications about an outstation's requests, broadcasts and confirm waits to a
 * managed IOutstationInformation. The constructor puts the implementation behind a GCHandle,
 * stores the handle's IntPtr in ctx, and fills every delegate field with a shared static delegate.
 * Each static *_cb method later receives that ctx back, recovers the implementation from the
 * handle, converts its arguments and calls the matching interface method. on_destroy_cb frees the
 * handle, so it has to be the last call for a given ctx. FromNative maps a ctx back to the
 * implementation, or to null for a zero pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Immutable;

namespace dnp3
{
 internal struct IOutstationInformationNativeAdapter
 {
   /// <summary>
   /// Cdecl makes the marshalled function pointer use the C calling convention. Every callback
   /// delegate takes the opaque ctx as its last argument, and that value is the handle pointer the
   /// constructor stores in ctx.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void process_request_from_idle_delegate(RequestHeaderNative header, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void broadcast_received_delegate(FunctionCode functionCode, BroadcastAction action, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void enter_solicited_confirm_wait_delegate(byte ecsn, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void solicited_confirm_timeout_delegate(byte ecsn, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void solicited_confirm_received_delegate(byte ecsn, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void solicited_confirm_wait_new_request_delegate(IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void wrong_solicited_confirm_seq_delegate(byte ecsn, byte seq, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void unexpected_confirm_delegate(byte unsolicited, byte seq, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void enter_unsolicited_confirm_wait_delegate(byte ecsn, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void unsolicited_confirm_timeout_delegate(byte ecsn, byte retry, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void unsolicited_confirmed_delegate(byte ecsn, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void clear_restart_iin_delegate(IntPtr ctx);

   /// <summary>
   /// Unlike the other delegates, this one gets the context as arg and releases it instead of
   /// forwarding anything to the interface.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_destroy_delegate(IntPtr arg);

   // ANCHOR: fields
   process_request_from_idle_delegate process_request_from_idle;
   /// <summary>
   /// These delegate fields and the ctx field declared later make up the struct's layout. C#
   /// structs default to sequential layout, so whenever the struct is marshalled their declaration
   /// order is the order the native side sees, and rearranging them changes that layout.
   /// </summary>
   broadcast_received_delegate broadcast_received;
   enter_solicited_confirm_wait_delegate enter_solicited_confirm_wait;
   solicited_confirm_timeout_delegate solicited_confirm_timeout;
   solicited_confirm_received_delegate solicited_confirm_received;
   solicited_confirm_wait_new_request_delegate solicited_confirm_wait_new_request;
   wrong_solicited_confirm_seq_delegate wrong_solicited_confirm_seq;
   unexpected_confirm_delegate unexpected_confirm;
   enter_unsolicited_confirm_wait_delegate enter_unsolicited_confirm_wait;
   unsolicited_confirm_timeout_delegate unsolicited_confirm_timeout;
   unsolicited_confirmed_delegate unsolicited_confirmed;
   clear_restart_iin_delegate clear_restart_iin;
   on_destroy_delegate on_destroy;
   // ANCHOR_END: fields

   // ANCHOR: statics
   static process_request_from_idle_delegate process_request_from_idle_static_delegate = new process_request_from_idle_delegate(process_request_from_idle_cb);
   /// <summary>
   /// Each static field keeps its delegate reachable for the life of the process, so a function
   /// pointer marshalled from it stays valid. Every adapter instance shares these same delegate
   /// instances.
   /// </summary>
   static broadcast_received_delegate broadcast_received_static_delegate = new broadcast_received_delegate(broadcast_received_cb);
   static enter_solicited_confirm_wait_delegate enter_solicited_confirm_wait_static_delegate = new enter_solicited_confirm_wait_delegate(enter_solicited_confirm_wait_cb);
   static solicited_confirm_timeout_delegate solicited_confirm_timeout_static_delegate = new solicited_confirm_timeout_delegate(solicited_confirm_timeout_cb);
   static solicited_confirm_received_delegate solicited_confirm_received_static_delegate = new solicited_confirm_received_delegate(solicited_confirm_received_cb);
   static solicited_confirm_wait_new_request_delegate solicited_confirm_wait_new_request_static_delegate = new solicited_confirm_wait_new_request_delegate(solicited_confirm_wait_new_request_cb);
   static wrong_solicited_confirm_seq_delegate wrong_solicited_confirm_seq_static_delegate = new wrong_solicited_confirm_seq_delegate(wrong_solicited_confirm_seq_cb);
   static unexpected_confirm_delegate unexpected_confirm_static_delegate = new unexpected_confirm_delegate(unexpected_confirm_cb);
   static enter_unsolicited_confirm_wait_delegate enter_unsolicited_confirm_wait_static_delegate = new enter_unsolicited_confirm_wait_delegate(enter_unsolicited_confirm_wait_cb);
   static unsolicited_confirm_timeout_delegate unsolicited_confirm_timeout_static_delegate = new unsolicited_confirm_timeout_delegate(unsolicited_confirm_timeout_cb);
   static unsolicited_confirmed_delegate unsolicited_confirmed_static_delegate = new unsolicited_confirmed_delegate(unsolicited_confirmed_cb);
   static clear_restart_iin_delegate clear_restart_iin_static_delegate = new clear_restart_iin_delegate(clear_restart_iin_cb);
   static on_destroy_delegate on_destroy_static_delegate = new on_destroy_delegate(on_destroy_cb);
   // ANCHOR_END: statics

   // ANCHOR: ctx
   public IntPtr ctx;
   // ANCHOR_END: ctx

   // ANCHOR: constructor
   internal IOutstationInformationNativeAdapter(IOutstationInformation impl)
   {
     // A normal GCHandle keeps impl from being collected while only an IntPtr refers to it. The
     // handle stays allocated until on_destroy_cb frees it.
     var implHandle = GCHandle.Alloc(impl);

     // Because all adapters share the same static delegates, ctx is the only thing that tells one
     // adapter's callbacks apart from another's.
     this.process_request_from_idle = process_request_from_idle_static_delegate;
     this.broadcast_received = broadcast_received_static_delegate;
     this.enter_solicited_confirm_wait = enter_solicited_confirm_wait_static_delegate;
     this.solicited_confirm_timeout = solicited_confirm_timeout_static_delegate;
     this.solicited_confirm_received = solicited_confirm_received_static_delegate;
     this.solicited_confirm_wait_new_request = solicited_confirm_wait_new_request_static_delegate;
     this.wrong_solicited_confirm_seq = wrong_solicited_confirm_seq_static_delegate;
     this.unexpected_confirm = unexpected_confirm_static_delegate;
     this.enter_unsolicited_confirm_wait = enter_unsolicited_confirm_wait_static_delegate;
     this.unsolicited_confirm_timeout = unsolicited_confirm_timeout_static_delegate;
     this.unsolicited_confirmed = unsolicited_confirmed_static_delegate;
     this.clear_restart_iin = clear_restart_iin_static_delegate;
     this.on_destroy = on_destroy_static_delegate;

     // ctx holds the handle's IntPtr, not the address of impl. The *_cb methods and FromNative
     // turn it back into the object through GCHandle.FromIntPtr.
     this.ctx = GCHandle.ToIntPtr(implHandle);
  	 }
   // ANCHOR_END: constructor

   // ANCHOR: process_request_from_idle
   internal static void process_request_from_idle_cb(RequestHeaderNative header, IntPtr ctx) {
     // The direct cast throws InvalidCastException if the handle's target is not an
     // IOutstationInformation. FromNative uses `as` and returns null in that case instead.
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       // The header arrives as the native struct and is converted through
       // RequestHeaderNative.FromNative before the interface sees it.
       var header_ = RequestHeaderNative.FromNative(header);
       target.ProcessRequestFromIdle(header_);
     }
   }
   // ANCHOR_END: process_request_from_idle

   // ANCHOR: broadcast_received
   internal static void broadcast_received_cb(FunctionCode functionCode, BroadcastAction action, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       // Enum arguments pass through unchanged. The nested blocks only scope each converted
       // argument.
       var functionCode_ = functionCode;
       {
         var action_ = action;
         target.BroadcastReceived(functionCode_, action_);
       }
     }
   }
   // ANCHOR_END: broadcast_received

   // ANCHOR: enter_solicited_confirm_wait
   internal static void enter_solicited_confirm_wait_cb(byte ecsn, IntPtr ctx) {
     // The byte ecsn is forwarded as it is, with no range check.
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       target.EnterSolicitedConfirmWait(ecsn_);
     }
   }
   // ANCHOR_END: enter_solicited_confirm_wait

   // ANCHOR: solicited_confirm_timeout
   internal static void solicited_confirm_timeout_cb(byte ecsn, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       target.SolicitedConfirmTimeout(ecsn_);
     }
   }
   // ANCHOR_END: solicited_confirm_timeout

   // ANCHOR: solicited_confirm_received
   internal static void solicited_confirm_received_cb(byte ecsn, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       target.SolicitedConfirmReceived(ecsn_);
     }
   }
   // ANCHOR_END: solicited_confirm_received

   // ANCHOR: solicited_confirm_wait_new_request
   internal static void solicited_confirm_wait_new_request_cb(IntPtr ctx) {
     // This callback carries no data besides ctx, so the interface method takes no arguments.
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     target.SolicitedConfirmWaitNewRequest();
   }
   // ANCHOR_END: solicited_confirm_wait_new_request

   // ANCHOR: wrong_solicited_confirm_seq
   internal static void wrong_solicited_confirm_seq_cb(byte ecsn, byte seq, IntPtr ctx) {
     // Both bytes are forwarded unchanged, in the order ecsn and then seq.
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       {
         var seq_ = seq;
         target.WrongSolicitedConfirmSeq(ecsn_, seq_);
       }
     }
   }
   // ANCHOR_END: wrong_solicited_confirm_seq

   // ANCHOR: unexpected_confirm
   internal static void unexpected_confirm_cb(byte unsolicited, byte seq, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       // Convert.ToBoolean on a byte gives true for any nonzero value. For example, 0 becomes
       // false, while 1 or 255 both become true.
       var unsolicited_ = Convert.ToBoolean(unsolicited);
       {
         var seq_ = seq;
         target.UnexpectedConfirm(unsolicited_, seq_);
       }
     }
   }
   // ANCHOR_END: unexpected_confirm

   // ANCHOR: enter_unsolicited_confirm_wait
   internal static void enter_unsolicited_confirm_wait_cb(byte ecsn, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       target.EnterUnsolicitedConfirmWait(ecsn_);
     }
   }
   // ANCHOR_END: enter_unsolicited_confirm_wait

   // ANCHOR: unsolicited_confirm_timeout
   internal static void unsolicited_confirm_timeout_cb(byte ecsn, byte retry, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       {
         // retry uses the same conversion as in unexpected_confirm_cb, so any nonzero byte means
         // true.
         var retry_ = Convert.ToBoolean(retry);
         target.UnsolicitedConfirmTimeout(ecsn_, retry_);
       }
     }
   }
   // ANCHOR_END: unsolicited_confirm_timeout

   // ANCHOR: unsolicited_confirmed
   internal static void unsolicited_confirmed_cb(byte ecsn, IntPtr ctx) {
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     {
       var ecsn_ = ecsn;
       target.UnsolicitedConfirmed(ecsn_);
     }
   }
   // ANCHOR_END: unsolicited_confirmed

   // ANCHOR: clear_restart_iin
   internal static void clear_restart_iin_cb(IntPtr ctx) {
     // Like solicited_confirm_wait_new_request_cb, this one forwards only the notification.
     var target = (IOutstationInformation) GCHandle.FromIntPtr(ctx).Target;
     target.ClearRestartIin();
   }
   // ANCHOR_END: clear_restart_iin

   // ANCHOR: on_destroy
   internal static void on_destroy_cb(IntPtr arg) {
     // arg is the same pointer that the constructor stored in ctx.
     var handle = GCHandle.FromIntPtr(arg);
     // Freeing the handle lets impl be collected. After this, the pointer no longer refers to a
     // valid handle, so any later callback or FromNative call with it is invalid.
     handle.Free();
   }
   // ANCHOR_END: on_destroy

   // ANCHOR: conversion
   internal static IOutstationInformation FromNative(IntPtr self)
   {
     // GCHandle.FromIntPtr throws on IntPtr.Zero, so a zero pointer is answered with null before
     // reaching it.
     if (self != IntPtr.Zero) {
       // `as` yields null, instead of throwing, when the target is of another type.
       return GCHandle.FromIntPtr(self).Target as IOutstationInformation;
     }

     return null;
   }
   // ANCHOR_END: conversion

 }
}
