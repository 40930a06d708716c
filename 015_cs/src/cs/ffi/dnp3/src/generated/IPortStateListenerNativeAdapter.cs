/*
 * Routes native port-state changes to a managed IPortStateListener. The adapter works like the
 * other native adapters: a GCHandle pointer in ctx, shared static delegates, and a handle that
 * on_destroy_cb frees.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Immutable;

namespace dnp3
{
 internal struct IPortStateListenerNativeAdapter
 {
   /// <summary>
   /// The state enum is forwarded to OnChange unchanged.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_change_delegate(PortState state, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_destroy_delegate(IntPtr arg);

   // ANCHOR: fields
   on_change_delegate on_change;
   on_destroy_delegate on_destroy;
   // ANCHOR_END: fields

   // ANCHOR: statics
   static on_change_delegate on_change_static_delegate = new on_change_delegate(on_change_cb);
   /// <summary>
   /// Static delegate fields stay reachable, so the function pointers marshalled from them remain
   /// valid for every adapter.
   /// </summary>
   static on_destroy_delegate on_destroy_static_delegate = new on_destroy_delegate(on_destroy_cb);
   // ANCHOR_END: statics

   // ANCHOR: ctx
   public IntPtr ctx;
   // ANCHOR_END: ctx

   // ANCHOR: constructor
   internal IPortStateListenerNativeAdapter(IPortStateListener impl)
   {
     // This handle keeps impl alive until on_destroy_cb runs.
     var implHandle = GCHandle.Alloc(impl);

     this.on_change = on_change_static_delegate;
     this.on_destroy = on_destroy_static_delegate;

     this.ctx = GCHandle.ToIntPtr(implHandle);
  	 }
   // ANCHOR_END: constructor

   // ANCHOR: on_change
   internal static void on_change_cb(PortState state, IntPtr ctx) {
     // A cast failure throws here, while FromNative returns null instead.
     var target = (IPortStateListener) GCHandle.FromIntPtr(ctx).Target;
     {
       var state_ = state;
       target.OnChange(state_);
     }
   }
   // ANCHOR_END: on_change

   // ANCHOR: on_destroy
   internal static void on_destroy_cb(IntPtr arg) {
     var handle = GCHandle.FromIntPtr(arg);
     // After Free, ctx must not be passed to on_change_cb again.
     handle.Free();
   }
   // ANCHOR_END: on_destroy

   // ANCHOR: conversion
   internal static IPortStateListener FromNative(IntPtr self)
   {
     // A zero pointer yields null without calling GCHandle.FromIntPtr, which throws on zero.
     if (self != IntPtr.Zero) {
       return GCHandle.FromIntPtr(self).Target as IPortStateListener;
     }

     return null;
   }
   // ANCHOR_END: conversion

 }
}
