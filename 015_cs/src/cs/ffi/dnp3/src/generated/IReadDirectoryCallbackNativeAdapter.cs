/*
 * Routes the outcome of a native directory read to a managed IReadDirectoryCallback.
 * on_complete_cb converts the native result through FileInfoIteratorHelpers.FromNative before
 * calling OnComplete. on_failure_cb passes the FileError through unchanged. The implementation
 * stays reachable through the GCHandle stored in ctx until on_destroy_cb frees it.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Immutable;

namespace dnp3
{
 internal struct IReadDirectoryCallbackNativeAdapter
 {
   /// <summary>
   /// result is a native pointer, not managed data. It is only meaningful during this call, when
   /// on_complete_cb converts it.
   /// </summary>
   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_complete_delegate(IntPtr result, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_failure_delegate(FileError error, IntPtr ctx);

   [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
   private delegate void on_destroy_delegate(IntPtr arg);

   // ANCHOR: fields
   on_complete_delegate on_complete;
   on_failure_delegate on_failure;
   on_destroy_delegate on_destroy;
   // ANCHOR_END: fields

   // ANCHOR: statics
   static on_complete_delegate on_complete_static_delegate = new on_complete_delegate(on_complete_cb);
   static on_failure_delegate on_failure_static_delegate = new on_failure_delegate(on_failure_cb);
   /// <summary>
   /// Every adapter shares these static delegates, so per-call state comes only from ctx.
   /// </summary>
   static on_destroy_delegate on_destroy_static_delegate = new on_destroy_delegate(on_destroy_cb);
   // ANCHOR_END: statics

   // ANCHOR: ctx
   public IntPtr ctx;
   // ANCHOR_END: ctx

   // ANCHOR: constructor
   internal IReadDirectoryCallbackNativeAdapter(IReadDirectoryCallback impl)
   {
     // The handle keeps impl alive while native code holds nothing but the IntPtr in ctx.
     var implHandle = GCHandle.Alloc(impl);

     this.on_complete = on_complete_static_delegate;
     this.on_failure = on_failure_static_delegate;
     this.on_destroy = on_destroy_static_delegate;

     this.ctx = GCHandle.ToIntPtr(implHandle);
  	 }
   // ANCHOR_END: constructor

   // ANCHOR: on_complete
   internal static void on_complete_cb(IntPtr result, IntPtr ctx) {
     // The direct cast throws if the handle's target is not an IReadDirectoryCallback.
     var target = (IReadDirectoryCallback) GCHandle.FromIntPtr(ctx).Target;
     {
       // The conversion happens inside the callback, before OnComplete is called.
       var result_ = FileInfoIteratorHelpers.FromNative(result);
       target.OnComplete(result_);
     }
   }
   // ANCHOR_END: on_complete

   // ANCHOR: on_failure
   internal static void on_failure_cb(FileError error, IntPtr ctx) {
     var target = (IReadDirectoryCallback) GCHandle.FromIntPtr(ctx).Target;
     {
       var error_ = error;
       target.OnFailure(error_);
     }
   }
   // ANCHOR_END: on_failure

   // ANCHOR: on_destroy
   internal static void on_destroy_cb(IntPtr arg) {
     // Freeing the handle ends its validity, so neither callback may use this ctx afterwards.
     var handle = GCHandle.FromIntPtr(arg);
     handle.Free();
   }
   // ANCHOR_END: on_destroy

   // ANCHOR: conversion
   internal static IReadDirectoryCallback FromNative(IntPtr self)
   {
     // Zero maps to null. Otherwise `as` returns null if the target is of another type.
     if (self != IntPtr.Zero) {
       return GCHandle.FromIntPtr(self).Target as IReadDirectoryCallback;
     }

     return null;
   }
   // ANCHOR_END: conversion

 }
}
