/*
 * Turns read-directory callbacks into the outcome of a task: OnComplete sets the collection as the
 * result, and OnFailure faults the task with a FileException.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Collections.Immutable;

namespace dnp3
{
 internal class ReadDirectoryCallback : IReadDirectoryCallback {

   TaskCompletionSource<ICollection<FileInfo>> tcs = new TaskCompletionSource<ICollection<FileInfo>>();
   internal ReadDirectoryCallback (TaskCompletionSource<ICollection<FileInfo>> tcs) {
     this.tcs = tcs;
   }

   // ANCHOR: on_complete
   void IReadDirectoryCallback.OnComplete(ICollection<FileInfo> value) {
     // Task.Run moves SetResult onto a thread-pool thread, so continuations waiting on the task do
     // not run inline on the thread that called OnComplete.
     Task.Run(() => tcs.SetResult(value));
   }
   // ANCHOR_END: on_complete

   // ANCHOR: on_failure
   void IReadDirectoryCallback.OnFailure(FileError err) {
     // The FileError is wrapped in a FileException, so awaiting the task throws it.
     Task.Run(() => tcs.SetException(new FileException(err)));
   }
   // ANCHOR_END: on_failure

 
 }
}
